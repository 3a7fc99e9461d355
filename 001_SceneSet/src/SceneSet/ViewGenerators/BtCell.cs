/*
 * Builds a tappable row for one Bluetooth device, bound to that device so its labels show name and
 * serial number and an image tracks RSSI through a converter. Tapping the row or its search button
 * first asks the shared comms controller for a selected panel; if one exists, that connection is
 * torn down and a retry toast appears instead of a new connection. Otherwise a row tap passes the
 * device to the caller's delegate, while the button connects directly and arms a shared one-shot
 * timer that disconnects five seconds later unless a later tap disposes it first.
 */
using System;
using SceneSet.Resx;
using Xamarin.Forms;


namespace SceneSet
{
    class BtCell : ContentView
    {
        /// <summary>
        /// Static, so every cell shares one pending disconnect timer; each button connect
        /// overwrites it.
        /// </summary>
        static System.Threading.Timer disconnectTimer;
        /// <summary>
        /// Called directly from the tap handlers with a null state and from the timer callback;
        /// pops one modal page if needed, then disconnects on the main thread.
        /// </summary>
        async void DisconnectExistingConnection(System.Object state)
        {
            // A count above one means an extra modal sits over the base one, so only that top page
            // is popped before disconnecting.
            if (Application.Current.MainPage.Navigation.ModalStack.Count > 1)
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                App.commsController.Disconnect(true, true);
            });
        }

        readonly TapGestureRecognizer tgr = new TapGestureRecognizer();

        readonly PlatformHelpers.IToast notificator = DependencyService.Get<PlatformHelpers.IToast>();

        public BtCell(PlatformHelpers.ElvotraBLEDevice device, CallBackAndDoConnectionDelegate callBackAndDoConnectionDelegate)
        {
            BindingContext = device;

            // Binding to "." makes the command parameter the bound device itself, which the
            // handler casts back to read the device.
            tgr.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            tgr.Tapped += (sender, e) =>
            {
                // Resetting opacity to 0 and fading to 1 over 300 ms gives tap feedback; the fade
                // is not awaited, so the connection logic runs at once.
                this.Opacity = 0;
                this.FadeTo(1, 300);

                PlatformHelpers.ElvotraBLEDevice elvotraBLEDevice = tgr.CommandParameter as PlatformHelpers.ElvotraBLEDevice;

                if (null != elvotraBLEDevice
                    && null != App.commsController)
                {
                    // A selected panel means a connection already exists; this tap only
                    // disconnects it, so the user must tap again to connect.
                    if (null != App.commsController.GetSelectedPanel())
                    {
                        DisconnectExistingConnection(null);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            notificator.MakeToast(AppResources.ProblemConnectingTxt + ", " + AppResources.TryAgainTxt);
                        });
                    }
                    else
                    {
                        // Disposing the earlier timer keeps a pending five-second disconnect from
                        // firing into the connection about to start.
                        if (null != disconnectTimer) disconnectTimer.Dispose();
                        callBackAndDoConnectionDelegate(elvotraBLEDevice);
                    }
                }
            };
            GestureRecognizers.Add(tgr);

            Image rssiImage = new Image()
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            // Stays empty on platforms other than iOS and Android, leaving the button with an
            // empty image file name.
            string searchIcon = "";
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    searchIcon = "ic_search_black_64px";
                    break;
                case Device.Android:
                    searchIcon = "ic_search_black_32px";
                    break;
            }

            Button btnCurrentSelection = new Button()
            {
                BorderWidth = 0,
                BorderColor = Color.Accent,
                BackgroundColor = Color.Transparent,
                ImageSource = new FileImageSource() { File = searchIcon }
            };

            // Only iOS gets a fixed 32 by 32 size for the button and the RSSI image; other
            // platforms keep their default sizing.
            if (Device.RuntimePlatform == Device.iOS)
            {
                btnCurrentSelection.HeightRequest = 32;
                btnCurrentSelection.WidthRequest = 32;
                rssiImage.HeightRequest = 32;
                rssiImage.WidthRequest = 32;
            }

            btnCurrentSelection.SetBinding(Button.CommandParameterProperty, new Binding("."));

            btnCurrentSelection.Clicked += (sender, e) =>
            {
                PlatformHelpers.ElvotraBLEDevice elvotraBLEDevice = (sender as Button).CommandParameter as PlatformHelpers.ElvotraBLEDevice;

                if (null != elvotraBLEDevice
                    && null != App.commsController)
                {
                    if (null != App.commsController.GetSelectedPanel())
                    {
                        DisconnectExistingConnection(null);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            notificator.MakeToast(AppResources.ProblemConnectingTxt + ", " + AppResources.TryAgainTxt);
                        });
                    }
                    else
                    {
                        if (null != disconnectTimer) disconnectTimer.Dispose();
                        // The serial number is passed alongside the UUID, with null and an empty
                        // string for the remaining arguments.
                        App.commsController.Connect(elvotraBLEDevice.UUID, elvotraBLEDevice.SerialNumber, null, true, "");
                        // A due time of 5000 ms with an infinite period fires exactly once; the
                        // callback runs on a thread-pool thread, so it is marshalled to the main
                        // thread before touching navigation.
                        disconnectTimer = new System.Threading.Timer(state => Device.BeginInvokeOnMainThread(() => DisconnectExistingConnection(state)), null, 5000, System.Threading.Timeout.Infinite);
                    }
                }
            };

            Label nameLabel = new Label()
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");

            Label serialNumberLabel = new Label()
            {
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
            };
            serialNumberLabel.SetBinding(Label.TextProperty, "SerialNumber");

            // One-way binding redraws the signal image through the converter whenever the device's
            // RSSI value changes.
            rssiImage.SetBinding(Image.SourceProperty, new Binding("RSSI", BindingMode.OneWay, new RssiToImageConverter()));

            StackLayout labelsStackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children =
                {
                    nameLabel,
                    serialNumberLabel
                }
            };

            // Set up the Grid
            Grid grid = new Grid
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Padding = new Thickness(5),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                RowDefinitions =
                {

                    new RowDefinition { Height = new GridLength (1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength (1, GridUnitType.Auto) }
                },
                Children = {    { labelsStackLayout, 0, 1, 0, 1 },
                                { rssiImage, 1, 2, 0, 1 },
                                { btnCurrentSelection, 2, 3, 0, 1 },

                                { new BoxView () { HeightRequest = 1, Color = Color.Silver},0, 3, 1, 2 }
                }
            };

            // The grid places labels, RSSI image and button in the first row, with a one-unit-high
            // silver separator spanning the row below.
            this.Content = grid;
        }

        /// <summary>
        /// Receives the tapped device; invoked only from a row tap when no panel is currently
        /// selected.
        /// </summary>
        public delegate void CallBackAndDoConnectionDelegate(PlatformHelpers.ElvotraBLEDevice elvotraBLEDevice);
    }
}
