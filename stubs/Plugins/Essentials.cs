// Stand-in for Xamarin.Essentials: the phone's display, its network access and (granted) permissions.
using System.Linq;
using System.Net.NetworkInformation;

namespace Xamarin.Essentials
{
    public enum DisplayOrientation
    {
        Unknown,
        Portrait,
        Landscape
    }

    public struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation)
        {
            Width = width;
            Height = height;
            Density = density;
            Orientation = orientation;
        }

        public double Width { get; }

        public double Height { get; }

        public double Density { get; }

        public DisplayOrientation Orientation { get; }
    }

    /// <summary>
    /// Orientation is always Portrait here, while Xamarin.Essentials reports Landscape when the
    /// device is turned.
    /// </summary>
    public static class DeviceDisplay
    {
        // the screen the platform lays the pages out on, held upright: a phone, 1080x2280 px at 2.625 px per unit,
        // or a tablet, 1600x2560 px at 2
        public static DisplayInfo MainDisplayInfo => Xamarin.Forms.Host.Idiom == Xamarin.Forms.TargetIdiom.Tablet
            ? new DisplayInfo(1600, 2560, 2, DisplayOrientation.Portrait)
            : new DisplayInfo(1080, 2280, 2.625, DisplayOrientation.Portrait);
    }

    public enum NetworkAccess
    {
        Unknown,
        None,
        Internet
    }

    public static class Connectivity
    {
        // the phone's WiFi is any interface that is up, loopback too (the routers are found there); Android gives a WiFi network
        // the internet capability, so a connected one reads as Internet
        public static NetworkAccess NetworkAccess => NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up) ? NetworkAccess.Internet : NetworkAccess.None;
    }

    // the app imports it with "using static" and calls nothing in it; every permission is granted
    public static class Permissions
    {
    }
}
