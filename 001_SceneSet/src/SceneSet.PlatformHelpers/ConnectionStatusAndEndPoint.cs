/*
 * Plain holder pairing a connection status with an endpoint string and a serial number.
 */
namespace SceneSet.PlatformHelpers
{
    public class ConnectionStatusAndEndPoint
    {
        public ConnectionStatus status;
        public string endPoint;
        public ulong serialNumber;
    }
}
