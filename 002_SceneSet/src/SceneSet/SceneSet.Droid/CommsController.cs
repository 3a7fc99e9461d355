/*
 * Connects the pages to whichever lighting transport Settings.Connection selects, and passes each
 * button, level, colour and disconnect call either to the router link or to the panel methods of
 * this partial class. For routers, ListenForWorkgroup records the wanted workgroup, clears
 * validation and starts discovery. A matching found-workgroup event then builds a new router link
 * over the workgroup's router IPs and asks it for groups and scenes. When that discovery
 * completes, the status becomes connected. Status changes and scene acknowledgements reach the
 * pages as MessagingCenter messages posted on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using SceneSet.PlatformHelpers;
using SceneSet.Shared;
using SceneSet.Shared.RouterDiscovery;
using Xamarin.Forms;

[assembly: Dependency(typeof(SceneSet.Droid.CommsController))]
namespace SceneSet.Droid
{
    /// <summary>
    /// The platform connection controller: router discovery (RouterDisco) and router control (ObdaLioComms) for
    /// ObdaLio, the BLE service (BLEControl) and the Pelredex panel protocol for Pelredex. It tells the pages what
    /// happens through MessagingCenter, with ICommsController as the sender.
    /// </summary>
    public partial class CommsController : ICommsController
    {
        /// <summary>
        /// Starts as NotSet, so Disconnect sends no status message before any connection has been
        /// attempted.
        /// </summary>
        ConnectionStatus connectionStatus = ConnectionStatus.NotSet;

        RouterDisco routerDisco;
        ObdaLioComms obdaLioComms;
        /// <summary>
        /// The workgroup whose discovery events are acted on. It is null after Disconnect, so the
        /// end-of-listening handler then ignores every tick.
        /// </summary>
        string listeningWorkgroup;

        public CommsController()
        {
            routerDisco = new RouterDisco();
            // Both discovery handlers are attached once here and stay attached for the
            // controller's life.
            routerDisco.WorkgroupFoundEvent += RouterDisco_WorkgroupFoundEvent;
            routerDisco.WorkgroupsDiscoveryEvent += RouterDisco_WorkgroupsDiscoveryEvent;
            InitBLE();
        }

        #region status and messages

        public ConnectionStatus GetConnectionStatus()
        {
            return connectionStatus;
        }

        /* BLEControl, its GATT callback and Disconnect each report the same disconnect: it is passed on once */
        void SetConnectionStatus(ConnectionStatus status, string endPoint = null, ulong sn = 0)
        {
            // Only a repeated Disconnected is dropped. Any other status is sent again even when it
            // equals the current one.
            if (status == ConnectionStatus.Disconnected && connectionStatus == status)
            {
                return;
            }
            connectionStatus = status;
            Send(MessageCenterNotifications.notification_ConnectionStatusChanged,
                new ConnectionStatusAndEndPoint { status = status, endPoint = endPoint, serialNumber = sn });
        }

        /* the pages subscribe with ICommsController as the sender type, and update themselves on the main thread */
        void Send<T>(string message, T args)
        {
            // The message is queued rather than sent at once, so connectionStatus already holds
            // the new value when subscribers run.
            Device.BeginInvokeOnMainThread(() => MessagingCenter.Send<ICommsController, T>(this, message, args));
        }

        /* router commands go only to an authorised router: one whose serial number is in the security list has been
           heard (Routers sets TransportLayer.RouterValidated), or the router's IP is fixed */
        ObdaLioComms ValidatedRouter
        {
            get { return Comms.TransportLayer.RouterValidated || !string.IsNullOrEmpty(Settings.ForceIP) ? obdaLioComms : null; }
        }

        GroupPage GetGroupPage(long pageID)
        {
            // An ID that matches no page falls back to AppData.CurrentGroup, so a command is never
            // sent without a group.
            return AppData.GroupPages.FirstOrDefault(groupPage => groupPage.ID == pageID) ?? AppData.CurrentGroup;
        }

        #endregion

        #region listening methods

        public void OnSleep()
        {
            // Sleeping stops router listening only. An existing router link is kept.
            routerDisco.StopListeningForWorkgroup();
            PanelOnSleep();
        }

        public void OnResume()
        {
            // Resuming listens again only for a router connection with a saved workgroup. That
            // also resets validation and sets the status to Scanning.
            if (Settings.Connection == Settings.ConnectionType.ObdaLio && !string.IsNullOrEmpty(Settings.Workgroup))
            {
                ListenForWorkgroup(Settings.Workgroup);
            }
            PanelOnResume();
        }

        public ObservableCollection<Workgroup> RouterWorkgroups
        {
            get { return routerDisco.GetWorkgroups(); }
            // Assignments are ignored, so the collection is always the one RouterDisco returns.
            set { }
        }

        public void ListenForAllWorkgroups(int listenPeriod)
        {
            routerDisco.ListenForAllWorkgroups(listenPeriod);
        }

        public void ListenForWorkgroup(string workgroup, int listenPeriod = 10)
        {
            // The workgroup is stored and validation cleared before listening starts, so a found
            // event that arrives at once already matches and the router must be validated again.
            // The Scanning status is what the end-of-listening handler checks.
            listeningWorkgroup = workgroup;
            Comms.TransportLayer.RouterValidated = false;
            SetConnectionStatus(ConnectionStatus.Scanning, workgroup);
            routerDisco.ListenForWorkgroup(workgroup, listenPeriod);
        }

        public string GetLastHeardRouterIP(string workgroup, bool includeNonRealRouters = true)
        {
            return routerDisco.GetLastHeardRouterIP(workgroup, includeNonRealRouters);
        }

        public List<string> GetRouterIPAddressesInWorkgroup(string workgroup)
        {
            return routerDisco.GetWorkgroupRouterList(workgroup, true);
        }

        public void UseObdaLio(string routerIP)
        {
            UseRouters(new List<string> { routerIP });
        }

        void UseRouters(List<string> routerIPs)
        {
            // Any previous link is disposed first, so at most one router link is held.
            obdaLioComms?.Dispose();
            obdaLioComms = new ObdaLioComms(routerIPs);
            obdaLioComms.GroupAndSceneDiscoveryCompleteEvent += ObdaLioComms_GroupAndSceneDiscoveryCompleteEvent;
            obdaLioComms.AckRecallSceneEvent += ObdaLioComms_AckRecallSceneEvent;
            // The endpoint is the first IP, or null when the list is empty (as it is when called
            // from the end-of-listening handler).
            SetConnectionStatus(ConnectionStatus.ConnectedGettingData, routerIPs.FirstOrDefault());
            obdaLioComms.DiscoverGroups();
        }

        void RouterDisco_WorkgroupFoundEvent(object sender, DiscoEventArgs e)
        {
            // Events for other workgroups are ignored, as are all named workgroups after
            // Disconnect clears listeningWorkgroup.
            if (e.WorkgroupName != listeningWorkgroup)
                return;
            SetConnectionStatus(ConnectionStatus.AttemptingConnection, e.IPAddress);
            // Every router listed for the workgroup is used, not only the one that was heard. The
            // status moves from AttemptingConnection straight to ConnectedGettingData.
            UseRouters(GetRouterIPAddressesInWorkgroup(e.WorkgroupName));
        }

        /* listening ended without hearing the workgroup (the last tick comes after RouterDisco has cleared its
           timeout, with progress 0): use the router last heard, else give up */
        void RouterDisco_WorkgroupsDiscoveryEvent(object sender, double progress)
        {
            // Acts only on a zero (or lower) progress while still Scanning with a workgroup
            // wanted. Once UseRouters sets ConnectedGettingData, later zero ticks are ignored.
            if (progress > 0 || connectionStatus != ConnectionStatus.Scanning || listeningWorkgroup == null)
                return;
            if (!string.IsNullOrEmpty(Settings.LastSeenWorkgroupIP))
            {
                // An empty list is passed, so the status message that follows carries no endpoint.
                UseRouters(new List<string>());
            }
            else
            {
                SetConnectionStatus(ConnectionStatus.Disconnected, listeningWorkgroup);
            }
        }

        void ObdaLioComms_GroupAndSceneDiscoveryCompleteEvent(object sender, EventArgs e)
        {
            // The endpoint reported here is the workgroup name, not a router IP.
            SetConnectionStatus(ConnectionStatus.ConnectedAsUser, listeningWorkgroup);
        }

        void ObdaLioComms_AckRecallSceneEvent(object sender, ObdaLioComms.AckRecallSceneEventArgs e)
        {
            // The buttons to light are passed to the pages unchanged.
            Send(MessageCenterNotifications.notification_LightButtons, e.ButtonsToLight);
        }

        #endregion

        #region API methods

        /* the subnet test the router list is filtered with: both addresses masked alike */
        public bool IsInSameSubnetPCL(string string_address2, string string_address, string string_subnetMask)
        {
            // Any argument that fails to parse gives false.
            if (!IPAddress.TryParse(string_address2, out IPAddress address2) || !IPAddress.TryParse(string_address, out IPAddress address) ||
                !IPAddress.TryParse(string_subnetMask, out IPAddress subnetMask))
            {
                return false;
            }
            byte[] a = address.GetAddressBytes(), b = address2.GetAddressBytes(), m = subnetMask.GetAddressBytes();
            // Mixed families differ in length (4 bytes for IPv4, 16 for IPv6) and give false.
            if (a.Length != b.Length || a.Length != m.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if ((a[i] & m[i]) != (b[i] & m[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public bool IsDiscovered()
        {
            // False until a router link exists and reports that its discovery is done.
            return obdaLioComms != null && obdaLioComms.IsDiscovered();
        }

        public void GetGroups(ref List<GroupInfo> groupInfoList)
        {
            // With no router link the caller's list is left as it was.
            obdaLioComms?.GetGroups(ref groupInfoList);
        }

        public void GetGroupScenes(int group, ref Dictionary<int, string> scenesList)
        {
            obdaLioComms?.GetGroupScenes(group, ref scenesList);
        }

        public void ButtonDown(AppButton button, long pageID)
        {
            // There is no default case, so any other connection type ignores the press.
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                    // With no validated router the press is dropped without error.
                    ValidatedRouter?.ButtonDown(button, GetGroupPage(pageID));
                    break;
                case Settings.ConnectionType.Pelredex:
                    PanelButtonDown(button);
                    break;
            }
        }

        public void ButtonUp(AppButton button, long pageID)
        {
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                    ValidatedRouter?.ButtonUp(button, GetGroupPage(pageID));
                    break;
                case Settings.ConnectionType.Pelredex:
                    PanelButtonUp(button);
                    break;
            }
        }

        public void ButtonLongPress(AppButton button, long pageID)
        {
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                    ValidatedRouter?.ButtonLongPress(button, GetGroupPage(pageID));
                    break;
                case Settings.ConnectionType.Pelredex:
                    PanelButtonLongPress(button);
                    break;
            }
        }

        /* a cancelled touch ends what the press started (the raise/lower repeat) */
        public void ButtonCancel(AppButton button, long pageID)
        {
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                    // On the router path only raise and lower are ended by a ButtonUp. A cancelled
                    // touch on any other type does nothing.
                    if (button.Type == AppButton.ButtonType.RaiseLevel || button.Type == AppButton.ButtonType.LowerLevel)
                    {
                        ValidatedRouter?.ButtonUp(button, GetGroupPage(pageID));
                    }
                    break;
                case Settings.ConnectionType.Pelredex:
                    PanelButtonCancel(button);
                    break;
            }
        }

        public void GroupDirectLevel(int level, long pageID)
        {
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                    ValidatedRouter?.GroupDirectLevel(level, GetGroupPage(pageID));
                    break;
                case Settings.ConnectionType.Pelredex:
                    PanelDirectLevel(level);
                    break;
            }
        }

        public void GroupDirectProportion(int proportion, long pageID)
        {
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                    ValidatedRouter?.GroupDirectProportion(proportion, GetGroupPage(pageID));
                    break;
                case Settings.ConnectionType.Pelredex:
                    PanelDirectProportion(proportion);
                    break;
            }
        }

        public void GroupMireds(UInt32 mireds, long pageID)
        {
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                    ValidatedRouter?.GroupMireds(mireds, GetGroupPage(pageID));
                    break;
                case Settings.ConnectionType.Pelredex:
                    PanelMireds(mireds);
                    break;
            }
        }

        public void GroupXY(float x, float y, long pageID)
        {
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                    ValidatedRouter?.GroupXY(x, y, GetGroupPage(pageID));
                    break;
                case Settings.ConnectionType.Pelredex:
                    PanelXY(x, y);
                    break;
            }
        }

        public void Disconnect(bool clearDictionary, bool perm_disconnect)
        {
            // Listening is stopped and the workgroup cleared before the link goes, so a late found
            // event for a named workgroup cannot build a new link.
            routerDisco.StopListeningForWorkgroup();
            listeningWorkgroup = null;
            if (obdaLioComms != null)
            {
                obdaLioComms.Dispose();
                obdaLioComms = null;
            }
            PanelDisconnect(clearDictionary, perm_disconnect);
            // No message is sent when nothing was ever attempted. A second Disconnected in a row
            // is dropped by SetConnectionStatus.
            if (connectionStatus != ConnectionStatus.NotSet)
            {
                SetConnectionStatus(ConnectionStatus.Disconnected);
            }
        }

        #endregion
    }
}
