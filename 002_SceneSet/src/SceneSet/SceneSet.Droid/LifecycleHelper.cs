/*
 * Supplies Android answers to the shared ILifecycleHelper interface, which Xamarin.Forms'
 * dependency service can resolve through the assembly attribute. Its two events pass pause and
 * resume notices on to subscribers, and its other methods report the OS version and the current
 * IPv4 address.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Android.OS;
using SceneSet.PlatformHelpers;

[assembly: Xamarin.Forms.Dependency(typeof(SceneSet.Droid.LifecycleHelper))]
namespace SceneSet.Droid
{
    public class LifecycleHelper : ILifecycleHelper
    {
        public event Action Suspending;
        public event Action Resuming;

        /* raised by MainActivity on pause and resume */
        public void OnSuspending()
        {
            // The null-conditional call makes this a no-op when nothing has subscribed.
            Suspending?.Invoke();
        }

        public void OnResuming()
        {
            Resuming?.Invoke();
        }

        public bool SupportsCloudServices()
        {
            return true;
        }

        public double GetOsVersion()
        {
            // Keeps at most the first two dot-separated parts of the release string: "8.1.0"
            // becomes 8.1, and "9" stays 9. InvariantCulture keeps '.' as the decimal point
            // whatever the device locale is.
            return double.Parse(string.Join(".", Build.VERSION.Release.Split('.').Take(2)), System.Globalization.CultureInfo.InvariantCulture);
        }

        /* the phone's IPv4 address and subnet mask */
        public string[] GetIPAddress()
        {
            // Picks the first IPv4 unicast address on any interface that is up and is not
            // loopback. Interface order decides which one wins when there are several.
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            if (address == null)
            {
                // With no such address, it falls back to the loopback address and its class A
                // mask.
                return new string[] { "127.0.0.1", "255.0.0.0" };
            }
            return new string[] { address.Address.ToString(), address.IPv4Mask.ToString() };
        }
    }
}
