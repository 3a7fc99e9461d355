/*
 * Builds a table-based settings screen for the current group, choosing which rows exist from the
 * connection type and device idiom, and writes edits straight back into AppData.CurrentGroup and
 * Settings. The constructor creates every cell once. OnAppearing fills the inputs from current
 * data and then attaches change handlers, and OnDisappearing detaches the entry and lifecycle
 * handlers. A group number edit is checked against the range 1 to 65536 and copied to the group's
 * destinations and its buttons, and a name edit is cut to 20 characters. Both only set
 * AppData.SettingsNeedSave rather than saving.
 */
using System;
using System.ComponentModel;
using SceneSet.PlatformHelpers;
using SceneSet.Resx;
using Xamarin.Essentials;
using Xamarin.Forms;
using NamedSize = Xamarin.Forms.NamedSize;
using TableIntent = Xamarin.Forms.TableIntent;

namespace SceneSet
{
    internal class GroupPageSettingsPage : ContentPage
    {
        /// <summary>
        /// Its Suspending and Resuming events are subscribed only while the page is visible, and
        /// both handlers here do nothing.
        /// </summary>
        readonly ILifecycleHelper helper = DependencyService.Get<ILifecycleHelper>();
        readonly double mainLabelSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
        readonly double subLabelSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
        readonly double infoLabelSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
        /// <summary>
        /// Kept as a field so the Find Group tap and OnAppearing can switch its VerticalOptions
        /// between StartAndExpand and FillAndExpand.
        /// </summary>
        StackLayout layout;
        /// <summary>
        /// The Find Group and group number fields are created only for ObdaLio or Demo connections,
        /// so every later use of them sits behind the same connection check.
        /// </summary>
        MenuItemCell findGroupMenuItemCell;
        ViewCell groupNumberViewCell;
        Entry groupNumberEntry;
        Label groupNumberLabel;
        ViewCell groupNameViewCell;
        Entry groupNameEntry;
        ViewCell longPressTimeViewCell;
        /// <summary>
        /// Created only for a Pelredex connection with admin status; the null checks in
        /// UpdateInputFields and OnAppearing depend on that.
        /// </summary>
        Picker longPressTimePicker;
        MenuItemCell changeLayoutMenuItemCell;
        MenuItemCell backgroundColoursMenuItemCell;
        MenuItemCell backgroundPictureMenuItemCell;

        public GroupPageSettingsPage()
        {
            Title = AppResources.GroupPageTitleTxt;

            TableSection groupSection = new TableSection(AppResources.GroupTxt);
            TableSection pageSection = new TableSection(AppResources.PageTxt);
            TableSection moreSection = new TableSection(AppResources.GeneralSettingsTxt);

            // Reused for every menu icon; on a platform other than iOS or Android the switches
            // below leave the previous value in place.
            var imageSource = "";

            //1st row = group

            if (Settings.Connection == Settings.ConnectionType.ObdaLio || Settings.Connection == Settings.ConnectionType.Demo)
            {
                // iOS gets the 64px icon variants and Android the 32px ones; the same pattern
                // repeats for each menu row.
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        imageSource = "ic_group_work_black_64px.png";
                        break;
                    case Device.Android:
                        imageSource = "ic_group_work_black_32px.png";
                        break;
                }


                findGroupMenuItemCell = new MenuItemCell(AppResources.FindGroupTxt, imageSource);
                findGroupMenuItemCell.Tapped += async (sender, e) =>
                {
                    // Set to StartAndExpand before leaving; OnAppearing sets FillAndExpand again
                    // when this page returns.
                    layout.VerticalOptions = LayoutOptions.StartAndExpand;
                    await Navigation.PushAsync(new FindGroupPage());
                };
                groupSection.Add(findGroupMenuItemCell);



                // The numeric keyboard does not guarantee an integer, so the text is still parsed
                // by ValidateGroupEntry.
                groupNumberEntry = new Entry
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Keyboard = Keyboard.Numeric,
                    VerticalTextAlignment = TextAlignment.Center
                };

                // Kept as a field because ValidateGroupEntry recolours it to show whether the
                // number is valid.
                groupNumberLabel = new Label
                {
                    VerticalTextAlignment = TextAlignment.Center,
                    Text = AppResources.GroupNumberTxt
                };
                groupNumberViewCell = new ViewCell
                {
                    View = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { groupNumberLabel, groupNumberEntry },
                        Padding = 10
                    }
                };
               
                groupSection.Add(groupNumberViewCell);
            }

            //2nd row = group
            groupNameEntry = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Text,
                VerticalTextAlignment = TextAlignment.Center
            };
            groupNameViewCell = new ViewCell
            {
                View = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        new Label
                        {
                            VerticalTextAlignment = TextAlignment.Center,

                            Text = AppResources.DisplayNameTxt
                        },
                        groupNameEntry
                    },
                    Padding = 10
                }
            };
            // The name row is the only group row added for every connection type.
            groupSection.Add(groupNameViewCell);

            // Change Layout is added only for ObdaLio or Demo, so the colours row below is the
            // first or the second row of the page section.
            if (Settings.Connection == Settings.ConnectionType.ObdaLio || Settings.Connection == Settings.ConnectionType.Demo)
            {
                //first row Page
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        imageSource = "ic_change_layout_black_64px.png";
                        break;
                    case Device.Android:
                        imageSource = "ic_change_layout_black_32px.png";
                        break;
                }

                changeLayoutMenuItemCell = new MenuItemCell(AppResources.ChangeLayoutTxt, imageSource);
                changeLayoutMenuItemCell.Tapped += async (sender, e) => { await Navigation.PushAsync(new ScreenBuilderPage()); };

                pageSection.Add(changeLayoutMenuItemCell);
            }

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    imageSource = "ic_palette_black_64px.png";
                    break;
                case Device.Android:
                    imageSource = "ic_palette_black_32px.png";
                    break;
            }

            //first or second row Page
            backgroundColoursMenuItemCell = new MenuItemCell(AppResources.BackgroundColoursTxt, imageSource);
            backgroundColoursMenuItemCell.Tapped += async (sender, e) => { await Navigation.PushAsync(new SetColoursPage()); };
            pageSection.Add(backgroundColoursMenuItemCell);

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    imageSource = "ic_insert_photo_black_64px.png";
                    break;
                case Device.Android:
                    imageSource = "ic_insert_photo_black_32px.png";
                    break;
            }

            backgroundPictureMenuItemCell = new MenuItemCell(AppResources.BackgroundPictureTxt, imageSource);
            backgroundPictureMenuItemCell.Tapped += async (sender, e) => { await Navigation.PushAsync(new SetPhotoPage()); };
            pageSection.Add(backgroundPictureMenuItemCell);
            
            bool addMoreSection = false;

            // The extra settings section holds only the long press row and is built only for a
            // Pelredex connection where the comms controller reports admin status.
            if (Settings.Connection == Settings.ConnectionType.Pelredex && App.commsController.GetConnectionStatus() == ConnectionStatus.ConnectedAsAdmin)
            {
             
                Label longPressTimeCellLabel = new Label
                {
                    Text = AppResources.StoreSceneInstTxt,
                    FontSize = subLabelSize,
                    Margin = new Thickness(10, 0, 0, 0)
                };

                longPressTimePicker = new Picker
                {
                    StyleId = "longPressTimePicker",
                    Title = AppResources.SceneStoreTimeTxt,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };

                // Items run from MinLongPressTime up to 10 inclusive, so index i stands for
                // MinLongPressTime + i; if MinLongPressTime were 2, index 0 is "2" and index 8 is
                // "10". UpdateInputFields and the SelectedIndexChanged handler rely on this
                // offset.
                for (int i = Settings.MinLongPressTime; i <= 10; i++)
                {
                    longPressTimePicker.Items.Add(i.ToString());
                }

                longPressTimeViewCell = new ViewCell
                {
                    View = new StackLayout
                    {
                      
                        Children = { longPressTimeCellLabel,longPressTimePicker },
                        
                    }
                };

                moreSection.Add(longPressTimeViewCell);
                addMoreSection = true;
            }

            TableRoot tableRoot;
            // Phones get the group and page sections, plus the extra section when it was built;
            // other idioms get only a group section and no page options.
            if (Device.Idiom == TargetIdiom.Phone)
            {
                tableRoot = new TableRoot() {groupSection, pageSection};
                if (addMoreSection)
                {
                    tableRoot.Add(moreSection);
                }
            }
            else
            {
                // On a non-phone Pelredex connection the name cell is placed in a fresh section,
                // and groupSection is left out of this root, so the cell appears only once.
                if (Settings.Connection == Settings.ConnectionType.Pelredex)
                {
                    TableRoot onlyGroupRoot = new TableRoot();
                    onlyGroupRoot.Add(new TableSection(AppResources.GroupTxt) { groupNameViewCell });
                    tableRoot = onlyGroupRoot;
                }
                else
                {
                    // Other non-phone connections show the number row and the name row together in
                    // a new group section.
                    tableRoot = new TableRoot()
                    {
                        new TableSection(AppResources.GroupTxt)
                        {
                            groupNumberViewCell,
                            groupNameViewCell
                        }
                    };
                }
            }

            layout = new StackLayout
            {
                Children =
                {
                    new TableView
                    {
                        // Uneven rows let the long press cell, whose label sits above its picker,
                        // be taller than the single-line rows.
                        Intent = TableIntent.Menu,
                        HasUnevenRows = true,
                        Root = tableRoot
                    }
                },
                VerticalOptions = LayoutOptions.StartAndExpand
            };

            Content = layout;
        }

        /// <summary>
        /// Copies the current group and settings values into the inputs; OnAppearing calls it
        /// before attaching the entry handlers, so this fill does not mark settings as needing a
        /// save.
        /// </summary>
        void UpdateInputFields()
        {
            if (Settings.Connection == Settings.ConnectionType.ObdaLio || Settings.Connection == Settings.ConnectionType.Demo)
            {
                groupNumberEntry.Text = AppData.CurrentGroup.Destination.ToString();
            }
            if (longPressTimePicker != null)
            {
                // The inverse of the picker mapping: a LongPressTime equal to MinLongPressTime
                // selects index 0.
                longPressTimePicker.SelectedIndex = Settings.LongPressTime - Settings.MinLongPressTime;
            }

            groupNameEntry.Text = AppData.CurrentGroup.FriendlyGroupName;
        }

        protected override void OnAppearing()
        {
            helper.Suspending += OnSuspending;
            helper.Resuming += OnResuming;

            base.OnAppearing();


            UpdateInputFields();

            // Restores the full-height layout after the Find Group tap set StartAndExpand.
            layout.VerticalOptions = LayoutOptions.FillAndExpand;
            if (Settings.Connection == Settings.ConnectionType.ObdaLio || Settings.Connection == Settings.ConnectionType.Demo)
            {
                groupNumberEntry.PropertyChanged += GroupNumberEntryCell_PropertyChanged;
            }
            groupNameEntry.PropertyChanged += GroupNameEntryCell_PropertyChanged;

            if (Settings.Connection == Settings.ConnectionType.ObdaLio || Settings.Connection == Settings.ConnectionType.Demo)
            {
                // Find Group is enabled only on phones, where its cell is in the table, and only
                // follows IsDiscovered when a comms controller exists.
                if (Device.Idiom == TargetIdiom.Phone)
                {
                    if (App.commsController != null)
                    {
                        findGroupMenuItemCell.IsEnabled = App.commsController.IsDiscovered();
                    }
                }
            }

            if (longPressTimePicker != null)
            {
                longPressTimePicker.SelectedIndexChanged += (sender, args) => {
            
                // Converts the selected index back into the stored value by adding the picker
                // offset.
                Settings.LongPressTime = longPressTimePicker.SelectedIndex +
                                                         Settings.MinLongPressTime; };
            }

   
        }


        /// <summary>
        /// PropertyChanged fires for any Entry property, not only Text, so this runs on every
        /// change. Truncating reassigns Text, which raises the event again; the second pass finds
        /// 20 characters or fewer and just stores the name. For example, a 25-character entry keeps
        /// its first 20. Null or empty text is stored as string.Empty, and GroupName is cleared on
        /// every call.
        /// </summary>
        void GroupNameEntryCell_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (groupNameEntry.Text != null && groupNameEntry.Text.Length > 20)
            {
                groupNameEntry.Text = groupNameEntry.Text.Substring(0, 20);
            }

            AppData.CurrentGroup.FriendlyGroupName =
                string.IsNullOrEmpty(groupNameEntry.Text) ? string.Empty : groupNameEntry.Text;
            AppData.CurrentGroup.GroupName = "";
            AppData.SettingsNeedSave = true;
        }

        void GroupNumberEntryCell_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // ValidateGroupEntry returns 0 for anything unusable, so invalid text leaves the
            // previous destination in place and only turns the label red.
            int destId = ValidateGroupEntry();
            if (destId > 0)
            {
                AppData.CurrentGroup.Destination = (uint)destId;
                AppData.CurrentGroup.GroupName = "";
                AppData.CurrentGroup.OrbitDestination = (uint)destId;
                // Every button's destination follows the new group number.
                foreach (AppButton button in AppData.CurrentGroup.Buttons)
                {
                    button.Destination = (uint)destId;
                }

                AppData.SettingsNeedSave = true;
            }
        }

        protected override void OnDisappearing()
        {
            // Unsubscribing here balances the subscriptions in OnAppearing, so repeated visits do
            // not stack handlers.
            helper.Suspending -= OnSuspending;
            helper.Resuming -= OnResuming;

            base.OnDisappearing();


            if (Settings.Connection == Settings.ConnectionType.ObdaLio || Settings.Connection == Settings.ConnectionType.Demo)
            {
                groupNumberEntry.PropertyChanged -= GroupNumberEntryCell_PropertyChanged;
            }
            groupNameEntry.PropertyChanged -= GroupNameEntryCell_PropertyChanged;
        }

        void OnResuming()
        {
        }
        void OnSuspending()
        {
        }

        /// <summary>
        /// Parses the number entry, accepts 1 to 65536 inclusive, and recolours the label as a side
        /// effect. "300" returns 300 and sets the PrimaryColor resource; "0", "70000", "abc" or
        /// empty text return 0 and set red.
        /// </summary>
        protected int ValidateGroupEntry()
        {
             int destId;

            if (int.TryParse(groupNumberEntry.Text, out destId))
            {
                if ((destId > 0) && (destId <= 65536))
                {
                    groupNumberLabel.TextColor = (Color)Application.Current.Resources["PrimaryColor"];

                    return destId;
                }
            }

            groupNumberLabel.TextColor = Color.Red;
            return 0;

        }
    }
}
