/*
 * Reads a reply as whole seconds since midnight 1 January 1970 and converts it to a DateTime; for
 * example, 86400 gives 2 January 1970. Text that isn't an integer leaves Instant at its default
 * value.
 */
using System;

namespace ObdaLio
{
	public class TimeReplyParser : ObdaLioReplyParser
	{
		public DateTime Instant { get; private set; }

		public static TimeReplyParser TimeReplyParserFactory(string reply, TargetedMessage.MessageError MessageError)
		{
			return new TimeReplyParser(reply, MessageError);
		}

		private TimeReplyParser() : base()
		{
		}
		private TimeReplyParser(string reply, TargetedMessage.MessageError MessageError) : base()
		{
			Parse(reply, MessageError);

		}

		protected override void DerivedParse(string replyText)
		{
			if (Int64.TryParse(replyText, out var ticks))
			{
				Instant = new DateTime(new DateTime(1970, 1, 1).Ticks + (ticks * TimeSpan.TicksPerSecond));
			}
		}
	}
}
