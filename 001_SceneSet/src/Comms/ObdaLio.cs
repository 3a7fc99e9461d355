/*
 * Sends lighting commands as text to a router over one shared TCP connection on port 50000.
 * SendCommandAsync turns a TransportLayer.Message into a command string with GetCommandString,
 * then calls MakeConnectionAsync first if there is no socket, the socket points at another
 * address, or it has been idle for more than 20 seconds. It then writes the command with
 * WriteToStream, and if that fails it reconnects and writes once more. The shared socket,
 * lastAccess and makingConnection are kept across calls, and any send made while makingConnection
 * is set returns false.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SceneSet.Comms
{
    public static class ObdaLio
    {
        #region Members
        /// <summary>
        /// Every connection, including reconnects, uses this port.
        /// </summary>
        private static readonly int portNum = 50000;

        /// <summary>
        /// In each template, {0} takes the group and any later placeholders take the message's Data
        /// values in order; every command starts with '&gt;' and ends with '#'.
        /// </summary>
        private static readonly string groupRecallScene = ">V:2,C:11,K:0,G:{0},S:{1},B:{2},F:200#";
        private static readonly string groupRecallSceneCL = ">V:2,C:11,K:1,G:{0},S:{1},B:{2},F:200#";
        private static readonly string groupDirectLevel = ">V:2,C:13,G:{0},L:{1},F:15#";
        private static readonly string groupRaiseLevel = ">V:2,C:17,G:{0},P:{1},F:15#";
        private static readonly string groupLowerLevel = ">V:2,C:17,G:{0},P:{1},F:15#";
        private static readonly string groupDirectProprtion = ">V:2,C:15,G:{0},P:{1},F:15#";
        private static readonly string groupMireds = ">V:2,C:13,G:{0},M:{1},F:15#";
        private static readonly string groupDirectLevelMireds = ">V:2,C:13,G:{0},L:{1},M:{2},F:15#";
        /// <summary>
        /// In the XY forms, the CX and CY fields are separated by ';' rather than ','.
        /// </summary>
        private static readonly string groupXY = ">V:2,C:13,G:{0},CX:{1};CY:{2},F:15#";
        private static readonly string groupDirectLevelXY = ">V:2,C:13,G:{0},L:{1},CX:{2};CY:{3},F:15#";

        /// <summary>
        /// Each reconnect replaces this socket, and Dispose sets it back to null.
        /// </summary>
        private static TcpClient commsSocket = null;
        /// <summary>
        /// SendCommandAsync sets this before calling MakeConnectionAsync, and MakeConnectionAsync
        /// clears it on every path. While it is true, WriteToStream and SendCommandAsync return
        /// false.
        /// </summary>
        private static bool makingConnection = false;
        /// <summary>
        /// Starts at the time of type initialisation. A first send within 20 seconds therefore
        /// reconnects only because commsSocket is null, not because of the idle check.
        /// </summary>
        private static DateTime lastAccess = DateTime.Now;
        #endregion

        #region Internal Methods
        private static string GetCommandString(TransportLayer.Message msg)
        {
            // The invariant culture keeps '.' as the decimal mark, so a Data1 of 0.5 is sent as
            // "0.5" even on devices whose locale would format it as "0,5".
            var culture = CultureInfo.InvariantCulture;
            switch (msg.Command)
            {
                case TransportLayer.LumoCommand.GroupRecallScene:
                    // For example, group 3 with Data1 5 and Data2 0 formats as
                    // ">V:2,C:11,K:0,G:3,S:5,B:0,F:200#".
                    return string.Format(culture, groupRecallScene, msg.Group, msg.Data1, msg.Data2);
                case TransportLayer.LumoCommand.GroupRecallSceneCL:
                    return string.Format(culture, groupRecallSceneCL, msg.Group, msg.Data1, msg.Data2);
                case TransportLayer.LumoCommand.GroupDirectLevel:
                    return string.Format(culture, groupDirectLevel, msg.Group, msg.Data1);
                case TransportLayer.LumoCommand.GroupRaiseLevel:
                    return string.Format(culture, groupRaiseLevel, msg.Group, msg.Data1);
                case TransportLayer.LumoCommand.GroupLowerLevel:
                    return string.Format(culture, groupLowerLevel, msg.Group, msg.Data1);
                case TransportLayer.LumoCommand.GroupDirectProprtion:
                    return string.Format(culture, groupDirectProprtion, msg.Group, msg.Data1);
                case TransportLayer.LumoCommand.GroupMireds:
                    return string.Format(culture, groupMireds, msg.Group, msg.Data1);
                case TransportLayer.LumoCommand.GroupDirectLevelMireds:
                    return string.Format(culture, groupDirectLevelMireds, msg.Group, msg.Data1, msg.Data2);
                case TransportLayer.LumoCommand.GroupXY:
                    {
                        double x = msg.Data1;
                        double y = msg.Data2;
                        return string.Format(culture, groupXY, msg.Group, x, y);
                    }
                case TransportLayer.LumoCommand.GroupDirectLevelXY:
                    {
                        // In the level-plus-XY form, Data1 is the level and the coordinates come
                        // from Data2 and Data3.
                        double x = msg.Data2;
                        double y = msg.Data3;
                        return string.Format(culture, groupDirectLevelXY, msg.Group, msg.Data1, x, y);
                    }
                default:
                    return string.Format(culture, groupRecallScene, msg.Group, msg.Data1);
            }
        }

        /// <summary>
        /// Closes any existing socket, ignoring errors, and opens a new one to ipAddress. Returns
        /// true only if the connect succeeds. If the connect fails, commsSocket is left as the new,
        /// unconnected client, so the next write fails.
        /// </summary>
        private static async Task<bool> MakeConnectionAsync(string ipAddress)
        {
            bool madeConnection = false;
            if (ipAddress != null)
            {
                //close any existing connection, to the same router too, as it is replaced below...
                if (commsSocket != null)
                {
                    try
                    {
                        commsSocket.Close();
                    }
                    catch (Exception)
                    {
                    }
                }

                try
                {
                    commsSocket = new TcpClient();
                    await commsSocket.ConnectAsync(ipAddress, portNum);
                    // Restarting the idle clock here stops the 20-second check from forcing
                    // another reconnect at once.
                    lastAccess = DateTime.Now;
                    madeConnection = true;
                }
                catch (Exception)
                {
                }
            }
            makingConnection = false;
            return madeConnection;
        }

        /// <summary>
        /// Encodes the command as UTF-8, then writes and flushes it. Returns false if a connect is
        /// in progress, if there is no socket, or if any exception occurs, so callers only ever see
        /// a bool.
        /// </summary>
        private static async Task<bool> WriteToStream(string cmd)
        {
            if (makingConnection)
            {
                return false;
            }
            try
            {
                if (commsSocket != null)
                {
                    var bytes = new UTF8Encoding().GetBytes(cmd);
                    var netStream = commsSocket.GetStream();
                    await netStream.WriteAsync(bytes, 0, bytes.Length);
                    await netStream.FlushAsync();
                    lastAccess = DateTime.Now;
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        #endregion

        #region API Methods
        /// <summary>
        /// Returns true only when the command bytes were written. A null address or a connect
        /// already in progress returns false at once.
        /// </summary>
        public static async Task<bool> SendCommandAsync(string ipAddress, TransportLayer.Message msg)
        {
            if (ipAddress == null)
            {
                return false;
            }
            if (makingConnection)
            {
                return false;
            }

            bool needConnection = false;

            //reconnect if the connection has been idle for too long, or is to a different router...
            if ((DateTime.Now - lastAccess).TotalSeconds > 20)
            {
                // More than 20 idle seconds forces a fresh connection even if the old socket still
                // looks usable.
                makingConnection = true;
                needConnection = true;
            }
            else
            {
                try
                {
                    // RemoteEndPoint throws on a socket that isn't connected, and the catch below
                    // treats that as needing a reconnect. The address text must match ipAddress
                    // exactly as given.
                    if ((commsSocket == null) ||
                        (((IPEndPoint)commsSocket.Client.RemoteEndPoint).Address.ToString() != ipAddress))
                    {
                        makingConnection = true;
                        needConnection = true;
                    }
                }
                catch (Exception)
                {
                    makingConnection = true;
                    needConnection = true;
                }
            }

            if (needConnection)
            {
                // The result is ignored here: if the connect failed, the write below fails and the
                // retry path runs.
                await MakeConnectionAsync(ipAddress);
            }

            var commandToSend = GetCommandString(msg);
            if (await WriteToStream(commandToSend))
            {
                return true;
            }

            //the write failed, so reconnect and try once more...
            try
            {
                // If another caller has started a connect in the meantime, this call gives up
                // instead of replacing that caller's socket.
                if (makingConnection)
                {
                    return false;
                }
                // Setting the flag before the second connect makes other concurrent sends back off
                // until it finishes.
                makingConnection = true;
                if (await MakeConnectionAsync(ipAddress))
                {
                    if (await WriteToStream(commandToSend))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Disposes the socket and clears it, so the next send reconnects.
        /// </summary>
        public static void Dispose()
        {
            try
            {
                if (commsSocket != null)
                {
                    commsSocket.Dispose();
                    commsSocket = null;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
