/*
 * Maps an item to its position in Items and maps a position back to the item, for bindings such as
 * a selected index. In XAML, child elements fill Items through the ContentProperty attribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Xamarin.Forms;

namespace SceneSet {

    [ContentProperty(nameof(Items))]
    public class ObjectToIndexConverter<T> : IValueConverter {

        public IList<T> Items { get; set; }

        public ObjectToIndexConverter() {
            Items = new List<T>();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // A null value, a value of another type, or a missing list all give -1, the same
            // result IndexOf gives for an item not in the list.
            if (value == null || !(value is T) || Items == null) return -1;
            return Items.IndexOf((T)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {

            int index = (int)value;

            // An out-of-range index gives null. With Items {A, B, C}, 1 maps back to B and 3 gives
            // null.
            if (index < 0 || Items == null || index >= Items.Count) return null;

            return Items[index];
        }
    }
}
