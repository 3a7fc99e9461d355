/*
 * Gates the app on EULA acceptance. One button pushes a TextPage that loads the EULA text from an
 * embedded resource. The other button records acceptance and replaces the main page with a new
 * NavigationPage rooted at ChooseConnection. The hardware back button is swallowed until the terms
 * have been accepted.
 */
using System;

using Xamarin.Forms;

using SceneSet.PlatformHelpers;

namespace SceneSet
{
    class EULAPage : ContentPage
	{
		public EULAPage()
        {
            Title = Resx.AppResources.EULAPageTitleTxt;

            Button EULAButton = new Button
            {
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 250,
                Text = Resx.AppResources.ViewEULATxt,
            };
            // The TextPage is pushed onto this page's own navigation stack, so going back returns
            // to this prompt.
            EULAButton.Clicked += async (sender, e) =>
            {
                // Load resource from file
                TextPage EULAPage = new TextPage("SceneSet.Texts.EULA.txt", "EULA", "resource");
                await Navigation.PushAsync(EULAPage);
            };

            Button AcceptButton = new Button
            {
                HorizontalOptions = LayoutOptions.Center,
				WidthRequest = 250,
                Text = Resx.AppResources.AcceptEULATxt,
            };
			AcceptButton.Clicked += (sender, e) =>
			{
				// The flag is set before the root is swapped, because OnBackButtonPressed reads it
				// to decide whether back is allowed.
				Settings.TermsAccepted = true;
                App.Current.MainPage = new NavigationPage(new ChooseConnection());
                // App.Navigation is reassigned so it refers to the new NavigationPage's stack
                // instead of the one being discarded.
                App.Navigation = App.Current.MainPage.Navigation;
			};

            var acceptEULALayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Spacing = 20,
                Padding = (Thickness)10,
                Children =
				{
					new Label
					{
						HorizontalTextAlignment = TextAlignment.Center,
						FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
						Text = Resx.AppResources.MustAcceptEULATxt,
					},
                    EULAButton,
                    AcceptButton,
                }
            };
            Content = acceptEULALayout;
        }

        /// <summary>
        /// Returning true consumes the back press, so the user cannot leave this page until
        /// TermsAccepted is true.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (!Settings.TermsAccepted)
                return true;
            else
                return base.OnBackButtonPressed();
        }
    }
}
