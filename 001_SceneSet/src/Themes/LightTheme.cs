using Xamarin.Forms;

namespace SceneSet.Themes
{
    /// <summary>
    /// Colours of the app when the phone uses its light theme.
    /// </summary>
    public class LightTheme : ResourceDictionary
    {
        public LightTheme()
        {
            Add("PrimaryColor", Color.FromHex("#212121"));
            Add("AccentColor", Color.FromHex("#E00F40"));
            Add("PlaceholderColor", Color.FromHex("#9E9E9E"));
        }
    }
}
