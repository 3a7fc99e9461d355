/*
 * Turns a favourite flag into an icon file name for binding. True gives the filled favourite icon;
 * false, null or any non-bool value gives the border icon. iOS and other platforms use different
 * file names.
 */
using System;
using Xamarin.Forms;
namespace SceneSet
{
    class KnownPanelsFavConverter:IValueConverter
    {

        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            if (value is bool && (bool)value)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    return "ic_favorite.png";
                }

                return "ic_favorite_black_24dp.png";
            }

            if (Device.RuntimePlatform == Device.iOS)
            {
                return "ic_favorite_border.png";
            }

            return "ic_favorite_border_black_24dp.png";
        }

        /// <summary>
        /// Used one way only: ConvertBack always returns null, whatever the input.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;

        }

        #endregion
    }
}
