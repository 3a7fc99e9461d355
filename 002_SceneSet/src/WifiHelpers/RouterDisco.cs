using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using SceneSet.Discovery;
using SceneSet.Comms;

namespace SceneSet.Shared.RouterDiscovery
{
    /// <summary>
    /// Puts a three-state machine over Routers. Listening can start only from Idle and is bounded
    /// by a countdown of one-second ticks.
    /// </summary>
    class RouterDisco
    {
        enum RouterDiscoState { Idle, ListeningForWorkgroup, ListeningForAllWorkgroups }

        /// <summary>
        /// Current discovery state of this object
        /// </summary>
        RouterDiscoState state;
        /// <summary>
        /// Current discovery state mutex.
        /// </summary>
        Mutex stateMutex = new Mutex();

        /// <summary>
        /// Timeout timer provides remote device discovery watchdog with feedback
        /// mechanism so progress bar events may be raised to notify the UI.
        /// </summary>
        Timer timeoutTimer;
        /// <summary>
        /// Timeout timer mutex.
        /// </summary>
        Mutex timeoutMutex = new Mutex();
        /// <summary>
        /// Time in seconds that was designated to close this discovery session.
        /// </summary>
        int originalTimeout;
        /// <summary>
        /// Remaining time in seconds during this discovery session.
        /// </summary>
        int remainingTimeout;

        /// <summary>
        /// Remote device discovery service.
        /// </summary>
        Routers Disco { get; set; }

        /// <summary>
        /// Raised when a router announcing the awaited workgroup name has been heard.
        /// </summary>
        public event EventHandler<DiscoEventArgs> WorkgroupFoundEvent;
        /// <summary>
        /// Raised upon each timer tick when in progress of seeking master(s), so that UI may update their
        /// visual feedback to the user and not mistakenly assume that this delay time is not working.
        /// </summary>
        public event EventHandler<double> WorkgroupsDiscoveryEvent;

        /// <summary>
        /// Constructor for this class, which is essentially and mostly a helper class for the transport layer, facilitating UDP listening getting done
        /// and watchdog timer firing.  Creates the Routers object that carries out discovery exchanges with the routers on the network.
        /// </summary>
        public RouterDisco()
        {
            Disco = new Routers();
            if (Disco != null)
            {
                Disco.WorkgroupFoundEvent += Disco_WorkgroupFoundEvent;
            }            
        }

        /// <summary>
        /// Request IP address of a router with specified workgroup name.  If there are no routers with the specified name,
        /// null is returned.  If there are multiple routers with the specified workgroup name, the IP address of the router most recently heard from
        /// is returned.
        /// </summary>
        /// <param name="workgroup">Workgroup name.</param>
        /// <param name="includeNonRealRouters">Whether dummy routers are included.</param>
        /// <returns>IP address or null.</returns>
        internal string GetLastHeardRouterIP(string workgroup, bool includeNonRealRouters)
        {
            if (Disco != null)
            {
                return Disco.GetLastHeardRouterIP(workgroup, includeNonRealRouters);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Start Listening for Remote Devices and start the timeout timer.
        /// </summary>
        internal void StartListener(int timeout)
        {
            if (Disco != null)
            {
                Disco.StartListening();

                // timeoutMutex guards the timer and both counters. The timer is one-shot: it fires
                // after 1 s and each callback schedules the next tick.
                timeoutMutex.WaitOne();
                originalTimeout = timeout;
                remainingTimeout = timeout;
                // A timer that is already running is kept, but the counters are reset, so the
                // countdown starts again from the new timeout.
                if (timeoutTimer == null)
                {
                    // TransitionState has already set the state field to the new listening state.
                    // The timer carries that value so the callback knows which Stop method to call
                    // at zero.
                    timeoutTimer = new Timer(TimerCallback, state, 1000, Timeout.Infinite);
                }                
                timeoutMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Stop Listening for Remote Devices called with at least one of following reasons:
        ///     1. The awaited workgroup has been heard.
        ///     2. Remaining time of the last timeout timer has elapsed.
        /// </summary>
        private void StopListener()
        {
            timeoutMutex.WaitOne();
            if (timeoutTimer != null)
            {
                timeoutTimer.Dispose();
                timeoutTimer = null;
            }
            // Zeroing the counters means a tick that is already queued will not reschedule.
            originalTimeout = 0;
            remainingTimeout = 0;

            if (Disco != null)
            {
                Disco.StopListening();
            }
            timeoutMutex.ReleaseMutex();
        }

        // Callback from the Routers object that is awaiting the
        // work group that was entered by the user.
        private void Disco_WorkgroupFoundEvent(object sender, DiscoEventArgs e)
        {
            StopListeningForWorkgroup(); // Cancels remaining timeouts, calls StopListener, etc.               

            // Raised after the return to Idle, so a handler can start a new Listen call and have
            // it accepted.
            if (WorkgroupFoundEvent != null)
            {
                WorkgroupFoundEvent(this, e);
            }
        }

        private void FoundWorkgroup(string workgroup)
        {
            Comms.TransportLayer.Workgroup = workgroup;
        }

        /// <summary>
        /// Transition from one discovery state to another.  A listening state can only be entered from idle,
        /// and discovery listening state can always be cancelled to idle.
        /// </summary>
        /// <param name="newState">Target Discovery State</param>
        /// <param name="workgroup">Workgroup or <c>null</c>.</param>
        /// <param name="data">Listening Time.</param>
        private void TransitionState(RouterDiscoState newState, string workgroup, int data)
        {
            // Mutex ownership is per thread and can be re-entered. TimerCallback already holds
            // this mutex and can still reach here through the Stop methods.
            stateMutex.WaitOne();
            switch (newState)
            {
                case RouterDiscoState.ListeningForWorkgroup:                    
                    switch (state)
                    {
                        case RouterDiscoState.Idle:                            
                            // The state is set before StartListener so that the timer captures the
                            // new listening state.
                            state = newState;
                            StartListener(data);
                            if (Disco != null)
                            {
                                Disco.StartWaitingForWorkgroup(workgroup);
                            }
                            break;

                        // Requests made while not Idle are ignored. The Listen methods move to
                        // Idle first to avoid this.
                        default:
                            break;
                    }
                    break;

                case RouterDiscoState.ListeningForAllWorkgroups:
                    switch (state)
                    {
                        case RouterDiscoState.Idle:                            
                            state = newState;
                            StartListener(data);
                            break;

                        default:
                            break;
                    }
                    break;

                case RouterDiscoState.Idle:
                    switch (state)
                    {
                        case RouterDiscoState.ListeningForWorkgroup:
                            if (Disco != null)
                            {
                                Disco.StopWaitingForWorkgroup();
                                StopListener();
                            }
                            break;
                        case RouterDiscoState.ListeningForAllWorkgroups:
                            StopListener();
                            break;

                        default:
                            break;
                    }                    
                    // Idle is reachable from every state. Starting from Idle, nothing is stopped.
                    state = RouterDiscoState.Idle;                    
                    break;
            }
            stateMutex.ReleaseMutex();
        }

        /// <summary>
        /// Listen for the specified workgroup during the specified listen period.
        /// </summary>
        /// <param name="workgroup">Workgroup name.</param>
        /// <param name="listenPeriod">Listening time in seconds.</param>
        internal void ListenForWorkgroup(string workgroup, int listenPeriod)
        {
            // Forcing Idle first ends any running session, so the listening transition that
            // follows is always accepted.
            TransitionState(RouterDiscoState.Idle, null, 0);
            TransitionState(RouterDiscoState.ListeningForWorkgroup, workgroup, listenPeriod);            
        }

        internal void StopListeningForWorkgroup()
        {
            // Any transition to Idle ends whichever listening mode is active, so this also stops
            // an all-workgroups session.
            TransitionState(RouterDiscoState.Idle, null, 0);
        }

        /// <summary>
        /// Listen for all workgroups during the specified listen period.
        /// </summary>
        /// <param name="listenPeriod">Listening time in seconds.</param>
        internal void ListenForAllWorkgroups(int listenPeriod)
        {
            TransitionState(RouterDiscoState.Idle, null, 0);
            TransitionState(RouterDiscoState.ListeningForAllWorkgroups, null, listenPeriod);
        }

        internal void StopListeningForAllWorkgroups()
        {
            TransitionState(RouterDiscoState.Idle, null, 0);
        }

        /// <summary>
        /// Executes every 1 second until timeout remaining value hits 0.
        /// </summary>
        /// <param name="state">Discovery state the timer was started in.</param>
        private void TimerCallback(Object state)
        {            
            // The workgroups' mutex is taken before the state mutex, and the state mutex before the timeout mutex,
            // in the order that a heard workgroup and the Listen and Stop methods take them.
            if (Disco != null)
            {
                Disco.ForceWorkgroupsLastSeenUpdate();
            }
            stateMutex.WaitOne();
            timeoutMutex.WaitOne();            
            // A tick already queued when listening was stopped finds no timer.
            if (timeoutTimer != null)
            {
                timeoutTimer.Dispose();
                timeoutTimer = null;
            }
            // Keeps the counter from going below zero when a tick arrives after a stop.
            if (remainingTimeout > 0)
            {
                remainingTimeout--;
            }
            if (remainingTimeout > 0)
            {
                // Passes on the parameter rather than the field, so every tick in the session
                // keeps the listening state the timer started with.
                timeoutTimer = new Timer(TimerCallback, state, 1000, Timeout.Infinite);
            }
            else
            {
                // A stale tick after a stop reaches this point too. Its Stop call finds the state
                // already Idle and does nothing.
                switch ((RouterDiscoState)state)
                {
                    case RouterDiscoState.ListeningForWorkgroup:
                        StopListeningForWorkgroup();                        
                        break;

                    case RouterDiscoState.ListeningForAllWorkgroups:
                        StopListeningForAllWorkgroups();
                        break;
                }
            }

            double timeoutProgress = 0;
            if (originalTimeout != 0)
            {
                // For example, with a 10 s timeout, after 3 ticks remaining is 7 and progress is
                // 0.3.
                timeoutProgress = (double)(originalTimeout - remainingTimeout) / originalTimeout;
            }            

            if (WorkgroupsDiscoveryEvent != null)
            {
                // Raised on the timer thread while both the state and timeout mutexes are held.
                WorkgroupsDiscoveryEvent(this, timeoutProgress);
            }           
            
            timeoutMutex.ReleaseMutex();
            stateMutex.ReleaseMutex();
        }

        internal ObservableCollection<SceneSet.PlatformHelpers.Workgroup> GetWorkgroups()
        {
            if (Disco != null)
            {
                // This is the live collection that Routers updates, not a copy.
                return Disco.Workgroups;
            }
            else
            {
                return null;
            }
        }

        public List<string> GetWorkgroupRouterList(string workgroup, bool includeNonRealRouters)
        {
            List<string> routerIpAddresses = new List<string>();
            if (Disco != null)
            {
                // Ordered with the most recently heard router first.
                List<Router> routers = Disco.GetWorkgroupRouters(workgroup, includeNonRealRouters); // Derived from UDP Listener
                foreach (Router router in routers)
                {
                    routerIpAddresses.Add(router.IPAddress);
                }
            }
            return routerIpAddresses;
        }

    }
}
