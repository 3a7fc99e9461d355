/*
 * Wraps a Routers discovery object in a three-state machine (idle, waiting for one workgroup,
 * listening for all workgroups) whose listening is limited by a one-second timer that re-arms
 * itself. Each listen method first forces Idle and then enters the requested state. Entering a
 * listening state starts the underlying listener and records the timeout as a count of ticks. On
 * each tick the code refreshes last-seen times, counts one tick down, re-arms or returns to Idle,
 * and raises a progress fraction. A workgroup reported by Routers also returns the machine to Idle
 * before it is passed on. Where both mutexes are needed, the state mutex is taken first and the
 * timeout mutex second.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

using SceneSet.Comms;
using SceneSet.PlatformHelpers;

namespace SceneSet.Droid.RouterDiscovery
{
    class RouterDisco
    {
        enum RouterDiscoState {
            Idle,
            ListeningForWorkgroup,
            ListeningForAllWorkgroups
        }

        /// <summary>
        /// Read by TransitionState and boxed into each new timer as its callback state. It starts
        /// at Idle, the enum's default value.
        /// </summary>
        RouterDiscoState state;

        /// <summary>
        /// A System.Threading.Mutex can be re-entered by the thread that owns it, so TimerCallback
        /// can hold it while the Stop methods it calls take it again.
        /// </summary>
        Mutex stateMutex = new Mutex();

        Routers Disco { get; set; }
        public event EventHandler<DiscoEventArgs> WorkgroupFoundEvent;
            
        public event EventHandler<double> WorkgroupsDiscoveryEvent;

        Timer timeoutTimer;
        Mutex timeoutMutex = new Mutex();

        /// <summary>
        /// Both counts are in one-second ticks. remainingTimeout drops by one per tick, while
        /// originalTimeout stays fixed so progress can be worked out.
        /// </summary>
        int originalTimeout;
        int remainingTimeout;

        public RouterDisco() {
            Disco = new Routers();
            if (Disco != null) {
                Disco.WorkgroupFoundEvent += Disco_WorkgroupFoundEvent;
            }
        }

        internal string GetLastHeardRouterIP(string workgroup, bool includeNonRealRouters) {
            string ip = null;

            if (Disco != null) {
                ip = Disco.GetLastHeardRouterIP(workgroup, includeNonRealRouters);
            }

            return ip;
        }

        /// <summary>
        /// Starts Routers listening and sets both counts to timeout. A timer is created only when
        /// none exists, so a call while a timer is running resets the count without adding a second
        /// timer. The first tick fires after 1000 ms and does not repeat by itself.
        /// </summary>
        internal void StartListener(int timeout) {
            if (Disco != null) {
                Disco.StartListening();

                timeoutMutex.WaitOne();

                originalTimeout = timeout;
                remainingTimeout = timeout;

                if (timeoutTimer == null) {
                    timeoutTimer = new Timer(TimerCallback, state, 1000, Timeout.Infinite);
                }

                timeoutMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Disposes the timer and zeroes the counts under the timeout mutex, so a tick that was
        /// already waiting on that mutex finds no timer.
        /// </summary>
        void StopListener() {
            timeoutMutex.WaitOne();

            if (timeoutTimer != null) {
                timeoutTimer.Dispose();
                timeoutTimer = null;
            }

            originalTimeout = 0;
            remainingTimeout = 0;

            if (Disco != null) {
                Disco.StopListening();
            }

            timeoutMutex.ReleaseMutex();
        }

        /// <summary>
        /// Any found workgroup, in either listening state, returns the machine to Idle and stops
        /// the timer before subscribers are told.
        /// </summary>
        private void Disco_WorkgroupFoundEvent(object sender, DiscoEventArgs e) {
            StopListeningForWorkgroup();

            WorkgroupFoundEvent?.Invoke(this, e);
        }

        private void FoundWorkgroup(string workgroup)
        {
            TransportLayer.Workgroup = workgroup;
        }

        /// <summary>
        /// Only Idle may move to a listening state, and a request from any other state is ignored.
        /// Moving to Idle undoes what the current state started, and changes nothing when the
        /// machine is already idle. data is the timeout in ticks.
        /// </summary>
        void TransitionState(RouterDiscoState newState, string workgroup, int data) {
            stateMutex.WaitOne();

            switch (newState) {
                case RouterDiscoState.ListeningForWorkgroup:
                    if (state == RouterDiscoState.Idle) {
                        state = newState;

                        StartListener(data);

                        if (Disco != null) {
                            Disco.StartWaitingForWorkgroup(workgroup);
                        }
                    }
                    break;

                case RouterDiscoState.ListeningForAllWorkgroups:
                    if (state == RouterDiscoState.Idle) {
                        state = newState;

                        StartListener(data);
                    }
                    break;

                case RouterDiscoState.Idle:
                    switch (state)
                    {
                        case RouterDiscoState.ListeningForWorkgroup:
                            if (Disco != null) {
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

                    state = RouterDiscoState.Idle;
                    break;
            }

            stateMutex.ReleaseMutex();
        }

        /// <summary>
        /// Forcing Idle first means the second transition is always accepted, so any earlier listen
        /// is restarted with the new workgroup and period.
        /// </summary>
        internal void ListenForWorkgroup(string workgroup, int listenPeriod) {
            TransitionState(RouterDiscoState.Idle, null, 0);
            TransitionState(RouterDiscoState.ListeningForWorkgroup, workgroup, listenPeriod);
        }

        internal void StopListeningForWorkgroup() {
            TransitionState(RouterDiscoState.Idle, null, 0);
        }

        internal void ListenForAllWorkgroups(int listenPeriod) {
            TransitionState(RouterDiscoState.Idle, null, 0);
            TransitionState(RouterDiscoState.ListeningForAllWorkgroups, null, listenPeriod);
        }

        internal void StopListeningForAllWorkgroups() {
            TransitionState(RouterDiscoState.Idle, null, 0);
        }

        /// <summary>
        /// Here state is the boxed value passed when the timer was created, not the field. It is
        /// handed on to each re-armed timer.
        /// </summary>
        private void TimerCallback(Object state)
        {
            // The workgroups' mutex is taken before the state mutex, and the state mutex before the timeout mutex,
            // in the order that a heard workgroup and the listen and stop methods take them.
            if (Disco != null) {
                Disco.ForceWorkgroupsLastSeenUpdate();
            }

            stateMutex.WaitOne();
            timeoutMutex.WaitOne();

            if (timeoutTimer != null) {
                timeoutTimer.Dispose();
                timeoutTimer = null;
            }

            // The guard keeps a zero count from going negative.
            if (remainingTimeout > 0) {
                remainingTimeout--;
            }

            // Example: with a timeout of 3, the third tick brings the count to 0. Instead of
            // re-arming, it stops the listen that matches the state the timer was created with.
            if (remainingTimeout > 0) {
                // Restart the timer.
                timeoutTimer = new Timer(TimerCallback, state, 1000, Timeout.Infinite);
            } else {
                // Transition back to Idle.
                switch ((RouterDiscoState)state) {
                    case RouterDiscoState.ListeningForWorkgroup:
                        StopListeningForWorkgroup();
                        break;

                    case RouterDiscoState.ListeningForAllWorkgroups:
                        StopListeningForAllWorkgroups();
                        break;
                }
            }

            // Example: originalTimeout 10 and remainingTimeout 7 give (10 - 7) / 10 = 0.3. An
            // original of zero gives 0 instead of dividing by zero.
            double timeoutPercentageComplete = 0;
            if (originalTimeout != 0) {
                timeoutPercentageComplete = (double)(originalTimeout - remainingTimeout) / (double)originalTimeout;
            }

            WorkgroupsDiscoveryEvent?.Invoke(this, timeoutPercentageComplete);

            timeoutMutex.ReleaseMutex();
            stateMutex.ReleaseMutex();
        }

        internal ObservableCollection<Workgroup> GetWorkgroups() {
            ObservableCollection<Workgroup> workgroups = null;

            if (Disco != null) {
                workgroups = Disco.Workgroups;
            }

            return workgroups;
        }

        /// <summary>
        /// Returns an empty list, not null, when there is no Routers object.
        /// </summary>
        public List<string> GetWorkgroupRouterList(string workgroup, bool includeNonRealRouters) {
            List<string> workgroupRouters = new List<string>();

            if (Disco != null)
            {
                List<Router> routers = Disco.GetWorkgroupRouters(workgroup, includeNonRealRouters);

                foreach (Router router in routers)
                {
                    workgroupRouters.Add(router.IPAddress);
                }
            }

            return workgroupRouters;
        }
    }
}
