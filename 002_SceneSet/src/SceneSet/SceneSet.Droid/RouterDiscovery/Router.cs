/*
 * Mutable record of one router: when it was last seen, its workgroup, IP address, serial number,
 * major version and an IsReal flag. Every property reads and writes its backing field directly,
 * with no validation.
 */
using System;

namespace SceneSet.Droid.RouterDiscovery {
    public class Router {
        private DateTime lastSeen;
        private string workgroup;
        private string ipAddress;
        private int serialNumber;
        private int majorVersion;
        private bool isReal;

        public DateTime LastSeen {
            get { return lastSeen; }
            set { lastSeen = value; }
        }

        public string Workgroup {
            get { return workgroup; }
            set { workgroup = value; }
        }

        public string IPAddress {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        public int SerialNumber {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        public int MajorVersion {
            get { return majorVersion; }
            set { majorVersion = value; }
        }

        public bool IsReal {  
            get { return isReal; } 
            set { isReal = value; }
        }
    }
}
