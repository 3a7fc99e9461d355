/*
 * Drives lighting groups over an ObdaLio link: it picks a router address, turns app-level messages
 * and button events into ObdaLio commands, and runs a chained discovery of groups and their scene
 * names. Discovery starts at DiscoverGroups, whose reply creates one ObdaLioGroup per group
 * number; each group's description reply is counted in newGroup_GroupDiscovered, and when the
 * count reaches the expected total a scene-names query goes out. That reply fills the groups and
 * raises GroupAndSceneDiscoveryCompleteEvent. All replies arrive through ObdaLioReply, which
 * dispatches on parser type and command. Held raise/lower buttons repeat every 100 ms and
 * slider-style calls are throttled, both through one shared one-shot timer whose mode sits in
 * timerType under timerMutex.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using SceneSet.Droid.ObdaLio;
using SceneSet.PlatformHelpers;

namespace SceneSet.Droid
{
    /// <summary>
    /// Passes itself as the receiver in each ObdaLio.SendCommand call, and handles the replies in
    /// ObdaLioReply.
    /// </summary>
    class ObdaLioComms: IObdaLioReceiver
    {
        /// <summary>
        /// Stays null unless the constructor finds a parsable router address; every method that
        /// sends checks it first and does nothing while it is null.
        /// </summary>
        ObdaLio? obdaLio;
        Mutex obdaLioMutex = new Mutex();

        /// <summary>
        /// Groups from the latest DiscoverGroups round; each read or write of this list in the
        /// class takes groupsMutex first.
        /// </summary>
        List<ObdaLioGroup> groups = new List<ObdaLioGroup>();
        Mutex groupsMutex = new Mutex();

        /// <summary>
        /// Becomes Discovered only when every group has answered its description query, or when the
        /// router reports zero groups; GetGroups returns nothing before that.
        /// </summary>
        ObdaLioGroup.States groupsState = ObdaLioGroup.States.Undiscovered;
        /// <summary>
        /// Taken from the size of the groups reply and compared with groupsDiscovered, which is
        /// counted up under groupsDiscoveredMutex.
        /// </summary>
        int expectedNumberOfGroups;
        int groupsDiscovered;
        Mutex groupsDiscoveredMutex = new Mutex();

        /// <summary>
        /// Set to true by the first successful scene-names reply; nothing in this class sets it
        /// back to false.
        /// </summary>
        bool scenenamesKnown = false;

        public enum LumoCommand
        {
            GroupRecallScene,
            GroupRecallSceneCL,
            GroupDirectLevel,
            GroupRaiseLevel,
            GroupLowerLevel,
            GroupDirectProprtion,
            GroupMireds,
            GroupDirectLevelMireds,
            GroupXY,
            GroupDirectLevelXY,
        }

        /// <summary>
        /// Both timers are one-shot (period Timeout.Infinite); repeating is done by creating a new
        /// timer each time one pops.
        /// </summary>
        const int repeatTimerDelay = 100;          // ms
        const int throttleTimerDelay = 100;         // ms
        Timer? commsRepeatTimer = null;
        Mutex timerMutex = new Mutex();
        enum TimerType
        { 
            Stopped,
            Repeat,
            Throttle
        }
        /// <summary>
        /// Read and changed only under timerMutex; its value decides what CommsTimerCallback does
        /// when the timer pops.
        /// </summary>
        TimerType timerType = TimerType.Stopped;
        /// <summary>
        /// Latest message held back during a throttle window; each newer message replaces it, and
        /// it is sent once when the timer pops.
        /// </summary>
        Message? throttledMsgToSend = null;



        /// <summary>
        /// Data1 to Data3 carry command-specific values as floats; SendCommand truncates most of
        /// them to int with casts and scales the XY ones.
        /// </summary>
        public class Message
        {
            public LumoCommand Command { get; set; }
            public int Group { get; set; }
            public Single Data1 { get; set; }
            public Single Data2 { get; set; }
            public Single Data3 { get; set; }
            /// <summary>
            /// Field-by-field equality of the command, the group and all three data values; the
            /// floats are compared exactly.
            /// </summary>
            public bool Compare(Message compMsg)
            {
                if (Command == compMsg.Command &&
                    Group == compMsg.Group &&
                    Data1 == compMsg.Data1 &&
                    Data2 == compMsg.Data2 &&
                    Data3 == compMsg.Data3)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Raised with null event args once the scene names arrive, which is the last step of the
        /// group discovery chain.
        /// </summary>
        public event EventHandler? GroupAndSceneDiscoveryCompleteEvent;

        /// <summary>
        /// Carries the current group's buttons whose destination and action match the group, block
        /// and scene of an acknowledged recall.
        /// </summary>
        public class AckRecallSceneEventArgs: EventArgs
        {
            public AckRecallSceneEventArgs(List<AppButton> buttonsToLight)
            {
                ButtonsToLight = buttonsToLight;
            }
            public List<AppButton> ButtonsToLight { get; private set; }
        };
        public event EventHandler<AckRecallSceneEventArgs>? AckRecallSceneEvent;


        /// <summary>
        /// Uses the first entry of routerIPs, or Settings.LastSeenWorkgroupIP when the list is
        /// empty and that setting is non-empty. If the chosen string does not parse as an address,
        /// no ObdaLio is created and the object does nothing afterwards.
        /// </summary>
        public ObdaLioComms(List<string> routerIPs)
        {
            obdaLioMutex.WaitOne();
            if (obdaLio == null)
            {
                string routerIP = "";
                if (routerIPs.Count > 0)
                {
                    routerIP = routerIPs[0];
                }
                else
                {
                    if (!string.IsNullOrEmpty(Settings.LastSeenWorkgroupIP))
                    {
                        routerIP = Settings.LastSeenWorkgroupIP;
                    }
                }

                IPAddress ip;
                if(IPAddress.TryParse(routerIP, out ip))
                {
                    obdaLio = new ObdaLio(ip, new ObdaLioReplyDelegate(ObdaLioReply), false);
                    // Runs only after obdaLio exists, because AddIP ignores addresses while it is
                    // null; the first router is added again along with the rest.
                    foreach (var router in routerIPs)
                    {
                        AddIP(router);
                    }
                }

            }
            obdaLioMutex.ReleaseMutex();

        }

        /// <summary>
        /// Strings that do not parse as an IP address are ignored without any error.
        /// </summary>
        public void AddIP(string routerIP)
        {
            IPAddress ip;
            if (obdaLio != null && IPAddress.TryParse(routerIP, out ip))
            {
                obdaLio.AddIP(ip);
            }

        }

        /// <summary>
        /// Maps one Message onto one ObdaLio command, and ipAddress stays null for every case.
        /// Float data are truncated by the casts, so Data1 = 42.9 gives 42. Commands without a case
        /// are dropped.
        /// </summary>
        public void SendCommand(Message msg)
        {
            if (obdaLio != null)
            {
                IPAddress? ipAddress = null;
                switch (msg.Command)
                {
                    case LumoCommand.GroupRecallScene:
                    case LumoCommand.GroupRecallSceneCL:
                        // Data1 carries the scene and Data2 the block, the same way SceneRecall
                        // fills them; the CL variant differs only by setting constlight to 1.
                        int scene = (Int32)msg.Data1;
                        int block = (Int32)msg.Data2;
                        int constlight = msg.Command == LumoCommand.GroupRecallSceneCL ? 1 : 0;
                        obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.RecallSceneGroup, msg.Group, block, scene, 0, constlight, 0, 0, 200, 0), true, ipAddress);
                        break;

                    case LumoCommand.GroupDirectLevel:
                        int directlevel = (Int32)msg.Data1;
                        obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup, msg.Group, 0, 0, 0, 0, 0, directlevel, 15, 0), true, ipAddress);
                        break;

                    case LumoCommand.GroupDirectProprtion:
                        int directproportion = (Int32)msg.Data1;
                        obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.DirectProportionGroup, msg.Group, 0, 0, 0, 0, directproportion, 0, 15, 0), true, ipAddress);
                        break;
                    // Raise and lower share one command. Only the sign of Data1 (+1 or -1 from
                    // ButtonDown) sets the direction, and it goes in the same slot that
                    // GroupDirectProprtion uses.
                    case LumoCommand.GroupRaiseLevel:
                    case LumoCommand.GroupLowerLevel:
                        int level = (Int32)msg.Data1;
                        obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.ModifyProportionGroup, msg.Group, 0, 0, 0, 0, level, 0, 15, 0), true, ipAddress);
                        break;

                    // Reuses DirectLevelGroup with 254 fixed in the slot where GroupDirectLevel
                    // puts its level.
                    case LumoCommand.GroupMireds:
                        int mireds = (Int32)msg.Data1;
                        obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup, msg.Group, 0, 0, 0, mireds, 0, 254, 15, 0), true, ipAddress);
                        break;

                    case LumoCommand.GroupDirectLevelMireds:
                        int level2 = (Int32)msg.Data1;
                        int mireds2 = (Int32)msg.Data2;
                        obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup, msg.Group, 0, 0, 0, mireds2, 0, level2, 15, 0), true, ipAddress);
                        break;

                    // Each coordinate is scaled to 0–65535 and rounded, then x takes the upper 16
                    // bits and y the lower. Example: x = 0.25, y = 0.5 gives 16384 and 32768, so
                    // xy = 16384 × 65536 + 32768 = 1073774592.
                    case LumoCommand.GroupXY:

                        int x = Convert.ToInt32(msg.Data1 * 65535);
                        int y = Convert.ToInt32(msg.Data2 * 65535);
                        int xy = (x << 16) + y;
                        obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup, msg.Group, 0, 0, 0, 0, xy, 254, 15, 0), true, ipAddress);
                        break;

                    case LumoCommand.GroupDirectLevelXY:
                        int level3 = (Int32)msg.Data1;
                        int x3 = Convert.ToInt32(msg.Data2 * 65535);
                        int y3 = Convert.ToInt32(msg.Data3 * 65535);
                        int xy3 = (x3 << 16) + y3;
                        obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup, msg.Group, 0, 0, 0, 0, xy3, level3, 15, 0), true, ipAddress);
                        break;

                    default:
                        // invalid command
                        break;
                }
            }
        }

        /// <summary>
        /// Resets the state, the group list and the counter before sending QueryGroups, so the
        /// counting for this round starts from zero.
        /// </summary>
        public void DiscoverGroups()
        {
            if (obdaLio != null)
            {
                groupsState = ObdaLioGroup.States.Undiscovered;
                groupsMutex.WaitOne();
                    groups.Clear();
                groupsMutex.ReleaseMutex();

                groupsDiscoveredMutex.WaitOne();
                    groupsDiscovered = 0;
                groupsDiscoveredMutex.ReleaseMutex();

                obdaLio.SendCommand(this, ObdaLioCommand.ObdaLioCommandIndex.QueryGroups, "", false);
            }
        }

        public void DiscoverSceneNames(string ipAddress)
        {
            IPAddress ip;
            if(obdaLio != null && !string.IsNullOrEmpty(ipAddress) && IPAddress.TryParse(ipAddress, out ip) && ip != null)
            {
                obdaLio.SendCommand(this, ObdaLioCommand.ObdaLioCommandIndex.QuerySceneNames, "", false, ip);
            }
        }

        /// <summary>
        /// GroupsReplyParser replies are handled whatever command they answer. Scene-name parsers
        /// count only for QuerySceneNames, and any other parser counts only for RecallSceneGroup,
        /// which is treated as an acknowledgement. Every other reply is ignored.
        /// </summary>
        public void ObdaLioReply(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser)
        {
            if (ReplyParser != null)
            {
                if (ReplyParser is GroupsReplyParser)
                {
                    HandleReplyToQueryGroups(ipAddress, ReplyParser);
                }
                else if (ReplyParser is SceneNamesReplyParser &&
                         obdaLioCommand.obdaLioCommandIndex == ObdaLioCommand.ObdaLioCommandIndex.QuerySceneNames)
                {
                    HandleReplyToQuerySceneNames(ipAddress, ReplyParser);
                }
                else if (ReplyParser != null &&
                         obdaLioCommand.obdaLioCommandIndex == ObdaLioCommand.ObdaLioCommandIndex.RecallSceneGroup)
                {
                    HandleAckToRecallSceneGroup(ipAddress, obdaLioCommand, ReplyParser);
                }
            }
        }


        /// <summary>
        /// An ObdaLioError with error number 0 is accepted like NoError. The event fires only when
        /// it has a subscriber and AppData.CurrentGroup is set, and it may carry an empty list when
        /// no button matches.
        /// </summary>
        private void HandleAckToRecallSceneGroup(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser)
        {
            if ((ReplyParser.MessageError == TargetedMessage.MessageError.NoError)
                ||
                (ReplyParser.MessageError == TargetedMessage.MessageError.ObdaLioError && ReplyParser.MessageErrorNumber == 0))
            {
                if(AckRecallSceneEvent != null && AppData.CurrentGroup != null)
                {
                    // build a list of buttons to light
                    List<AppButton> buttonsToLight = new List<AppButton>();
                    foreach (var button in AppData.CurrentGroup.Buttons )
                    {
                        if (obdaLioCommand.CompareGroupBlockScene(SafeUintToInt(button.Destination), button.Action))
                        {
                            buttonsToLight.Add(button);
                        }
                    }
                    AckRecallSceneEvent(this, new AckRecallSceneEventArgs(buttonsToLight));

                }
            }


        }

        /// <summary>
        /// Each name is filed into its group through AddRouterSceneName. Only a reply without error
        /// sets scenenamesKnown and completes discovery.
        /// </summary>
        private void HandleReplyToQuerySceneNames(IPAddress ipAddress, ObdaLioReplyParser ReplyParser)
        {
            if (ReplyParser.MessageError == TargetedMessage.MessageError.NoError)
            {
                foreach (RouterSceneName rsn in ((SceneNamesReplyParser)ReplyParser).SceneNames)
                {
                    AddRouterSceneName(rsn);
                }
                scenenamesKnown = true;
                if (GroupAndSceneDiscoveryCompleteEvent != null)
                {
                    GroupAndSceneDiscoveryCompleteEvent(this, null);
                }
            }
        }

        /// <summary>
        /// Each group reported by the router is created, subscribed and queried while groupsMutex
        /// is held. expectedNumberOfGroups is set before any query is sent, so the completion count
        /// has a target from the start.
        /// </summary>
        private void HandleReplyToQueryGroups(IPAddress ipAddress, ObdaLioReplyParser ReplyParser)
        {
            if (ReplyParser.MessageError == TargetedMessage.MessageError.NoError)
            {
                groupsState = ObdaLioGroup.States.Discovering;
                HashSet<int> grps = ((GroupsReplyParser)ReplyParser).Groups;
                expectedNumberOfGroups = grps.Count;

                groupsMutex.WaitOne();
                foreach (int group in grps)
                {
                    var newGroup = new ObdaLioGroup(obdaLio, ipAddress, group);
                    groups.Add(newGroup);
                    newGroup.GroupDiscovered += newGroup_GroupDiscovered;
                    newGroup.Discover();
                }
                groupsMutex.ReleaseMutex();
                // With zero groups no GroupDiscovered event can come, so the chain moves straight
                // on to the scene-names query.
                if (expectedNumberOfGroups == 0)
                {
                    groupsState = ObdaLioGroup.States.Discovered;
                    DiscoverSceneNames(ipAddress?.ToString());
                }
            }

        }

        /// <summary>
        /// Names for a group number that is not in the list are dropped.
        /// </summary>
        internal void AddRouterSceneName(RouterSceneName rsn)
        {
            groupsMutex.WaitOne();
            ObdaLioGroup? group = groups.Find(g => g.Number == rsn.Group);
            if (group != null)
            {
                group.AddSceneName(rsn.Scene, rsn.Name);
            }
            groupsMutex.ReleaseMutex();
        }

        /// <summary>
        /// Called once per group whose description reply succeeded. When the count equals the
        /// expected total, for example the 3rd reply of 3, the scene-names query is sent to the
        /// address that answered that last group.
        /// </summary>
        void newGroup_GroupDiscovered(object? sender, GroupDiscoveredEventArgs e)
        {
            groupsDiscoveredMutex.WaitOne();
            groupsDiscovered++;  // count up the groups discovered
            if (groupsDiscovered == expectedNumberOfGroups)
            {
                groupsState = ObdaLioGroup.States.Discovered;
                if (e.IPAddress != null)
                {
                    string ipAddress = e.IPAddress.ToString();
                    if (!string.IsNullOrEmpty(ipAddress))
                    {
                        DiscoverSceneNames(ipAddress);
                    }
                }
            }
            groupsDiscoveredMutex.ReleaseMutex();
        }

        /// <summary>
        /// True only after both stages are done: all groups have described themselves and the scene
        /// names have arrived.
        /// </summary>
        public bool IsDiscovered()
        {
            if (groupsState == ObdaLioGroup.States.Discovered && scenenamesKnown)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends the groups to the caller's list without clearing it first. Returns false if the
        /// list is null or group discovery has not finished.
        /// </summary>
        public bool GetGroups(ref List<GroupInfo> groupInfoList)
        {
            if (groupInfoList != null && groupsState == ObdaLioGroup.States.Discovered)
            {
                groupsMutex.WaitOne();
                foreach (ObdaLioGroup group in groups)
                {
                    groupInfoList.Add(new GroupInfo() { Name = group.Name, Number = group.Number });
                }
                groupsMutex.ReleaseMutex();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false before the scene names are known or when no group has that number;
        /// otherwise the group's scenes are copied into scenesList.
        /// </summary>
        public bool GetGroupScenes(int group, ref Dictionary<int,string> scenesList)
        {
            bool ret = false;
            if(scenenamesKnown)
            { 
                groupsMutex.WaitOne();
                ObdaLioGroup? grp = groups.Find(g => g.Number == group);
                if (grp != null)
                {
                    grp.GetSceneNames(ref scenesList);
                    ret = true;
                }
                groupsMutex.ReleaseMutex();
            }
            return ret;
        }


        /// <summary>
        /// Does nothing when groupPage is null. Raise and lower send one command at once, then
        /// start the 100 ms repeat timer carrying the same message.
        /// </summary>
        public void ButtonDown(AppButton button, GroupPage groupPage)
        {
            if (groupPage != null)
            { 
                switch (button.Type)
                {
                    case AppButton.ButtonType.SceneNormal:
                    case AppButton.ButtonType.SceneWallie:
                        // Index 0 is passed as the block and index 1 as the scene.
                        uint[] blockScene = MainPage.GetBlockSceneNums(button.Action);
                        SceneRecall(button.MaintainsConstLight, SafeUintToInt(button.Destination), blockScene[0], blockScene[1]);
                        break;

                    case AppButton.ButtonType.RaiseLevel:           // on press (after on and repeatedly), on release (no action), on long-press (ignored)
                    case AppButton.ButtonType.LowerLevel:           // on press (after on and repeatedly), on release (no action), on long-press (ignored)
                        LumoCommand cmd = LumoCommand.GroupRaiseLevel;
                        int level = 1;
                        if(button.Type == AppButton.ButtonType.LowerLevel)
                        {
                            cmd = LumoCommand.GroupLowerLevel;
                            level = -1;
                        }

                        Message msg = new Message() { Command = cmd, Group = SafeUintToInt(groupPage.Destination), Data1 = level };
                        SendCommand(msg);           // send inital one time - followed by repeated at intervals until release.

                        // Any running timer, whether repeat or throttle, is disposed before the
                        // new repeat timer starts, so only one timer at a time drives
                        // CommsTimerCallback.
                        timerMutex.WaitOne();
                            if (commsRepeatTimer != null)
                            {
                                commsRepeatTimer.Dispose();
                                commsRepeatTimer = null;
                            }
                            timerType = TimerType.Repeat;
                            commsRepeatTimer = new Timer(CommsTimerCallback, msg, repeatTimerDelay, Timeout.Infinite);
                        timerMutex.ReleaseMutex();
                        break;

                    case AppButton.ButtonType.ToggleOnOff:
                        uint[] blockSceneNums = MainPage.GetBlockSceneNums(button.Action);
                        ToggleOnOff(button.MaintainsConstLight, SafeUintToInt(button.Destination), blockSceneNums[0]);
                        break;
                }
            }
        }

        /// <summary>
        /// Scene and toggle buttons send their recall again on release. Raise and lower only switch
        /// the mode to Stopped, and the timer disposes itself at its next pop.
        /// </summary>
        public void ButtonUp(AppButton button, GroupPage groupPage)
        {
            switch (button.Type)
            {
                case AppButton.ButtonType.SceneNormal:
                case AppButton.ButtonType.SceneWallie:
                    uint[] blockScene = MainPage.GetBlockSceneNums(button.Action);
                    SceneRecall(button.MaintainsConstLight, SafeUintToInt(button.Destination), blockScene[0], blockScene[1]);
                    break;

                case AppButton.ButtonType.RaiseLevel:           // stop the repeat on release
                case AppButton.ButtonType.LowerLevel:
                    timerMutex.WaitOne();
                        timerType = TimerType.Stopped;
                    timerMutex.ReleaseMutex();
                    break;

                case AppButton.ButtonType.ToggleOnOff:
                    uint[] blockSceneNums = MainPage.GetBlockSceneNums(button.Action);
                    ToggleOnOff(button.MaintainsConstLight, SafeUintToInt(button.Destination), blockSceneNums[0]);
                    break;
            }
        }

        public void ButtonLongPress(AppButton button, GroupPage groupPage)
        {
            switch (button.Type)
            {
                case AppButton.ButtonType.SceneNormal:
                case AppButton.ButtonType.SceneWallie:
                case AppButton.ButtonType.RaiseLevel:
                case AppButton.ButtonType.LowerLevel:
                case AppButton.ButtonType.ToggleOnOff:
                    break;
            }
        }

        /// <summary>
        /// The unsigned block and scene go into the float Data fields and are truncated back to int
        /// in SendCommand. Any exception while sending is swallowed.
        /// </summary>
        public void SceneRecall(bool constantLight, int group, uint block, uint scene)
        {
            try
            {
                LumoCommand comm = (constantLight) ? LumoCommand.GroupRecallSceneCL : LumoCommand.GroupRecallScene;
                Message msg = new Message() { Command = comm, Group = group, Data1 = scene, Data2 = block };
                SendCommand(msg);
            }
            catch (Exception)
            {
            }
        }

        public void SceneStore(int group, int block, int scene)
        {
        }

        /// <summary>
        /// A toggle is a recall of scene number 15 in the given block, sent through the same path
        /// as any other scene.
        /// </summary>
        public void ToggleOnOff(bool constantLight, int group, uint block)
        {
            SceneRecall(constantLight, group, block, 15);
        }

        /// <summary>
        /// These four setters send at once when no throttle window is open; otherwise Throttle
        /// keeps the message and returns true.
        /// </summary>
        public void GroupDirectLevel(int level, GroupPage groupPage)
        {
            Message msg = new Message() { Command = LumoCommand.GroupDirectLevel, Group = SafeUintToInt(groupPage.Destination), Data1 = level };
            if(!Throttle(msg))
                SendCommand(msg);
        }

        public void GroupDirectProportion(int proportion, GroupPage groupPage)
        {
            Message msg = new Message() { Command = LumoCommand.GroupDirectProprtion, Group = SafeUintToInt(groupPage.Destination), Data1 = proportion };
            if (!Throttle(msg))
                SendCommand(msg);
        }

        public void GroupMireds(uint mireds, GroupPage groupPage)
        {
            Message msg = new Message() { Command = LumoCommand.GroupMireds, Group = SafeUintToInt(groupPage.Destination), Data1 = mireds };
            if (!Throttle(msg))
               SendCommand(msg);
        }

        public void GroupXY(float x, float y, GroupPage groupPage)
        {
            Message msg = new Message() { Command = LumoCommand.GroupXY, Group = SafeUintToInt(groupPage.Destination), Data1 = x, Data2 = y };
            if (!Throttle(msg))
                SendCommand(msg);
        }

        // Decides whether to throttle this message.
        // A running repeat timer is cancelled. The first message is sent straight away and starts the throttle timer;
        // messages arriving while it runs replace the pending message, which is sent when the timer pops.
        bool Throttle(Message msg)
        {
            // Example: slider values 10, 20 and 30 arrive within 100 ms. 10 is sent now and opens
            // the window, 20 is stored, 30 replaces it, and when the timer pops only 30 is sent.
            bool throttled = true;

            timerMutex.WaitOne();
            // A slider move while a raise or lower button is held ends the repeat.
            if (timerType == TimerType.Repeat)  // if there is a repeat timer running, stop it
            {
                commsRepeatTimer.Dispose();
                commsRepeatTimer = null;
                timerType = TimerType.Stopped;
            }

            if (timerType == TimerType.Stopped)  // send latest command now
            {
                throttled = false;
                timerType = TimerType.Throttle;
                commsRepeatTimer = new Timer(CommsTimerCallback, msg, throttleTimerDelay, Timeout.Infinite);
            }
            else // in throttling mode
            {
                throttledMsgToSend = msg; //  update this command and send it only after the timer pops
            }
            timerMutex.ReleaseMutex();
            return throttled;
        }

        /// <summary>
        /// The state argument is the message given when the timer was created.
        /// </summary>
        void CommsTimerCallback(object? state)
        {
            Message msgToSend = state as Message;
            if (msgToSend != null)
            {
                timerMutex.WaitOne();
                switch (timerType)
                {
                    case TimerType.Stopped: // repeat has been stopped, so just clean up the timer
                        commsRepeatTimer.Dispose();
                        commsRepeatTimer = null;
                        break;

                    case TimerType.Repeat: // timer has fired in repeat mode, so send a repeat
                        SendCommand(msgToSend);
                        // The timer reference is replaced by a new one-shot timer carrying the
                        // same message, so repeats keep coming every 100 ms until ButtonUp sets
                        // Stopped.
                        commsRepeatTimer = new Timer(CommsTimerCallback, msgToSend, repeatTimerDelay, Timeout.Infinite);
                        break;

                    case TimerType.Throttle: // timer is in throttle mode so now send the pending command
                        // The timer's own state (the message that opened the window) is not sent
                        // again; only a newer message stored by Throttle goes out, so a message
                        // that arrives alone is sent exactly once.
                        if (throttledMsgToSend != null)
                        {
                           SendCommand(throttledMsgToSend);
                           throttledMsgToSend = null;
                        }
                        timerType = TimerType.Stopped;
                        break;
                }
                timerMutex.ReleaseMutex();
            }
        }


        /// <summary>
        /// Converts by printing the number and parsing the text back. Values above Int32.MaxValue
        /// fail to parse and become Int32.MaxValue, so 5 gives 5 and 3000000000 gives 2147483647.
        /// </summary>
        int SafeUintToInt(uint uintValue)
        {
            int convInt;
            if(Int32.TryParse(uintValue.ToString(), out convInt))
            {
                return convInt;
            }
            return Int32.MaxValue;
        }
    }
}
