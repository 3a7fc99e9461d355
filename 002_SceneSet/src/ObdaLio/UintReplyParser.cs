using System;

namespace ObdaLio
{
	public class UintReplyParser : ObdaLioReplyParser
	{
		public UInt32 Value { get; private set; }

		public static UintReplyParser UintReplyParserFactory(string reply, TargetedMessage.MessageError MessageError)
		{
			return new UintReplyParser(reply, MessageError);
		}

		private UintReplyParser() : base()
		{
		}
		private UintReplyParser(string reply, TargetedMessage.MessageError MessageError) : base()
		{
			Parse(reply, MessageError);
		}

		protected override void DerivedParse(string replyText)
		{
			// Negative, non-numeric or too-large replies leave Value unchanged, which is 0 unless
			// it was set before.
			if (UInt32.TryParse(replyText, out var value))
			{
				Value = value;
			}
		}
	}
}
