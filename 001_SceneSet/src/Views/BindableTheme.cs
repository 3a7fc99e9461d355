using System;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;
using SceneSet.PlatformHelpers;
using Xamarin.Forms;

namespace SceneSet
{
    /// <summary>
    /// A background colour theme: the three gradient colours, kept in the themes file.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BindableTheme : BindableObject
    {
        /// <summary>
        /// The default 0 never survives construction, because the constructor sets ID from the
        /// clock.
        /// </summary>
        public static readonly BindableProperty IDProperty =
            BindableProperty.Create("ID", typeof(long), typeof(BindableTheme), (long)0);

        /// <summary>
        /// Gets the ID for this theme. This is based on the time of creation.
        /// </summary>
        [JsonProperty]
        public long ID
        {
            get { return (long)GetValue(IDProperty); }
            set { SetValue(IDProperty, value); }
        }

        /// <summary>
        /// Opt-in serialization: only [JsonProperty] members are written, so GradientImage is
        /// rebuilt from the colours after loading.
        /// </summary>
        [JsonProperty]
        public bool Editable;
        [JsonProperty]
        public double[] StartColor;
        [JsonProperty]
        public double[] MidColor;
        [JsonProperty]
        public double[] EndColor;

        public ImageSource GradientImage
        {
            get
            {
                IFileService fileHelper = DependencyService.Get<IFileService>();
                // The image is cached under the ID. Once the file exists, changed colours do not
                // redraw it.
                if (!fileHelper.ImgExists(ID.ToString() + "_themeGrad.jpg"))
                {
                    var colours = new double[][] { StartColor, MidColor, EndColor };
                    fileHelper.CreateGradientImage(colours, ID.ToString() + "_themeGrad.jpg", 100, 100);
                }
                return Path.Combine(fileHelper.GetDocPath(), ID.ToString() + "_themeGrad.jpg");
            }
            // The value is ignored. Any assignment only raises PropertyChanged, so bindings read
            // the getter again.
            set
            {
                OnPropertyChanged("GradientImage");
            }
        }

        public BindableTheme()
        {
            // Json.NET runs this constructor and then sets ID from the JSON, so stored IDs are
            // kept. Themes created within the clock's resolution get the same ID and share one
            // image file.
            ID = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Creates a theme with the default page colours.
        /// </summary>
        public static BindableTheme CreateDefault()
        {
            BindableTheme tempTheme = new BindableTheme();
            tempTheme.ID = DateTime.Now.Ticks;
            // Each colour is a four-element array.
            tempTheme.StartColor = new double[] { 1, 0.48, 0.61, 1 };
            tempTheme.MidColor = new double[] { 0.95, 0.25, 0.43, 1 };
            tempTheme.EndColor = new double[] { 0.88, 0.059, 0.25, 1 };
            return tempTheme;
        }

        public static ObservableCollection<BindableTheme> DeserializeFromJson(string json)
        {
            ObservableCollection<BindableTheme> themes = null;
            // Malformed JSON or a literal null gives an empty collection, never null.
            try
            {
                themes = JsonConvert.DeserializeObject<ObservableCollection<BindableTheme>>(json);
            }
            catch (Exception) { }

            return themes ?? new ObservableCollection<BindableTheme>();
        }

        public static string SerializeToJson(ObservableCollection<BindableTheme> themes)
        {
            return JsonConvert.SerializeObject(themes);
        }
    }
}
