using System;
using System.Collections.Generic;

namespace ObdaLio
{
	public class ColourSceneInfoReplyParser : ObdaLioReplyParser
	{
		public List<string> ColourSceneValues { get; private set; } = new List<string>();

		public static ColourSceneInfoReplyParser ColourSceneInfoReplyParserFactory(string reply, TargetedMessage.MessageError MessageError)
		{
			return new ColourSceneInfoReplyParser(reply, MessageError);
		}

		private ColourSceneInfoReplyParser() : base()
		{
		}
		private ColourSceneInfoReplyParser(string reply, TargetedMessage.MessageError MessageError) : base()
		{
			Parse(reply, MessageError);
		}

		protected override void DerivedParse(string replyText)
		{
			ColourSceneValues.AddRange(replyText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
		}
	}
}
