/*
 * Holds plain data for router discovery. DiscoEventArgs carries a workgroup name, an address as
 * text and an IsReal flag, all set once in its constructor; Router keeps settable details of one
 * seen router.
 */
using ObdaLio;
using SceneSet.PlatformHelpers;
using System;
using System.Net;

namespace SceneSet.Shared.RouterDiscovery
{
    public class DiscoEventArgs : EventArgs
    {

        public DiscoEventArgs(string workgroupName, string ipAddress, bool isReal)
        {
            WorkgroupName = workgroupName;
            IPAddress = ipAddress;
            IsReal = isReal;
        }

        public string WorkgroupName { get; private set; }
        public string IPAddress { get; private set; }
        public bool IsReal { get; private set; }
    }

    /// <summary>
    /// Unlike DiscoEventArgs, every property here can be changed after creation.
    /// </summary>
    public class Router
    {
        public DateTime LastSeen { get; set; }
        public string Workgroup { get; set; }
        public string IPAddress { get; set; }
        public int SerialNumber { get; set; }
        public int MajorVersion { get; set; }
        public bool IsReal { get; set; }
    }
}
