/*
 * Builds a password prompt whose instruction text, keyboard and login check all depend on
 * Settings.Connection. For ObdaLio or Demo connections, the trimmed entry is checked locally by
 * the IPasswordService from DependencyService against AppData.Security.Password. On success the
 * login time is recorded and the page pops itself. For Pelredex, any non-blank entry is sent
 * through App.commsController at the ADMIN access level and the page pops without waiting for a
 * reply. Any other connection type leaves the instruction text unset, and the button does nothing
 * beyond trimming.
 */
using System;
using Xamarin.Forms;
using SceneSet.PlatformHelpers;

namespace SceneSet
{
    public class EnterPasswordPage : ContentPage
    {
        /// <summary>
        /// Resolved once in the constructor and used only by the ObdaLio/Demo branch of the click
        /// handler.
        /// </summary>
        IPasswordService passwordService;

		private Label instructionLabel;
		private Label passwordLabel;
		private Entry passwordEntry;
        private Button checkPasswordBtn;

        double mainLabelSize;
        double subLabelSize;

        public EnterPasswordPage()
        {
            passwordService = DependencyService.Get<IPasswordService>();

            mainLabelSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            subLabelSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

            Title = Resx.AppResources.EnterPasswordPageTitleTxt;

            // Only iOS and Android set padding here: iOS gets a 20-unit top inset, and any other
            // platform keeps the page's default padding.
            switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					Padding = new Thickness(0, 20, 0, 0);
					break;

				case Device.Android:
					Padding = new Thickness(0, 0, 0, 0);
					break;
			}

            instructionLabel = new Label
            {
                TextColor = (Color)Application.Current.Resources["AccentColor"],
                HorizontalTextAlignment = TextAlignment.Start,
                FontSize = mainLabelSize,
            };
            // If the connection is none of these three types, Text is never assigned and the label
            // shows nothing.
            if (Settings.Connection == Settings.ConnectionType.ObdaLio || Settings.Connection == Settings.ConnectionType.Demo)
            {
                instructionLabel.Text = Resx.AppResources.RequestPasswordTxt;
            }
            else if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                instructionLabel.Text = Resx.AppResources.RequestPanelPasswordTxt;
            }

            passwordLabel = new Label
            {
                Text = Resx.AppResources.PleaseEnterPasswordTxt,
                HorizontalTextAlignment = TextAlignment.Start,
                FontSize = subLabelSize,
            };

            // Pelredex gets a numeric keyboard and other types get the default one; IsPassword
            // masks the typed characters.
            passwordEntry = new Entry
            {
                Text = "",
                Keyboard = (Settings.Connection == Settings.ConnectionType.Pelredex) ? Keyboard.Numeric : Keyboard.Default,
                WidthRequest = 200,
                HorizontalOptions = LayoutOptions.Start,
                IsPassword = true
            };

            checkPasswordBtn = new Button
            {
                Text = Resx.AppResources.LoginTxt,
                BorderWidth = 1,
                WidthRequest = 200,
                HorizontalOptions = LayoutOptions.Start,
            };

            var layout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Start,
                Padding = 10,
                Spacing = 10,
                Children =
                {
					instructionLabel,

					new StackLayout
					{
						Orientation = StackOrientation.Vertical,
						HorizontalOptions = LayoutOptions.Start,
                        Padding = new Thickness(20, 0, 20, 0),
						Children =
						{
							passwordLabel,
							passwordEntry,
							checkPasswordBtn,
						}
					},
                }
            };
            Content = layout;

            // The handler is attached only after the layout is built, so it can rely on every
            // field being set.
            checkPasswordBtn.Clicked += checkPasswordBtn_Clicked;
        }

        async void checkPasswordBtn_Clicked(object sender, System.EventArgs e)
        {
            // Unfocus dismisses the keyboard before any alert is shown.
            passwordEntry.Unfocus();

            // The trimmed value is written back so both the local check and the password sent to
            // the panel use it, e.g. " 1234 " becomes "1234".
            passwordEntry.Text = passwordEntry.Text.Trim();
            if (Settings.Connection == Settings.ConnectionType.ObdaLio || Settings.Connection == Settings.ConnectionType.Demo)
            {
                // Blank input short-circuits before ValidatePassword is called and falls through
                // to the incorrect-password alert.
                if (!string.IsNullOrWhiteSpace(passwordEntry.Text) && passwordService.ValidatePassword(passwordEntry.Text, AppData.Security.Password))
                {
                    // The password is correct
                    await ShowInfoMsg(Resx.AppResources.LoginTxt, Resx.AppResources.PasswordToAppAcceptedTxt, Resx.AppResources.OkTxt);

                    // The login time is set only after the user dismisses the acceptance alert,
                    // and then the page is popped.
                    AppData.LoginDateTime = DateTime.Now;
                    await Navigation.PopAsync();
                }
                else
                {
                    // The password is incorrect
                    await ShowInfoMsg(Resx.AppResources.IncorrectPasswordTxt, Resx.AppResources.PasswordEntryErrorTxt, Resx.AppResources.OkTxt);
                }
            }
            else if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                // Blank input sends nothing, but the page still pops; this handler does not check
                // any result of the send.
                if (!string.IsNullOrWhiteSpace(passwordEntry.Text))
                {
                    App.commsController.BLESendPassword(passwordEntry.Text, (byte)AccessLevelsE.ADMIN);
                }

                await Navigation.PopAsync();
            }
        }

		/// <summary>
		/// Awaits DisplayAlert so callers can continue only after the alert is dismissed.
		/// </summary>
		async System.Threading.Tasks.Task ShowInfoMsg(string title, string msg, string btntxt)
		{
			await DisplayAlert(title, msg, btntxt);
		}

		protected override void OnDisappearing()
		{
            base.OnDisappearing();
		}
    }
}
