/*
 * Holds one connection choice: its Options value, which the chooser page switches on, plus the
 * icon, texts and colours that a row binds to.
 */
using Xamarin.Forms;
using SceneSet;

namespace SceneSet
{
	public class ConnectionInfo
	{
		public enum Options
		{
			WiFi,
			BLE,
			Demo,
			Import
		}
		public ConnectionInfo() { }

		public Options Id { get; set; }
		public ImageSource Image { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public Color BackgroundColor { get; set; }
		public Color ImageBackgroundColor { get; set; }			
	}
}
