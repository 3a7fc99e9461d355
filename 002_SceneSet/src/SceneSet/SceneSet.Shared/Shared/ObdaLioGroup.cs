/*
 * Tracks one lighting group on a router. Discover sends a description query for the group number
 * to one router address and marks the group Discovering. The reply handler stores the returned
 * text as the group name, marks the group Discovered and raises GroupDiscovered, or sets it back
 * to Undiscovered on an error reply. Scene names for the group arrive separately through
 * AddSceneName and are kept in a dictionary guarded by a mutex.
 */
using ObdaLio;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace SceneSet.Shared
{
    public class GroupDiscoveredEventArgs : EventArgs
    {
        public GroupDiscoveredEventArgs(int groupNumber, IPAddress ipAddress)
        {
            GroupNumber = groupNumber;
            IPAddress = ipAddress;
        }
        public int GroupNumber { get; private set; }
        public IPAddress IPAddress { get; private set; }
    }

    class ObdaLioGroup : ObdaLio.IObdaLioReceiver
    {

        public enum States
        {
            Undiscovered,
            Discovering,
            Discovered
        }

        private States state;

        public States State
        {
            get { return state; }
        }

        private int number;
        public int Number
        {
            get { return number; }
            private set { number = value; }
        }
        private String name;
        public String Name
        {
            get { return name; }
            private set { name = value; }
        }

        private ObdaLio.ObdaLio obdaLio;
        private IPAddress ipAddress;
        private DateTime queryTime;

        /// <summary>
        /// Maps scene number to scene name; it is read and written only while scenesMutex is held.
        /// </summary>
        private Dictionary<int, String> scenes = new Dictionary<int, String>();
        private readonly Mutex scenesMutex = new Mutex();

        public event EventHandler<GroupDiscoveredEventArgs> GroupDiscovered;

        public ObdaLioGroup(ObdaLio.ObdaLio obdaLio, IPAddress ipAddress, int groupNumber)
        {
            this.obdaLio = obdaLio;
            this.ipAddress = ipAddress;
            this.number = groupNumber;
        }

        /// <summary>
        /// A scene number that is already present makes Dictionary.Add throw, and the exception is
        /// swallowed, so the first name stored for that number stays and later ones are dropped.
        /// The finally block releases the mutex on both paths.
        /// </summary>
        internal void AddSceneName(int SceneNo, string SceneGroupName)
        {
            try {
                scenesMutex.WaitOne();
                scenes.Add(SceneNo, SceneGroupName);
            } catch (Exception) {
            } finally {
                scenesMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns null for an unknown scene number, because TryGetValue leaves the out value at
        /// its default.
        /// </summary>
        public string GetSceneName(int sceneNo)
        {
            scenesMutex.WaitOne();
            scenes.TryGetValue(sceneNo, out string name);
            scenesMutex.ReleaseMutex();
            return name;
        }

        /// <summary>
        /// Merges rather than replaces: each stored scene overwrites any entry with the same key in
        /// scenesList, and the caller's other entries are kept. Returns false and changes nothing
        /// when scenesList is null.
        /// </summary>
        public bool GetSceneNames(ref Dictionary<int, string> scenesList)
        {
            if (scenesList != null && scenes != null) {
                scenesMutex.WaitOne();
                foreach (KeyValuePair<int, string> kvp in scenes) {
                    scenesList[kvp.Key] = kvp.Value;
                }
                scenesMutex.ReleaseMutex();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts group numbers 1 to 16383 only, and refuses while a query is still outstanding.
        /// Two calls before a reply therefore send one query. Any reply with a parser moves the
        /// state out of Discovering and allows a new query.
        /// </summary>
        public bool Discover()
        {
            if (obdaLio != null && ipAddress != null &&
                state != States.Discovering && number > 0 && number < 16384) {
                queryTime = DateTime.Now;
                obdaLio.SendCommand(
                    this,
                    ObdaLioCommand.CommandFromIndex(
                        ObdaLioCommand.ObdaLioCommandIndex.QueryDescriptionGroup,
                        number, 0, 0, 0, 0, 0, 0, 0, 0, ""),
                    false,
                    ipAddress);
                state = States.Discovering;
                return true;
            }
            return false;
        }

        public void ObdaLioReply(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser)
        {
            // A null parser leaves the state unchanged, so the group stays Discovering.
            if (ReplyParser != null) {
                // A successful reply with no text counts as a failure and resets the group to
                // Undiscovered.
                if (ReplyParser.MessageError == TargetedMessage.MessageError.Success && ReplyParser != null && ReplyParser.ReplyText != null) {
                    Name = ReplyParser.ReplyText;
                    state = States.Discovered;
                    if (GroupDiscovered != null) {
                        GroupDiscovered(this, new GroupDiscoveredEventArgs(number, ipAddress));
                    }
                } else {
                    state = States.Undiscovered;
                }
            }
        }

    }
}
