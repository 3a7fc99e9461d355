/*
 * Defines how a device's reply is passed on, already parsed, with the address and command, and how
 * a parser is built from reply text and its error code.
 */
using System.Net;

namespace SceneSet.Droid.ObdaLio
{
	public delegate void ObdaLioReplyDelegate(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser);

	public delegate ObdaLioReplyParser ReplyFactory(string Reply, TargetedMessage.MessageError MessageError);

	public interface IObdaLioReceiver
	{
		void ObdaLioReply(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser);
	}
}
