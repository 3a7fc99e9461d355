using System.Net;

namespace ObdaLio
{
    /// <summary>
    /// Delivers a reply received from a Elvotra Router over UDP or TCP.
    /// </summary>
    /// <param name="ipAddress">Address of the router that replied.</param>
    /// <param name="obdaLioCommand">Command upon which the Elvotra Router is giving feedback.</param>
    /// <param name="ReplyParser">Parser holding the feedback contents that the Elvotra Router provided.</param>
    public delegate void ObdaLioReplyDelegate(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser);
    /// <summary>
    /// Same parameters as ObdaLioReplyDelegate, so an implementing object's ObdaLioReply method
    /// converts to that delegate and can be passed wherever the delegate is expected.
    /// </summary>
    public interface IObdaLioReceiver
    {
        /// <summary>
        /// Receives the replying router's address, the command the reply answers, and the parser
        /// that was built for that reply.
        /// </summary>
        void ObdaLioReply(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser);
    }

    /// <summary>
    /// Reply Factory produces a type of reply parser that is appropriate to  the command received, and preparses the reply
    /// string for the reply parser.
    /// </summary>
    /// <param name="Reply">The replay message that is minimally parsed.</param>
    /// <param name="MessageError">Does the Message Show any indications that the command might not have been successfully executed (some router preparsing)</param>
    /// <returns>Reply Parser (for instance DeviceStatus or TPIBeaconConfigList</returns>
    public delegate ObdaLioReplyParser ReplyFactory(string Reply, TargetedMessage.MessageError MessageError);

    /// <summary>
    /// Reply Delegate processes messages through a View Model that represent command/reply sequences.
    /// </summary>
    /// <param name="TargetedMessage">Command that was Sent to the Elvotra Router.</param>
    /// <param name="Reply">If Response did not time out then this is the reply data.</param>
    /// <param name="Success">Whether the TargetedMessage received Acceptance.</param>
    public delegate void TCPReplyDelegate(TargetedMessage TargetedMessage, string Reply, TargetedMessage.MessageError Success);
}
