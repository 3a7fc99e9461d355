/*
 * Lists nearby Bluetooth panels reported by App.commsController, lets the user hide panels that
 * are not in AppData.dict_KnownPanels, and starts a connection when a listed panel is tapped.
 * OnAppearing subscribes to connection-status and alert messages and restarts scanning, and
 * OnDisappearing removes those subscriptions and stops or restarts scanning. The panelSelected
 * flag is shared by the tap handler, the loading dialog's cancel action and the status handler,
 * and it stops a second connection from starting while one is pending. Device updates flow from
 * the controller's peripheral dictionary through GetNewFilteredDevices into
 * sortedFilteredBLEDevices, and Body is rebuilt from that collection on every update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

using SceneSet.PlatformHelpers;
using SceneSet.Resx;
using Acr.UserDialogs;
using JulMar.Collections;


namespace SceneSet
{
    public class SelectBtDevicePage : ContentPage
    {
        ILifecycleHelper
            helper;
        /// <summary>
        /// Set only while UpdateItems purges devices, so any CollectionChanged events raised during
        /// the purge leave the list untouched.
        /// </summary>
        volatile bool 
            suspendUpdates;
        /// <summary>
        /// True from the edit button's push until the next OnAppearing clears it; OnDisappearing
        /// reads it to choose how scanning is stopped.
        /// </summary>
        private volatile bool
            editingKnownPanels;
        /// <summary>
        /// True from a tap until the connection is cancelled, fails, or the status returns to
        /// Scanning or Disconnected; while set, further taps are ignored.
        /// </summary>
        private volatile bool
            panelSelected;

        IToast notificator;
        /// <summary>
        /// The controller's own dictionary, fetched again on each appearance; the CollectionChanged
        /// handler is attached in OnAppearing and detached in OnDisappearing.
        /// </summary>
        ObservableDictionary<UInt64, ElvotraBLEDevice> 
            allBLEDevices;
        /// <summary>
        /// Handed to GetNewFilteredDevices on every update; it is cleared together with
        /// sortedFilteredBLEDevices whenever the list is reset, so the next call starts from an
        /// empty dictionary.
        /// </summary>
        ObservableDictionary<UInt64, ElvotraBLEDevice> 
            filteredBLEDevices;
        /// <summary>
        /// Devices are appended in the order GetNewFilteredDevices returns them, and Body is
        /// rebuilt from this collection.
        /// </summary>
        ObservableCollection<ElvotraBLEDevice>
            sortedFilteredBLEDevices;
        StackLayout 
            Body;
        Button
            editKnownPanelsBtn,
            UpdateListBtn;
        Switch
            knownPanelsSwitch;
        /// <summary>
        /// Non-null while the connecting dialog is shown; both hide paths set it back to null, so
        /// Hide is called once per dialog.
        /// </summary>
        IProgressDialog
            loading_dialog;
        /// <summary>
        /// Name of the last tapped panel, reused when reconnecting after a wrong password.
        /// </summary>
        public string
            str_friendlyName = string.Empty;
        /// <summary>
        /// Reset on each appearance and set by the first connected status, so repeated connected
        /// statuses navigate only once.
        /// </summary>
        bool
            loadingMainPage;
        double         
            smallLabelSize;

        /// <summary>
        /// Builds the layout inside a scroll view: a middle panel with the filter switch and the
        /// refresh button, then Body with one cell per panel, then a bottom panel with the edit
        /// button.
        /// </summary>
        public SelectBtDevicePage()
        {
            helper = DependencyService.Get<ILifecycleHelper>();
            notificator = DependencyService.Get<IToast>();

            filteredBLEDevices = new ObservableDictionary<UInt64, ElvotraBLEDevice>();
            sortedFilteredBLEDevices = new ObservableCollection<ElvotraBLEDevice>();

            smallLabelSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

            Title = AppResources.SelectPanelPageTitleTxt;

            editKnownPanelsBtn = new Button
            {
                Text = AppResources.EditKnownPanelsTxt,
                WidthRequest = 200,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End,
                BorderWidth = 1
            };

            editKnownPanelsBtn.Clicked += async (sender, e) =>
            {
                // Set before the push because OnDisappearing runs as the new page covers this one
                // and must see the flag.
                editingKnownPanels = true;
                await Navigation.PushAsync(new PairedPanelsPage());
            };

            knownPanelsSwitch = new Switch
            {
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsToggled = Settings.HideUnknownPanels
            };

            // The handler is attached after IsToggled has been set from Settings, so the initial
            // value does not trigger a list reset.
            knownPanelsSwitch.Toggled += knownPanelsSwitch_Toggled;

            UpdateListBtn = new Button
            {
                Text = AppResources.RefreshTxt,
                WidthRequest = 200,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End,
                BorderWidth = 1
            };

            UpdateListBtn.Clicked += UpdateItems;

            StackLayout panel_middle = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 30),
                Children =
                {
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                        new Label{Text = AppResources.HideUnknownPanelsTxt,HorizontalOptions = LayoutOptions.CenterAndExpand },
                        knownPanelsSwitch,
                      }
                   },
                    new Label{Text = AppResources.AvailablePanelsTxt,FontSize = smallLabelSize, TextColor = (Color)Application.Current.Resources["AccentColor"] },
                    UpdateListBtn

                }

            };

            Body = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            StackLayout panel_bottom = new StackLayout
            {
                Padding = new Thickness(0, 30, 0, 0),
                Children =
                {
                    new Label{Text = AppResources.PreviousPanelsTxt,FontSize = smallLabelSize, TextColor = (Color)Application.Current.Resources["AccentColor"] },
                    editKnownPanelsBtn,                 
                }

            };

            ScrollView scrollViewer = new ScrollView
            {
                Padding = 10,
                Content = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Children =
                    {
                        panel_middle,
                        Body,
                        panel_bottom
                    }
                }
            };

            Content = scrollViewer;
        }

        /// <summary>
        /// The cancel action pops a modal page if more than one is stacked, disconnects, calls
        /// Scan(false) and CancelConnection, hides the dialog, and clears panelSelected so another
        /// panel can be tapped.
        /// </summary>
        public void ShowLoadingDialog()
        {
            loading_dialog = UserDialogs.Instance.Loading(AppResources.ConnectingTxt,
                async () => //cancel is pressed. 
            {

                if (Application.Current.MainPage.Navigation.ModalStack.Count > 1)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                }

                App.commsController.Disconnect(false, false);
                App.commsController.Scan(false);
                App.commsController.CancelConnection();

                // The dialog may already have been hidden and cleared by HideLoadingDialog before
                // cancel runs.
                if (loading_dialog != null)
                {
                    this.loading_dialog.Hide();
                    this.loading_dialog = null;
                }

                panelSelected = false;
            },
            "Cancel", true);
        }

        /// <summary>
        /// Calling this again when no dialog is shown does nothing.
        /// </summary>
        public void HideLoadingDialog()
        {
            if (this.loading_dialog != null)
            {
                this.loading_dialog.Hide();
                this.loading_dialog = null;
            }
        }

        protected async override void OnAppearing()
        {
            // Cleared so that a connection made after returning to this page navigates again.
            loadingMainPage = false;

            if (editingKnownPanels)
            {
                editingKnownPanels = false;
            }            

            // Refreshes the list before the change handler is attached, so devices found while the
            // page was hidden are shown.
            UpdateBtList();

            if (App.commsController != null)
            {
                allBLEDevices = App.commsController.returnPeripheralDictionary();

                allBLEDevices.CollectionChanged += AllBLEDevices_CollectionChanged;
            }

            // Both subscriptions are removed in OnDisappearing, so each appearance subscribes
            // once.
            MessagingCenter.Subscribe<ICommsController, ConnectionStatusAndEndPoint>(
              this, MessageCenterNotifications.notification_ConnectionStatusChanged, (sender, arg) =>
              {
                  if (arg != null)
                  {
                      ConnStatusChanged(arg);
                  }
              });

            MessagingCenter.Subscribe<ICommsController, AlertInfo>(
              this, MessageCenterNotifications.notification_AlertInfo, (sender, arg) =>
              {
                  // BondingFail and ConnectFailTimeout are handled the same way: the dialog is
                  // hidden and a disconnect-and-scan is queued on the main thread. Any other alert
                  // is ignored. panelSelected is cleared only when the controller later reports
                  // Scanning or Disconnected.
                  switch (arg)
                  {
                      case AlertInfo.BondingFail:
                          HideLoadingDialog();

                          Device.BeginInvokeOnMainThread(() =>
                          {
                              App.commsController.DisconnectAndStartScan();
                          });
                          break;
                      case AlertInfo.ConnectFailTimeout:
                          HideLoadingDialog();

                          Device.BeginInvokeOnMainThread(() =>
                          {
                              App.commsController.DisconnectAndStartScan();
                          });
                          break;
                  }
              });

            // While a tapped panel is still connecting, appearing again leaves that connection
            // alone instead of restarting the scan.
            if (!panelSelected)
            {
                // If the adapter is off, the user is asked to turn it on; on "no", nothing is
                // scanned.
                if (App.commsController.checkBleAdapter())
                {
                    if (App.commsController != null)
                    {
                        App.commsController.DisconnectAndStartScan();
                    }
                }
                else if (await ShowBLEAdapterAlert())
                {   //give user 3 seconds to enable bl adapter, then disconnect / scan as normal
                    // TimerCallback returns false, so the timer fires once.
                    Device.StartTimer(new TimeSpan(0, 0, 0, 3, 0), TimerCallback);
                }
            }

            base.OnAppearing();
        }

        /// <summary>
        /// Dispatches on the reported status; it runs from the message subscription, and the UI
        /// work is marshalled to the main thread.
        /// </summary>
        async void ConnStatusChanged(ConnectionStatusAndEndPoint arg)
        {
            switch (arg.status)
            {
                // The prompt runs on the main thread. A null result means the user gave up, so
                // panelSelected is cleared; otherwise the same endpoint, serial number and
                // friendly name are retried with the typed password. reconnectRequested is read
                // after the await, so the dialog reappears only after the prompt has closed.
                case ConnectionStatus.PasswordWrong:
                    {
                        HideLoadingDialog();

                        App.commsController.Disconnect(false, false);

                        bool reconnectRequested = false;

                        await Device.InvokeOnMainThreadAsync(async () =>
                        {
                            string attemptedPasswordFromPrompt = await AppData.LoginPrompt();

                            if (attemptedPasswordFromPrompt != null)
                            {
                                reconnectRequested = true;
                                App.commsController.Connect(arg.endPoint, arg.serialNumber, attemptedPasswordFromPrompt, false, str_friendlyName);
                            }
                            else
                            {
                                panelSelected = false;
                            }
                        });

                        if (reconnectRequested)
                        {
                            ShowLoadingDialog();
                        }
                    }
                    break;
                // Every connected state records the connection type, loads the group pages or
                // creates one, and then navigates to PelredexConnectionPage once per appearance.
                case ConnectionStatus.ConnectedGettingData:
                case ConnectionStatus.ConnectedAsUser:
                case ConnectionStatus.ConnectedasBootloader:
                case ConnectionStatus.ConnectedasContinueBootloader:
                    {
                        AppData.connectionFromChooseConnectionPage = Settings.ConnectionType.NotSet;
                        Settings.Connection = Settings.ConnectionType.Pelredex;
                        if (!AppData.ReadGroupPages())
                            AppData.CreateGroupAndSetCurrent();

                        if (!loadingMainPage)
                        {
                            loadingMainPage = true;

                            await Device.InvokeOnMainThreadAsync(async () =>
                            {
                                // If that page is the root, the stack is popped back to it.
                                // Otherwise any copy deeper in the stack is removed and a new push
                                // puts it on top, so it appears once. With an empty stack,
                                // PopToRootAsync is called.
                                if (Navigation.NavigationStack.Count > 0)
                                {
                                    if (Navigation.NavigationStack[0] == ((App)(Application.Current)).PelredexConnectionPage)
                                    {
                                        await Navigation.PopToRootAsync();
                                    }
                                    else
                                    {
                                        // Stopping at the first match means the loop does not go
                                        // on over a stack that has just been changed.
                                        foreach (Page pg in Navigation.NavigationStack)
                                        {
                                            if (pg == ((App)(Application.Current)).PelredexConnectionPage)
                                            {
                                                Navigation.RemovePage(pg); //remove if not first..

                                                break;
                                            }
                                        }

                                        await Navigation.PushAsync(((App)(Application.Current)).PelredexConnectionPage);
                                    }
                                }
                                else
                                {
                                    await Navigation.PopToRootAsync();
                                }
                            });
                        }

                        HideLoadingDialog();
                    }
                    break;
                // The controller is back to scanning, so no connection is pending.
                case ConnectionStatus.Scanning:
                    HideLoadingDialog();
                    panelSelected = false;
                    break;
                // The toast is shown only if a connection was pending, so a disconnect with no
                // panel selected stays silent.
                case ConnectionStatus.Disconnected:

                    if (panelSelected)
                    {
                        HideLoadingDialog();

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            notificator.MakeToast(AppResources.ProblemConnectingTxt + ", " + AppResources.TryAgainTxt);
                        });
                    }

                    panelSelected = false;
                    break;
                // panelSelected stays set here, because the page hands over to BootloaderPage.
                case ConnectionStatus.ConnectedasOTA:
                    {
                        HideLoadingDialog();

                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // we are in OTA update mode, jump to the OTA loading page.
                            await Navigation.PushAsync(new BootloaderPage(FirmwareVersionStatus.BLENeedUpdate)); // need to do update
                        });
                    }
                    break;
            }
        }

        /// <summary>
        /// Returning false tells Device.StartTimer not to repeat.
        /// </summary>
        private static bool TimerCallback()
        {
            App.commsController.DisconnectAndStartScan();
            return false;
        }

        protected override void OnDisappearing()
        {
            MessagingCenter.Unsubscribe<ICommsController, ConnectionStatusAndEndPoint>(
                this, MessageCenterNotifications.notification_ConnectionStatusChanged);

            MessagingCenter.Unsubscribe<ICommsController, AlertInfo>(
               this, MessageCenterNotifications.notification_AlertInfo);

            // Detaches the handler attached in OnAppearing, so a hidden page does not rebuild its
            // list.
            allBLEDevices.CollectionChanged -= AllBLEDevices_CollectionChanged;

            //if we are not going to the edit panels page, stop scanning...
            if ((!editingKnownPanels) && (AppData.dict_KnownPanels.Count > 0))
            {
                // When not editing and some panels are known, scanning is stopped and restarted
                // only if there is no live connection. When editing, or when no panel is known
                // yet, scanning is simply stopped.
                var status = App.commsController.GetConnectionStatus();

                if (status == ConnectionStatus.Disconnected || status == ConnectionStatus.Scanning)
                {
                    App.commsController.StopScan();
                    App.commsController.Scan(false);
                }
            }
            else
            {
                App.commsController.StopScan();
            }

            base.OnDisappearing();
        }

        void AllBLEDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateBtList();
        }

        /// <summary>
        /// Asks the controller for devices not yet in filteredBLEDevices, using a threshold of -85,
        /// and appends them. With the switch on, only those whose SerialNumber is in
        /// dict_KnownPanels are appended. Example: if A is known and B is not, switching on appends
        /// only A. A null result appends nothing, but Body is still rebuilt from what is already
        /// listed.
        /// </summary>
        void UpdateBtList()
        {
            if (!suspendUpdates)
            {
                if (App.commsController != null)
                {
                    var newDevices = App.commsController.GetNewFilteredDevices(filteredBLEDevices, -85);
                    if (newDevices != null)
                    {
                        List<ElvotraBLEDevice> knownPanelList = new List<ElvotraBLEDevice>();

                        foreach (var item in newDevices)
                        {
                            if (AppData.dict_KnownPanels.ContainsKey(item.SerialNumber))
                            {
                                knownPanelList.Add(item);
                            }
                        }

                        if (knownPanelsSwitch.IsToggled)
                        {
                            foreach (var item in knownPanelList)
                            {
                                sortedFilteredBLEDevices.Add(item);
                            }
                        }
                        else
                        {
                            foreach (var item in newDevices)
                            {
                                sortedFilteredBLEDevices.Add(item);
                            }
                        }
                    }

                    // The whole list is rebuilt on each update, and every cell calls
                    // CallBackAndDoConnection when tapped.
                    Body.Children.Clear();

                    foreach (var bleDesc in sortedFilteredBLEDevices)
                    {
                        Body.Children.Add(new BtCell(bleDesc, CallBackAndDoConnection));
                    }
                }
            }
        }

        /// <summary>
        /// Saves the choice and clears both collections, so the list is rebuilt from scratch under
        /// the new filter.
        /// </summary>
        private void knownPanelsSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.HideUnknownPanels = knownPanelsSwitch.IsToggled;

            filteredBLEDevices.Clear();
            sortedFilteredBLEDevices.Clear();

            UpdateBtList();
        }

        /// <summary>
        /// Returns the user's answer; on yes, the controller is asked to enable the adapter.
        /// </summary>
        private async Task<bool> ShowBLEAdapterAlert()
        {
            bool turnOnAdapter = await DisplayAlert(
                    AppResources.BluetoothErrorTxt,
                    AppResources.QuestionTurnOnBleTxt,
                    AppResources.YesTxt,
                    AppResources.NoTxt
                    );

            if (turnOnAdapter)
            {
                App.commsController.enableBluetoothAdapter();
            }

            return turnOnAdapter;
        }

        /// <summary>
        /// Clears the list, then purges devices with updates suspended, so change events raised by
        /// the purge do not refill the list half-way. A single rebuild follows.
        /// </summary>
        void UpdateItems(object sender, EventArgs e)
        {
            filteredBLEDevices.Clear();
            sortedFilteredBLEDevices.Clear();
            suspendUpdates = true;
            App.commsController.PurgeMissingDevices();
            suspendUpdates = false;
            UpdateBtList();
        }

        private void CallBackAndDoConnection(ElvotraBLEDevice selectedBtDevice)
        {
            // A set flag with no panel selected in the controller is treated as stale and cleared,
            // so this tap is not ignored.
            if ((App.commsController.GetSelectedPanel() == null) && panelSelected)
            {
                panelSelected = false;
            }

            if (!panelSelected)
            {
                panelSelected = true;

                string sUUID;

                // Only the text after the first "> " is used as the connection id, e.g. "prefix>
                // 1234" gives "1234"; a UUID without that marker is used as is.
                if (selectedBtDevice.UUID.Contains("> "))
                {
                    sUUID = selectedBtDevice.UUID.Split(new string[] { "> " }, StringSplitOptions.None)[1];
                }
                else
                {
                    sUUID = selectedBtDevice.UUID;
                }

                UInt64 snumber = selectedBtDevice.SerialNumber;
                
                str_friendlyName = selectedBtDevice.FriendlyName;

                ShowLoadingDialog();

                // The first attempt passes a null password; if the panel rejects it,
                // ConnStatusChanged prompts for one and reconnects.
                AppData.is_pelredex_direct_connect = true;
                AppData.SettingsNeedSave = true;
                App.commsController.Connect(sUUID, snumber, null, false, str_friendlyName);
            }
        }
    }
}
