/*
 * Builds a table of routers heard through two discovery listeners, one for version 5 announcements
 * and one for version 4, keyed by IP address. Each announcement also updates a shared workgroup
 * collection whose counts include only real routers, while dummy routers enter the same path with
 * the real flag cleared. A caller may register one IP address and one workgroup name to wait for,
 * and the matching event is raised once the tables are updated. workgroupsMutex spans each
 * announcement and the timer refresh, and routersMutex is taken inside it just for the router
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using SceneSet.Discovery;
using Android.Net.Wifi;
using SceneSet.PlatformHelpers;

namespace SceneSet.Shared.RouterDiscovery
{
    /// <summary>
    /// Container class for discovered routers on the Android Device.  This class
    /// accumulates the list of routers that are broadcasting on the local
    /// network.  It keeps track of their IP addresses - and when they were last heard
    /// from - and of the workgroups they belong to.  It can also wait for a specific
    /// IP address or workgroup to be heard and raise an event when it is.
    /// </summary>
    public class Routers
    {
        /// <summary>
        /// Both listeners are created together in StartListening and disposed together in
        /// StopListening under discoListenersMutex.
        /// </summary>
        private SceneSet.Discovery.DiscoListener v5DiscoListener;
        Mutex discoListenersMutex = new Mutex();
        private SceneSet.Discovery.DiscoListener v4DiscoListener;

        // Allow for the option of waiting for a specific router to come online as opposed to
        // expecting it to be identified by workgroup.

        public enum IPSearchStates { NoSearch, WaitingForIPAddress };

        /// <summary>
        /// Compared only while IPSearchState is WaitingForIPAddress.
        /// </summary>
        string ipSearch;

        public event EventHandler<DiscoEventArgs> IPAddressFoundEvent;

        public IPSearchStates IPSearchState { get; private set; }

        // Allow for the option of searching for a particular router in this object
        // or to simply narrow down the list of routers by specifying a Workgroup

        public enum WorkgroupSearchStates { NoSearch, WaitingForWorkgroup };

        string workgroupSearch;

        public event EventHandler<DiscoEventArgs> WorkgroupFoundEvent;

        public WorkgroupSearchStates WorkgroupSearchState { get; private set; }

        /// <summary>
        /// Guards the router list only. ProcessDisco takes it while already holding
        /// workgroupsMutex, so any code that takes both must keep that order.
        /// </summary>
        Mutex routersMutex = new Mutex();
        private List<Router> routers = new List<Router>();

        Mutex workgroupsMutex = new Mutex();
        /// <summary>
        /// RouterCount in each entry counts routers with IsReal set, so a workgroup heard only from
        /// dummy routers shows 0.
        /// </summary>
        public ObservableCollection<SceneSet.PlatformHelpers.Workgroup> workgroups = new ObservableCollection<SceneSet.PlatformHelpers.Workgroup>();
        public ObservableCollection<SceneSet.PlatformHelpers.Workgroup> Workgroups
        {
            get { return workgroups; }
            // Assignments are discarded, so the collection instance never changes and bound views
            // keep seeing its additions.
            private set { }
        }

        /// <summary>
        /// Held only between StartListening and StopListening, and null otherwise.
        /// </summary>
        private WifiManager.MulticastLock multicastLock;

        public Routers()
        {
            IPSearchState = IPSearchStates.NoSearch;
            WorkgroupSearchState = WorkgroupSearchStates.NoSearch;
        }

        #region V5 Disco Listener
        /// <summary>
        /// Each resource is created only when it is missing, so a repeated call neither adds a
        /// listener nor acquires the lock twice.
        /// </summary>
        internal void StartListening()
        {
            discoListenersMutex.WaitOne();

            // Android requires a multicast lock to receive UDP broadcasts.
            WifiManager wifi = (WifiManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.WifiService);
            // Without a WifiManager the listeners are still created, just without the lock.
            if (wifi != null && multicastLock == null)
            {
                multicastLock = wifi.CreateMulticastLock("Log_Tag");
                multicastLock.Acquire();
            }

            if (v5DiscoListener == null)
            {
                v5DiscoListener = new DiscoListener(v5DiscoMessageIn, DiscoVersion.Disco_v5);
            }

            if (v4DiscoListener == null)
            {
                v4DiscoListener = new DiscoListener(v4DiscoMessageIn, DiscoVersion.Disco_v4);
            }
            discoListenersMutex.ReleaseMutex();
        }

        /// <summary>
        /// Both listener callbacks go through ProcessDisco as real routers and differ only in the
        /// major version they record.
        /// </summary>
        private void v5DiscoMessageIn(string IPAddress, string WorkgroupName, int serialNumber)
        {
            ProcessDisco(IPAddress, WorkgroupName, serialNumber, 5, true);
        }

        private void v4DiscoMessageIn(string IPAddress, string WorkgroupName, int serialNumber)
        {
            ProcessDisco(IPAddress, WorkgroupName, serialNumber, 4, true);
        }

        /// <summary>
        /// Releases in the reverse of StartListening and skips anything already null, so a call
        /// when nothing was started only takes and releases the mutex.
        /// </summary>
        public void StopListening()
        {
            discoListenersMutex.WaitOne();

            if (v5DiscoListener != null)
            {
                v5DiscoListener.Dispose();
                v5DiscoListener = null;
            }
            if (v4DiscoListener != null)
            {
                v4DiscoListener.Dispose();
                v4DiscoListener = null;
            }
            if (multicastLock != null)
            {
                multicastLock.Release();
                multicastLock = null;
            }
            discoListenersMutex.ReleaseMutex();
        }

        #endregion

        /// <summary>
        /// A second start while a search is active is ignored, so the caller must stop first to
        /// change the target address.
        /// </summary>
        public void StartWaitingForIPAddress(string ipAddress)
        {
            if (IPSearchState == IPSearchStates.NoSearch)
            {
                ipSearch = ipAddress;
                IPSearchState = IPSearchStates.WaitingForIPAddress;
            }
        }

        public void StopWaitingForIPAddress()
        {
            IPSearchState = IPSearchStates.NoSearch;
            ipSearch = string.Empty;

        }

        /// <summary>
        /// Same rule as the IP search. RouterDisco goes through StopWaitingForWorkgroup before each
        /// new start.
        /// </summary>
        public void StartWaitingForWorkgroup(string workgroup)
        {
            if (WorkgroupSearchState == WorkgroupSearchStates.NoSearch)
            {
                workgroupSearch = workgroup;
                WorkgroupSearchState = WorkgroupSearchStates.WaitingForWorkgroup;
            }
        }

        public void StopWaitingForWorkgroup()
        {
            WorkgroupSearchState = WorkgroupSearchStates.NoSearch;
            workgroupSearch = string.Empty;

        }

        /// <summary>
        /// Decides the search matches before touching the tables, then updates the router and
        /// workgroup entries, raises the events, and finally checks the serial number, all under
        /// workgroupsMutex. Event handlers therefore run with that mutex held.
        /// </summary>
        private void ProcessDisco(string IPAddress, string WorkgroupName, int serialNumber, int majorVersion, bool realRouter)
        {
            workgroupsMutex.WaitOne();

            DiscoEventArgs args = null;
            // A match needs an active search, a non-empty target and an exact string match on the
            // address.
            if (IPSearchState == IPSearchStates.WaitingForIPAddress && ipSearch != string.Empty && ipSearch == IPAddress)
            {
                args = new DiscoEventArgs(WorkgroupName, IPAddress, realRouter);
            }

            DiscoEventArgs workGroupArgs = null;
            if (WorkgroupSearchState == WorkgroupSearchStates.WaitingForWorkgroup && workgroupSearch != string.Empty && workgroupSearch == WorkgroupName)
            {
                workGroupArgs = new DiscoEventArgs(WorkgroupName, IPAddress, realRouter);
            }

            Router foundRouter = null;
            try
            {
                routersMutex.WaitOne();
                // Routers are keyed by IP address, so an address heard again updates its entry
                // instead of adding a second one.
                foundRouter = routers.Find(router => router.IPAddress.Equals(IPAddress));
                routersMutex.ReleaseMutex();
            }
            catch (Exception)
            {

            }

            if (foundRouter != null)
            {
                bool checkCounts = false;

                // A dummy router heard later as real is promoted here, and checkCounts records
                // that it is now counted for the first time.
                if (realRouter && !foundRouter.IsReal)
                {
                    checkCounts = true;
                    foundRouter.IsReal = true;
                }

                // With an unchanged workgroup, the count rises only on promotion. A dummy router
                // in "A" with a count of 0 that is then heard as real leaves "A" with a count of
                // 1.
                if (foundRouter.Workgroup == WorkgroupName)
                {
                    foundRouter.LastSeen = DateTime.Now;

                    SceneSet.PlatformHelpers.Workgroup wg = null;

                    try
                    {
                        // First throws when no name matches, and the catch then leaves wg null.
                        wg = Workgroups.Count > 0 ? Workgroups.First(workgroup => workgroup.Name == WorkgroupName) : null;
                    }
                    catch (Exception)
                    {

                    }

                    if (wg != null)
                    {
                        if (checkCounts)
                        {
                            wg.RouterCount++;
                        }
                        wg.LastSeen = foundRouter.LastSeen;
                    }
                }
                else
                {
                    SceneSet.PlatformHelpers.Workgroup wg = null;
                    try
                    {
                        wg = Workgroups.Count > 0 ? Workgroups.First(workgroup => workgroup.Name == foundRouter.Workgroup) : null;
                    }
                    catch (Exception)
                    {

                    }

                    // The old workgroup loses one only if the router was already counted before
                    // this message. A router promoted here was never counted in its old workgroup.
                    if (wg != null && foundRouter.IsReal && !checkCounts)
                    {
                        wg.RouterCount--;
                    }

                    foundRouter.Workgroup = WorkgroupName;
                    foundRouter.LastSeen = DateTime.Now;

                    wg = null;
                    try
                    {
                        wg = Workgroups.Count > 0 ? Workgroups.First(workgroup => workgroup.Name == WorkgroupName) : null;
                    }
                    catch (Exception)
                    {

                    }

                    // A real router moving from "A" (count 2) to a new "B" leaves "A" at 1 and
                    // creates "B" at 1. Workgroups that fall to 0 stay in the collection.
                    if (wg == null)
                    {
                        Workgroups.Add(new SceneSet.PlatformHelpers.Workgroup() { Name = WorkgroupName, RouterCount = foundRouter.IsReal ? 1 : 0, LastSeen = foundRouter.LastSeen });
                    }
                    else
                    {
                        if (foundRouter.IsReal)
                        {
                            wg.RouterCount++;
                        }
                        wg.LastSeen = foundRouter.LastSeen;
                    }
                }

            }
            else
            {
                // SerialNumber and MajorVersion are set only when the router is first added, and
                // later messages from that address do not change them.
                DateTime time = DateTime.Now;

                routersMutex.WaitOne();
                routers.Add(new Router() { IPAddress = IPAddress, Workgroup = WorkgroupName, SerialNumber = serialNumber, LastSeen = time, MajorVersion = majorVersion, IsReal = realRouter });
                routersMutex.ReleaseMutex();

                SceneSet.PlatformHelpers.Workgroup wg = null;
                try
                {
                    wg = Workgroups.Count > 0 ? Workgroups.First(workgroup => workgroup.Name == WorkgroupName) : null;
                }
                catch (Exception)
                {

                }

                if (wg == null)
                {
                    Workgroups.Add(new SceneSet.PlatformHelpers.Workgroup() { Name = WorkgroupName, RouterCount = realRouter ? 1 : 0, LastSeen = time });
                }
                else
                {
                    if (realRouter)
                    {
                        wg.RouterCount++;
                    }
                    wg.LastSeen = time;
                }
            }

            // Raised after the tables are updated, so handlers that query them see the router that
            // triggered the event.
            if (args != null)
            {
                if (IPAddressFoundEvent != null)
                {
                    IPAddressFoundEvent(this, args);
                }
            }
            if (workGroupArgs != null)
            {
                if (WorkgroupFoundEvent != null)
                {
                    WorkgroupFoundEvent(this, workGroupArgs);
                }
            }

            // Runs for every message, dummy routers included.
            ValidateRouterSerialNumber(serialNumber);
            workgroupsMutex.ReleaseMutex();
        }

        private static void ValidateRouterSerialNumber(int serialNumber)
        {
            // Once validation has succeeded the list is no longer scanned, and this method never
            // sets the flag back to false.
            if (Comms.TransportLayer.RouterValidated == false)
            {
                bool serialNumbersMatch = false;
                foreach (AppSecurity.SerialNumber item in AppData.Security.RouterNumbers)
                {
                    if (serialNumber == item.SerNum)
                    {
                        serialNumbersMatch = true;
                        break;
                    }
                }
                if (serialNumbersMatch == true)
                {
                    SceneSet.Comms.TransportLayer.RouterValidated = true;
                }
            }
        }

        /// <summary>
        /// Goes through the same path as a heard router with the real flag cleared, so it can
        /// satisfy a pending IP or workgroup search. It adds nothing to RouterCount until a real
        /// announcement arrives from the same address.
        /// </summary>
        public void CreateDummyRouter(string ipAddress, string workgroup, int serialNumber, int majorVersion)
        {
            ProcessDisco(ipAddress, workgroup, serialNumber, majorVersion, false);
        }

        public void ForceWorkgroupsLastSeenUpdate()
        {
            // Takes the same mutex as ProcessDisco so the collection is not enumerated while an
            // announcement adds to it.
            workgroupsMutex.WaitOne();
            foreach (SceneSet.PlatformHelpers.Workgroup workgroup in Workgroups)
            {
                workgroup.ForceLastSeenUpdate();
            }
            workgroupsMutex.ReleaseMutex();
        }

        // Build a list of the routers in a workgroup, most recently heard from first.
        public List<Router> GetWorkgroupRouters(string workgroup, bool includeNonRealRouters)
        {
            routersMutex.WaitOne();
            // Sorted by LastSeen descending, so the first entry is the most recently heard router.
            // ToList copies the matches, so callers can enumerate them after the lock is released.
            List<Router> workgroupRouters = routers.Where(router => (router.Workgroup == workgroup) && (includeNonRealRouters || router.IsReal)).OrderByDescending(router => router.LastSeen).ToList();
            routersMutex.ReleaseMutex();

            return workgroupRouters;
        }

        public string GetLastHeardRouterIP(string workgroup, bool includeNonRealRouters)
        {
            List<Router> workgroupRouters = GetWorkgroupRouters(workgroup, includeNonRealRouters);

            // Returns null when the workgroup has no matching router, for example when
            // includeNonRealRouters is false and only dummy routers are listed.
            if (workgroupRouters != null && workgroupRouters.Count() > 0)
            {
                return workgroupRouters.First().IPAddress;
            }
            return null;
        }

        /// <summary>
        /// Produce Workgroup Array from discovered Routers.
        /// </summary>
        /// <returns>Discovered workgroups.</returns>
        public ObservableCollection<SceneSet.PlatformHelpers.Workgroup> GetWorkgroups()
        {
            // Returns the live shared collection, not a copy.
            return Workgroups;
        }
    }
}
