/*
 * Turns a device's status reply, a decimal unsigned number, into a raw bit mask and a readable
 * text. Zero reads "OK"; otherwise each recognised set bit adds its label to a comma-separated
 * list. Instances come only from the static factory, which hands the reply and its error code to
 * the inherited parsing.
 */
using System;

namespace ObdaLio
{
	public class DeviceStateReplyParser : ObdaLioReplyParser
	{
		/// <summary>
		/// Holds the last mask parsed; stays 0 if the reply text never parsed as a number.
		/// </summary>
		uint rawDeviceStatus;
		public uint RawDeviceStatus
		{
			get
			{
				return rawDeviceStatus;
			}
			private set
			{
				rawDeviceStatus = value;
			}
		}

		/// <summary>
		/// Starts as "Unknown" and keeps that text when the reply isn't a valid uint, so an
		/// unparsed reply stays distinct from "OK".
		/// </summary>
		string deviceStatus = "Unknown";
		public string DeviceStatus
		{
			get
			{
				return deviceStatus;
			}
			private set
			{

			}
		}

		/// <summary>
		/// Has the same parameters and a compatible return type as the ReplyFactory delegate, so it
		/// can be passed where that delegate is expected.
		/// </summary>
		public static DeviceStateReplyParser DeviceStateReplyParserFactory(string reply, TargetedMessage.MessageError MessageError)
		{
			return new DeviceStateReplyParser(reply, MessageError);
		}

		private DeviceStateReplyParser() : base()
		{
		}
		private DeviceStateReplyParser(string reply, TargetedMessage.MessageError MessageError) : base()
		{
			Parse(reply, MessageError);
		}

		protected override void DerivedParse(string replyText)
		{
			if (UInt32.TryParse(replyText, out var parsedStatus))
			{
				RawDeviceStatus = parsedStatus;
				// Cleared before the bit checks so AddState builds a fresh list; for example, raw
				// 3 sets bits 0x0001 and 0x0002 and gives "Disabled,Lamp Failure".
				deviceStatus = "";
				if (rawDeviceStatus == 0)
				{
					deviceStatus = "OK";
				}
				else
				{
					if ((rawDeviceStatus & 0x0001) != 0) AddState("Disabled");

					if ((rawDeviceStatus & 0x0002) != 0) AddState("Lamp Failure");

					if ((rawDeviceStatus & 0x0004) != 0) AddState("Missing");

					if ((rawDeviceStatus & 0x0008) != 0) AddState("Refreshing");

					if ((rawDeviceStatus & 0x0100) != 0) AddState("Emergency Resting");

					if ((rawDeviceStatus & 0x0800) != 0) AddState("In Emergency");

					if ((rawDeviceStatus & 0x1000) != 0) AddState("Functional Test");

					if ((rawDeviceStatus & 0x2000) != 0) AddState("Duration Test");

					if ((rawDeviceStatus & 0x00010000) != 0) AddState("Duration Test Pending");

					if ((rawDeviceStatus & 0x00010000) != 0) AddState("Duration Test Pending");

					if ((rawDeviceStatus & 0x00020000) != 0) AddState("Functional Test Pending");

					if ((rawDeviceStatus & 0x00040000) != 0) AddState("Battery Fail");

					if ((rawDeviceStatus & 0x00200000) != 0) AddState("Emergency Inhibit");

					if ((rawDeviceStatus & 0x00400000) != 0) AddState("Emergency Function Test Requested");

					if ((rawDeviceStatus & 0x00800000) != 0) AddState("Emergency Duration Test Requested");

					if ((rawDeviceStatus & 0x01000000) != 0) AddState("Emergency Unknown");

					if ((rawDeviceStatus & 0x02000000) != 0) AddState("Over Temperature");

					if ((rawDeviceStatus & 0x04000000) != 0) AddState("Over Current");

					if ((rawDeviceStatus & 0x08000000) != 0) AddState("Comms Error");

					if ((rawDeviceStatus & 0x10000000) != 0) AddState("Severe Error");

					if ((rawDeviceStatus & 0x20000000) != 0) AddState("Bad Reply");

					if ((rawDeviceStatus & 0x80000000) != 0) AddState("Device Mismatch");
				}
			}
		}
		/// <summary>
		/// Puts a comma before the label only when text is already present, so the list never
		/// starts with a comma.
		/// </summary>
		private void AddState(string state)
		{
			if (deviceStatus.Length > 0)
			{
				deviceStatus += ",";
			}
			deviceStatus += state;
		}
	}
}
