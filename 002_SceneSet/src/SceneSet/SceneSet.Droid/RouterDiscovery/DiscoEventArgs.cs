/*
 * Event data for a discovered workgroup: its name, IP address string and an IsReal flag, all fixed
 * at construction.
 */
using System;

namespace SceneSet.Droid.RouterDiscovery
{
	public class DiscoEventArgs : EventArgs
	{
		public DiscoEventArgs (string workgroupName, string ipAddress, bool isReal)
		{
			WorkgroupName = workgroupName;
			IPAddress = ipAddress;
			IsReal = isReal;
		}

		public string WorkgroupName { get; private set;	}
		public string IPAddress { get; private set; }
		public bool IsReal { get; private set; }
	}
}
