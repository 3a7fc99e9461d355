/*
 * Maps a stored scene value to a picker index and back: 127 becomes 16, and any other value drops
 * by 64, so 65 becomes 1; ConvertBack reverses this, so 16 gives 127 and 3 gives 67.
 */
using System;
using Xamarin.Forms;

namespace SceneSet
{
    public class IndexToSceneConverter :IValueConverter
    {

        #region IValueConverter implementation
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
    
            // The value must be a boxed int; any other type makes the cast throw.
            if (((int)value) ==127)
            {
                return 16;
            }

            return (((int)value) - 64);

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (((int)value) ==16)
            {
                return 127;
            }

            return (((int)value) + 64);
        }
        #endregion
    }
}
