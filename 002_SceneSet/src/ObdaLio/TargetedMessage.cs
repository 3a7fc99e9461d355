/*
 * One message for the TCP connection: target address, ASCII text, and the command object and
 * sender that come back with the reply. It also carries the priority flag, submit, transmit and
 * receive times, send-error and retry counts, and time to live.
 */
using System;
using System.Net;

namespace ObdaLio
{
    public class TargetedMessage
    {
        public enum MessageError
        {
            Success,ObdaLioError,TCPError,Timeout
        };
        public IPAddress ipaddress = null;
        public string message;
        public object userObject;
        public object sender;
        public bool priority = false;

        public DateTime submitTime;
        public DateTime txTime;
        public DateTime rxTime;

        public int commsNoSendErrors = 0;
        public int retryCount = 0;

        public TimeSpan timeToLive = new TimeSpan(0L);

    }
}
