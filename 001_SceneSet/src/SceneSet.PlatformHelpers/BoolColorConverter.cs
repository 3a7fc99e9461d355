using System;
using System.Globalization;
using Xamarin.Forms;

namespace SceneSet.PlatformHelpers
{
    internal class BoolColorConverter : IValueConverter
    {
        //The convertor interface is used to convert form one type to another, used for data binding
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            //converts the bool value into a colour, used as a data binding
            if (value is bool && ((bool)value))
            {
                // Only a boxed true gives Transparent; false, null or any non-bool value gives
                // Red.
                return Color.Transparent;
            }
            else
            {
                return Color.Red;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding back to the source is not supported, so this always returns null.
            return null;
        }
    }
}
