using System;
using System.Collections.Generic;

namespace ObdaLio
{
	public class SceneInfoReplyParser : ObdaLioReplyParser
	{
		public List<int> SceneLevels { get; private set; } = new List<int>();

		public static SceneInfoReplyParser SceneInfoReplyParserFactory(string reply, TargetedMessage.MessageError MessageError)
		{
			return new SceneInfoReplyParser(reply, MessageError);
		}

		private SceneInfoReplyParser() : base()
		{
		}
		private SceneInfoReplyParser(string reply, TargetedMessage.MessageError MessageError) : base()
		{
			Parse(reply, MessageError);
		}

		protected override void DerivedParse(string replyText)
		{
			// Empty entries and non-integer items are skipped, so "10,,x,20" yields [10, 20];
			// nothing is cleared first.
			foreach (string item in replyText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (int.TryParse(item, out var level))
				{
					SceneLevels.Add(level);
				}
			}
		}
	}
}
