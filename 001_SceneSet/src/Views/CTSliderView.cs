/*
 * Holds a colour-temperature range for a slider: RangeValues is a bindable {high, low} mired pair,
 * and MaxMired and MinMired are reported through CTSliderValueChanged.
 */
using System;
using Xamarin.Forms;

namespace SceneSet
{
	public class CTSliderView : View
	{

		public static readonly BindableProperty RangeValuesProperty =
						   BindableProperty.Create("RangeValues", typeof(uint[]), typeof(CTSliderView), new uint[2] { 350, 150 }, BindingMode.OneWay);

		public event EventHandler<EventArgs> CTSliderValueChanged;
		public uint[] RangeValues
		{
			set { SetValue(RangeValuesProperty, value); }
			get { return (uint[])GetValue(RangeValuesProperty); }
		}

		public UInt32 MaxMired = 0, MinMired = 0;

		public const UInt32 AbsoluteMaximumMired = 400;
		public const UInt32 AbsoluteMinimumMired = 100;

		/// <summary>
		/// Updates MaxMired and MinMired and raises the event only when notify is true and a
		/// handler is attached; otherwise the call changes nothing.
		/// </summary>
		public void SetCTSliderValue(UInt32 maxMireds, UInt32 minMireds, bool notify)
		{
			if (notify && CTSliderValueChanged != null)
			{
				MaxMired = maxMireds;
				MinMired = minMireds;
				CTSliderValueChanged(this, new System.EventArgs());
			}
		}

	}
}
