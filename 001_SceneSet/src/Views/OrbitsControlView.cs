/*
 * Holds the state of an orbit-style colour control and turns input into OrbitValueChanged events.
 * The control type, level type, minimised, background and per-orbit disabled settings are bindable
 * properties that can be set from bindings or styles. The current colour, colour temperature,
 * level and active orbit sit in ordinary fields. SetOrbitValue stores a new reading and raises the
 * event with false, while SwatchTap raises it with true and changes nothing. Handlers can
 * therefore tell the two apart by that flag and read the values back from the view.
 */
using System;

using Xamarin.Forms;

using SceneSet.Events;

namespace SceneSet {

    public class OrbitsControlView : View {

        /// <summary>
        /// Each registered name matches the CLR wrapper property below it. Bindings refer to that
        /// string, so the name and the wrapper must change together.
        /// </summary>
        public static readonly BindableProperty OrbitControlTypeProperty =
                        BindableProperty.Create(
                                                "OrbitControlType",
                                                typeof(GroupPage.OrbitControlType),
                                                typeof(OrbitsControlView),
                                                GroupPage.OrbitControlType.Level);

        public static readonly BindableProperty MinimisedProperty =
                        BindableProperty.Create(
                                                "Minimised",
                                                typeof(bool),
                                                typeof(OrbitsControlView),
                                                false);

        public static readonly BindableProperty SetOrbitsProperty =
                        BindableProperty.Create(
                                                "SetOrbits",
                                                typeof(bool),
                                                typeof(OrbitsControlView),
                                                false);

        public static readonly BindableProperty ShowBackgroundProperty =
                        BindableProperty.Create(
                                                "ShowBackground",
                                                typeof(bool),
                                                typeof(OrbitsControlView),
                                                false);

        /// <summary>
        /// The level control type defaults to DigiDim. The other defaults are Level for the control
        /// type and false for every flag.
        /// </summary>
        public static readonly BindableProperty LevelTypeProperty =
                        BindableProperty.Create(
                                                "LevelType",
                                                typeof(LvlControlType),
                                                typeof(OrbitsControlView),
                                                LvlControlType.DigiDim);

        public static readonly BindableProperty LevelOrbitDisabledProperty =
                        BindableProperty.Create(
                                                "LevelOrbitDisabled",
                                                typeof(bool),
                                                typeof(OrbitsControlView),
                                                false);

        public static readonly BindableProperty RgbOrbitDisabledProperty =
                        BindableProperty.Create(
                                                "RgbOrbitDisabled",
                                                typeof(bool),
                                                typeof(OrbitsControlView),
                                                false);

        public static readonly BindableProperty CtOrbitDisabledProperty =
                        BindableProperty.Create(
                                                "CtOrbitDisabled",
                                                typeof(bool),
                                                typeof(OrbitsControlView),
                                                false);

        public static readonly BindableProperty SaturationOrbitDisabledProperty =
                        BindableProperty.Create(
                                                "SaturationOrbitDisabled",
                                                typeof(bool),
                                                typeof(OrbitsControlView),
                                                false);

        public event EventHandler<OrbitEventArgs> OrbitValueChanged;

        /// <summary>
        /// Identifies which orbit produced a reading. SetOrbitValue records it in ActiveOrbitType.
        /// </summary>
        public enum OrbitType {
            level,
            saturation,
            hue,
            CT
        }

        public enum LvlControlType {
            DirectLevel,
            Proportional,
            DigiDim,
            Reset
        }

        /// <summary>
        /// Colour channels written by SetRGB or SetOrbitValue and exposed read-only through Red,
        /// Green and Blue.
        /// </summary>
        int red;
        int green;
        int blue;

        /// <summary>
        /// Colour temperature in mireds and the level. These are public fields rather than bindable
        /// properties, so changing them raises no property notification.
        /// </summary>
        public uint Mireds;
        public int Level;

        public OrbitType ActiveOrbitType;

        public int Red { get => red; }
        public int Green { get => green; }
        public int Blue { get => blue; }

        /// <summary>
        /// Multiplying by 100 and then by 2.55 scales each channel by about 255, and the int cast
        /// truncates, so a channel of 0.5 gives 127. Only the first three entries of ColourValues
        /// are read.
        /// </summary>
        public void SetRGB(AppColor appColor) {

            red = (int)(appColor.ColourValues[0] * 100.0 * 2.55);
            green = (int)(appColor.ColourValues[1] * 100.0 * 2.55);
            blue = (int)(appColor.ColourValues[2] * 100.0 * 2.55);
        }

        public GroupPage.OrbitControlType OrbitControlType {

            set => SetValue(OrbitControlTypeProperty, value);
            get => (GroupPage.OrbitControlType)GetValue(OrbitControlTypeProperty);
        }

        public bool Minimised {
            set => SetValue(MinimisedProperty, value);
            get => (bool)GetValue(MinimisedProperty);
        }

        public bool SetOrbits {
            set => SetValue(SetOrbitsProperty, value);
            get => (bool)GetValue(SetOrbitsProperty);
        }

        public bool ShowBackground {
            set => SetValue(ShowBackgroundProperty, value);
            get => (bool)GetValue(ShowBackgroundProperty);
        }

        public LvlControlType LevelType {
            set => SetValue(LevelTypeProperty, value);
            get => (LvlControlType)GetValue(LevelTypeProperty);
        }

        public bool LevelOrbitDisabled {
            set => SetValue(LevelOrbitDisabledProperty, value);
            get => (bool)GetValue(LevelOrbitDisabledProperty);
        }

        public bool RgbOrbitDisabled {
            set => SetValue(RgbOrbitDisabledProperty, value);
            get => (bool)GetValue(RgbOrbitDisabledProperty);
        }

        public bool CtOrbitDisabled {
            set => SetValue(CtOrbitDisabledProperty, value);
            get => (bool)GetValue(CtOrbitDisabledProperty);
        }

        public bool SaturationOrbitDisabled {
            set => SetValue(SaturationOrbitDisabledProperty, value);
            get => (bool)GetValue(SaturationOrbitDisabledProperty);
        }

        /// <summary>
        /// Nothing is stored unless notify is true and a handler is attached; otherwise the call
        /// leaves every field unchanged. When it does run, all values are written before the event
        /// fires, so handlers read a consistent set.
        /// </summary>
        public void SetOrbitValue(int r, int g, int b, uint mireds, int level, OrbitType activeOrbitType, bool notify) {

            if (notify && OrbitValueChanged != null) {

                red = r;
                green = g;
                blue = b;
                Mireds = mireds;
                Level = level;
                ActiveOrbitType = activeOrbitType;

                OrbitValueChanged(this, new OrbitEventArgs(false));
            }
        }

        /// <summary>
        /// Raises the event with true without touching the stored values. With no handlers
        /// attached, the call does nothing.
        /// </summary>
        public void SwatchTap() {
            OrbitValueChanged?.Invoke(this, new OrbitEventArgs(true));
        }
    }
}
