using Xamarin.Forms;

namespace SceneSet.Themes
{
    /// <summary>
    /// Colours of the app when the phone uses its dark theme.
    /// </summary>
    public class DarkTheme : ResourceDictionary
    {
        public DarkTheme()
        {
            Add("PrimaryColor", Color.FromHex("#FFFFFF"));
            Add("AccentColor", Color.FromHex("#FF7A9C"));
            Add("PlaceholderColor", Color.FromHex("#757575"));
        }
    }
}
