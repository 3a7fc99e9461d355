using System;
using Xamarin.Forms;

namespace SceneSet
{
    public class PlainTextCell : ViewCell
    {
        StackLayout layout;
        public bool IsVisible {
            get { return layout.IsVisible; }
            set { layout.IsVisible = value; }
        }
        public PlainTextCell(string itemText, double fontSize)
        {
            var label = new Label { Text = itemText, FontSize = fontSize, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.StartAndExpand };
            layout = new StackLayout
            {
                Padding = new Thickness(10, 5, 10, 5),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { label }
            };
            View = layout;
        }
    }
}
