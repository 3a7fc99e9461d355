// Stand-in for Xamarin.Android's Android.Runtime, Android.Util, Android.Database and the Android namespace itself.
namespace Android
{
    public sealed class Manifest : Java.Lang.Object
    {
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Android updates library resource ids here; the stand-in has none to update.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; }
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
    }
}

namespace Android.Database
{
    public interface ICursor
    {
    }
}
