using System;

namespace ObdaLio
{
	public class LoadLevelReplyParser : ObdaLioReplyParser
	{
		public int Level { get; private set; }

		public static LoadLevelReplyParser LoadLevelReplyParserFactory(string reply, TargetedMessage.MessageError MessageError)
		{
			return new LoadLevelReplyParser(reply, MessageError);
		}

		private LoadLevelReplyParser() : base()
		{
		}
		private LoadLevelReplyParser(string reply, TargetedMessage.MessageError MessageError) : base()
		{
			Parse(reply, MessageError);
		}

		protected override void DerivedParse(string replyText)
		{
			// A reply that is not an integer leaves Level unchanged, which is 0 unless it was set
			// before.
			if (int.TryParse(replyText, out var level))
			{
				Level = level;
			}
		}
	}
}
