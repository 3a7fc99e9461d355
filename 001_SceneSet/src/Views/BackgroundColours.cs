using Xamarin.Forms;

namespace SceneSet
{
    /// <summary>
    /// The three colours of a page's background gradient.
    /// </summary>
    public class BackgroundColours
    {
        public Color StartColour { get; set; }
        public Color MidColour { get; set; }
        public Color EndColour { get; set; }
    }
}
