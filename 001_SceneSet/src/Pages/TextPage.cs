/*
 * Shows a titled page with scrollable text read as UTF-8 from a resource embedded in this
 * assembly. Only the kind "resource" loads anything. Any other kind, a resource name that is not
 * found, or an empty resource all show TextNotFoundTxt instead.
 */
using System.IO;
using System.Reflection;
using System.Text;
using Xamarin.Forms;
using SceneSet.Resx;

namespace SceneSet
{
    class TextPage : ContentPage
    {
        public TextPage(string source, string title, string kind)
        {
            Title = title;

            string text = null;

            if (kind == "resource")
            {
                // Load the embedded text resource
                var assembly = typeof(TextPage).GetTypeInfo().Assembly;
                // GetManifestResourceStream returns null for an unknown name, and the check below
                // covers that case.
                using (Stream input = assembly.GetManifestResourceStream(source))
                {
                    if (input != null)
                    {
                        using (StreamReader reader = new StreamReader(input, Encoding.UTF8))
                        {
                            text = reader.ReadToEnd();
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(text))
            {
                text = AppResources.TextNotFoundTxt;
            }

            Content = new ScrollView
            {
                Padding = new Thickness(10, 10, 10, 10),
                Content = new Label
                {
                    Text = text,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                }
            };
        }
    }
}
