/*
 * Maps a signal strength in dBm to the file name of a signal icon, for use in one-way bindings;
 * ConvertBack always gives null.
 */
using System;
using Xamarin.Forms;

namespace SceneSet
{
    class RssiToImageConverter : IValueConverter
    {

        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value or any non-int value gives null, so no image is shown.
            if (!(value is int))
            {
                return null;
            }

            int rssi = (int)value;

            // 255 = panel not seen lately
            if (rssi > 0)
            {
                return "ic_signal_off_black_32px.png";
            }
            // The tests run from the strongest band down. For example, -65 fails the -60 test and
            // passes the -70 test, giving three bars. Zero gives four bars, and anything below -90
            // gives zero bars.
            if (rssi >= -60)
            {
                return "ic_signal_4_bar_black_32px.png";
            }
            if (rssi >= -70)
            {
                return "ic_signal_3_bar_black_32px.png";
            }
            if (rssi >= -80)
            {
                return "ic_signal_2_bar_black_32px.png";
            }
            if (rssi >= -90)
            {
                return "ic_signal_1_bar_black_32px.png";
            }

            return "ic_signal_0_bar_black_32px.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
