using System.Collections.Generic;
using Xamarin.Forms;

namespace SceneSet
{
    /// <summary>
    /// Table cell with a title and a picker.
    /// </summary>
    public class PickerCell : ViewCell
    {
        Label titleLabel;
        Picker thePicker;

        public string Title {
            get { return titleLabel.Text; }
            set { titleLabel.Text = thePicker.Title = value; }
        }
        public IList<string> Items {
            get { return thePicker.Items; }
        }
        public int SelectedIndex {
            get { return thePicker.SelectedIndex; }
            set { thePicker.SelectedIndex = value; }
        }

        public PickerCell() : base()
        {
            titleLabel = new Label { VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.StartAndExpand };
            thePicker = new Picker { VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.End, WidthRequest = 150 };

            View = new StackLayout
            {
                Padding = new Thickness(10, 5, 10, 5),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { titleLabel, thePicker }
            };
        }
    }
}
