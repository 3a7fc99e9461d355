/*
 * Wraps a label and a switch in a horizontal StackLayout shown as this ViewCell's view. Text,
 * TextColor, On and IsVisible pass straight through to the child views. A toggle of the switch is
 * raised again as OnChanged, with the cell as sender.
 */
using System;
using Xamarin.Forms;

namespace SceneSet
{
    public class CustomSwitchCell : ViewCell
    {
        StackLayout layout;
        Label textLabel;
        Switch theSwitch;

        /// <summary>
        /// Acts on the inner layout, not on the cell itself.
        /// </summary>
        public bool IsVisible {
            get { return layout.IsVisible; }
            set { layout.IsVisible = value; }
        }
        public string Text {
            get { return textLabel.Text; }
            set { textLabel.Text = value; }
        }
        public Color TextColor {
            get { return textLabel.TextColor; }
            set { textLabel.TextColor = value; }
        }
        public bool On {
            get { return theSwitch.IsToggled; }
            // Setting On in code changes IsToggled, which raises Toggled and so also OnChanged.
            set { theSwitch.IsToggled = value; }
        }
        public event EventHandler<ToggledEventArgs> OnChanged;

        public CustomSwitchCell() : base()
        {
            textLabel = new Label { VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.StartAndExpand };
            theSwitch = new Switch { VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.End };
            // Subscribed once in the constructor, so each toggle raises OnChanged exactly once.
            theSwitch.Toggled += TheSwitch_Toggled;

            layout = new StackLayout
            {
                Padding = new Thickness(10, 5, 10, 5),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { textLabel, theSwitch}
            };
            View = layout;
        }

        private void TheSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            // With no subscriber, the toggle is ignored.
            OnChanged?.Invoke(this, e);
        }
    }
}
