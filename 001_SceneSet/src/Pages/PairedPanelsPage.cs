/*
 * Shows the panels remembered in AppData.dict_KnownPanels, one tappable KnownBtCell per entry, and
 * rebuilds the list each time the page appears. A tapped cell calls back into
 * CallBackAndUpdateFav, which asks for confirmation, hands the panel's Uuid to App.commsController
 * for removal and then rebuilds the list. Each cell's favourite button flips the FavouritePanel
 * flag and the matching settings entry, then calls AppData.WriteGroupPages. UpdateLabels switches
 * the header between a tap-to-remove hint and an empty-list message based on the dictionary's
 * count.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using SceneSet.Resx;

namespace SceneSet
{
    public class PairedPanelsPage : ContentPage
    {
        /// <summary>
        /// Computed once per page instance and shared by all small labels on the page.
        /// </summary>
        double smallLabelSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
        Label tapToRemoveLabel;
        Label noKnownPanelsLabel;
        StackLayout panelsLayout;

        /// <summary>
        /// Cleared and refilled together with panelsLayout, so it holds one FavouritePanel per cell
        /// currently shown.
        /// </summary>
        List<FavouritePanel> knownPanels = new List<FavouritePanel>();

        public PairedPanelsPage()
        {
            Title = AppResources.KnownPanelsTxt;

            // Starts hidden; UpdateLabels sets the real visibility after the first build.
            tapToRemoveLabel = new Label { Text = AppResources.TapPanelToRemoveTxt, FontSize = smallLabelSize, IsVisible = false };
            noKnownPanelsLabel = new Label { Text = AppResources.NoPrevPanelsTxt, FontSize = smallLabelSize };

            panelsLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical
            };

            StackLayout mainLayout = new StackLayout
            {
                Padding = 10,
                Spacing = 5,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    new Label { Text = AppResources.RememberedPanelConnTxt, FontSize = smallLabelSize },
                    tapToRemoveLabel, noKnownPanelsLabel, panelsLayout
                }
            };
            Content = mainLayout;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Rebuilding here picks up any change made to the dictionary while the page was not
            // visible.
            BuildKnownPanelsList();
        }

        void BuildKnownPanelsList()
        {
            // When the dictionary is null, the clearing and rebuild are skipped, but UpdateLabels
            // still runs and shows the empty-list message.
            if (AppData.dict_KnownPanels != null) {
                knownPanels.Clear();
                panelsLayout.Children.Clear();
                foreach (var panelPair in AppData.dict_KnownPanels) {
                    // The dictionary key becomes the Uuid; the name and favourite flag come from
                    // the PelredexName and isFavourite settings fields.
                    var fp = new FavouritePanel(panelPair.Key, panelPair.Value.PelredexName, panelPair.Value.isFavourite);
                    knownPanels.Add(fp);
                    // Passing CallBackAndUpdateFav routes the cell's tap back to this page.
                    panelsLayout.Children.Add(new KnownBtCell(fp, CallBackAndUpdateFav));
                }
            }
            UpdateLabels();
        }
        void UpdateLabels()
        {
            // With a null dictionary or 0 entries the hint hides and the empty message shows;
            // with, say, 3 entries it is the reverse.
            if (AppData.dict_KnownPanels == null || AppData.dict_KnownPanels.Count == 0) {
                tapToRemoveLabel.IsVisible = false;
                noKnownPanelsLabel.IsVisible = true;
            } else {
                tapToRemoveLabel.IsVisible = true;
                noKnownPanelsLabel.IsVisible = false;
            }
        }    

        /// <summary>
        /// Cancel leaves the list unchanged; on confirm the list is rebuilt whether or not
        /// App.commsController exists. Exceptions from the dialog or the removal end here.
        /// </summary>
        async void CallBackAndUpdateFav(FavouritePanel selectedBtDevice)
        {
            try {
                var confirmed = await DisplayAlert(AppResources.AskRemovePairing, AppResources.AreYouSureRemovePairing, 
                                                AppResources.RemoveTxt, AppResources.CancelTxt);
                if (confirmed) {
                    if (App.commsController != null) {
                        App.commsController.RemoveKnownPanelAndGroupPages(selectedBtDevice.Uuid);
                    }
                    BuildKnownPanelsList();
                }
            } catch(System.Exception){ }
        }
    }

    /// <summary>
    /// One row: the name and Uuid labels on the left, a favourite button on the right and a silver
    /// divider below. Its BindingContext is the FavouritePanel, which all bindings read.
    /// </summary>
    class KnownBtCell : ContentView
    {
        TapGestureRecognizer tgr = new TapGestureRecognizer();

        public KnownBtCell(FavouritePanel device, CallBackAndUpdateFavDelegate callBackAndUpdateFavDelegate)
        {
            BindingContext = device;

            // Binding "." sets CommandParameter to the FavouritePanel itself, which the Tapped
            // handler reads back.
            tgr.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            tgr.Tapped += (sender, e) => {
                // Fades from 0 to 1 over 300 ms as tap feedback; FadeTo is not awaited, so the
                // callback runs at once.
                Opacity = 0;
                this.FadeTo(1, 300);
                var context = tgr.CommandParameter as FavouritePanel;
                if (context != null) {
                    if (App.commsController != null) {                        
                        // With no App.commsController the tap only plays the fade.
                        callBackAndUpdateFavDelegate(context);
                    }
                }
            };
            GestureRecognizers.Add(tgr);

            var btnFav = new Button
            {
                BorderWidth = 1,
                BorderColor = (Color)Application.Current.Resources["AccentColor"],
                BackgroundColor = (Color)Application.Current.Resources["AccentColor"],
                Margin = new Thickness(0,5,5,5)
            };
            // The image follows IsFavourite through KnownPanelsFavConverter, one way only.
            btnFav.SetBinding(Button.ImageSourceProperty, new Binding("IsFavourite", BindingMode.OneWay, new KnownPanelsFavConverter()));
            btnFav.SetBinding(Button.CommandParameterProperty, new Binding("."));
            btnFav.Clicked += (sender, e) => {
                var context = ((Button)sender).CommandParameter as FavouritePanel;
                // The toggle happens only if the Uuid is still in the dictionary; the flag is then
                // copied to the settings entry before AppData.WriteGroupPages runs.
                if (AppData.dict_KnownPanels.TryGetValue(context.Uuid, out PelredexPanelSettings setting)) {
                    context.IsFavourite = ! context.IsFavourite;
                    setting.isFavourite = context.IsFavourite;
                    AppData.WriteGroupPages();
                }
            };

            var lblName = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = (Color)Application.Current.Resources["AccentColor"]
            };
            lblName.SetBinding(Label.TextProperty, "Name");

            var lblUUID = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = (Color)Application.Current.Resources["PrimaryColor"]
            };
            lblUUID.SetBinding(Label.TextProperty, "Uuid");

            var lblLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(20, 0 ,0, 0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = { lblName, lblUUID }
            };

            // Columns split 4:1 by star sizing: at 500 units of width, about 400 go to the labels
            // and 100 to the button, before padding.
            var mainLayout = new Grid
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Padding = 5,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto)},
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto)}
                }
            };
            // The arguments are left, right, top, bottom: labels in column 0, the button in column
            // 1, both in row 0, and the divider spanning both columns in row 1.
            mainLayout.Children.Add(lblLayout, 0,1,0,1);
            mainLayout.Children.Add(btnFav, 1,2,0,1);
            mainLayout.Children.Add(new BoxView { HeightRequest = 1, Color = Color.Silver }, 0,2,1,2);

            Content = mainLayout;
        }
        public delegate void CallBackAndUpdateFavDelegate(FavouritePanel knownBLEDevice);
    }
}
