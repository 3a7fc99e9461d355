// Stands in for BLEGroupPageSettingsPage.xaml (the page layout that InitializeComponent builds).
using Xamarin.Forms;

namespace SceneSet
{
	public partial class BLEGroupPageSettingsPage : ContentPage
	{
		StackLayout SceneNumsStack;
		StackLayout CTStack;

		void InitializeComponent()
		{
			SceneNumsStack = new StackLayout { Orientation = StackOrientation.Vertical };
			CTStack = new StackLayout { Orientation = StackOrientation.Vertical };

			var setColoursBtn = new Button { Text = Resx.AppResources.BackgroundColoursTxt };
			setColoursBtn.Clicked += setColoursBtnClicked;

			var setPhotoBtn = new Button { Text = Resx.AppResources.BackgroundPictureTxt };
			setPhotoBtn.Clicked += setPhotoBtnClicked;

			Content = new ScrollView
			{
				Content = new StackLayout
				{
					Padding = 10,
					Orientation = StackOrientation.Vertical,
					Children = { SceneNumsStack, CTStack, setColoursBtn, setPhotoBtn }
				}
			};
		}
	}
}
