/*
 * Wraps one TCP connection for command traffic. Outgoing commands, given as an index or as a
 * ready-made command object, are turned into ASCII text and handed to the connection with the
 * command object attached. The constructor registers tcpReply as the connection's reply callback.
 * Each reply comes back there, is parsed by the command it belongs to, and goes either to the
 * sending receiver or to the delegate given at construction. Dispose, AddIP and PeriodicTrace pass
 * straight through to the connection.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ObdaLio
{
    public class ObdaLio : IDisposable
    {
        private TCPConn tcpConn;
        
        public IPAddress IPAddressBase = IPAddress.None;
        private ObdaLioReplyDelegate obdaLioReplyDelegate;
        
        public ObdaLio(IPAddress IPAddress,ObdaLioReplyDelegate ObdaLioReplyDelegate,bool OneShot)
        {
            IPAddressBase = IPAddress;
            obdaLioReplyDelegate = ObdaLioReplyDelegate;

            // Binding tcpReply here is what routes every reply the connection delivers back
            // through this class for parsing and dispatch.
            tcpConn = new TCPConn(IPAddress, new TCPReplyDelegate(tcpReply), OneShot);
        }

        public void Dispose()
        {
            tcpConn.Dispose();
        }

        internal int GetReplyQueueLength()
        {
            return tcpConn.GetReplyQueueLength();
        }
        internal bool SendCommand(IObdaLioReceiver sender, ObdaLioCommand.ObdaLioCommandIndex CommandIndex, string Address, bool priority, IPAddress IPAddress)
        {
            // Only the address is filled in and every numeric value is zero, so this suits
            // address-only commands. For example, QueryDeviceState with address "x" serializes as
            // "V:2,C:110,A:1,@x". An index with no table entry returns null, and this method then
            // returns false without sending.
            ObdaLioCommand command = ObdaLioCommand.CommandFromIndex(CommandIndex, 0, 0, 0, 0, 0, 0, 0, 0, 0, Address);
            if (command == null)
            {
                return false;
            }
            string CommandAscii = command.ToAscii();
            // These overloads send with a zero-tick time to live; the overloads taking a TimeSpan
            // pass the caller's value instead.
            TimeSpan timeToLive = new TimeSpan(0L);
            tcpConn.SendMessage(sender, CommandAscii, command, priority, IPAddress, timeToLive);
            return true;
        }

        internal bool SendCommand(IObdaLioReceiver sender, ObdaLioCommand.ObdaLioCommandIndex CommandIndex, string Address, bool priority, IPAddress IPAddress, TimeSpan ts)
        {
            ObdaLioCommand command = ObdaLioCommand.CommandFromIndex(CommandIndex, 0, 0, 0, 0, 0, 0, 0, 0, 0, Address);
            if (command == null)
            {
                return false;
            }
            string CommandAscii = command.ToAscii();

            tcpConn.SendMessage(sender, CommandAscii, command, priority, IPAddress, ts);
            return true;
        }

        internal void SendCommand(IObdaLioReceiver sender, ObdaLioCommand command, bool priority, TimeSpan ts)
        {
            if (command == null)
            {
                return;
            }
            string CommandAscii = command.ToAscii();
            
            // No target address is given here (null), unlike the other overloads.
            tcpConn.SendMessage(sender, CommandAscii, command, priority, null, ts);
        }

        internal void SendCommand(IObdaLioReceiver sender, ObdaLioCommand command, bool priority, IPAddress IPAddress)
        {
            if (command == null)
            {
                return;
            }
            string CommandAscii = command.ToAscii();
            TimeSpan timeToLive = new TimeSpan(0L);
            tcpConn.SendMessage(sender, CommandAscii, command, priority, IPAddress, timeToLive);
        }

        private void tcpReply(TargetedMessage TargetedMessage, string Reply, TargetedMessage.MessageError MessageError)
        {
            // A reply whose attached object is not an ObdaLioCommand is dropped without any
            // callback.
            if (TargetedMessage.userObject != null)
            {
                if (TargetedMessage.userObject is ObdaLioCommand)
                {
                    ObdaLioCommand command = (ObdaLioCommand)TargetedMessage.userObject;
                    // The parser is built for every outcome, including timeouts and errors; it
                    // records the error and only parses text on success.
                    ObdaLioReplyParser parser = command.ParseReply(Reply, MessageError);
                    // A sender that implements IObdaLioReceiver takes precedence; otherwise the
                    // constructor's delegate is used, and if that is null the reply is discarded.
                    if (TargetedMessage.sender != null
                        && TargetedMessage.sender is IObdaLioReceiver)
                    {
                        IObdaLioReceiver receiver = (IObdaLioReceiver)TargetedMessage.sender;
                        receiver.ObdaLioReply(TargetedMessage.ipaddress, command, parser);
                    }
                    else
                    {
                        obdaLioReplyDelegate?.Invoke(TargetedMessage.ipaddress, command, parser);
                    }
                }
            }
        }

        private ObdaLioCommand.ObdaLioCommandIndex GetCommand(string commandEcho)
        {
            // Splits an echoed command on '?', ':' and ',' and returns the integer after the first
            // "C" token that parses. For example, "V:2,C:110,A:1" gives V,2,C,110,A,1, which
            // yields 110 (QueryDeviceState). The match must be exact, so a "CX" token is not
            // taken. The cast does not check the number, so an unlisted value becomes an unnamed
            // enum value. Unknown is returned when no "C" token is followed by a number.
            string[] parts = commandEcho.Split(new char[] { '?', ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].ToUpper();
                if (part == "C" && (i + 1 < parts.Length))
                {
                    int commandNumber = 0;
                    if (int.TryParse(parts[i + 1], out commandNumber))
                    {
                        return (ObdaLioCommand.ObdaLioCommandIndex)commandNumber;
                    }
                }
            }
            return ObdaLioCommand.ObdaLioCommandIndex.Unknown;
        }

        internal void AddIP(IPAddress ipAddress)
        {
            if (tcpConn != null )
                tcpConn.AddIP(ipAddress);
        }

        internal void PeriodicTrace()
        {
            if (tcpConn != null)
                tcpConn.PeriodicTrace();
        }
    }



}
