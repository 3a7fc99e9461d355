using Xamarin.Forms;

namespace SceneSet
{
    /// <summary>
    /// A known panel as listed on the paired panels page.
    /// </summary>
    public class FavouritePanel : BindableObject
    {
        public static readonly BindableProperty IsFavouriteProperty =
            BindableProperty.Create("IsFavourite", typeof(bool), typeof(FavouritePanel), false);

        public FavouritePanel(ulong key, string name, bool isFavourite)
        {
            Uuid = key;
            Name = name;
            IsFavourite = isFavourite;
        }

        /// <summary>
        /// The panel serial number, key of the known panels.
        /// </summary>
        public ulong Uuid { get; private set; }

        public string Name { get; private set; }

        public bool IsFavourite
        {
            get { return (bool)GetValue(IsFavouriteProperty); }
            set { SetValue(IsFavouriteProperty, value); }
        }
    }
}
