/*
 * Represents one lighting group found during discovery. It holds the group's number, a name taken
 * from the reply to its QueryDescriptionGroup, and a scene-number-to-name map that ObdaLioComms
 * fills through AddSceneName. Discover sends the query and marks the group Discovering.
 * ObdaLioReply then either stores the name, marks the group Discovered and raises GroupDiscovered
 * with the replying address, or resets the group to Undiscovered. The scene map is guarded by
 * scenesMutex.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using SceneSet.Droid.ObdaLio;

namespace SceneSet.Droid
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
    };


    class ObdaLioGroup: IObdaLioReceiver
    {
        public enum States
        {
            Undiscovered,
            Discovering,
            Discovered
        }

        public event EventHandler<GroupDiscoveredEventArgs>? GroupDiscovered;

        States state;
        public States State { get { return state; } }    
        int number;
        public int Number
        {
            get { return number; }
            private set { number = value; }
        }
        string? name;
        public string? Name
        {
            get { return name; }
            private set { name = value; }
        }

        ObdaLio? obdaLio = null;
        IPAddress? ipAddress = null;
        /// <summary>
        /// Keyed by scene number; each access in this class takes scenesMutex.
        /// </summary>
        Dictionary<int,string> scenes = new Dictionary<int,string>();
        Mutex scenesMutex = new Mutex();
        DateTime queryTime;


        public ObdaLioGroup(ObdaLio obdaLio, IPAddress ipAddress, int groupNumber)
        {
            this.obdaLio = obdaLio;
            this.ipAddress = ipAddress;
            number = groupNumber;
        }


        /// <summary>
        /// A scene number that is already present makes Dictionary.Add throw; the exception is
        /// swallowed, so the first name stays. The finally block releases the mutex on both paths.
        /// </summary>
        internal void AddSceneName(int SceneNo, string SceneGroupName)
        {
            try
            {
                scenesMutex.WaitOne();
                scenes.Add(SceneNo, SceneGroupName);
            }
            catch(Exception)
            {
            }
            finally
            {
                scenesMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns null when the scene number is absent.
        /// </summary>
        public string? GetSceneName(int sceneNo)
        {
            scenesMutex.WaitOne();
            string? sceneName;
            scenes.TryGetValue(sceneNo, out sceneName);
            scenesMutex.ReleaseMutex();
            return sceneName;
        }

        // pass-in list to be initailised then that's returned
        public bool GetSceneNames(ref Dictionary<int,string> scenesList)
        {
            // Copies into the caller's dictionary and overwrites its entries with the same key;
            // returns false if the caller passes null.
            if (scenesList != null && scenes != null)
            { 
                scenesMutex.WaitOne();
                foreach (var scene in scenes)
                {
                    scenesList[scene.Key] = scene.Value;
                }
                scenesMutex.ReleaseMutex();
                return true;
            }
            return false;
        }


        /// <summary>
        /// Returns false and sends nothing when there is no link or address, when a query is
        /// already pending, or when the number is outside 1–16383.
        /// </summary>
        public bool Discover()
        {
            if (obdaLio != null && ipAddress != null && state != States.Discovering && number > 0 && number < 16384)
            {
                queryTime = DateTime.Now;
                obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.QueryDescriptionGroup, number, 0, 0, 0, 0, 0, 0, 0, 0), false, ipAddress);
                state = States.Discovering;
                return true;
            }
            return false;
        }


        /// <summary>
        /// A reply without error that has reply text becomes the group's name; any other reply sets
        /// the state back to Undiscovered and raises no event.
        /// </summary>
        public void ObdaLioReply(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser)
        {
            if (ReplyParser != null && ReplyParser != null && ReplyParser.MessageError == TargetedMessage.MessageError.NoError && ReplyParser.ReplyText != null)
            {
                Name = ReplyParser.ReplyText;
                state = States.Discovered;
                if (GroupDiscovered != null)
                {
                    GroupDiscovered(this, new GroupDiscoveredEventArgs(number, ipAddress));
                }
            }
            else
            {
                state = States.Undiscovered;
            }
        }

    }
}
