/*
 * Describes one discovered workgroup by name, a count of the real routers heard in it, and the
 * time it was last heard, which Routers keeps current as discovery messages arrive. FuzzyLastSeen
 * turns the age of LastSeen into a rounded, localized phrase taken from the app resources.
 */
using System;

namespace SceneSet.PlatformHelpers
{
    /// <summary>
    /// Class to represents a workgroup: its name, how many routers belong to it
    /// and when it was last heard from.
    /// </summary>
    public class Workgroup
    {
        public string Name { get; set; }
        public int RouterCount { get; set; }
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// Measures the age from DateTime.Now on every read and picks the first band it falls in. A
        /// 3.7 s age gives "3" plus SecondsAgoTxt, 6 s gives FiveSecondsAgoTxt, 100 s gives
        /// TwoMinutesAgoTxt and 50 minutes gives OneHourAgoTxt. A LastSeen in the future gives a
        /// negative span, which lands in the first band.
        /// </summary>
        public string FuzzyLastSeen
        { get {
                TimeSpan fuzz = DateTime.Now - LastSeen;

                if (fuzz.TotalSeconds < 1)
                {
                    return Resx.AppResources.LessSecondAgoTxt;
                }
                if (fuzz.TotalSeconds < 2)
                {
                    return Resx.AppResources.OneSecondAgoTxt;
                }
                if (fuzz.TotalSeconds <= 5)
                {
                    return ((int)fuzz.TotalSeconds).ToString() + Resx.AppResources.SecondsAgoTxt;
                }
                if (fuzz.TotalSeconds < 8)
                {
                    return Resx.AppResources.FiveSecondsAgoTxt;
                }
                if (fuzz.TotalSeconds < 13)
                {
                    return Resx.AppResources.TenSecondsAgoTxt;
                }
                if (fuzz.TotalSeconds < 23)
                {
                    return Resx.AppResources.FifteenSecondsAgoTxt;
                }
                if (fuzz.TotalSeconds < 43)
                {
                    return Resx.AppResources.ThirtySecondsAgoTxt;
                }
                if (fuzz.TotalSeconds < 90)
                {
                    return Resx.AppResources.OneMinuteAgoTxt;
                }
                if (fuzz.TotalSeconds < 150)
                {
                    return Resx.AppResources.TwoMinutesAgoTxt;
                }
                if (fuzz.TotalSeconds < 420)
                {
                    return Resx.AppResources.FewMinutesAgoTxt;
                }
                if (fuzz.TotalMinutes < 13)
                {
                    return Resx.AppResources.TenMinutesAgoTxt;
                }
                if (fuzz.TotalMinutes < 23)
                {
                    return Resx.AppResources.TwentyMinutesAgoTxt;
                }
                if (fuzz.TotalMinutes <= 42)
                {
                    return Resx.AppResources.ThirtyMinutesAgoTxt;
                }
                if (fuzz.TotalMinutes > 42 && fuzz.TotalMinutes < 60)
                {
                    return Resx.AppResources.OneHourAgoTxt;
                }

                // A default LastSeen, 60 minutes or more, ends here.
                return Resx.AppResources.OverHourAgoTxt;
            }
        }

        public void ForceLastSeenUpdate()
        {
            // Routers.ForceWorkgroupsLastSeenUpdate calls this for each listed workgroup on every
            // discovery timer tick.
            LastSeen = LastSeen;
        }
    }
}
