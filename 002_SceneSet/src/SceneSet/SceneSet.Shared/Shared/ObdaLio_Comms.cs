/*
 * Sends lighting commands to routers through one ObdaLio connection, and runs the discovery that
 * fills the group and scene tables. DiscoverGroups asks for the group list. The reply creates an
 * ObdaLioGroup for each number and starts its description query, and each successful
 * GroupDiscovered event counts towards the expected total. When the count is reached, scene names
 * are requested from the router that answered, and their arrival raises
 * GroupAndSceneDiscoveryCompleteEvent. Button presses and slider values become Message objects
 * that SendCommand maps to router commands. One timer, guarded by timerMutex, either resends a
 * held raise/lower command or throttles slider commands to one per 100 ms window.
 */
using SceneSet.PlatformHelpers;
using ObdaLio;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace SceneSet.Shared
{
    class ObdaLioComms : ObdaLio.IObdaLioReceiver
    {
        /// <summary>
        /// Only the constructor takes this mutex, to guard creation of the connection.
        /// </summary>
        private readonly Mutex obdaLioMutex = new Mutex();
        /// <summary>
        /// Stays null when no parsable address is found at construction; the sending and discovery
        /// methods then do nothing.
        /// </summary>
        private ObdaLio.ObdaLio obdaLio;
        /// <summary>
        /// Tells which job the shared commsRepeatTimer is doing: none, resending a held raise/lower
        /// command, or holding back slider commands.
        /// </summary>
        private enum TimerType
        {
            Stopped,
            Repeat,
            Throttle
        }

        public event EventHandler GroupAndSceneDiscoveryCompleteEvent;
        public event EventHandler<AckRecallSceneEventArgs> AckRecallSceneEvent;

        private List<ObdaLioGroup> groups = new List<ObdaLioGroup>();
        private readonly Mutex groupsMutex = new Mutex();
        /// <summary>
        /// Reaches Discovered once every group in the router's list has answered its description
        /// query, or at once when the list is empty.
        /// </summary>
        private ObdaLioGroup.States groupsState;
        /// <summary>
        /// Set from the group list reply before any group query goes out, so
        /// newGroup_GroupDiscovered compares its counter against the right total.
        /// </summary>
        private int expectedNumberOfGroups;
        private int groupsDiscovered;
        private readonly Mutex groupsDiscoveredMutex = new Mutex();
        /// <summary>
        /// Set only by a successful scene name reply; DiscoverGroups does not clear it.
        /// </summary>
        private bool scenenamesKnown;

        const int repeatTimerDelay = 100;     // This many msec between repeat command messages
        const int throttleTimerDelay = 100;     // This many msec between throttle messages
        /// <summary>
        /// Serves both the repeat job and the throttle job, so starting one replaces the other. It
        /// is always created as a one-shot timer and re-armed only by its callback.
        /// </summary>
        private Timer commsRepeatTimer;
        private TimerType timerType;
        /// <summary>
        /// Holds the latest slider command during a throttle window. Each new command replaces the
        /// one before it, so intermediate values are never sent.
        /// </summary>
        private Message throttledMsgToSend;
        private readonly Mutex timerMutex = new Mutex();

        /// <summary>
        /// SendCommand translates each value into an ObdaLio command index and its argument layout.
        /// </summary>
        public enum LumoCommand {
            GroupRecallScene,
            GroupRecallSceneCL,
            GroupDirectLevel,
            GroupRaiseLevel,
            GroupLowerLevel,
            GroupDirectProprtion,
            GroupMireds,
            GroupDirectLevelMireds,
            GroupXY,
            GroupDirectLevelXY
        }

        //Message used to store details of Lumo Commands
        public class Message
        {
            /// <summary>
            /// Data1 to Data3 are floats so that one type can carry levels, block and scene numbers
            /// and fractional XY coordinates; SendCommand casts or scales them back to integers.
            /// </summary>
            public LumoCommand Command { get; set; }
            public int Group { get; set; }
            public float Data1 { get; set; }
            public float Data2 { get; set; }
            public float Data3 { get; set; }
            public Message() { }
            /// <summary>
            /// True when the command, the group and all three data values are equal; the floats are
            /// compared exactly.
            /// </summary>
            public bool Compare(Message compMsg)
            {
                if ((Command == compMsg.Command) && (Group == compMsg.Group) &&
                    (Data1 == compMsg.Data1) && (Data2 == compMsg.Data2) && (Data3 == compMsg.Data3))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Lists the buttons on the current group page whose destination, block and scene match an
        /// acknowledged recall.
        /// </summary>
        public class AckRecallSceneEventArgs : EventArgs
        {
            public AckRecallSceneEventArgs(List<AppButton> buttonsToLight)
            {
                ButtonsToLight = buttonsToLight;
            }

            public List<AppButton> ButtonsToLight { get; private set; }
        }

        /// <summary>
        /// Uses the first router address if any were given, and otherwise the last workgroup
        /// address saved in Settings. The connection is created only if that text parses as an IP
        /// address. After that, every given router address is added, the first one included.
        /// </summary>
        public ObdaLioComms(List<string> routerIPs)
        {
            obdaLioMutex.WaitOne();
            if (obdaLio == null) {
                string ipAddress = "";
                if (routerIPs.Count > 0) {
                    ipAddress = routerIPs[0];
                } else if (!string.IsNullOrEmpty(Settings.LastSeenWorkgroupIP)) {
                    ipAddress = Settings.LastSeenWorkgroupIP;
                }

                if (IPAddress.TryParse(ipAddress, out IPAddress firstIpAddress)) {
                    obdaLio = new ObdaLio.ObdaLio(firstIpAddress, new ObdaLioReplyDelegate(ObdaLioReply), false);
                    foreach (string ip in routerIPs) {
                        AddIP(ip);
                    }
                }
            }
            obdaLioMutex.ReleaseMutex();
        }

        // closes the router connections
        public void Dispose()
        {
            obdaLio?.Dispose();
        }

        /// <summary>
        /// Does nothing before a connection exists, and ignores text that does not parse as an IP
        /// address.
        /// </summary>
        public void AddIP(string routerIP)
        {
            if (obdaLio != null) {
                if (IPAddress.TryParse(routerIP, out IPAddress routerIPAddress)) {
                    obdaLio.AddIP(routerIPAddress);
                }
            }
        }

        /// <summary>
        /// Each branch builds the full positional argument list for CommandFromIndex. ipAddress
        /// stays null in every branch and is passed as the target. A command with no matching
        /// branch sends nothing.
        /// </summary>
        public void SendCommand(Message msg)
        {
            if (obdaLio != null) {
                IPAddress ipAddress = null;
                // The scene number travels in Data1 and the block number in Data2, and both are
                // truncated back to int. The constant-light variant differs only by passing 1
                // instead of 0 in the fourth argument after the group.
                if (msg.Command == LumoCommand.GroupRecallScene || msg.Command == LumoCommand.GroupRecallSceneCL) {
                    int sceneNo = (int)msg.Data1;
                    int blockNo = (int)msg.Data2;
                    int constLight = (msg.Command == LumoCommand.GroupRecallSceneCL) ? 1 : 0;
                    obdaLio.SendCommand(
                        this,
                        ObdaLioCommand.CommandFromIndex(
                            ObdaLioCommand.ObdaLioCommandIndex.RecallSceneGroup,
                            msg.Group,
                            blockNo,
                            sceneNo,
                            0,
                            constLight,
                            0,
                            0,
                            200,
                            0,
                            ""),
                        true,
                        ipAddress);
                }

                if (msg.Command == LumoCommand.GroupDirectLevel) {
                    int level = (int)msg.Data1;
                    obdaLio.SendCommand(
                        this,
                        ObdaLioCommand.CommandFromIndex(
                            ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup,
                            msg.Group,
                            0,
                            0,
                            0,
                            0,
                            0,
                            level,
                            15,
                            0,
                            ""),
                        true,
                        ipAddress);
                }

                if (msg.Command == LumoCommand.GroupDirectProprtion) {
                    int proportion = (int)msg.Data1;
                    obdaLio.SendCommand(
                        this,
                        ObdaLioCommand.CommandFromIndex(
                            ObdaLioCommand.ObdaLioCommandIndex.DirectProportionGroup,
                            msg.Group,
                            0,
                            0,
                            0,
                            0,
                            proportion,
                            0,
                            15,
                            0,
                            ""),
                        true,
                        ipAddress);
                }

                // Raise and lower share one command; the direction comes from the sign of Data1,
                // which ButtonDown sets to +1 or -1.
                if ((msg.Command == LumoCommand.GroupRaiseLevel) || (msg.Command == LumoCommand.GroupLowerLevel)) {
                    int proportionChange = (int)msg.Data1;
                    obdaLio.SendCommand(
                        this,
                        ObdaLioCommand.CommandFromIndex(
                            ObdaLioCommand.ObdaLioCommandIndex.ModifyProportionGroup,
                            msg.Group,
                            0,
                            0,
                            0,
                            0,
                            proportionChange,
                            0,
                            15,
                            0,
                            ""),
                        true,
                        ipAddress);
                }

                // Mireds go in the same slot that GroupDirectLevelMireds uses, with the fixed
                // value 254 where that command carries the level.
                if (msg.Command == LumoCommand.GroupMireds) {
                    int mireds = (int)msg.Data1;
                    // Fade time is hard wired to zero currently for this command
                    obdaLio.SendCommand(
                        this,
                        ObdaLioCommand.CommandFromIndex(
                            ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup,
                            msg.Group,
                            0,
                            0,
                            0,
                            mireds,
                            0,
                            254,
                            15,
                            0,
                            ""),
                        true,
                        ipAddress);
                }

                if (msg.Command == LumoCommand.GroupDirectLevelMireds) {
                    int level = (int)msg.Data1;
                    int mireds = (int)msg.Data2;
                    obdaLio.SendCommand(
                        this,
                        ObdaLioCommand.CommandFromIndex(
                            ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup,
                            msg.Group,
                            0,
                            0,
                            0,
                            mireds,
                            0,
                            level,
                            15,
                            0,
                            ""),
                        true,
                        ipAddress);
                }

                if (msg.Command == LumoCommand.GroupXY) {
                    // Each coordinate is scaled from 0..1 to 0..65535 and rounded, then x fills
                    // the upper 16 bits and y the lower 16. For x = 0.25 and y = 0.5, x becomes
                    // 16384 and y becomes 32768 (rounded to even), so the packed value is 16384 *
                    // 65536 + 32768 = 1073774592.
                    Int32 x = Convert.ToInt32(msg.Data1 * 65535.0f);
                    Int32 y = Convert.ToInt32(msg.Data2 * 65535.0f);
                    Int32 packedXY = ((x << 16) + y);
                    // Fade time is hard wired to zero currently for this command
                    obdaLio.SendCommand(
                        this,
                        ObdaLioCommand.CommandFromIndex(
                            ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup,
                            msg.Group,
                            0,
                            0,
                            0,
                            0,
                            packedXY,
                            254,
                            15,
                            0,
                            ""),
                        true,
                        ipAddress);
                }

                // Uses the same packing as GroupXY, but the level comes from Data1 and the
                // coordinates move to Data2 and Data3.
                if (msg.Command == LumoCommand.GroupDirectLevelXY) {
                    int level = (int)msg.Data1;
                    Int32 x = Convert.ToInt32(msg.Data2 * 65535.0f);
                    Int32 y = Convert.ToInt32(msg.Data3 * 65535.0f);
                    Int32 packedXY = ((x << 16) + y);
                    obdaLio.SendCommand(
                        this,
                        ObdaLioCommand.CommandFromIndex(
                            ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup,
                            msg.Group,
                            0,
                            0,
                            0,
                            0,
                            packedXY,
                            level,
                            15,
                            0,
                            ""),
                        true,
                        ipAddress);
                }
            }
        }

        /// <summary>
        /// Discards the existing groups, with their scene names, and zeroes the counter before
        /// sending the group list query with a null address. The reply continues the process in
        /// HandleReplyToQueryGroups.
        /// </summary>
        public void DiscoverGroups()
        {
            if (obdaLio != null) {
                groupsState = ObdaLioGroup.States.Undiscovered;

                groupsMutex.WaitOne();
                groups.Clear();
                groupsMutex.ReleaseMutex();

                groupsDiscoveredMutex.WaitOne();
                groupsDiscovered = 0;
                groupsDiscoveredMutex.ReleaseMutex();

                obdaLio.SendCommand(
                    this,
                    ObdaLioCommand.ObdaLioCommandIndex.QueryGroups,
                    "",
                    false, null);
            }
        }

        /// <summary>
        /// Sends the scene name query to one router. Empty or unparsable text sends nothing, and
        /// discovery then never completes.
        /// </summary>
        public void DiscoverSceneNames(string ipAddress)
        {
            if (obdaLio != null) {
                // Request scene names from Router GUI
                if (!string.IsNullOrEmpty(ipAddress)) {
                    if (IPAddress.TryParse(ipAddress, out IPAddress parsedIpAddress) && parsedIpAddress != null)
                        obdaLio.SendCommand(
                                this,
                                ObdaLioCommand.ObdaLioCommandIndex.QuerySceneNames,
                                "",
                                false,
                                parsedIpAddress);
                }
            }
        }

        /// <summary>
        /// Group list replies are handled whatever command they answer. Scene name replies are
        /// handled only when they answer QuerySceneNames. Any other reply is treated as a recall
        /// acknowledgement only when it answers RecallSceneGroup, and everything else is ignored.
        /// </summary>
        public void ObdaLioReply(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser)
        {
            if (ReplyParser != null) {
                if (ReplyParser is GroupsReplyParser) {
                    HandleReplyToQueryGroups(ipAddress, ReplyParser);
                } else if ((ReplyParser is SceneNamesReplyParser) &&
                    (obdaLioCommand.obdaLioCommandIndex == ObdaLioCommand.ObdaLioCommandIndex.QuerySceneNames)) {
                    HandleReplyToQuerySceneNames(ipAddress, ReplyParser);
                } else if (
                    (ReplyParser != null) &&
                    (obdaLioCommand.obdaLioCommandIndex == ObdaLioCommand.ObdaLioCommandIndex.RecallSceneGroup)) {
                    HandleAckToRecallSceneGroup(ipAddress, obdaLioCommand, ReplyParser);
                }
            }
        }

        /// <summary>
        /// Tests every button on the current group page against the acknowledged command. The event
        /// fires even when no button matches, and not at all when there is no subscriber or no
        /// current group.
        /// </summary>
        private void HandleAckToRecallSceneGroup(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser)
        {
            // The intermittent reporting of "Reply message text" malformed errors from the router when it has correctly processed an Ack
            // message is being investigated by Elvotra with a view to a full explanation and fix in a later firmware update. For the
            // time being we also treat a "0: Undefined error" ObdaLio "Reply message text" malformed result as an Ack.
            if (
                ReplyParser.MessageError == TargetedMessage.MessageError.Success ||
                (ReplyParser.MessageError == TargetedMessage.MessageError.ObdaLioError && ReplyParser.MessageErrorNumber == 0)
                )
            {
                if (AckRecallSceneEvent != null && AppData.CurrentGroup != null)
                {
                    List<AppButton> buttonsToLight = new List<AppButton>();

                    foreach (var button in AppData.CurrentGroup.Buttons)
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

        private void HandleReplyToQuerySceneNames(IPAddress ipAddress, ObdaLioReplyParser ReplyParser)
        {
            // Only a successful reply adds names and completes discovery. An error reply leaves
            // scenenamesKnown as it was and raises nothing.
            if (ReplyParser.MessageError == TargetedMessage.MessageError.Success) {
                ObdaLio.SceneNamesReplyParser sceneNamesReplyParser = (ObdaLio.SceneNamesReplyParser)ReplyParser;

                // AddRouterSceneName drops names for group numbers that are not in the table.
                foreach (RouterSceneName rsn in sceneNamesReplyParser.SceneNames) {
                    AddRouterSceneName(rsn);
                }

                scenenamesKnown = true;

                // Everything discovered
                if (GroupAndSceneDiscoveryCompleteEvent != null) {
                    GroupAndSceneDiscoveryCompleteEvent(this, null);
                }
            }
        }

        /// <summary>
        /// Each handler is attached before Discover sends that group's query, so a quick reply is
        /// not missed. groupsMutex is held across the whole loop, so GetGroups and the scene
        /// lookups see either none of the new groups or all of them.
        /// </summary>
        private void HandleReplyToQueryGroups(IPAddress ipAddress, ObdaLioReplyParser ReplyParser)
        {
            if (ReplyParser.MessageError == TargetedMessage.MessageError.Success) {
                groupsState = ObdaLioGroup.States.Discovering;
                HashSet<int> groupNumbers = ((GroupsReplyParser)ReplyParser).Groups;
                expectedNumberOfGroups = groupNumbers.Count;
                groupsMutex.WaitOne();
                foreach (int groupNo in groupNumbers) {
                    ObdaLioGroup newGroup = new ObdaLioGroup(obdaLio, ipAddress, groupNo);
                    groups.Add(newGroup);
                    newGroup.GroupDiscovered += newGroup_GroupDiscovered;
                    newGroup.Discover();
                }
                groupsMutex.ReleaseMutex();
                // With no groups, no GroupDiscovered event will ever arrive, so the scene name
                // query goes straight to the router that answered.
                if (expectedNumberOfGroups == 0) {
                    groupsState = ObdaLioGroup.States.Discovered;
                    DiscoverSceneNames(ipAddress?.ToString());
                }
            }
        }

        /// <summary>
        /// Called for each scene name in a reply; the router's group number selects the
        /// ObdaLioGroup.
        /// </summary>
        internal void AddRouterSceneName(RouterSceneName rsn)
        {
            groupsMutex.WaitOne();
            ObdaLioGroup group = groups.Find(g => g.Number == rsn.Group);
            if (group != null) {
                group.AddSceneName(rsn.Scene, rsn.Name);
            }
            groupsMutex.ReleaseMutex();
        }

        /// <summary>
        /// Runs on each group's successful reply. The last expected group moves discovery to
        /// Discovered and asks the router that answered it for scene names. Completion therefore
        /// needs every listed group to answer successfully.
        /// </summary>
        void newGroup_GroupDiscovered(object sender, GroupDiscoveredEventArgs e)
        {
            groupsDiscoveredMutex.WaitOne();
            groupsDiscovered++;
            if (groupsDiscovered == expectedNumberOfGroups) {
                groupsState = ObdaLioGroup.States.Discovered;
                if (e.IPAddress != null) {
                    string ipAddress = e.IPAddress.ToString();
                    if (!string.IsNullOrEmpty(ipAddress)) {
                        DiscoverSceneNames(ipAddress);
                    }
                }
            }
            groupsDiscoveredMutex.ReleaseMutex();
        }

        /// <summary>
        /// True only after both the groups and the scene names have arrived.
        /// </summary>
        public bool IsDiscovered()
        {
            if (groupsState == ObdaLioGroup.States.Discovered && scenenamesKnown)
                return true;
            return false;
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, and only once group discovery is
        /// complete. Otherwise the list is left untouched and false is returned.
        /// </summary>
        public bool GetGroups(ref List<GroupInfo> groupInfoList)
        {
            if (groupInfoList != null && groupsState == ObdaLioGroup.States.Discovered) {
                groupsMutex.WaitOne();
                foreach (ObdaLioGroup group in groups) {
                    groupInfoList.Add(new GroupInfo { Name = group.Name, Number = group.Number });
                }
                groupsMutex.ReleaseMutex();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The result says whether the group was found after scene names arrived; it does not show
        /// whether anything was copied into scenesList.
        /// </summary>
        public bool GetGroupScenes(int group, ref Dictionary<int, string> scenesList)
        {
            bool rc = false;
            if (scenenamesKnown) {
                groupsMutex.WaitOne();
                ObdaLioGroup obdaLioGroup = groups.Find(g => g.Number == group);
                if (obdaLioGroup != null) {
                    obdaLioGroup.GetSceneNames(ref scenesList);
                    rc = true;
                }
                groupsMutex.ReleaseMutex();
            }

            return rc;
        }

        /// <summary>
        /// Scene recall and off act at once. Raise and lower send one step and then start the
        /// repeat timer. Nothing happens when groupPage is null.
        /// </summary>
        public void ButtonDown(AppButton button, GroupPage groupPage)
        {
            if (groupPage != null) {
                switch (button.Type) {
                    case AppButton.ButtonType.SceneRecall:
                        // ObdaLio press-and-hold mode is in use for setting levels with the fade-channel operation.
                        // This command just recalls a scene which is intended to be normal level 100.
                        uint[] blockScene = MainPage.GetBlockSceneNums(button.Action);
                        SceneRecall(button.MaintainsConstLight, SafeUintToInt(button.Destination), blockScene[0], blockScene[1]);
                        break;
                    case AppButton.ButtonType.Off:
                        uint[] blockSceneNums = MainPage.GetBlockSceneNums(button.Action);
                        ToggleOnOff(button.MaintainsConstLight, SafeUintToInt(button.Destination), blockSceneNums[0]);
                        break;
                    case AppButton.ButtonType.RaiseLevel:
                    case AppButton.ButtonType.LowerLevel:
                        var cmd = LumoCommand.GroupRaiseLevel;
                        int levelIncrement = 1;
                        if (button.Type == AppButton.ButtonType.LowerLevel) {
                            cmd = LumoCommand.GroupLowerLevel;
                            levelIncrement = -1;
                        }
                        // Raise and lower target the page's group, not the button's destination.
                        Message msg = new Message {
                            Command = cmd,
                            Group = SafeUintToInt(groupPage.Destination),
                            Data1 = levelIncrement,
                        };
                        SendCommand(msg);

                        // Start a repeat timer. The messages will be stopped when the button goes up.
                        timerMutex.WaitOne();
                        // Any earlier timer is disposed first, so only one repeat chain runs.
                        if (commsRepeatTimer != null) {
                            commsRepeatTimer.Dispose();
                            commsRepeatTimer = null;
                        }
                        timerType = TimerType.Repeat;

                        // The message itself is the timer state; CommsTimerCallback resends it
                        // every 100 ms or so until ButtonUp sets Stopped. Held for about 350 ms,
                        // the command goes out once here and again near 100, 200 and 300 ms.
                        commsRepeatTimer = new Timer(
                            CommsTimerCallback,
                            msg,
                            repeatTimerDelay,   // Send again after this many msec
                            -1);                // No further repeat, repeats under the control of this callback

                        timerMutex.ReleaseMutex();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Scene recall and off send again the same command that ButtonDown sent. Raise and lower
        /// only mark the timer Stopped, and the pending callback then disposes the timer instead of
        /// resending.
        /// </summary>
        public void ButtonUp(AppButton button, GroupPage groupPage)
        {
            switch (button.Type) {
                case AppButton.ButtonType.SceneRecall:
                    uint[] blockScene = MainPage.GetBlockSceneNums(button.Action);
                    SceneRecall(button.MaintainsConstLight, SafeUintToInt(button.Destination), blockScene[0], blockScene[1]);
                    break;
                case AppButton.ButtonType.Off:
                    uint[] blockSceneNums = MainPage.GetBlockSceneNums(button.Action);
                    ToggleOnOff(button.MaintainsConstLight, SafeUintToInt(button.Destination), blockSceneNums[0]);
                    break;
                case AppButton.ButtonType.RaiseLevel:
                case AppButton.ButtonType.LowerLevel:
                    timerMutex.WaitOne();
                    timerType = TimerType.Stopped;  // Stop the repeat timer
                    timerMutex.ReleaseMutex();
                    break;
                default:
                    break;
            }
        }

        public void ButtonLongPress(AppButton button, GroupPage groupPage)
        {
            // No action at the moment
            switch (button.Type) {
                default:
                    break;
            }
        }

        /// <summary>
        /// The scene goes in Data1 and the block in Data2. Any exception while building or sending
        /// the message is swallowed.
        /// </summary>
        public void SceneRecall(bool constantLight, int group, uint block, uint scene)
        {
            try {
                LumoCommand cmd = constantLight ? LumoCommand.GroupRecallSceneCL : LumoCommand.GroupRecallScene;
                Message msg = new Message
                {
                    Command = cmd,
                    Group = group,
                    Data1 = scene,
                    Data2 = block,
                };
                SendCommand(msg);
            } catch (Exception) {
            }
        }

        public void SceneStore(int group, int block, int scene)
        {
            // Not used at the moment
        }

        /// <summary>
        /// Off is sent as a recall of scene 15 in the given block.
        /// </summary>
        public void ToggleOnOff(bool constantLight, int group, uint block)
        {
            SceneRecall(constantLight, group, block, 15);
        }

        /// <summary>
        /// These slider setters all go through Throttle. When Throttle returns false the command is
        /// sent here; otherwise the timer callback later sends the latest value.
        /// </summary>
        public void GroupDirectLevel(int level, GroupPage groupPage)
        {
            Message msg = new Message {
                Command = LumoCommand.GroupDirectLevel,
                Group = SafeUintToInt(groupPage.Destination),
                Data1 = level,
            };
            if (!Throttle(msg))
                SendCommand(msg);
        }

        public void GroupDirectProportion(int proportion, GroupPage groupPage)
        {
            Message msg = new Message
            {
                Command = LumoCommand.GroupDirectProprtion,
                Group = SafeUintToInt(groupPage.Destination),
                Data1 = proportion,
            };
            if (!Throttle(msg))
                SendCommand(msg);
        }

        public void GroupMireds(uint mireds, GroupPage groupPage)
        {
            Message msg = new Message
            {
                Command = LumoCommand.GroupMireds,
                Group = SafeUintToInt(groupPage.Destination),
                Data1 = mireds
            };
            if (!Throttle(msg))
                SendCommand(msg);
        }

        public void GroupXY(float x, float y, GroupPage groupPage)
        {
            Message msg = new Message
            {
                Command = LumoCommand.GroupXY,
                Group = SafeUintToInt(groupPage.Destination),
                Data1 = x,
                Data2 = y,
            };
            if (!Throttle(msg))
                SendCommand(msg);
        }

        /// <summary>
        /// Example: values arrive at 0, 30 and 60 ms. The first is sent at once and starts the 100
        /// ms timer, the 30 ms value is stored, and the 60 ms value replaces it. The callback near
        /// 100 ms sends the 60 ms value and returns to Stopped, so a value at 130 ms is again sent
        /// at once.
        /// </summary>
        private bool Throttle(Message msg)      // true if command was throttled, i.e. timer worker will send the command
        {
            // Throttle may be called from several threads.
            // This logic should send the current command if nothing has been sent in the last 
            // throttleTimerDelay msec, otherwise it is kept in 'throttledMsgToSend' until the last send
            // has been in for over that period 

            bool rc = true;     // Assume throttle is going to happen, i.e. timer worker callback will send the throttled command

            timerMutex.WaitOne();

            // If the last event on the timer was a repeat event, then we will be tied up in repeats so dispose of that
            // timer and set it up so the comms normally starts up again after this throttled delay.
            if (timerType == TimerType.Repeat) {
                commsRepeatTimer.Dispose();
                commsRepeatTimer = null;
                timerType = TimerType.Stopped;
            }

            if (timerType == TimerType.Stopped) {
                // Just go ahead and send it in this thread, and kick-off a timer for the next throttle period.
                rc = false;
                timerType = TimerType.Throttle;

                // The state passed here only needs to be non-null; the callback sends
                // throttledMsgToSend, not this message.
                commsRepeatTimer = new Timer(
                   CommsTimerCallback,
                   msg,
                   throttleTimerDelay,  // start timer after this delay
                   -1);                 // No further repeats, repeats under the control of this callback
            } else {
                // Keep msg, we will send it in the timer worker.
                throttledMsgToSend = msg;
            }

            timerMutex.ReleaseMutex();
            return rc;
        }

        /// <summary>
        /// Runs on a thread-pool thread and holds timerMutex throughout, so a send made here
        /// finishes before Throttle or the button handlers can change the timer state.
        /// </summary>
        private void CommsTimerCallback(object state)
        {
            Message msg = state as Message;
            if (msg != null) {
                timerMutex.WaitOne();

                switch (timerType) {
                    // Reached after ButtonUp, and the repeat chain ends here.
                    case TimerType.Stopped:
                        commsRepeatTimer.Dispose();
                        commsRepeatTimer = null;
                        break;
                    case TimerType.Repeat:
                        SendCommand(msg);
                        // We already plan to resend the command, but if the command takes a lot longer
                        // than repeatTimerDelay we don't want more messages than necessary, so to 
                        // guard against that we restart the timer now that the command has been sent:
                        commsRepeatTimer = new Timer(
                            CommsTimerCallback,
                            msg,
                            repeatTimerDelay,   // Send again after this many msec
                            -1);                // No further repeat, repeats under the control of this callback
                        break;
                    // Ends the throttle window: any held value goes out, and the next Throttle
                    // call sends immediately.
                    case TimerType.Throttle:
                        if (throttledMsgToSend != null) {
                            SendCommand(throttledMsgToSend);
                            throttledMsgToSend = null;
                        }
                        timerType = TimerType.Stopped;
                        // Don't keep any timers going, they start themselves on command input
                        break;
                }
                timerMutex.ReleaseMutex();
            }
        }

        //Parse a uint into a int
        private int SafeUintToInt(uint uintValue)
        {
            // Values above Int32.MaxValue fail to parse and are clamped: 42 gives 42, and
            // 3000000000 gives 2147483647.
            if (Int32.TryParse(uintValue.ToString(), out int intValue))
            {
                return intValue;
            }
            else
            {
                return Int32.MaxValue;
            }
        }
    }

}
