/*
 * Builds a tappable menu row: an icon, a text label that takes the spare width, and a trailing
 * chevron image, laid out left to right in one horizontal stack. The constructor creates all three
 * child views before any property can be used, so Text, IsVisible and IsEnabled can reach them
 * afterwards and pass their values on.
 */
using Xamarin.Forms;

namespace SceneSet {
    public class MenuItemCell : ViewCell {

        Image itemImage;
        Image tapImage;
        Label textLabel;
        /// <summary>
        /// Backing value for IsVisible. It starts true to match the child views, which are visible
        /// when created.
        /// </summary>
        bool isVisible = true;

        public MenuItemCell(string itemText, ImageSource itemImageSource) {

            itemImage = new Image {
                Source = itemImageSource,
            };

            itemImage.HeightRequest = 32;
            itemImage.WidthRequest = 32;
            itemImage.VerticalOptions = LayoutOptions.Center;
            itemImage.HorizontalOptions = LayoutOptions.Start;

            // A null caption is replaced by a placeholder so the missing text is visible on screen
            // rather than leaving a blank row.
            if (itemText == null)
                itemText = "<itemText not set>";

            textLabel = new Label {
                Text = itemText,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            string tapImgResource = "";

            // The chevron asset depends on the platform: iOS loads the 64px file and Android the
            // 32px one, yet both are drawn in the same 32 by 32 box set below. Any other platform
            // keeps the initial value.
            switch (Device.RuntimePlatform) {

                case Device.iOS:
                    tapImgResource = "ic_chevron_right_black_64px.png";
                    break;

                case Device.Android:
                    tapImgResource = "ic_chevron_right_black_32px.png";
                    break;
            }

            tapImage = new Image {
                Source = tapImgResource,
            };

            tapImage.HeightRequest = 32;
            tapImage.WidthRequest = 32;
            tapImage.VerticalOptions = LayoutOptions.Center;
            tapImage.HorizontalOptions = LayoutOptions.End;

            // StartAndExpand on the label takes the free width, which pushes the End-aligned
            // chevron to the right edge inside the 10 by 5 padding.
            var cellLayout = new StackLayout {
                Padding = new Thickness(10, 5, 10, 5),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            cellLayout.Children.Add(itemImage);
            cellLayout.Children.Add(textLabel);
            cellLayout.Children.Add(tapImage);

            this.View = cellLayout;
        }

        /// <summary>
        /// Reads and writes the label directly, so setting Text after construction also replaces
        /// the placeholder.
        /// </summary>
        public string Text {
            set { textLabel.Text = value; }
            get => textLabel.Text;
        }

        /// <summary>
        /// Hides or shows each child view rather than the cell itself, so the row keeps its slot in
        /// the list. The getter returns the stored flag, not the children's current state.
        /// </summary>
        public bool IsVisible {
            set {

                isVisible = value;

                if (itemImage != null)
                    itemImage.IsVisible = value;

                if (tapImage != null)
                    tapImage.IsVisible = value;

                if (textLabel != null)
                    textLabel.IsVisible = value;
            }
            get => isVisible;
        }

        /// <summary>
        /// This member hides the inherited one. It stores the value on the base cell and passes it
        /// on to each child view, and the getter reads it back from the base.
        /// </summary>
        public bool IsEnabled {
            set {

                if (this != null)
                    base.IsEnabled = value;

                if (itemImage != null)
                    itemImage.IsEnabled = value;

                if (tapImage != null)
                    tapImage.IsVisible = value;

                if (textLabel != null)
                    textLabel.IsEnabled = value;
            }
            get => base.IsEnabled;
        }
    }
}
