using System;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace SceneSet.Comms
{
    /// <summary>
    /// Chooses how a lighting command is paced: sent once, repeated every 20 ms until released, or
    /// throttled so a burst collapses to the latest message.
    /// </summary>
    public class TransportLayer
    {
        /// <summary>
        /// Both intervals are in milliseconds. TimerCallback tells repeat mode from throttle mode
        /// only by comparing timerInterval with these values, so the two must stay different.
        /// </summary>
        private const int repeatTimerDelay = 20;
        private const int throttleTimerDelay = 15;

        #region Members
        private static string workgroup = null;
        private static string forceIP = null;

        private static string lastHeardRouterIP = null;
        private static DateTime lastHeardRouterTime;
        public static bool RouterValidated
        {
            get
            {
                return routerValidated;
            }
            set
            {
                routerValidated = value;
            }
        }
        #endregion

        #region Throttle Timer Functions

        static private Message currentMsg = new Message() { Command = LumoCommand.GroupRaiseLevel, Group = 0, Data1 = 0, Data2 = 0, Data3 = 0 };
        static private bool throttledCommandPending = false;

        static private int timerInterval;
        static private int timerGeneration;
        static private void StartTimer(int msInterval)
        {
            timerInterval = msInterval;
            var ts = new TimeSpan(0, 0, 0, 0, msInterval);
            timerRunning = true;
            //a timer started before this one stops at its next tick, even though the flag it was stopped with is set again...
            int generation = ++timerGeneration;
            // The && short-circuits, so a superseded timer never reaches TimerCallback. It returns
            // false and ends at its next tick.
            Device.StartTimer(ts, () => generation == timerGeneration && TimerCallback());
        }

        static private void StopTimer()
        {
            timerRunning = false;
        }

        /// <summary>
        /// Returning true keeps the Device timer running. In repeat mode it resends currentMsg
        /// every tick until timerRunning is cleared. In throttle mode it fires once, sends the
        /// latest pending message if there is one, then stops.
        /// </summary>
        static private bool TimerCallback()
        {
            if (timerRunning)
            {
                if (timerInterval == repeatTimerDelay)
                {
                    Task.Run(() => SendCommandToTransportAsync(currentMsg));
                    
                    timerRunning = true;

                    return true;
                }
                else
                {
                    if (throttledCommandPending)
                    {
                        throttledCommandPending = false;
                        Task.Run(() => SendCommandToTransportAsync(currentMsg));
                    }

                    timerRunning = false;
                    return false;
                }
            }
            timerRunning = false;
            return false;
        }


        #endregion

        #region Set/Get Members
        public static string Workgroup
        {
            set
            {
                workgroup = value;
            }
        }
        public static string ForceIP
        {
            get
            {
                return forceIP;
            }

            set
            {
                forceIP = value;
            }
        }

        public enum LumoCommandType
        {
            OneShot,
            Repeated, 
            Throttled
        }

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
            GroupDirectLevelXY
        }

        public enum TransportType
        {
            ObdaLio,
            BlueTooth
        }

        public static TransportType Transport
        {
            set
            {
                transport = value;
            }
        }

        public class Message
        {
            public LumoCommand Command { get; set; }
            public int Group { get; set; }
            public float Data1 { get; set; }
            public float Data2 { get; set; }
            public float Data3 { get; set; }

            /// <summary>
            /// Uses exact float equality on all fields. The Repeated path relies on this to spot a
            /// second request for the same command.
            /// </summary>
            public bool Compare(Message compMsg)
            {
                if ((this.Command == compMsg.Command) &&
                    (this.Group == compMsg.Group) &&
                    (this.Data1 == compMsg.Data1) &&
                    (this.Data2 == compMsg.Data2) &&
                    (this.Data3 == compMsg.Data3))
                {
                    return true;
                }
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Runs synchronously despite its name. Returns true only when msg was sent at once. It
        /// returns false when the transport is not validated, when msg was stored for a later tick,
        /// or when it stopped a repeat.
        /// </summary>
        static public bool SendCommandAsync(LumoCommandType type, Message msg)
        {
            if (!ValidateTransport())
            {
                return false;
            }
            switch (type)
            {
                case LumoCommandType.OneShot:
                    return SendCommandToTransportAsync(msg);
                case LumoCommandType.Repeated:
                    //reset timer if the timer is currently throttling commands...
                    if (timerInterval != repeatTimerDelay)
                    {
                        // Switching modes cancels the other mode's timer. The StartTimer below
                        // then replaces it through the generation counter.
                        timerRunning = false;
                    }

                    //if there's no pending command, then stash this msg, send it, and kick off the timer...
                    if (!timerRunning)
                    {
                        currentMsg = msg;
                        SendCommandToTransportAsync(msg);
                        StartTimer(repeatTimerDelay);
                        return true;
                    }
                    //a repeated command is already pending... there are two paths at this point...
                    //1) its the same command, so we just let the timer finish without re-sending...
                    if (currentMsg.Compare(msg))
                    {
                        // Clearing the flag makes the next tick return false. A second identical
                        // Repeated request therefore stops the repetition.
                        timerRunning = false;
                        return false;
                    }
                    else
                    {
                        //its a different repeart command, so update our stashed msg... the repeating thread will start sending
                        //the new command when the time is appropriate...
                        currentMsg = msg;
                    }
                    break;
                case LumoCommandType.Throttled:
                    //reset timer if the timer is currently throttling repeated commands...
                    if (timerInterval != throttleTimerDelay)
                    {
                        timerRunning = false;
                    }

                    if (!timerRunning)
                    {
                        SendCommandToTransportAsync(msg);
                        StartTimer(throttleTimerDelay);
                        return true;
                    }
                    else
                    {
                        // Only the newest throttled message survives. Earlier ones that arrive
                        // within the same 15 ms window are overwritten.
                        currentMsg = msg;
                        throttledCommandPending = true;
                        return false;
                    }
            }
            return false;
        }
        #region internal methhods

        /// <summary>
        /// For ObdaLio this decides whether the router address must be looked up again: for every
        /// scene recall, for the first send, and when more than 5 seconds have passed since the
        /// last recorded send. A non-empty ForceIP replaces the lookup. Returns false on every
        /// path.
        /// </summary>
        static private bool SendCommandToTransportAsync(Message msg)
        {
            switch (transport)
            {
                case TransportType.ObdaLio:
                    {
                        var sendingTime = DateTime.Now;
                        bool doBroadcast = false;

                        // Ignore "routing" scene commands - so we don't kill our route information...
                        if ((msg.Command == LumoCommand.GroupRecallScene) || (msg.Command == LumoCommand.GroupRecallSceneCL))
                        {
                            doBroadcast = true;
                        }

                        //If we haven't made a dicision about brodcasting yet, and this is the first command we're sending...
                        else if (lastHeardRouterIP == null)
                        {
                            doBroadcast = true;
                        }

                        else
                        {
                            //if we still haven't made a decision, then check if we haven't heard a heartbeat from the router for longer than the 
                            //router heatbeat interval... in this case, the router has been shuffled off to the great dialup in the sky...
                            if ((sendingTime - lastHeardRouterTime).TotalSeconds > 5)
                            {
                                doBroadcast = true;
                            }
                        }

                        //if required, look up the router address...
                        if (doBroadcast)
                        {
                            if (string.IsNullOrEmpty(ForceIP))
                            {
                                if (App.commsController != null)
                                {
                                    lastHeardRouterIP = App.commsController.GetLastHeardRouterIP(workgroup, true);
                                }
                            }
                            else
                            {
                                lastHeardRouterIP = ForceIP;
                            }
                        }

                        //if we have an IP address available, record the time of this send...
                        if (lastHeardRouterIP != null)
                        {
                            // Steady sending keeps renewing this time, so the cached address is
                            // reused until a 5 second gap occurs.
                            lastHeardRouterTime = sendingTime;
                        }
                        
                    }
                    break;
                case TransportType.BlueTooth:
                    {

                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// The checks run in this order: a forced IP skips both the router validation and the
        /// workgroup check.
        /// </summary>
        private static bool ValidateTransport()
        {
            switch (transport)
            {
                case (TransportType.ObdaLio):

                    //first - if the IP address is forced, then we just assume it to be correct...
                    if (!string.IsNullOrEmpty(forceIP))
                    {
                        return true;
                    }

                    //next check that we have connected to a real router (via the connect command on app start)...
                    if (RouterValidated == false)
                    {
                        return false;
                    }

                    //check that we have a workgroup defined
                    if (workgroup != null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case (TransportType.BlueTooth):
                default:
                    //bluetooth is not usable as a transport here
                    return false;
            }
        }
        #endregion

        static private TransportType transport = TransportType.ObdaLio;
        static private bool routerValidated = false;
        static private bool timerRunning = false;

        /// <summary>
        /// Clearing the flag lets any pending timer stop at its next tick, before the socket is
        /// released.
        /// </summary>
        public static void Dispose()
        {
            try
            {
                timerRunning = false;

                ObdaLio.Dispose();

            }
            catch(Exception)
            { 
            }
        }
    }
}
