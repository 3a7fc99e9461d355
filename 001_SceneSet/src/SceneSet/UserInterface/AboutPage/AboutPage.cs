/*
 * Builds an About screen from a logo, version and panel-firmware text, a credits label and two
 * buttons, each of which pushes a TextPage showing a bundled text resource. Everything is built
 * once in the constructor, so the firmware line reflects the connection state at the moment the
 * page was created. While the page is visible it subscribes to suspend and resume events from a
 * platform lifecycle helper, and it unsubscribes when it disappears.
 */
using System;
using SceneSet.PlatformHelpers;
using SceneSet.Resx;
using Xamarin.Essentials;
using Xamarin.Forms;
namespace SceneSet
{
    class AboutPage : ContentPage
    {
        /// <summary>
        /// Resolved once in the constructor; OnAppearing and OnDisappearing attach and detach this
        /// page's handlers on it.
        /// </summary>
        ILifecycleHelper helper;
        Button openSourceLicensesBtn;
        Button versionHistoryBtn;
        Label developedByLabel;

        public AboutPage()
        {
            // DependencyService.Get returns the shared global instance by default, so this page
            // and any other subscriber see the same lifecycle events.
            helper = DependencyService.Get<ILifecycleHelper>();
            Title = AppResources.AboutSceneSetPageTitleTxt;
            var horizontalChildOptions = LayoutOptions.CenterAndExpand;

            // This is the fallback image name for any platform other than iOS or Android; those
            // two replace it in the switch.
            string imageSource = "freedom_in_lighting";
            switch (Device.RuntimePlatform)
            {
                case Device.iOS: imageSource = "SceneSet-512x512x32"; break;
                case Device.Android: imageSource = "elvotra_512"; break;
            }
            var titleImage = new Image
            {
                Source = ImageSource.FromFile(imageSource),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = horizontalChildOptions,
                VerticalOptions = LayoutOptions.EndAndExpand
            };

            RelativeLayout constraintLayout = new RelativeLayout();

            // The image box is square (height equals width) and centred: on a phone with parent
            // width 400, x = 50 and size = 300, so 50 + 300 + 50 = 400. On other idioms with width
            // 1000, x = 375 and size = 250.
            if (Device.Idiom == TargetIdiom.Phone)
                constraintLayout.Children.Add(
                     titleImage,
                     Constraint.RelativeToParent((parent) =>{return parent.Width * 0.125;}),
                     Constraint.Constant(0),//Y 
                     Constraint.RelativeToParent((parent) => {return parent.Width * 0.75; }),//Width
                     Constraint.RelativeToParent((parent) => {return parent.Width * 0.75; })//Height
                );
            else
                constraintLayout.Children.Add(
                     titleImage,
                     Constraint.RelativeToParent((parent) => {return parent.Width * 0.375;}),
                     Constraint.Constant(0),//Y 
                     Constraint.RelativeToParent((parent) => { return parent.Width * 0.25; }),//Width
                     Constraint.RelativeToParent((parent) => { return parent.Width * 0.25; })//Height
                );

            this.developedByLabel = new Label
            {
                Text = AppResources.DevelopedByMsgTxt,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalOptions = horizontalChildOptions,
                HorizontalTextAlignment = TextAlignment.Center
            };

            var tapGesture = new TapGestureRecognizer();
            // Tapping the credits label opens the same licence resource as the licences button,
            // but with a literal title rather than the localised one.
            tapGesture.Tapped += async (s, e) => {
                var pg = new TextPage("SceneSet.Texts.OpenSourceLicences.txt", "Licences", "resource");
                await Navigation.PushAsync(pg);
            };
            developedByLabel.GestureRecognizers.Add(tapGesture);

            // The fixed WidthRequest of 250 gives both buttons the same width regardless of their
            // localised text length.
            this.openSourceLicensesBtn = new Button() { Text = AppResources.ViewLicensesTxt, BorderWidth = 1, WidthRequest = 250, HorizontalOptions = horizontalChildOptions };
            openSourceLicensesBtn.Clicked += async (object sender, EventArgs e) => {
                var pg = new TextPage("SceneSet.Texts.OpenSourceLicences.txt", AppResources.Licences, "resource");
                await Navigation.PushAsync(pg);
            };

            this.versionHistoryBtn = new Button() { Text = AppResources.ViewHistoryTxt, BorderWidth = 1, WidthRequest = 250, HorizontalOptions = horizontalChildOptions };
            versionHistoryBtn.Clicked += async (object sender, EventArgs e) => {
                var pg = new TextPage("SceneSet.Texts.VersionHistory.txt", AppResources.Versions, "resource");
                await Navigation.PushAsync(pg);
            };

            string versionStr = String.Format("SceneSet v{0}", App.AppVersion);

            // The status is read only here, so a connection change after construction is not
            // reflected until a new AboutPage is created.
            var status = App.commsController.GetConnectionStatus();
            var detailVersion = "";
            if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                // Only these four connected states count; any other status leaves detailVersion
                // empty.
                if (status == ConnectionStatus.ConnectedAsUser || status == ConnectionStatus.ConnectedGettingData || status == ConnectionStatus.ConnectedasOTA || status == ConnectionStatus.ConnectedAsAdmin)
                {
                    // GetSelectedPanel() is dereferenced directly, and only PanelSettings is
                    // null-checked before use.
                    var settings = App.commsController.GetSelectedPanel().PanelSettings;
                    if (settings != null) {
                        // The firmware text gets a " Router" or " Digidim" suffix depending on
                        // AppData.isRouterMode(); for example, versions "1.0" in router mode give
                        // the label prefix + "1.0 Router".
                        if(AppData.isRouterMode())
                        {
                            detailVersion = AppResources.PanelFirmVersion + settings.FirmareVersions + " Router";
                        }
                        else{
                            detailVersion = AppResources.PanelFirmVersion+ settings.FirmareVersions+" Digidim";
                        }
                    }
                }
            }
          
           
            var content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,       
                HorizontalOptions  = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    constraintLayout,
                    new Label { Text = versionStr, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), HorizontalOptions = horizontalChildOptions, HorizontalTextAlignment = TextAlignment.Center },
                    new Label { Text = detailVersion, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), HorizontalOptions = horizontalChildOptions, HorizontalTextAlignment = TextAlignment.Center },
                    new Label {
                        Text = "© 2021 Elvotra Ltd.",
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                        HorizontalOptions = horizontalChildOptions,
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        HorizontalTextAlignment = TextAlignment.Center
                    },
                       developedByLabel,
                    openSourceLicensesBtn,
                    versionHistoryBtn
                }
            };

            // Wrapping in a ScrollView keeps the buttons reachable when the content is taller than
            // the screen, for example with the phone's large logo in landscape.
            this.Content = new ScrollView { Content = content, Padding = new Thickness(10, 10, 10, 10) };
        }

        protected override void OnAppearing()
        {
            // These subscriptions are paired with the removals in OnDisappearing. Each appearance
            // adds exactly one handler of each kind, and while subscribed the shared helper holds
            // a reference to this page.
            helper.Suspending += OnSuspending;
            helper.Resuming += OnResuming;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Removing the handlers here stops them piling up across repeated appear/disappear
            // cycles.
            helper.Suspending -= OnSuspending;
            helper.Resuming -= OnResuming;
            base.OnDisappearing();
        }

        /// <summary>
        /// This handler runs only while the page is visible, and it performs no action.
        /// </summary>
        private void OnResuming()
        {
        }

        private void OnSuspending()
        {
        }


        /// <summary>
        /// Matches the EventHandler signature, so it can be attached to a Clicked or Tapped event.
        /// It pushes the licence resource with a literal title.
        /// </summary>
        private async void ViewLicence(object s, EventArgs e)
        {

            var pg = new TextPage("SceneSet.Texts.OpenSourceLicences.txt", "Licences", "resource");
            await Navigation.PushAsync(pg);
        }

        private async void ViewLicences(object sender, EventArgs e)
        {
            var pg = new TextPage("SceneSet.Texts.OpenSourceLicences.txt", AppResources.Licences, "resource");
            await Navigation.PushAsync(pg);
        }

        /// <summary>
        /// Pushes the version-history resource under the localised Versions title, like the handler
        /// on versionHistoryBtn.
        /// </summary>
        private async void ViewHistory(object sender, EventArgs e)
        {
            var pg = new TextPage("SceneSet.Texts.VersionHistory.txt", AppResources.Versions, "resource");

            await Navigation.PushAsync(pg);
        }

    }
}
