using System;
using System.Globalization;

namespace ObdaLio
{
	public class PowerConsumptionParser : ObdaLioReplyParser
	{
		public double Watts { get; private set; }

		public static PowerConsumptionParser PowerConsumptionParserFactory(string reply, TargetedMessage.MessageError MessageError)
		{
			return new PowerConsumptionParser(reply, MessageError);
		}

		private PowerConsumptionParser() : base()
		{
		}
		private PowerConsumptionParser(string reply, TargetedMessage.MessageError MessageError) : base()
		{
			Parse(reply, MessageError);
		}

		protected override void DerivedParse(string replyText)
		{
			// Invariant culture keeps '.' as the decimal separator whatever the device locale, so
			// "12.5" parses the same everywhere.
			if (double.TryParse(replyText, NumberStyles.Float, CultureInfo.InvariantCulture, out var watts))
			{
				Watts = watts;
			}
		}
	}
}
