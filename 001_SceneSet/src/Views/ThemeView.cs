using System;

using Xamarin.Forms;

namespace SceneSet
{
    /// <summary>
    /// List of the colour themes; tapping one raises OnThemeSelected.
    /// </summary>
    public class ThemeView : ContentView
    {
        public class ThemeSelection : EventArgs
        {
            public ThemeSelection(long id)
            {
                ID = id;
            }

            public long ID { get; private set; }
        }

        public ListView listView;

        public event EventHandler<ThemeSelection> OnThemeSelected;

        public ThemeView()
        {
            listView = new ListView
            {
                BackgroundColor = Color.Transparent,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
            };

            listView.ItemTemplate = new DataTemplate(typeof(ThemeCell));

            listView.ItemSelected += (sender, e) =>
            {
                var theme = e.SelectedItem as BindableTheme;

                if (theme != null && OnThemeSelected != null)
                    OnThemeSelected(this, new ThemeSelection(theme.ID));

                listView.SelectedItem = null;
            };

            listView.Header = new Label { HeightRequest = 0 };
            listView.Footer = new Label { HeightRequest = 0 };

            Content = listView;
        }
    }
}
