/*
 * Builds a settings form for the panel returned by App.commsController.GetSelectedPanel(), filling
 * the name, passcodes, Bluetooth power and timeout pickers and flag switches from that panel's
 * PanelSettings. The constructor copies the stored values into controls, and toggle handlers add
 * or remove dependent cells as switches change. The upload toolbar item copies the control values
 * into a new PelredexPanel, passes it to panelDataWriteSceneStore and hides itself until an
 * upload-finish message reports failure or 100. The two menu cells ask for the admin passcode
 * before calling the comms controller. Message subscriptions made in OnAppearing drive the status
 * label and navigation, and OnDisappearing removes them.
 */
namespace SceneSet
{
    using PlatformHelpers;
    using Resx;
    using System;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    /// <summary>
    /// One instance edits the panel captured at construction in selectedPanel; later changes to the
    /// selected panel are not picked up by an open page.
    /// </summary>
    internal class SetBlePage : ContentPage
    {
        /// <summary>
        /// Static, so it is shared by every instance. UploadSettings sets it to true when the panel
        /// name changes; nothing in this class clears it.
        /// </summary>
        public static bool UpdateMainPage;

        private ViewCell panelNameViewCell;
        private Entry panelNameEntry;
        private ViewCell connectionPasscodeViewCell;
        private Entry connectionPasscodeEntry;
        private Label connectionPasscodeLabel;               
        private ViewCell adminPasscodeViewCell;
        private Entry adminPasscodeEntry;
        private Label adminPasscodeLabel;               
        private PickerCell advertisePowerPickerCell;
        private PickerCell connectedPowerPickerCell;
        private PickerCell connectionTimeoutPickerCell;
        private ViewCell bluetoothEnabledViewCell;
        private Switch bluetoothEnabledSwitch;
        private Label bluetoothEnabledLabel;
        private ViewCell autoReconnectEnabledViewCell;
        private Switch autoReconnectEnabledSwitch;
        private Label autoReconnectEnabledLabel;
        private ViewCell panelControlsEnabledViewCell;
        private Switch panelControlsEnabledSwitch;
        private Label panelControlsEnabledLabel;
        private ViewCell sceneStoreEnabledViewCell;
        private Switch sceneStoreEnabledSwitch;
        private Label sceneStoreEnabledLabel;
        private MenuItemCell downloadScenesMenuItemCell;
        private MenuItemCell factoryResetMenuItemCell;
        private TableSection bluetoothSettingsTS;
        private TableSection panelControlsTS;
        private TableSection otherStuffTS;
        private ToolbarItem uploadToolbarItem;

        /// <summary>
        /// Captured once in the constructor. Its PanelSettings seed the controls, and its serial
        /// number, UUID, realGTIN, AdminPassword and IsRouterMode are read again at upload and
        /// login time.
        /// </summary>
        private PelredexPanel selectedPanel;
        /// <summary>
        /// Parallel to powerValues: the label at index i stands for the value at the same index, so
        /// picker indexes map straight into powerValues.
        /// </summary>
        private string[] powerStrings = { AppResources.MinLevelTxt, AppResources.NormalLevelTxt, AppResources.MaxLevelTxt };
        /// <summary>
        /// Example: picker index 1 uploads 7. Array.IndexOf on a stored value outside this list
        /// returns -1, which leaves the picker without a selection.
        /// </summary>
        private int[] powerValues = { 2, 7, 9 };
        /// <summary>
        /// Parallel to timeoutValues by index, in the same way as powerStrings and powerValues.
        /// </summary>
        private string[] timeoutStrings = { AppResources.NeverTxt, AppResources.OneMinuteTxt, AppResources.TwoMinutesTxt, AppResources.FiveMinutesTxt, AppResources.TenMinutesTxt, AppResources.TwentyMinutesTxt, AppResources.ThirtyMinutesTxt, AppResources.FortyMinutesTxt };
        /// <summary>
        /// Example: picker index 3 maps to 60 * 5 = 300. Index 0 maps to 0, the first entry.
        /// </summary>
        private int[] timeoutValues = { 0, 60 * 1, 60 * 2, 60 * 5, 60 * 10, 60 * 20, 60 * 30, 60 * 40 };

        /// <summary>
        /// Font size for the panel-info cells, read once per page from the platform's Small size
        /// for Label.
        /// </summary>
        double smallLabelSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));


        public SetBlePage()
        {
            Title = AppResources.PanelSettingsPageTxt;

            // Every later read of selectedPanel relies on this call returning a panel with
            // PanelSettings set.
            selectedPanel = App.commsController.GetSelectedPanel();

            // Both platforms use the same icon. Other platforms keep the empty string, so the
            // toolbar item shows only its text.
            string toolbarIconNameForOS = "";
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    toolbarIconNameForOS = "ic_open_in_browser_white_32px.png";
                    break;
                case Device.Android:
                    toolbarIconNameForOS = "ic_open_in_browser_white_32px.png";
                    break;
                default:
                    break;
            }
            // Tapping starts UploadSettings, which removes this item from the toolbar. The
            // UploadFinish subscription puts it back.
            uploadToolbarItem = new ToolbarItem(AppResources.UploadTxt, toolbarIconNameForOS, () => { UploadSettings(); });
            ToolbarItems.Add(uploadToolbarItem);

            #region 1. Group Name section

            panelNameEntry = new Entry
            {
                Placeholder = AppResources.PanelNameNotSet,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };



            panelNameViewCell = new ViewCell
            {
                View = new StackLayout
                {
                    Padding = 10,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        panelNameEntry,
                    }
                }
            };

            // A null stored name leaves the entry empty, so the placeholder text shows instead.
            if (selectedPanel.PanelSettings.PelredexName != null)
            {
                panelNameEntry.Text = selectedPanel.PanelSettings.PelredexName;
            }

            #endregion

            #region 2. Passcodes section

            connectionPasscodeEntry = new Entry
            {
                Placeholder = AppResources.PanelNameNotSet,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Numeric
            };
            connectionPasscodeLabel = new Label()
            {
                VerticalTextAlignment = TextAlignment.Center,
                Text = AppResources.ConnectionTxt
            };

            connectionPasscodeViewCell = new ViewCell
            {
                View = new StackLayout
                {
                    Padding = 10,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        connectionPasscodeLabel,
                        connectionPasscodeEntry,
                    }
                }
            };

            // An empty stored user passcode is shown as a fixed default. That default is uploaded
            // as the new passcode unless the user edits it.
            if (selectedPanel.PanelSettings.UserPassword.Length > 0)
            {
                connectionPasscodeEntry.Text = selectedPanel.PanelSettings.UserPassword;
            }
            else
            {
                connectionPasscodeEntry.Text = "0000";
            }



            //admin code
            adminPasscodeEntry = new Entry
            {
                Placeholder = AppResources.PanelNameNotSet,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Numeric
            };
            adminPasscodeLabel = new Label()
            {
                VerticalTextAlignment = TextAlignment.Center,
                Text = AppResources.Administrator
            };

            adminPasscodeViewCell = new ViewCell
            {
                View = new StackLayout
                {
                    Padding = 10,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        adminPasscodeLabel,
                        adminPasscodeEntry,
                    }
                }
            };

            // Same rule as the connection passcode: an empty stored admin passcode is replaced in
            // the entry by a fixed default value.
            if (selectedPanel.PanelSettings.AdminPassword.Length > 0)
            {
                adminPasscodeEntry.Text = selectedPanel.PanelSettings.AdminPassword;
            }
            else
            {
                adminPasscodeEntry.Text = "1111";
            }


            #endregion

            #region 3.Bluetooth settings            

            bluetoothEnabledLabel = new Label
            {
                Text = AppResources.PanelBleEnabledTxt,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // Bit 4 of paneldata_in_panelsetting sets the first state. The power check near the
            // end of the constructor then overwrites it.
            bluetoothEnabledSwitch = new Switch
            {
                IsToggled = (selectedPanel.PanelSettings.paneldata_in_panelsetting & 4) > 0
            };

            bluetoothEnabledViewCell = new ViewCell
            {
                View = new StackLayout
                {
                    Padding = 10,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        bluetoothEnabledLabel,
                        bluetoothEnabledSwitch
                    }
                }
            };

            advertisePowerPickerCell = new PickerCell { Title = AppResources.AdvertisingPowerTxt };
            connectedPowerPickerCell = new PickerCell { Title = AppResources.ConnectedPowerTxt };
            connectionTimeoutPickerCell = new PickerCell { Title = AppResources.ConnectionTimeoutTxt };

            // Both power pickers get the same three labels in powerStrings order, so each one's
            // SelectedIndex indexes powerValues directly.
            foreach (string pwr in powerStrings)
            {
                advertisePowerPickerCell.Items.Add(pwr);
                connectedPowerPickerCell.Items.Add(pwr);
            }
            foreach (string tmt in timeoutStrings)
            {
                connectionTimeoutPickerCell.Items.Add(tmt);
            }

            #endregion

            #region 4.Other Stuff

            autoReconnectEnabledLabel = new Label
            {
                Text = AppResources.AutoConnect,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // Starts on and is disabled below. Nothing in this page changes it, so UploadSettings
            // takes the branch that clears bit 8.
            autoReconnectEnabledSwitch = new Switch
            {
                IsToggled = true
            };
            autoReconnectEnabledSwitch.Toggled += AutoReconnectEnabledSwitchCell_OnChanged;
            autoReconnectEnabledSwitch.IsEnabled = false;

            autoReconnectEnabledViewCell = new ViewCell
            {
                View = new StackLayout
                {
                    Padding = 10,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        autoReconnectEnabledLabel,
                        autoReconnectEnabledSwitch
                    }
                }
            };

            panelControlsEnabledLabel = new Label
            {
                Text = AppResources.PanelControlsEnabledTxt,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // Bit 2 of paneldata_in_panelsetting sets the first state. That state also decides
            // below whether the scene-store cell is shown.
            panelControlsEnabledSwitch = new Switch
            {
                IsToggled = (selectedPanel.PanelSettings.paneldata_in_panelsetting & 2) > 0
            };
            // Attached after IsToggled is set, so setting the first state does not run the
            // handler.
            panelControlsEnabledSwitch.Toggled += PanelControlsEnabledSwitchCell_OnChanged;

            panelControlsEnabledViewCell = new ViewCell
            {
                View = new StackLayout
                {
                    Padding = 10,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        panelControlsEnabledLabel,
                        panelControlsEnabledSwitch
                    }
                }
            };

            sceneStoreEnabledLabel = new Label
            {
                Text = AppResources.AllowSceneStoreTxt,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // On and disabled, so the upload sends sceneStoreLocked as false unless something else
            // toggles it.
            sceneStoreEnabledSwitch = new Switch
            {
                IsToggled = true
            };
            sceneStoreEnabledSwitch.IsEnabled = false;
            sceneStoreEnabledSwitch.Toggled += SceneStoreEnabledSwitchCell_OnChanged;

            sceneStoreEnabledViewCell = new ViewCell
            {
                View = new StackLayout
                {
                    Padding = 10,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        sceneStoreEnabledLabel,
                        sceneStoreEnabledSwitch
                    }
                }
            };

            // Reuses toolbarIconNameForOS for the menu-cell icons, picking 64px on iOS and 32px on
            // Android. Other platforms keep whatever value the variable already holds.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    toolbarIconNameForOS = "ic_poll_black_64px.png";
                    break;
                case Device.Android:
                    toolbarIconNameForOS = "ic_poll_black_32px.png";
                    break;
                default:
                    break;
            }

            downloadScenesMenuItemCell = new MenuItemCell(AppResources.GetStandardScenesTxt, toolbarIconNameForOS);
            // Both menu cells go through LoginAdmin first. The enum value only picks which comms
            // call runs once the admin passcode matches.
            downloadScenesMenuItemCell.Tapped += async (sender, e) =>
            {
                await LoginAdmin(AfterLonginAction.panelDataSetDefaultScene);
            };

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    toolbarIconNameForOS = "ic_warning_black_64px.png";
                    break;
                case Device.Android:
                    toolbarIconNameForOS = "ic_warning_black_32px.png";
                    break;
                default:
                    break;
            }

            factoryResetMenuItemCell = new MenuItemCell(AppResources.ResetPanelTxt, toolbarIconNameForOS);
            factoryResetMenuItemCell.Tapped += async (sender, e) =>
            {
                await LoginAdmin(AfterLonginAction.panelDataFactoryReset);
            };

            #endregion

            #region TableSections

            // Holds the three pickers only while Bluetooth is on. The constructor and
            // BluetoothEnabledSwitchCell_OnChanged remove and re-add them.
            bluetoothSettingsTS = new TableSection(AppResources.BluetoothSettingsTxt)
            {
                bluetoothEnabledViewCell,
                advertisePowerPickerCell,
                connectedPowerPickerCell,
                connectionTimeoutPickerCell
            };
            panelControlsTS = new TableSection(AppResources.PanelControlsTxt)
            {
                autoReconnectEnabledViewCell,
                panelControlsEnabledViewCell,
                sceneStoreEnabledViewCell
            };

            // The scene-store row stays only when panel controls are on and the app is not in
            // router mode. PanelControlsEnabledSwitchCell_OnChanged keeps the same rule when the
            // switch changes later.
            if (panelControlsEnabledSwitch.IsToggled && !AppData.isRouterMode()) { }
            else
            {
                panelControlsTS.Remove(sceneStoreEnabledViewCell);
            }

            otherStuffTS = new TableSection(AppResources.OtherStuffTxt)
            {
                downloadScenesMenuItemCell,
                factoryResetMenuItemCell
            };

            #endregion

            string FWVersion = selectedPanel.PanelSettings.FirmareVersions;

            // Section order here fixes the on-screen order: panel info, name, passcodes,
            // Bluetooth, panel controls, other stuff.
            var root = new TableView
            {
                Intent = TableIntent.Settings,
                HasUnevenRows = true,
                Root = new TableRoot
                {                    

                    new TableSection(AppResources.PanelInfo) {                        
                        new PlainTextCell(AppResources.FirmwareVersion + " " + FWVersion, smallLabelSize),
                        new PlainTextCell(AppResources.SerialNumber + " " + selectedPanel.serialNumber.ToString(), smallLabelSize)
                   },


                    new TableSection(AppResources.PanelNameTxt) { panelNameViewCell },
                    new TableSection(AppResources.SetSecurityPasscodesTxt)
                    {
                        connectionPasscodeViewCell,
                        adminPasscodeViewCell
                    },
                    bluetoothSettingsTS,
                    panelControlsTS,
                    otherStuffTS
                }
            };

            // In router mode the download and factory-reset cells are cleared and the header is
            // blanked, so neither admin action can be reached from this page.
            if (AppData.isRouterMode())
            {
                otherStuffTS.Clear();
                otherStuffTS.Title = "";
            }

            Content = root;

            // Both powers at zero are read as Bluetooth off, matching UploadSettings, which writes
            // zeros when the switch is off. The pickers still get values, found with IndexOf on 2,
            // 9 and 0 (indexes 0, 2 and 0), so that turning Bluetooth back on shows a selection.
            if (selectedPanel.PanelSettings.AdvertisePower == 0 && selectedPanel.PanelSettings.ConnectionPower == 0)
            {
                bluetoothEnabledSwitch.IsToggled = false;
                var advertisePowerIndex = Array.IndexOf(powerValues, 2);
                advertisePowerPickerCell.SelectedIndex = advertisePowerIndex;
                var connectedPowerIndex = Array.IndexOf(powerValues, 9);
                connectedPowerPickerCell.SelectedIndex = connectedPowerIndex;
                var connectionTimeoutIndex = Array.IndexOf(timeoutValues, 0);
                connectionTimeoutPickerCell.SelectedIndex = connectionTimeoutIndex;
                bluetoothSettingsTS.Remove(advertisePowerPickerCell);
                bluetoothSettingsTS.Remove(connectedPowerPickerCell);
                bluetoothSettingsTS.Remove(connectionTimeoutPickerCell);
            }
            else
            {
                // A stored value missing from powerValues or timeoutValues gives index -1. The
                // picker then shows nothing, and UploadSettings skips that field.
                var advertisePowerIndex = Array.IndexOf(powerValues, selectedPanel.PanelSettings.AdvertisePower);
                advertisePowerPickerCell.SelectedIndex = advertisePowerIndex;
                var connectedPowerIndex = Array.IndexOf(powerValues, selectedPanel.PanelSettings.ConnectionPower);
                connectedPowerPickerCell.SelectedIndex = connectedPowerIndex;
                var connectionTimeoutIndex = Array.IndexOf(timeoutValues, selectedPanel.PanelSettings.Timeout);
                connectionTimeoutPickerCell.SelectedIndex = connectionTimeoutIndex;
                bluetoothEnabledSwitch.IsToggled = true;
            }
            

            // Subscribed last, so setting IsToggled above does not run the handler. If it ran, the
            // pickers would be added again, or removed twice.
            bluetoothEnabledSwitch.Toggled += BluetoothEnabledSwitchCell_OnChanged;
        }       

        /// <summary>
        /// Passed from the menu cells through LoginAdmin to adminPasswordEntered, where it picks
        /// the comms call to make.
        /// </summary>
        public enum AfterLonginAction { panelDataSetDefaultScene, panelDataFactoryReset };

        /// <summary>
        /// Builds a new PelredexPanel rather than changing selectedPanel. Only the identity fields,
        /// the control values and the flag bits set here are filled in.
        /// </summary>
        private void UploadSettings()
        {
            // Removing the item blocks a second upload while one is running. The UploadFinish
            // handler in OnAppearing adds it back on -1 or 100.
            ToolbarItems.Remove(uploadToolbarItem);

            var editedPanel = new PelredexPanel();
            editedPanel.serialNumber = selectedPanel.serialNumber;           
            editedPanel.PanelSettings.UUID = selectedPanel.PanelSettings.UUID;
            editedPanel.PanelSettings.realGTIN = selectedPanel.PanelSettings.realGTIN;

            // Only a changed name updates the group's friendly name and sets the save and
            // main-page flags. Example: a 25-character name is cut to its first 20 characters, and
            // the entry shows the cut text before it is stored.
            if (selectedPanel.PanelSettings.PelredexName != panelNameEntry.Text)
            {
                if (panelNameEntry.Text.Length>20)
                {
                    panelNameEntry.Text = panelNameEntry.Text.Substring(0, 20);
                }
                AppData.CurrentGroup.FriendlyGroupName = panelNameEntry.Text;
                AppData.SettingsNeedSave = true;
                UpdateMainPage = true;
            }

            // The name is sent whether it changed or not, after any cut to 20 characters above.
            editedPanel.PanelSettings.PelredexName = panelNameEntry.Text;
            editedPanel.PanelSettings.UserPassword = connectionPasscodeEntry.Text;
            editedPanel.PanelSettings.AdminPassword = adminPasscodeEntry.Text;
            // When Bluetooth is on, the two powers are copied only if the picker indexes pass the
            // range checks. When it is off, both are zero, which the constructor reads back as
            // Bluetooth disabled.
            if (bluetoothEnabledSwitch.IsToggled)
            {
                if (advertisePowerPickerCell.SelectedIndex >= 0
                    && advertisePowerPickerCell.SelectedIndex < powerValues.Length
                    && connectedPowerPickerCell.SelectedIndex >= 0
                    && advertisePowerPickerCell.SelectedIndex < powerValues.Length
                    )
                {
                    editedPanel.PanelSettings.AdvertisePower = powerValues[advertisePowerPickerCell.SelectedIndex];
                    editedPanel.PanelSettings.ConnectionPower = powerValues[connectedPowerPickerCell.SelectedIndex];
                }
            }
            else
            {
                editedPanel.PanelSettings.AdvertisePower = 0;
                editedPanel.PanelSettings.ConnectionPower = 0;
            }
            // The timeout is copied whatever the Bluetooth state, as long as the picker has an
            // index inside timeoutValues.
            if (connectionTimeoutPickerCell.SelectedIndex >= 0 && connectionTimeoutPickerCell.SelectedIndex < timeoutValues.Length)
            {
                editedPanel.PanelSettings.Timeout = timeoutValues[connectionTimeoutPickerCell.SelectedIndex];
            }

            // Bit 16 follows the router-mode setting of the panel as loaded. 255 - 16 = 239 is the
            // mask that clears it.
            if (selectedPanel.PanelSettings.IsRouterMode)
            {
                editedPanel.PanelSettings.paneldata_in_panelsetting |= 16;
            }
            else
            {
                editedPanel.PanelSettings.paneldata_in_panelsetting &= 255 - 16;
            }

            // Inverted: bit 8 is cleared when auto-reconnect is on and set when it is off (255 - 8
            // = 247 clears it).
            if (autoReconnectEnabledSwitch.IsToggled)
            {
                editedPanel.PanelSettings.paneldata_in_panelsetting &= 255 - 8;
            }
            else
            {
                editedPanel.PanelSettings.paneldata_in_panelsetting |= 8;
            }

            editedPanel.PanelData.bluetoothEnabled = bluetoothEnabledSwitch.IsToggled;
            editedPanel.PanelData.controlsEnabled = panelControlsEnabledSwitch.IsToggled;
            // Inverted: an enabled scene-store switch uploads sceneStoreLocked as false.
            editedPanel.PanelData.sceneStoreLocked = !sceneStoreEnabledSwitch.IsToggled;

            // When App.commsController is null nothing is sent. The upload toolbar item then stays
            // removed, because no UploadFinish message will come.
            if (App.commsController != null)
                App.commsController.panelDataWriteSceneStore(editedPanel);
        }

        private void AutoReconnectEnabledSwitchCell_OnChanged(object sender, ToggledEventArgs e)
        {
        }

        /// <summary>
        /// Router mode always hides the scene-store row, whatever the switch value. Otherwise the
        /// row follows the panel-controls switch.
        /// </summary>
        private void PanelControlsEnabledSwitchCell_OnChanged(object sender, ToggledEventArgs e)
        {
            if (AppData.isRouterMode())
            {
                panelControlsTS.Remove(sceneStoreEnabledViewCell);
                return;
            }

            if (e.Value)
            {
                panelControlsTS.Add(sceneStoreEnabledViewCell);
            }
            else
            {
                panelControlsTS.Remove(sceneStoreEnabledViewCell);
            }
        }

        private void SceneStoreEnabledSwitchCell_OnChanged(object sender, ToggledEventArgs e)
        {
        }

        /// <summary>
        /// Shows the three pickers when Bluetooth is turned on and hides them when it is turned
        /// off. Their selected indexes are kept while hidden.
        /// </summary>
        private void BluetoothEnabledSwitchCell_OnChanged(object sender, ToggledEventArgs e)
        {
            if (e.Value)
            {
                bluetoothSettingsTS.Add(advertisePowerPickerCell);
                bluetoothSettingsTS.Add(connectedPowerPickerCell);
                bluetoothSettingsTS.Add(connectionTimeoutPickerCell);
            }
            else
            {
                bluetoothSettingsTS.Remove(advertisePowerPickerCell);
                bluetoothSettingsTS.Remove(connectedPowerPickerCell);
                bluetoothSettingsTS.Remove(connectionTimeoutPickerCell);
            }
        }

        /// <summary>
        /// Does nothing unless the connection type is Pelredex. The prompt is numeric and can be
        /// cancelled, and its Ok flag and text go to adminPasswordEntered together with the action.
        /// </summary>
        private async Task LoginAdmin(AfterLonginAction aftAction)
        {
            if (PlatformHelpers.Settings.Connection == PlatformHelpers.Settings.ConnectionType.Pelredex)
            {
                var passwordPromptOptions = new Acr.UserDialogs.PromptConfig
                {
                    Title = AppResources.RequestPasswordToContinueTxt,
                    Text = "",
                    IsCancellable = true,
                    InputType = Acr.UserDialogs.InputType.Number
                };

                var password = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(passwordPromptOptions);
                adminPasswordEntered(password.Ok, password.Text, aftAction);
            }
        }

        private void adminPasswordEntered(bool loginOK, string str_Password, AfterLonginAction aftAction)
        {
            // Cancel, blank input or a change of connection type ends here with no message. Only a
            // non-blank, confirmed entry is checked.
            if (loginOK && !String.IsNullOrWhiteSpace(str_Password) && PlatformHelpers.Settings.Connection == PlatformHelpers.Settings.ConnectionType.Pelredex)
            {
                // Exact string comparison against the admin passcode loaded with the panel, not
                // against the text in the admin passcode entry.
                if (str_Password.Equals(selectedPanel.PanelSettings.AdminPassword))
                {
                    if (aftAction == AfterLonginAction.panelDataFactoryReset)
                    {
                        App.commsController.panelDataFactoryReset();
                    }
                    else if (aftAction == AfterLonginAction.panelDataSetDefaultScene)
                    {
                        App.commsController.panelDataSetDefaultScene();
                    }
                }
                else
                {
                    MainPage.SetStatusLabel(AppResources.IncorrectPasswordTxt);
                }
            }
        }

        /// <summary>
        /// Subscriptions are made each time the page appears and removed in OnDisappearing, so a
        /// page shown again does not get duplicate handlers.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Progress values: 0 is ignored, -1 means failure, 100 means finished, and any other
            // value is shown as a percentage (for example 42 shows the uploading text followed by
            // "42 %"). Failure and 100 both restore the upload toolbar item.
            MessagingCenter.Subscribe<ICommsController, int>(this, MessageCenterNotifications.notification_UploadFinish, (sender, arg) =>
            {
                if (arg != 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (arg == -1)
                        {
                            MainPage.SetStatusLabel(AppResources.UploadFailTitle);
                            // The Contains check stops the item from being added twice when more
                            // than one end message arrives.
                            if (!this.ToolbarItems.Contains(uploadToolbarItem))
                            {
                                this.ToolbarItems.Add(uploadToolbarItem);
                            }
                            return;
                        }

                        if (arg == 100)
                        {
                            MainPage.SetStatusLabel(AppResources.BulkdataUploadFinishTxt);
                            if(!this.ToolbarItems.Contains(uploadToolbarItem))
                            {
                                this.ToolbarItems.Add(uploadToolbarItem);
                            }
                        }
                        else
                        {
                            MainPage.SetStatusLabel(AppResources.BulkdataUploadingTxt + " " + arg.ToString() + " %");
                        }
                    });

                }
            }
                );

            // Any status other than ConnectedAsAdmin shows a check-connection message and moves
            // the user toward the connection page.
            MessagingCenter.Subscribe<ICommsController, ConnectionStatusAndEndPoint>(this, MessageCenterNotifications.notification_ConnectionStatusChanged, (sender, arg) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (arg.status != ConnectionStatus.ConnectedAsAdmin)
                    {
                        MainPage.SetStatusLabel(AppResources.PleaseCheckConnection);

                        // Makes sure a current group exists before navigating away, using the ID
                        // literal passed to CreateGroupAndSetCurrent.
                        if (AppData.CurrentGroup == null)
                        {
                            AppData.CreateGroupAndSetCurrent(0x0000000000000000);
                        }

                        if (this.Navigation.NavigationStack.Count > 0)
                        {
                            // When the connection page is the stack root, popping to root shows
                            // it. Otherwise any copy of it is taken out of the stack and it is
                            // pushed on top, so it is never in the stack twice.
                            if (this.Navigation.NavigationStack[0] == ((App)Application.Current).PelredexConnectionPage)
                            {
                                this.Navigation.PopToRootAsync();
                                return;
                            }
                            else
                            {
                                //remove the connection page and push it again
                                foreach (Page p in this.Navigation.NavigationStack)
                                {
                                    if (p == ((App)Application.Current).PelredexConnectionPage)
                                    {
                                        this.Navigation.RemovePage(p);
                                        break;
                                    }
                                }
                                this.Navigation.PushAsync(((App)Application.Current).PelredexConnectionPage);
                            }
                        }
                        else
                        {
                            this.Navigation.PopToRootAsync();
                        }
                    }
                });
            });

            // Empty or null info strings are ignored, so the status label keeps its last text.
            MessagingCenter.Subscribe<ICommsController, string>(this, MessageCenterNotifications.notification_GeneralInfo, (sender, arg) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (!String.IsNullOrEmpty(arg))
                    {
                        MainPage.SetStatusLabel(arg);
                    }
                });
            });

        }

        /// <summary>
        /// Must remove the same three message types, with the same argument types, that OnAppearing
        /// subscribed. Otherwise handlers would keep running after the page is gone.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<ICommsController, int>(this, MessageCenterNotifications.notification_UploadFinish);
            MessagingCenter.Unsubscribe<ICommsController, ConnectionStatusAndEndPoint>(this, MessageCenterNotifications.notification_ConnectionStatusChanged);
            MessagingCenter.Unsubscribe<ICommsController, string>(this, MessageCenterNotifications.notification_GeneralInfo);
        }


    }
}
