// Stand-in for Xamarin.Essentials: the phone's display, its network access and (granted) permissions.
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

    public static class DeviceDisplay
    {
        // a phone held upright: 1080x2280 px at 2.625 px per unit
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 2280, 2.625, DisplayOrientation.Portrait);
    }

    public enum NetworkAccess
    {
        Unknown,
        None,
        Internet
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;
    }

    // the app imports it with "using static" and calls nothing in it; every permission is granted
    public static class Permissions
    {
    }
}
