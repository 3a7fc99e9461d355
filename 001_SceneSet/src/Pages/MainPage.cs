/*
 * Builds and runs the app's main control screen. It shows a grid of scene-recall, off, raise/lower
 * and on/off buttons plus an orbit control for level, colour temperature and colour, with one
 * arrangement for phones and another for tablets. The constructor creates the long-lived views,
 * and the first OnAppearing attaches them with SetupLayouts. After that, every page change runs
 * the chain LoadLayouts → SetBackgroundImage → AddControls → UpdateControlsStatus. Touch and orbit
 * handlers send commands through App.commsController, and MessagingCenter notifications (status,
 * progress, GTIN, lit buttons, alerts) come back on the main thread to update the view. Edit mode
 * swaps AppData.CurrentGroup for EditControlPage.EditedGroupPage until the edits are applied or
 * discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using SceneSet.Comms;
using SceneSet.PlatformHelpers;
using SceneSet.Resx;
using SceneSet.Events;

using Xamarin.Forms;
using Newtonsoft.Json;

using Acr.UserDialogs;
using Plugin.Settings;

namespace SceneSet
{
    /// <summary>
    /// Page built entirely in code; Content stays null after construction and is assigned by
    /// SetupLayouts on the first OnAppearing, which is how OnAppearing tells a first showing from a
    /// return.
    /// </summary>
    public class MainPage : ContentPage
    {

        /// <summary>
        /// Static so the static SetStatusLabel can reach it without an instance; fetched as the
        /// global instance so every caller shares one toast service.
        /// </summary>
        private static IToast notificator =
            DependencyService.Get<SceneSet.PlatformHelpers.IToast>(DependencyFetchTarget.GlobalInstance);

        /// <summary>
        /// Suspend/resume events from this helper are attached in OnAppearing and detached in
        /// OnDisappearing, so they fire only while this page is showing.
        /// </summary>
        private readonly ILifecycleHelper helper =
            DependencyService.Get<ILifecycleHelper>();

        /// <summary>
        /// Used by SetBackgroundImage to check whether "&lt;group ID&gt;.jpg" exists and to find
        /// the folder it lives in.
        /// </summary>
        private readonly IFileService fileService =
            DependencyService.Get<IFileService>();

        /// <summary>
        /// Selects which command an orbit level change sends: Proportional sends
        /// GroupDirectProportion, Direct sends GroupDirectLevel.
        /// </summary>
        private enum CurrLevelControl { Proportional, Direct }
        /// <summary>
        /// AddControls sets this from the connection type (Direct for Pelredex, Proportional
        /// otherwise) and litButton may switch it. SetOrbitLevelType and UpdateControlsStatus read
        /// it.
        /// </summary>
        private CurrLevelControl currLevelControl;

        private ConnectionStatus currentConnectionStatus;

        private Frame backgroundView;
        private Label groupLbl;

        /// <summary>
        /// Holds both SceneRecall and Off touch buttons, rebuilt by every AddControls.
        /// LoLiteButtons and litButton iterate it without a null check, so AddControls must have
        /// run before either is reached.
        /// </summary>
        private List<TouchButton> sceneRecallBtns;
        /// <summary>
        /// Null until a page containing raise/lower buttons is built, so every use is null-guarded.
        /// </summary>
        private TouchButton raiseLevelBtn, lowerLevelBtn;
        private StatusImage statusImage;
        private Image backgroundImg, orbitsToggleBtn, buttonsToggleBtn, onOffBtn;
        private Button menuBtn, pageSelectBtn, firmNotiBtn, refreshBtn;

        /// <summary>
        /// SetupLayouts creates only the layout matching Device.Idiom and leaves the other null,
        /// which is why the code branches on the idiom before touching either one.
        /// </summary>
        private RelativeLayout buttonContainer, orbitsContainer, titleBarContainer,
                                phonePageRelativeLayout, tabletPageRelativeLayout;

        private RoundedBoxView orbitsToggleBtnPanel, buttonsToggleBtnPanel, buttonPanel,
                                orbitsPanel, titleBarPanel, imgPanel;

        private OrbitsControlView orbitsControl;
        private PagesView pages;
        private Grid buttonsGrid;
        private StackLayout titleBarLayout;
        /// <summary>
        /// Long-press countdown indicator; its fixed 60-unit square is centred horizontally a
        /// quarter of the way down the page in both layouts.
        /// </summary>
        private ProgressAnimView progressAnim;
        private const int progressAnimSize = 60;
        private ProgressBarView progressBarView;

        private string lastWorkgroup = String.Empty;
        /// <summary>
        /// Last firmware status that notifyFirmwareUpdate raised the badge for. It is handed to
        /// BootloaderPage once an admin connection follows an accepted update prompt.
        /// </summary>
        private FirmwareVersionStatus firmStatus;
        /// <summary>
        /// Divisor for the tablet bottom band: the band is parent height / 2.5, so a 1000-unit-tall
        /// page gets a 400-unit band and 600 units above it.
        /// </summary>
        private double screenProportion = 2.5;

        /// <summary>
        /// levelCntrlShowing is true while the phone orbit panel faces the user.
        /// isWaitingFirmUpdate makes the next ConnectedAsAdmin open BootloaderPage.
        /// isFirmwareUpdateAlertShown stops a second update alert from stacking. panelNeedsReset
        /// makes a cancelled admin prompt disconnect.
        /// </summary>
        private bool levelCntrlShowing, isWaitingFirmUpdate,
            isFirmwareUpdateAlertShown, panelNeedsReset;

        /// <summary>
        /// Used for title bar height, button widths and to take the bar's height off the screen
        /// height when placing the background rings.
        /// </summary>
        public const double titleBarHeight = 40;
        /// <summary>
        /// A panel GTIN found in this list is never adopted as bulkDataGtin, so the previous value
        /// is kept. bulkDataGtin starts at the first entry.
        /// </summary>
        private readonly ulong[] BACK_PANEL_GTIN = new ulong[] { 5030797002906, 5030797012905, 5030797022904 };

        /// <summary>
        /// Record the button most recently touched. The long-press end handler reads
        /// currentAppButton later, so it acts on whichever button was touched last.
        /// </summary>
        private AppButton currentAppButton;
        private TouchButton currentTchButton;
        private BoxView titlebarSpacer;
        /// <summary>
        /// GTIN that decides the orbit control type; it changes only through the DownloadFinish and
        /// GtinChanged handlers.
        /// </summary>
        private ulong bulkDataGtin;
        /// <summary>
        /// Last value sent for each orbit, so repeated change events carrying the same value send
        /// no command.
        /// </summary>
        private PrevOrbitVals prevOrbitVals;
        private StackLayout acceptDiscardLayout;
        /// <summary>
        /// True between StartEditMode and CloseEditMode. While set, button taps and orbit swatch
        /// taps open EditControlPage instead of sending commands.
        /// </summary>
        private bool inEditControlsMode;
        private AppButton.ButtonType currentButtonType;

        /// <summary>
        /// Builds views and handlers only; nothing is laid out until SetupLayouts runs from
        /// OnAppearing.
        /// </summary>
        public MainPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

             // Both platforms currently get zero padding; the switch leaves room for per-platform
             // values.
             switch (Device.RuntimePlatform)
            {
                case Device.iOS: Padding = new Thickness(0, 0, 0, 0); break;
                case Device.Android: Padding = new Thickness(0, 0, 0, 0); break;
            }

            // Display size comes in physical pixels; dividing by density gives layout units. For
            // example, 1080×2340 at density 3 gives 360 wide and 780 − 40 = 740 high.
            var mainDisplayInfo = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;

            var width = mainDisplayInfo.Width / mainDisplayInfo.Density;
            var height = (mainDisplayInfo.Height / mainDisplayInfo.Density) - titleBarHeight;
            var orientation = mainDisplayInfo.Orientation;
            // Uses width in portrait and the reduced height otherwise, so ring sizes follow that
            // side; in the example above it is 360.
            var bottomDimention = orientation == Xamarin.Essentials.DisplayOrientation.Portrait ? width : height;

            // Seeded from a new GUID's hash so the rings land in different places on each
            // construction.
            var random = new Random(Guid.NewGuid().GetHashCode());

            // Top-left ring diameter is two thirds of bottomDimention and its centre is random
            // within the top-left quarter. With 360 the size is 240, so x runs from −120 to 60 and
            // the ring can hang off the edge.
            var topLeftBoundsSize = bottomDimention / 1.5;
            var topLeftBounds = new Rectangle(
                random.NextDouble() * (width / 2) - (topLeftBoundsSize / 2),
                random.NextDouble() * (height / 2) - (topLeftBoundsSize / 2),
                topLeftBoundsSize,
                topLeftBoundsSize);

            // Stroke width scales with the screen, about 9.5 units for 360; each ring uses a
            // different divisor so the three lines differ.
            var topLeftRing = new Xamarin.Forms.Shapes.Ellipse
            {
                Stroke = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                Opacity = 0.1,
                StrokeThickness = bottomDimention / 38
            };

            // Half-size ring whose centre is random within the right half of the top half,
            // measured back from the right edge.
            var topRightBoundsSize = bottomDimention / 2;
            var topRightBounds = new Rectangle(
                width - (random.NextDouble() * (width / 2)) - (topRightBoundsSize / 2),
                random.NextDouble() * (height / 2) - (topRightBoundsSize / 2),
                topRightBoundsSize,
                topRightBoundsSize);

            var topRightRing = new Xamarin.Forms.Shapes.Ellipse
            {
                Stroke = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                Opacity = 0.1,
                StrokeThickness = bottomDimention / 70
            };

            // Centre can fall anywhere across the width but only in the bottom half of the height.
            var bottomLeftBoundsSize = bottomDimention / 1.5;
            var bottomLeftBounds = new Rectangle(
                random.NextDouble() * width - (bottomLeftBoundsSize / 2),
                height - (random.NextDouble() * (height / 2)) - (bottomLeftBoundsSize / 2),
                bottomLeftBoundsSize,
                bottomLeftBoundsSize);

            var bottomLeftRing = new Xamarin.Forms.Shapes.Ellipse
            {
                Stroke = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                Opacity = 0.1,
                StrokeThickness = bottomDimention / 44
            };

            // The Frame carries the gradient set by SetBackgroundGradient; the rings sit inside it
            // in an AbsoluteLayout and get their bounds just below.
            backgroundView = new Frame { CornerRadius = 0, Padding = 0, Margin = 0, HasShadow = false,
                Content = new AbsoluteLayout { Children = { topLeftRing, topRightRing, bottomLeftRing } } };

            AbsoluteLayout.SetLayoutBounds(topLeftRing, topLeftBounds);
            AbsoluteLayout.SetLayoutBounds(topRightRing, topRightBounds);
            AbsoluteLayout.SetLayoutBounds(bottomLeftRing, bottomLeftBounds);

            // GetCurrentColours is indexed 0 to 2 here, so it must return at least three colours.
            Color[] bgColours = AppData.GetCurrentColours();
            SetBackgroundGradient(bgColours[0], bgColours[1], bgColours[2]);
            bulkDataGtin = BACK_PANEL_GTIN[0];
            
            // Picking a page closes the page panel, then switches only when a page with that ID
            // exists and differs from the current one. LoadLayouts must run before AddControls
            // because it replaces buttonsGrid, which AddControls fills.
            pages = new PagesView();
            pages.OnGroupPageSelected += (sender, e) =>
            {
                MovePagesMenu("out");
                if(AppData.GroupPages != null)
                {
                    IEnumerable<GroupPage> selectedPages = AppData.GroupPages.Where(groupPage => groupPage.ID == e.GroupPageID);
                    if(selectedPages != null && selectedPages.Count() >0 && AppData.CurrentGroup.ID != selectedPages.First().ID)
                    {
                        AppData.CurrentGroup = selectedPages.First(); LoadLayouts(); SetBackgroundImage(); AddControls(); UpdateControlsStatus();
                    }
                }
            };

            // iOS shows a text glyph for the menu; other platforms use an image file.
            if (Device.RuntimePlatform == Device.iOS)
            {
                menuBtn = new Button
                {
                    Text = "☰",
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.White,
                    BorderWidth = 0,
                    WidthRequest = titleBarHeight,
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button))
                };
            }
            else
            {
                menuBtn = new Button
                {
                    ImageSource = new FileImageSource { File = "menu.png" },
                    BackgroundColor = Color.Transparent,
                    BorderWidth = 0,
                    WidthRequest = titleBarHeight
                };
            }
            // Stays hidden until notifyFirmwareUpdate finds an update need; tapping it goes
            // through ShowFirmwareUpdateAlert's guard against a second alert.
            firmNotiBtn = new Button
            {
                ImageSource = new FileImageSource { File = "ConnNC.png" },
                BackgroundColor = Color.Transparent,
                BorderWidth = 0,
                WidthRequest = titleBarHeight
            };
            firmNotiBtn.Clicked += async (sender, e) => { await ShowFirmwareUpdateAlert(); };

            refreshBtn = new Button
            {
                ImageSource = new FileImageSource { File = "ic_menu_refresh.png" },
                BackgroundColor = Color.Transparent,
                BorderWidth = 0,
                WidthRequest = titleBarHeight

            };

            // Made visible only for Pelredex connections, in OnAppearing and CloseEditMode, and
            // hidden again in OnDisappearing.
            refreshBtn.IsVisible = false;
            refreshBtn.Clicked += (sender, e) => {

                // With a panel selected, shows a sync toast and starts a fresh panel data
                // download; progress then arrives through DownloadFinish. Without one, only a
                // check-connection toast appears.
                if (App.commsController.GetSelectedPanel() != null)
                {
                    Device.BeginInvokeOnMainThread(() => {
                        SetStatusLabel(AppResources.SyncWithPanelTxt);

                    });
                    App.commsController.panelDataDownload(null);
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() => {
                        SetStatusLabel(AppResources.PleaseCheckConnection);

                    });
                }

            };

            // The StyleId values are what EditMenuTap and SetEditTitleBtns look for when telling
            // the images apart.
            Image discard = new Image { Source = "ic_action_cancel", HorizontalOptions = LayoutOptions.Start, StyleId = "discardEdits" };
            Image accept = new Image { Source = "ic_action_accept", HorizontalOptions = LayoutOptions.Start, StyleId = "applyEdits" };
            Image delete = new Image { Source = "ic_action_delete", HorizontalOptions = LayoutOptions.Start, StyleId = "stopEdits" };

            // One recognizer is shared by accept and discard; EditMenuTap separates them by the
            // tapped image's StyleId.
            TapGestureRecognizer tgr = new TapGestureRecognizer();
            tgr.Tapped += EditMenuTap;

            accept.GestureRecognizers.Add(tgr);
            discard.GestureRecognizers.Add(tgr);

            // Accept / Discard Edits layout
            acceptDiscardLayout = new StackLayout
            {
                BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal, HeightRequest = titleBarHeight,

                Children = { discard, accept, new Label {Text = AppResources.TapControlToEditTxt, TextColor = Color.White, BackgroundColor = Color.Transparent,
                    VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.CenterAndExpand,
                    FontSize = Device.GetNamedSize (NamedSize.Medium, typeof(Label)) } }
            };

            // The option list is rebuilt on every tap because it depends on connection type, login
            // state and connection status. The chosen string is matched against the same resource
            // strings, so the cancel text and a dismissed sheet match no branch.
            menuBtn.Clicked += async (sender, e) =>
            {
                SetupMainMenu();
                MovePagesMenu("out");
                string choice = await DisplayActionSheet(AppResources.ChooseTxt, AppResources.CancelTxt, null, mainMenuParams.ToArray());
                if (choice != null)
                {
                    if (choice == AppResources.MenuEditControlsTxt)
                    {
                        StartEditMode();
                    }
                    else if (choice == AppResources.MenuEditThisPageTxt || choice == AppResources.MenuEditThisPageIllTxt)
                    {
                        // Phones and tablets get different page-settings screens for the same job.
                        if (Device.Idiom == TargetIdiom.Phone)
                        {
                            await Navigation.PushAsync(new GroupPageSettingsPage());
                        }
                        else
                        {
                            await Navigation.PushAsync(new GroupPageSettingsMD());
                        }
                    }
                    else if (choice == AppResources.MenuAddNewPageTxt)
                    {
                        // Creates a page, makes it current and rebuilds the view before opening
                        // its settings. SettingsNeedSave makes the next OnAppearing write the
                        // pages out.
                        AppData.CreateGroupAndSetCurrent();
                        LoadLayouts();
                        SetBackgroundImage();
                        AddControls();
                        AppData.SettingsNeedSave = true;

                        if (Device.Idiom == TargetIdiom.Phone)
                        {
                            await Navigation.PushAsync(new GroupPageSettingsPage());
                        }
                        else
                        {
                            await Navigation.PushAsync(new GroupPageSettingsMD());
                        }
                    }
                    else if (choice == AppResources.MenuDeleteThisPageTxt)
                    {
                        //delete
                        if (await DisplayAlert(AppResources.DeleteThisPageTxt,
                                                    AppResources.ConfirmDeletePageTxt, AppResources.YesTxt, AppResources.NoTxt))
                        {
                            // After deletion the current group has changed, so the full rebuild
                            // chain runs for the new current page before the list is saved.
                            // SetupMainMenu offers delete only while more than one page exists.
                            if (AppData.CurrentGroup != null && AppData.GroupPages != null)
                            {
                                AppData.DeleteCurrentGroupPage();

                                LoadLayouts();
                                SetBackgroundImage();
                                AddControls();
                                UpdateControlsStatus();
                                AppData.WriteGroupPages();
                            }
                        }
                    }
                    else if (choice == AppResources.MenuSetWorkgroupTxt)
                    {
                        await Navigation.PushAsync(new SelectWorkgroupPage());
                    }
                    else if (choice == AppResources.MenuSelectPelredexPanelTxt)
                    {
                        // Takes the shared selection page instance out of the stack before pushing
                        // it again, so that one instance sits only once, at the top.
                        foreach (Page childPage in Navigation.NavigationStack)
                        {
                            if (childPage == (Application.Current as App).PelredexSelectionPage)
                            {
                                Navigation.RemovePage(childPage);
                                break;
                            }
                        }

                        await Navigation.PushAsync((Application.Current as App).PelredexSelectionPage);
                    }
                    else if (choice == AppResources.MenuSecurityTxt)
                    {
                        // Only ObdaLio and Demo use the app password screen; other types do
                        // nothing here.
                        if (Settings.Connection == Settings.ConnectionType.ObdaLio ||
                            Settings.Connection == Settings.ConnectionType.Demo)
                        {
                            await Navigation.PushAsync(new SetPasswordPage());
                        }
                    }
                    else if (choice == AppResources.MenuPelredexPanelSettingsTxt)
                    {
                        SetBlePage.UpdateMainPage = false;
                        await Navigation.PushAsync(new SetBlePage());
                    }
                    else if (choice == AppResources.MenuLoginTxt)
                    {
                        // ObdaLio and Demo check the app's own password page. Pelredex instead
                        // prompts for the panel admin password, which is sent to the panel.
                        if (Settings.Connection == Settings.ConnectionType.ObdaLio ||
                            Settings.Connection == Settings.ConnectionType.Demo)
                        {
                            await Navigation.PushAsync(new EnterPasswordPage());
                        }
                        else if (Settings.Connection == Settings.ConnectionType.Pelredex)
                        {
                            if (App.commsController != null)
                            {
                                await LoginAdmin(AppResources.RequestPanelPasswordTxt, false);
                            }
                        }
                    }
                    else if (choice == AppResources.MenuDisconnectTxt)
                    {
                        // Drops the link before showing the connection chooser, so the new choice
                        // starts from a disconnected state.
                        App.commsController.Disconnect(true, true);
                        await Navigation.PushAsync(new ChooseConnection());
                    }
                    else if (choice == AppResources.MenuLogoutTxt)
                    {
                        // Logout resets LoginDateTime to the default DateTime. A Pelredex admin
                        // session then drops back to user level with the panel's stored user
                        // password.
                        AppData.LoginDateTime = new DateTime();

                        if (App.commsController != null)
                        {
                            if (Settings.Connection == Settings.ConnectionType.Pelredex &&
                              App.commsController.GetConnectionStatus() == ConnectionStatus.ConnectedAsAdmin)
                            {
                                LoginUser();
                            }
                        }
                    }
                    else if (choice == AppResources.MenuChooseConnectionTxt)
                    {
                            await Navigation.PushAsync(new ChooseConnection());
                    }
                    else if (choice == AppResources.MenuBackupAndSharingTxt)
                    {
                        await Navigation.PushAsync(new FileSharePage());
                    }
                    else if (choice == AppResources.MenuAboutSceneSetTxt)
                    {
                       await Navigation.PushAsync(new AboutPage());
                    }
                }
            };   

            // Starts at NotSet until UpdateConnectionStatus receives a real status; tapping it
            // runs RetryConnTGR_Tapped.
            statusImage = new StatusImage
            {
                BackgroundColor = Color.Transparent,
                ConnStatus = ConnectionStatus.NotSet
            };

            // Grey while not connected and white once connected, as set by UpdateConnectionStatus.
            groupLbl = new Label
            {
                BackgroundColor = Color.Transparent,
                TextColor = Color.Gray,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };

            // The up triangle rotated by 270 points left. MovePagesMenu turns it between 270 and
            // 90 to show which way the page panel will move.
            pageSelectBtn = new Button
            {
                Text = "▲",
                Rotation = 270,
                BackgroundColor = Color.Transparent,
                TextColor = Color.White,
                BorderWidth = 0,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = titleBarHeight,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button))
            };

            pageSelectBtn.Clicked += (sender, e) => { MovePagesMenu("toggle"); };

            // Fills the page-select button's slot for connection types without a page list;
            // LayoutTitleBar swaps the two.
            titlebarSpacer = new BoxView { Color = Color.Transparent, WidthRequest = titleBarHeight };

            // pageSelectBtn or titlebarSpacer is appended after these by LayoutTitleBar, so it
            // always ends up last.
            titleBarLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = titleBarHeight,
                BackgroundColor = Color.Transparent,

                Children = { menuBtn, statusImage, groupLbl, refreshBtn, firmNotiBtn }
            };
            firmNotiBtn.IsVisible = false;
            

            // Translucent backdrop that lets taps through. Other constraints read its X, Y, Width
            // and Height to place the page list and tablet image, so those depend on its laid-out
            // bounds.
            titleBarPanel = new RoundedBoxView
            {
                Color = Color.Black,
                Opacity = 0.7,
                InputTransparent = true,
                Stroke = Color.Black,
                StrokeThickness = 1,
                CornerRadius = 10
            };

            titleBarContainer = new RelativeLayout();

            // The backdrop is inset 5 on each side at y 50; the title content is inset 15 so it
            // sits inside the rounded panel.
            titleBarContainer.Children.Add(
                titleBarPanel,
                Constraint.Constant(5),
                Constraint.Constant(50),
                Constraint.RelativeToParent((parent) => { return parent.Width - 10; }),
                Constraint.Constant(titleBarHeight));

            titleBarContainer.Children.Add(
                titleBarLayout,
                Constraint.Constant(15),
                Constraint.Constant(50),
                Constraint.RelativeToParent((parent) => { return parent.Width - 30; }),
                Constraint.Constant(titleBarHeight));

            // Occupies the same slot as titleBarLayout; the two are shown alternately when
            // entering and leaving edit mode.
            titleBarContainer.Children.Add(
                acceptDiscardLayout,
                Constraint.Constant(15),
                Constraint.Constant(50),
                Constraint.RelativeToParent((parent) => { return parent.Width - 30; }));

            // Each toggle is a 50×50 translucent panel with a 50×50 image stacked at the same
            // position by the layout code.
            buttonsToggleBtnPanel = new RoundedBoxView
            {
                Color = Color.Black,
                Opacity = 0.3,
                Stroke = Color.Black,
                StrokeThickness = 1,
                CornerRadius = 10,
                HeightRequest = 50,
                WidthRequest = 50
            };

            buttonsToggleBtn = new Image() { Source = "buttonPanel.png", HeightRequest = 50, WidthRequest = 50 };

            orbitsToggleBtnPanel = new RoundedBoxView
            {
                Color = Color.Black,
                Opacity = 0.3,
                Stroke = Color.Black,
                StrokeThickness = 1,
                CornerRadius = 10,
                HeightRequest = 50,
                WidthRequest = 50
            };

            orbitsToggleBtn = new Image() { Source = "lvlThumbnail.png", HeightRequest = 50, WidthRequest = 50 };

            // One recognizer on both toggle images, since TogglePanel flips between buttons and
            // orbits whichever side is tapped.
            var TogTapped = new TapGestureRecognizer();
            TogTapped.Tapped += TogglePanel;
            orbitsToggleBtn.GestureRecognizers.Add(TogTapped);
            buttonsToggleBtn.GestureRecognizers.Add(TogTapped);


            // onOffBtn is one instance reused across page rebuilds; AddControls places it in the
            // grid and stores the button Id in its StyleId for OnOffTGR_Tapped.
            var onOffBtnTGR = new TapGestureRecognizer();
            onOffBtnTGR.Tapped += OnOffTGR_Tapped;
          
            onOffBtn = new Image() { Source = "SwitchOn.png", HeightRequest = 50, WidthRequest = 50 };
            onOffBtn.GestureRecognizers.Add(onOffBtnTGR);
            
            var statImgTGR = new TapGestureRecognizer();
            statImgTGR.Tapped += RetryConnTGR_Tapped;
            statusImage.GestureRecognizers.Add(statImgTGR);
          
            // Create Level Orbit Control
            orbitsControl = new OrbitsControlView();

            // Every orbit change, including swatch taps, arrives at OrbitView_OrbitValueChanged.
            orbitsControl.OrbitValueChanged += OrbitView_OrbitValueChanged;

            // Starts fully transparent; the Start event fades it in only once the long-press
            // countdown begins.
            progressAnim = new ProgressAnimView
            {
                Opacity = 0
            };
            progressAnim.ProgressAnimEvent += ProgressAnim_ProgressAnimEvent;

            // Hidden until ShowProgressBar runs; upload and download progress values drive it.
            progressBarView = new ProgressBarView
            {
                Color = Color.Black,
                FillColor = Color.White,
                Opacity = 0,
                Stroke = Color.Black,
                StrokeThickness = 1,
                CornerRadius = 10,
                IsVisible = false
            };

            // Defaults to fill; SetBackgroundImage switches it to fit when the page is not set to
            // full screen.
            backgroundImg = new Image
            {
                Aspect = Aspect.AspectFill
            };

            // Backdrop behind the button grid; InputTransparent lets touches through to what lies
            // beneath.
            buttonPanel = new RoundedBoxView
            {
                Color = Color.Black,
                Opacity = 0.3,
                InputTransparent = true,
                Stroke = Color.Black,
                StrokeThickness = 1,
                CornerRadius = 10
            };

            // Left empty here; LoadLayouts clears and fills it on every page load.
            buttonContainer = new RelativeLayout();
        }
        
        /// <summary>
        /// The start colour sits at offset 1.0 and the end colour at 0.0, so colorEnd appears at
        /// the brush's start point. iOS runs the gradient from bottom-left to top-right and Android
        /// from top-right to bottom-left; other platforms keep their current background.
        /// </summary>
        private void SetBackgroundGradient(Color colorStart, Color colorMid, Color colorEnd)
        {
            GradientStopCollection gsc = new GradientStopCollection();
            gsc.Add(new GradientStop(colorStart, 1.0f));
            gsc.Add(new GradientStop(colorMid, 0.5f));
            gsc.Add(new GradientStop(colorEnd, 0.0f));
            switch (Device.RuntimePlatform)
            {
                
                case Device.iOS:
                    backgroundView.Background = new LinearGradientBrush(gsc, new Xamarin.Forms.Point(0, 1), new Xamarin.Forms.Point(1, 0));
                    break;
                case Device.Android:
                    backgroundView.Background = new LinearGradientBrush(gsc, new Xamarin.Forms.Point(1, 0), new Xamarin.Forms.Point(0, 1));
                    break;
                    default: break;
                
            }
        }

        private void RetryConnTGR_Tapped(object sender, EventArgs e)
        {
            // Stays NotSet without a comms controller, so the Disconnected branch below, which
            // uses the controller, is only reached when one exists.
            var stat = ConnectionStatus.NotSet;

            if (App.commsController != null)
            {
                stat = App.commsController.GetConnectionStatus();
            }

            // For ObdaLio, a tap while Disconnected restarts listening for the configured
            // workgroup; every other status only shows a toast. Scanning and service-discovery
            // states are left alone.
            if (Settings.Connection == Settings.ConnectionType.ObdaLio)
            {
                switch (stat)
                {
                    case ConnectionStatus.Scanning:
                    case ConnectionStatus.ScanningWithAutoConnect:
                    case ConnectionStatus.ConnectedDiscoverService:
                        // do nothing, we wish to come back to this status during sequence 
                        return;
                    case ConnectionStatus.NotSet:
                        SetStatusLabel(AppResources.WorkgroupNotSetTxt);
                        return;
                    case ConnectionStatus.Disconnected:
                        App.commsController.ListenForWorkgroup(Settings.Workgroup);
                        return;
                    case ConnectionStatus.AttemptingConnection:
                        SetStatusLabel(AppResources.ConnectingToRouterTxt);
                        return;
                    case ConnectionStatus.ConnectedGettingData:
                        SetStatusLabel(AppResources.GettingRouterDataTxt);
                        return;
                    case ConnectionStatus.ConnectedAsUser:
                        SetStatusLabel(AppResources.ConnectedToRouterTxt);
                        return;
                    default: break;
                }
            }

            else if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                // For Pelredex, tapping only reports the status as a toast; Disconnected and
                // service discovery show nothing. Other connection types fall through without
                // action.
                switch (stat)
                {
                    case ConnectionStatus.Disconnected:
                    case ConnectionStatus.ConnectedDiscoverService:
                        break;
                    case ConnectionStatus.NotSet:
                        SetStatusLabel(AppResources.PanelNotSetTxt);
                        break;
                    case ConnectionStatus.Scanning:
                        SetStatusLabel(AppResources.ScanningTxt);
                        break;
                    case ConnectionStatus.ScanningWithAutoConnect:
                        SetStatusLabel(AppResources.ScanningWAutoConnectTxt);
                        break;
                    case ConnectionStatus.AttemptingConnection:
                        SetStatusLabel(AppResources.ConnectingTxt);
                        break;
                    case ConnectionStatus.ConnectedGettingData:
                        SetStatusLabel(AppResources.SyncWithPanelTxt);
                        break;
                    case ConnectionStatus.ConnectedAsUser:
                        SetStatusLabel(AppResources.ConnectedWithPanelTxt);
                        break;
                    case ConnectionStatus.ConnectedAsAdmin:
                        SetStatusLabel(AppResources.ConnectedAsAdminTxt);
                        break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// ObdaLio and Demo follow currLevelControl. Pelredex always uses DigiDim whatever
        /// currLevelControl holds, and any other connection type leaves LevelType unchanged.
        /// </summary>
        private void SetOrbitLevelType()
        {
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                case Settings.ConnectionType.Demo:
                    if (currLevelControl == CurrLevelControl.Proportional)
                    {
                        orbitsControl.LevelType = OrbitsControlView.LvlControlType.Proportional;
                    }
                    else
                    {
                        // Reset is assigned before DirectLevel, so the property always passes
                        // through Reset before direct level is set.
                        orbitsControl.LevelType = OrbitsControlView.LvlControlType.Reset;
                        orbitsControl.LevelType = OrbitsControlView.LvlControlType.DirectLevel;
                    }
                    break;
                case Settings.ConnectionType.Pelredex:
                    orbitsControl.LevelType = OrbitsControlView.LvlControlType.DigiDim;
                    break;
            }
        }

        /// <summary>
        /// Filled by SetupMainMenu right before the action sheet is shown.
        /// </summary>
        List<string> mainMenuParams;

        /// <summary>
        /// Builds the option list from scratch each time; Choose connection and About are always
        /// appended last.
        /// </summary>
        private void SetupMainMenu()
        {

            mainMenuParams = new List<string>();

            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                case Settings.ConnectionType.Demo:
                    // ObdaLio/Demo with a password set and an expired login get only Login and Set
                    // workgroup. Otherwise the full edit set is shown: Delete needs more than one
                    // page, Logout needs a set password and a current login, and Backup needs
                    // cloud support.
                    if (!string.IsNullOrWhiteSpace(AppData.Security.Password) && AppData.IsLoginExpired() == true)
                    {
                        mainMenuParams.Add(AppResources.MenuLoginTxt);

                        mainMenuParams.Add(AppResources.MenuSetWorkgroupTxt);
                    }
                    else
                    {

                        mainMenuParams.Add(AppResources.MenuEditControlsTxt);
                        mainMenuParams.Add(AppResources.MenuEditThisPageTxt);
                        mainMenuParams.Add(AppResources.MenuAddNewPageTxt);
                        if (AppData.GroupPages.Count > 1)
                        {
                            mainMenuParams.Add(AppResources.MenuDeleteThisPageTxt);
                        }
                        mainMenuParams.Add(AppResources.MenuSetWorkgroupTxt);
                        mainMenuParams.Add(AppResources.MenuSecurityTxt);

     
                        if (!string.IsNullOrWhiteSpace(AppData.Security.Password) && (AppData.IsLoginExpired() == false))
                        {
                            mainMenuParams.Add(AppResources.MenuLogoutTxt);
                        }

                    
                            if (DependencyService.Get<ILifecycleHelper>().SupportsCloudServices())
                            {
                                mainMenuParams.Add(AppResources.MenuBackupAndSharingTxt);
                            }
                        
                    }
                    break;

                case Settings.ConnectionType.Pelredex:

                    // Pelredex options follow the link state. For example, ConnectedAsUser with a
                    // panel selected gives: Edit this page, Login, Disconnect, Select panel,
                    // Choose connection, About. Select panel appears whenever a comms controller
                    // exists.
                    if (App.commsController != null)
                    {
                        var connStatus = App.commsController.GetConnectionStatus();

                        if (connStatus == ConnectionStatus.ConnectedGettingData || connStatus == ConnectionStatus.ConnectedAsUser)
                        {
                            mainMenuParams.Add(AppResources.MenuEditThisPageIllTxt);

                            if (App.commsController.GetSelectedPanel() != null)
                            {
                                mainMenuParams.Add(AppResources.MenuLoginTxt);
                                mainMenuParams.Add(AppResources.MenuDisconnectTxt);
                            }
                        }
                        else if (connStatus == ConnectionStatus.ConnectedAsAdmin)
                        {
                            mainMenuParams.Add(AppResources.MenuEditControlsTxt);
                            mainMenuParams.Add(AppResources.MenuEditThisPageTxt);
                            mainMenuParams.Add(AppResources.MenuPelredexPanelSettingsTxt);
                            mainMenuParams.Add(AppResources.MenuDisconnectTxt);
                            mainMenuParams.Add(AppResources.MenuLogoutTxt);
                        }

                        mainMenuParams.Add(AppResources.MenuSelectPelredexPanelTxt);
                    }

                    break;
                default:
                    break;
            }

            mainMenuParams.Add(AppResources.MenuChooseConnectionTxt);
            mainMenuParams.Add(AppResources.MenuAboutSceneSetTxt);

        }

        /// <summary>
        /// Does nothing when the page list is not in the current layout, as happens for connection
        /// types other than ObdaLio and Demo.
        /// </summary>
        private void MovePagesMenu(string direction)
        {
            if (Device.Idiom == TargetIdiom.Phone)
            {
                if (!phonePageRelativeLayout.Children.Contains(pages))
                    return;
            }
            else
            {
                if (!tabletPageRelativeLayout.Children.Contains(pages))
                    return;
            }

            // "out" returns the list to its layout position (TranslationX 0), "toggle" flips
            // between that and the shifted position, and any other value shifts it. The shift is
            // the list's width plus 5 to the left, so a 200-wide list moves to −205.
            double translateValue = 0;
            if (direction == "out")
            {
                translateValue = 0;
                pageSelectBtn.RotateTo(270, 500, Easing.CubicInOut);
            }
            else if (direction == "toggle")
            {
                // On phones the layout position is just past the right edge, so the shift brings
                // the list into view. On tablets it starts at the left edge, so the shift hides
                // it.
                if (pages.TranslationX == 0)
                {
                    translateValue = (0 - pages.Bounds.Width) - 5;
                    pageSelectBtn.RotateTo(90, 500, Easing.CubicInOut);
                }
                else
                {
                    translateValue = 0;
                    pageSelectBtn.RotateTo(270, 500, Easing.CubicInOut);
                }
            }
            else
            {
                translateValue = (0 - pages.Bounds.Width) - 5;
                pageSelectBtn.RotateTo(90, 500, Easing.CubicInOut);
            }

            pages.TranslateTo(translateValue, 0, 500, Easing.CubicInOut);
        }

        /// <summary>
        /// async void event handler; it does nothing without a current group or comms controller.
        /// </summary>
        private async void OrbitView_OrbitValueChanged(object sender, OrbitEventArgs args)
        {
            if (AppData.CurrentGroup == null || App.commsController == null)
                return;

            // A swatch tap only opens the orbit editor (ID −1) in edit mode outside router mode;
            // otherwise it sends nothing.
            if (args.SwatchTapped)
            {
                if (inEditControlsMode && !(AppData.isRouterMode()))
                {
                    await GotoEditMode(-1);
                }
            }
            else
            {
                // Any manual orbit change clears scene highlighting and turns the on/off image
                // off.
                LoLiteButtons();

                if (orbitsControl.ActiveOrbitType == OrbitsControlView.OrbitType.level) // Brill
                {
                    if (prevOrbitVals.level != orbitsControl.Level)
                    {
                        prevOrbitVals.level = orbitsControl.Level;
                        // Direct mode captures the level into a local first. On Pelredex a level
                        // of 0 is raised to 1 before sending, so dragging to zero sends 1.
                        if (currLevelControl == CurrLevelControl.Direct)
                        {
                            int level = orbitsControl.Level;

                            if (level == 0 && Settings.Connection == Settings.ConnectionType.Pelredex)
                            {
                                level = 1;
                            }
                            Task.Run(() => App.commsController.GroupDirectLevel(level, AppData.CurrentGroup.ID));
                        }
                        else
                        {
                            // This call and the mireds call read orbitsControl inside the task, so
                            // they send the value current when the task runs.
                            Task.Run(() => App.commsController.GroupDirectProportion(orbitsControl.Level, AppData.CurrentGroup.ID));
                        }
                    }
                }
                else if (orbitsControl.ActiveOrbitType == OrbitsControlView.OrbitType.CT) // CT
                {
                    if (prevOrbitVals.mireds != orbitsControl.Mireds)
                    {
                        prevOrbitVals.mireds = orbitsControl.Mireds;
                        Task.Run(() => App.commsController.GroupMireds(orbitsControl.Mireds, AppData.CurrentGroup.ID));
                    }
                }
                else if (orbitsControl.ActiveOrbitType == OrbitsControlView.OrbitType.hue ||     // RGB Hue
                          orbitsControl.ActiveOrbitType == OrbitsControlView.OrbitType.saturation)     // RGB Saturation
                {
                    // Sends only when a channel differs from the last sent colour; the 0–255
                    // channels are scaled to 0–1 before conversion.
                    if (prevOrbitVals.red != orbitsControl.Red ||
                        prevOrbitVals.green != orbitsControl.Green ||
                        prevOrbitVals.blue != orbitsControl.Blue)
                    {
                        prevOrbitVals.red = orbitsControl.Red;
                        prevOrbitVals.green = orbitsControl.Green;
                        prevOrbitVals.blue = orbitsControl.Blue;

                        Point xyPoint = RGBtoXY(orbitsControl.Red / 255.0, orbitsControl.Green / 255.0, orbitsControl.Blue / 255.0);

                        Task.Run(() => App.commsController.GroupXY((float)xyPoint.X, (float)xyPoint.Y, AppData.CurrentGroup.ID));
                    }
                }
            }

            // Runs for every orbit event that passes the entry guard, swatch taps included.
            AppData.CheckRollingLogin();
        }

        //Function for converting RGB to CIE 1931 xy as per Hue API documentation. 
        public Point RGBtoXY(double r, double g, double b)
        {
            //normalize rgb
            r = (r > 0.04045) ? Math.Pow((r + 0.055) / (1.0 + 0.055), 2.4) : (r / 12.92);
            // Each channel, like r above, goes through the sRGB inverse companding curve: values
            // at or below 0.04045 are divided by 12.92, the rest use ((c + 0.055) / 1.055)^2.4.
            // For example 0.5 becomes about 0.214.
            g = (g > 0.04045) ? Math.Pow((g + 0.055) / (1.0 + 0.055), 2.4) : (g / 12.92);
            b = (b > 0.04045) ? Math.Pow((b + 0.055) / (1.0 + 0.055), 2.4) : (b / 12.92);

            //convert to xyz, rgb conversion magic
            double x = r * 0.649926 + g * 0.103455 + b * 0.197109;
            // These three rows form one linear RGB-to-XYZ matrix; red has no weight in z.
            double y = r * 0.234327 + g * 0.743075 + b * 0.022598;
            double z = r * 0.0000 + g * 0.053077 + b * 1.035763;

            //convert to xy
            double sum = x + y + z;
            double xx, yy;

            // Black gives a sum of 0 and would divide by zero, so it returns the fixed 0.35, 0.35.
            // Pure red gives x 0.649926 and y 0.234327 over a sum of 0.884253, which is about
            // (0.735, 0.265).
            if (sum <= 0)
            {
                xx = 0.35; //initial x
                yy = 0.35; //initial y
            }
            else
            {
                xx = x / sum;
                yy = y / sum;
            }

            //return in XY Point (Usable)
            return new Point(xx, yy);
        }
        /// <summary>
        /// Phone only, since the toggle images exist only in the phone layout. It half-flips the
        /// visible container edge-on, swaps visibility, then turns the other container back to
        /// face-on. LoadLayouts leaves the orbits container at −90 so the first flip matches.
        /// </summary>
        private async void TogglePanel(object sender, EventArgs e)
        {
            var easing = Easing.CubicInOut;
            var rotationTime = 200U;

            if (levelCntrlShowing)
            {

                await orbitsContainer.RotateYTo(-90, rotationTime, easing);
                buttonContainer.IsVisible = true;
                orbitsContainer.IsVisible = false;
                await buttonContainer.RotateYTo(0, rotationTime, easing);
            }
            else
            {

                await buttonContainer.RotateYTo(90, rotationTime, easing);
                buttonContainer.IsVisible = false;
                orbitsContainer.IsVisible = true;
                await orbitsContainer.RotateYTo(0, rotationTime, easing);

            }

            // Flipped only after both animations finish, so a tap during the animation still sees
            // the old state.
            levelCntrlShowing = !levelCntrlShowing;
        }

        /// <summary>
        /// Static so other code can post status toasts. Nothing is shown while the app was launched
        /// from a file or is suspended, and the text is padded with spaces.
        /// </summary>
        public static void SetStatusLabel(string text)
        {
            if (App.launchedFromFile == false && App.AppSuspended == false)
            {
                notificator.MakeToast(" " + text + " ");
            }
        }

        /// <summary>
        /// Needs App.commsController to be set. Buttons are enabled in Demo, in edit mode (so they
        /// can be tapped for editing), and in the connected, OTA and admin states; otherwise they
        /// are all disabled.
        /// </summary>
        private void UpdateControlsStatus()
        {
            ConnectionStatus stat = App.commsController.GetConnectionStatus();
            if (Settings.Connection == Settings.ConnectionType.Demo ||
                    inEditControlsMode ||
                    stat == ConnectionStatus.ConnectedAsUser ||
                    stat == ConnectionStatus.ConnectedGettingData ||
                    stat == ConnectionStatus.ConnectedasOTA||
                    stat == ConnectionStatus.ConnectedAsAdmin
                    )
            {

                if (sceneRecallBtns != null)
                {
                    foreach (TouchButton btn in sceneRecallBtns)
                    {
                        btn.IsEnabled = true;
                    }
                }

                // Raise/lower are enabled here only in Proportional mode; in Direct mode they keep
                // whatever state litButton left them in.
                if (currLevelControl == CurrLevelControl.Proportional)
                {
                    if (raiseLevelBtn != null)
                    {
                        raiseLevelBtn.IsEnabled = true;
                    }

                    if (lowerLevelBtn != null)
                    {
                        lowerLevelBtn.IsEnabled = true;
                    }
                }
            }
            else
            {
                if (sceneRecallBtns != null)
                {
                    foreach (TouchButton btn in sceneRecallBtns)
                    {
                        btn.IsEnabled = false;
                    }
                }

                if (raiseLevelBtn != null)
                {
                    raiseLevelBtn.IsEnabled = false;
                }

                if (lowerLevelBtn != null)
                {
                    lowerLevelBtn.IsEnabled = false;
                }
            }

            // Disabling relies on the enum order: any status at or below ScanningWithAutoConnect
            // counts as not connected. Outside Demo, edit mode also disables all four orbits.
            if (orbitsControl != null)
            {
                bool orbitDisabled = false;

                if (Settings.Connection != Settings.ConnectionType.Demo)
                {
                    if (stat <= ConnectionStatus.ScanningWithAutoConnect)
                    {
                        orbitDisabled = true;
                    }
                    else if (inEditControlsMode)
                    {
                        orbitDisabled = true;
                    }
                }

                orbitsControl.LevelOrbitDisabled = orbitDisabled;
                orbitsControl.CtOrbitDisabled = orbitDisabled;
                orbitsControl.RgbOrbitDisabled = orbitDisabled;
                orbitsControl.SaturationOrbitDisabled = orbitDisabled;
            }
        }

        /// <summary>
        /// Puts every button back to its normal colours and shows the switch as off; litButton
        /// calls this before re-highlighting the active scene.
        /// </summary>
        private void LoLiteButtons()
        {
            foreach (TouchButton btn in sceneRecallBtns)
            {
                btn.TextColor = Color.White;
                btn.BackgroundColor = AppData.ButtonColor;
            }

            if (raiseLevelBtn != null)
            {
                raiseLevelBtn.TextColor = Color.White;
                raiseLevelBtn.BackgroundColor = AppData.ButtonColor;
            }

            if (lowerLevelBtn != null)
            {
                lowerLevelBtn.TextColor = Color.White;
                lowerLevelBtn.BackgroundColor = AppData.ButtonColor;
            }

            if (onOffBtn != null)
            {
                onOffBtn.Source = new FileImageSource { File = "SwitchOff.png" };
            }
        }

        private void HiLiteButton(TouchButton btn)
        {
            btn.TextColor = Color.Silver;
            btn.BackgroundColor = AppData.ButtonColorHiLite;
        }

        /// <summary>
        /// StyleId holds the button Id as text. Non-numeric text gives null, and a numeric Id with
        /// no match makes First throw, which is caught and also gives null. For example "3" returns
        /// the group's button whose Id is 3.
        /// </summary>
        public AppButton GetAppButton(string styleID)
        {
            int btnId;
            AppButton button = null;

            if (Int32.TryParse(styleID, out btnId))
            {
                try
                {
                    button = AppData.CurrentGroup.Buttons.First(a => a.Id == btnId);
                }
                catch (Exception)
                {
                }
            }

            return button;
        }

        private async void OnOffTGR_Tapped(object sender, EventArgs e)
        {
            // The first scene button's enabled state stands in for "controls are enabled", so the
            // switch ignores taps whenever UpdateControlsStatus has disabled the buttons.
            if (sceneRecallBtns != null && sceneRecallBtns.Count > 0 && sceneRecallBtns[0].IsEnabled &&
                e != null && App.commsController != null && AppData.CurrentGroup != null)
            {
                currentTchButton = null;
                currentAppButton = GetAppButton(((Image)sender).StyleId);
                if (currentAppButton == null)
                    return;
                currentButtonType = currentAppButton.Type;

                // In edit mode the tap opens the editor for this button; otherwise the press goes
                // out as a single ButtonUp and the rolling login is checked.
                if (inEditControlsMode)
                {
                    await GotoEditMode(currentAppButton.Id);
                }
                else if (currentAppButton != null)
                {
                    App.commsController.ButtonUp(currentAppButton, AppData.CurrentGroup.ID);
                    AppData.CheckRollingLogin();
                }
            }
        }

        /// <summary>
        /// Shared handler for every TouchButton. StyleId links the view back to its AppButton, and
        /// both are stored for the long-press end handler to use later.
        /// </summary>
        private async void OnTouchButtonEvent(object sender, TouchButtonEventArgs args)
        {
            if (args == null || App.commsController == null || AppData.CurrentGroup == null)
                return;

            currentTchButton = (TouchButton)sender;
            currentAppButton = GetAppButton(currentTchButton.StyleId);


            if (currentAppButton != null)
            {

                currentButtonType = currentAppButton.Type;

                notificator.HideToast();

                if (args.TouchEvent == TouchButtonEvents.TouchDown && inEditControlsMode == false)
                {
                    // When long press is off, and always for raise/lower, the command starts on
                    // touch down. When it is on, a scene-recall touch down only starts the
                    // countdown from 1 to LongPressTime seconds, and an Off button sends nothing
                    // yet.
                    if (AppData.isLongPressEnabled() == false ||
                    currentAppButton.Type == AppButton.ButtonType.LowerLevel ||
                    currentAppButton.Type == AppButton.ButtonType.RaiseLevel)
                    {
                        App.commsController.ButtonDown(currentAppButton, AppData.CurrentGroup.ID);
                    }
                    else if (currentAppButton.Type == AppButton.ButtonType.SceneRecall && progressAnim != null)
                    {
                        progressAnim.StartSeconds = 1;
                        progressAnim.EndSeconds = (uint)Settings.LongPressTime;
                        progressAnim.Trigger = ProgressAnimView.ProgressAnimTrigger.Start;
                    }
                }
                else if (args.TouchEvent == TouchButtonEvents.TouchUp)
                {
                    // In edit mode only touch up acts, opening the editor; touch down and cancel
                    // are ignored there.
                    if (inEditControlsMode)
                    {
                        await GotoEditMode(currentAppButton.Id);
                    }
                    else
                    {
                        if (progressAnim != null)
                        {
                            progressAnim.Trigger = ProgressAnimView.ProgressAnimTrigger.Reset;
                            await progressAnim.FadeTo(0);
                        }

                        // Mirrors touch down: with long press on, a short tap is sent as ButtonUp
                        // on release. With it off, scene recall already went out on touch down and
                        // nothing more is sent.
                        if (AppData.isLongPressEnabled() == true ||
                        currentAppButton.Type == AppButton.ButtonType.LowerLevel ||
                        currentAppButton.Type == AppButton.ButtonType.RaiseLevel)
                        {
                            App.commsController.ButtonUp(currentAppButton, AppData.CurrentGroup.ID);
                        }

                        // Demo mode has no device to report lit buttons, so the released button is
                        // lit locally.
                        if (Settings.Connection == Settings.ConnectionType.Demo)
                        {
                            List<AppButton> buttonsToLight = new List<AppButton>() { currentAppButton };
                            litButton(buttonsToLight);
                        }
                    }
                }
                else if (args.TouchEvent == TouchButtonEvents.TouchCancelled && inEditControlsMode == false)
                {
                    // A cancelled touch stops the countdown and tells the controller to drop the
                    // press, so nothing is recalled or stored.
                    if (progressAnim != null)
                    {
                        progressAnim.Trigger = ProgressAnimView.ProgressAnimTrigger.Reset;
                        await progressAnim.FadeTo(0);
                    }

                    App.commsController.ButtonCancel(currentAppButton, AppData.CurrentGroup.ID);
                }

                AppData.CheckRollingLogin();
            }
        }

        /// <summary>
        /// Start fades the indicator in. End means the hold reached LongPressTime: it shows the
        /// stored toast, resets the indicator and sends ButtonLongPress for currentAppButton. Both
        /// are marshalled to the main thread because this event is not assumed to arrive on it.
        /// </summary>
        void ProgressAnim_ProgressAnimEvent(object sender, EventArgs e)
        {
            if (progressAnim.ProgressEvent == ProgressAnimView.ProgressAnimEvType.Start)
            {

                Device.BeginInvokeOnMainThread(() =>
                {
                    progressAnim.FadeTo(1);
                });

            }
            else if (progressAnim.ProgressEvent == ProgressAnimView.ProgressAnimEvType.End)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    SetStatusLabel(AppResources.SceneStoredTxt);
                    progressAnim.Trigger = ProgressAnimView.ProgressAnimTrigger.Reset;
                    progressAnim.FadeTo(0, 500, Easing.CubicIn);
                    App.commsController.ButtonLongPress(currentAppButton, AppData.CurrentGroup.ID);
                });

            }
        }

        /// <summary>
        /// The IsVisible guards make repeated show/hide calls no-ops, so overlapping progress
        /// messages do not restart the fades. Hiding snaps to 0.5, the shown opacity, fades to 0,
        /// then hides.
        /// </summary>
        private async Task HideProgressBar()
        {
            if (progressBarView.IsVisible)
            {
                progressBarView.Opacity = 0.5;
                await progressBarView.FadeTo(0, 100, Easing.CubicInOut);
                progressBarView.IsVisible = false;
            }
        }

        private async Task ShowProgressBar()
        {
            if (progressBarView.IsVisible == false)
            {
                progressBarView.Opacity = 0;
                progressBarView.IsVisible = true;
                await progressBarView.FadeTo(0.5, 100, Easing.CubicInOut);
            }
        }

        /// <summary>
        /// Each call must repeat the sender type, argument type and message name used in
        /// AddMessagingCenterSubscriptions, since MessagingCenter matches on all three; the same
        /// eight subscriptions are removed here.
        /// </summary>
        private void RemoveMessagingCenterSubscriptions()
        {
            MessagingCenter.Unsubscribe<ICommsController, List<AppButton>>(this,
                    MessageCenterNotifications.notification_LightButtons);
            MessagingCenter.Unsubscribe<ICommsController, int>(this,
                       MessageCenterNotifications.notification_UploadFinish);
            MessagingCenter.Unsubscribe<ICommsController, int>(this,
                       MessageCenterNotifications.notification_DownloadFinish);
            MessagingCenter.Unsubscribe<ICommsController, ulong>(this,
                       MessageCenterNotifications.notification_GtinChanged);
            MessagingCenter.Unsubscribe<ICommsController, FirmwareVersionStatus>(this,
                        MessageCenterNotifications.notification_FirmwareUpdateAction);
            MessagingCenter.Unsubscribe<ICommsController, ConnectionStatusAndEndPoint>(this,
                                MessageCenterNotifications.notification_ConnectionStatusChanged);
            MessagingCenter.Unsubscribe<ICommsController, GroupPage>(this,
                                MessageCenterNotifications.notification_GroupPageChanged);


            MessagingCenter.Unsubscribe<ICommsController, AlertInfo>(this,
                                    MessageCenterNotifications.notification_AlertInfo);
        }

        /// <summary>
        /// Subscribed in OnAppearing (not in Demo) and removed in OnDisappearing, so the page only
        /// reacts while showing. Handlers post their UI work to the main thread before touching
        /// views.
        /// </summary>
        private void AddMessagingCenterSubscriptions()
        {
            
            MessagingCenter.Subscribe<ICommsController, GroupPage>(this,
                    MessageCenterNotifications.notification_GroupPageChanged,
                    (sender, arg) =>
                    {
                        // A non-null page change runs the full rebuild chain for the current
                        // group.
                        if (arg != null)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                LoadLayouts();
                                SetBackgroundImage();
                                AddControls();
                                UpdateControlsStatus();
                            });

                        }
                    });

            MessagingCenter.Subscribe<ICommsController, ConnectionStatusAndEndPoint>(this,
                        MessageCenterNotifications.notification_ConnectionStatusChanged,
                        (sender, arg) =>
                        {

                            Device.BeginInvokeOnMainThread(async () =>
                            {

                            switch (arg.status)
                            {
                                case ConnectionStatus.ConnectedAsAdmin:

                                    // When the user accepted a firmware update, the admin login it
                                    // triggered lands here and opens the bootloader page for the
                                    // remembered status, if that status is a defined value.
                                    if (Settings.Connection == Settings.ConnectionType.Pelredex &&
                                        isWaitingFirmUpdate == true)
                                    {
                                        isWaitingFirmUpdate = false;

                                        if (Enum.IsDefined(typeof(FirmwareVersionStatus), firmStatus))
                                        {
                                            await Navigation.PushAsync(new BootloaderPage(firmStatus));
                                        }
                                    }

                                    break;

                                // On Pelredex a wrong password drops the link and asks again, then
                                // reconnects to the same endpoint and serial number; cancelling
                                // the prompt (null) leaves it disconnected.
                                case ConnectionStatus.PasswordWrong:
                                    if (Settings.Connection == Settings.ConnectionType.Pelredex)
                                    {
                                        UserDialogs.Instance.HideLoading();
                                        App.commsController.Disconnect(false, false);
                                        string pass = await AppData.LoginPrompt();
                                        if (pass != null)
                                        {
                                            App.commsController.Connect(arg.endPoint, arg.serialNumber, pass, false, "");
                                        
                                        }
                                    }
                                    break;

                                default: break;
                            }

                            // Every status, including the two handled above, still goes to
                            // UpdateConnectionStatus for the icon, label and controls.
                            await UpdateConnectionStatus(arg.status);
                        });
                    });

            MessagingCenter.Subscribe<ICommsController, int>(this,
                   MessageCenterNotifications.notification_UploadFinish,
                   (sender, arg) =>
                   {
                       Device.BeginInvokeOnMainThread(async () =>
                                      {
                                          // Codes: 0–99 are progress, 100 or more mean done, −1
                                          // means failure. For example −1 hides the bar and offers
                                          // a retry, while 100 shows full progress, hides the bar
                                          // and finishes.
                                          if (arg >= 0 && arg < 100)
                                          {
                                              progressBarView.Progress = arg;
                                              await ShowProgressBar();
                                          }
                                          else
                                          {
                                              if (arg == 100)
                                              {
                                                  progressBarView.Progress = arg;
                                              }
                                              await HideProgressBar();
                                          }

                                          if (arg == -1)
                                          {
                                              await HideProgressBar();
                                              await ShowUploadFailAlert();
                                          }
                                          else if (arg >= 100)
                                          {
                                              // A finished upload is how a Pelredex edit is
                                              // applied: only now are the edits copied into the
                                              // current group, edit mode closed and pages saved.
                                              if (inEditControlsMode)
                                              {
                                                  SaveChangesToControl();
                                                  CloseEditMode();
                                                  AppData.WriteGroupPages();
                                              }

                                              List<AppButton> checkButtons = App.commsController.checkButtonToLit();
                                              litButton(checkButtons);
                                              notifyFirmwareUpdate(App.commsController.getFirmwareUpdateStatus());
                                          }
                                      });
                   });

            MessagingCenter.Subscribe<ICommsController, int>(this,
                   MessageCenterNotifications.notification_DownloadFinish,
                   (sender, arg) =>
                   {
                       Device.BeginInvokeOnMainThread(async () =>
                                      {
                                          // Same codes as upload, plus 101, which shows full
                                          // progress and then disconnects. Both 101 and −1 fall
                                          // into the else branch first, so the bar is hidden
                                          // before their own steps run.
                                          if (arg >= 0 && arg < 100)
                                          {
                                              progressBarView.Progress = arg;
                                              await ShowProgressBar();
                                          }
                                          else
                                          {
                                              // A completed download with a panel chooses
                                              // bulkDataGtin: realGTIN if it is not a
                                              // BACK_PANEL_GTIN entry, else GTIN if that is not
                                              // one, else the previous value stays. The orbit type
                                              // and controls are then rebuilt from it.
                                              if (arg == 100 && App.commsController.GetSelectedPanel() != null)
                                              {
                                                  progressBarView.Progress = arg;

                                                  PelredexPanelSettings iPanelSettings = App.commsController.GetSelectedPanel().PanelSettings;
                                                  AppData.CurrentGroup.Destination = App.commsController.GetSelectedPanel().PanelData.destination;

                                                  if (Array.IndexOf(BACK_PANEL_GTIN, iPanelSettings.realGTIN) == -1)
                                                  {
                                                      bulkDataGtin = iPanelSettings.realGTIN;
                                                  }
                                                  else if (Array.IndexOf(BACK_PANEL_GTIN, iPanelSettings.GTIN) == -1)
                                                  {
                                                      bulkDataGtin = iPanelSettings.GTIN;
                                                  }

                                                  GroupPage.SetOrbitControlType(ref AppData.CurrentGroup, bulkDataGtin, false);
                                                  SetOrbitContrlImg();
                                                  LoadLayouts();
                                                  AddControls();
                                                  UpdateControlsStatus();

                                                  List<AppButton> checkButtons = App.commsController.checkButtonToLit();
                                                  litButton(checkButtons);
                                                  notifyFirmwareUpdate(App.commsController.getFirmwareUpdateStatus());
                                              }

                                              await HideProgressBar();
                                          }

                                          if (arg == -1)
                                          {
                                              await HideProgressBar();
                                              await ShowDownloadFailAlert();
                                          }
                                          else if (arg == 101)
                                          {
                                              progressBarView.Progress = 100;
                                              App.commsController.Disconnect(false, false);
                                          }
                                      });
                   });


            MessagingCenter.Subscribe<ICommsController, ulong>(this,
                   MessageCenterNotifications.notification_GtinChanged,
                   (sender, arg) =>
                   {
                       Device.BeginInvokeOnMainThread(async () =>
                                      {
                                          // The same GTIN only refreshes the status. A new GTIN
                                          // outside BACK_PANEL_GTIN is adopted and rebuilds the
                                          // controls, while one inside the list is ignored
                                          // completely.
                                          if (bulkDataGtin == arg)
                                          {
                                              await UpdateConnectionStatus(App.commsController.GetConnectionStatus());
                                          }
                                          else
                                          {

                                              if (Array.IndexOf(BACK_PANEL_GTIN, arg) == -1)
                                              {
                                                  bulkDataGtin = arg;

                                                  GroupPage.SetOrbitControlType(ref AppData.CurrentGroup, bulkDataGtin, true);

                                                  // Update bulkdata
                                                  LoadLayouts();
                                                  AddControls();

                                                  await UpdateConnectionStatus(App.commsController.GetConnectionStatus());

                                                  //Only do writeGroupPages in this instance. Write out to file a new MainPage when we are in Pelredex and a new GTIN is read
                                                  AppData.WriteGroupPages();
                                              }
                                          }
                                      });
                   });

            MessagingCenter.Subscribe<ICommsController, FirmwareVersionStatus>(this,
                   MessageCenterNotifications.notification_FirmwareUpdateAction,
                   (sender, arg) =>
                   {
                       // Undefined enum values are dropped before any UI work is posted.
                       if (Enum.IsDefined(typeof(FirmwareVersionStatus), arg))
                       {
                           Device.BeginInvokeOnMainThread(() =>
                                          {
                                              notifyFirmwareUpdate(arg);
                                          });
                       }
                   });

            MessagingCenter.Subscribe<ICommsController, List<AppButton>>(this,
                   MessageCenterNotifications.notification_LightButtons,
                   (sender, arg) =>
                   {
                       // A null list is ignored; an empty list is still passed on and turns the
                       // switch image off.
                       if (arg != null)
                       {
                           Device.BeginInvokeOnMainThread(() =>
                                          {
                                              litButton(arg);
                                          });
                       }
                   });

            MessagingCenter.Subscribe<ICommsController, AlertInfo>(this,
                      MessageCenterNotifications.notification_AlertInfo,
                      (sender, arg) =>
                      {
                          // The switch runs on the publishing thread and each case posts its own
                          // UI work. Bonding and timeout failures rescan after the alert is
                          // closed.
                          switch (arg)
                          {
                              case AlertInfo.BondingFail:
                                  Device.BeginInvokeOnMainThread(async () =>
                                                 {
                                                     await DisplayAlert(AppResources.ProblemConnectingTxt, AppResources.RemovePairing, AppResources.OkTxt);
                                                     App.commsController.Scan(true);
                                                 });
                                  break;

                              case AlertInfo.ConnectFailTimeout:
                                  Device.BeginInvokeOnMainThread(async () =>
                                                 {
                                                     await DisplayAlert(AppResources.ProblemConnectingTxt, AppResources.TryAgainTxt, AppResources.OkTxt);
                                                     App.commsController.Scan(true);
                                                 });
                                  break;

                              case AlertInfo.ModeChangeReset:
                                  Device.BeginInvokeOnMainThread(async () =>
                                                 {
                                                     if (App.commsController != null)
                                                     {
                                                         // Set before prompting so that cancelling the admin
                                                         // prompt in LoginAdmin disconnects the panel.
                                                         panelNeedsReset = true;
                                                         await LoginAdmin(AppResources.Newsystem, false);
                                                     }
                                                 });
                                  break;

                              case AlertInfo.PanelDataChange:
                                  Device.BeginInvokeOnMainThread(() =>
                                                 {
                                                     if (App.commsController != null)
                                                     {
                                                         SetStatusLabel(AppResources.NewGroupDetected);
                                                     }
                                                 });
                                  break;

                              case AlertInfo.PanelUpToDate:
                                  Device.BeginInvokeOnMainThread(() =>
                                                 {
                                                     if (App.commsController != null)
                                                     {
                                                         SetStatusLabel(AppResources.PanelUpToDate);
                                                     }
                                                 });
                                  break;

                              case AlertInfo.PanelButtonConfigFailure:
                                  Device.BeginInvokeOnMainThread(() =>
                                                 {
                                                     if (App.commsController != null)
                                                     {
                                                         SetStatusLabel(AppResources.PanelButtonConfigFailure);
                                                     }
                                                 });
                                  break;

                              default: break;

                          }
                      });
        }

        /// <summary>
        /// A null list changes nothing, and an empty list only shows the switch as off, keeping
        /// highlights. Otherwise everything is reset and each entry applies in turn, so later
        /// entries override the level mode. For example [scene 2, toggle] highlights scene 2 and
        /// shows the switch on.
        /// </summary>
        public void litButton(List<AppButton> buttonsToLight)
        {
            if (buttonsToLight != null)
            {
                if (buttonsToLight.Count <= 0)
                {
                    if (onOffBtn != null)
                    {
                        onOffBtn.Source = new FileImageSource { File = "SwitchOff.png" };
                    }
                }
                else if (buttonsToLight.Count > 0)
                {
                    LoLiteButtons();

                    if (onOffBtn != null)
                    {
                        onOffBtn.Source = new FileImageSource { File = "SwitchOff.png" };
                    }

                    foreach (AppButton btn in buttonsToLight)
                    {
                        // An active Off switches level control to Direct and disables raise/lower.
                        if (btn.Type == AppButton.ButtonType.Off)
                        {
                            currLevelControl = CurrLevelControl.Direct;
                            SetOrbitLevelType();

                            if (raiseLevelBtn != null)
                            {
                                raiseLevelBtn.IsEnabled = false;
                            }

                            if (lowerLevelBtn != null)
                            {
                                lowerLevelBtn.IsEnabled = false;
                            }
                        }
                        else if (btn.Type == AppButton.ButtonType.SceneRecall)
                        {
                            // Matches the scene to its view by comparing StyleId with the button
                            // Id as text. Pelredex stays Direct while others return to
                            // Proportional, and raise/lower are enabled.
                            foreach (TouchButton touchBtn in sceneRecallBtns)
                            {
                                if (touchBtn.StyleId == btn.Id.ToString())
                                {
                                    HiLiteButton(touchBtn);
                                }
                            }

                            if (Settings.Connection == Settings.ConnectionType.Pelredex)
                            {
                                currLevelControl = CurrLevelControl.Direct;
                            }
                            else
                            {
                                currLevelControl = CurrLevelControl.Proportional;
                            }

                            SetOrbitLevelType();

                            if (raiseLevelBtn != null)
                            {
                                raiseLevelBtn.IsEnabled = true;
                            }

                            if (lowerLevelBtn != null)
                            {
                                lowerLevelBtn.IsEnabled = true;
                            }
                        }
                        else if (btn.Type == AppButton.ButtonType.ToggleOnOff)
                        {
                            if (onOffBtn != null)
                            {
                                onOffBtn.Source = new FileImageSource { File = "SwitchOn.png" };
                            }
                        }
                    }
                }
            }
        }

        public void notifyFirmwareUpdate(FirmwareVersionStatus status)
        {
            // PhoneNeedUpdate returns before anything changes, so an existing badge stays as it
            // was.
            if (status == FirmwareVersionStatus.PhoneNeedUpdate)
            {
                return;
            }

            // The badge is hidden first and shown again only when a selected panel with settings
            // reports a matching status; firmStatus changes only in that case.
            PelredexPanel panel = null;
            firmNotiBtn.IsVisible = false;

            if (App.commsController != null)
            {
                if (App.commsController.GetSelectedPanel() != null)
                {
                    panel = App.commsController.GetSelectedPanel();
                }
            }

            if (panel != null)
            {
                if (panel.PanelSettings != null)
                {
                    // iOS shows the badge only for STMNeedUpdate; other platforms also show it for
                    // BLE and combined updates.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        if (status == FirmwareVersionStatus.STMNeedUpdate)
                        {
                            firmStatus = status;
                            firmNotiBtn.IsVisible = true;
                        }
                    }
                    else
                    {
                        if (status == FirmwareVersionStatus.BLENeedUpdate ||
                        status == FirmwareVersionStatus.STMNeedUpdate ||
                        status == FirmwareVersionStatus.BothNeedUpdate)
                        {
                            firmStatus = status;
                            firmNotiBtn.IsVisible = true;
                        }
                    }
                }
            }
        }

        private async Task<bool> ShowUploadFailAlert()
        {
            bool retry = await DisplayAlert(AppResources.UploadFailTitle,
                                            AppResources.UploadFailRetry, AppResources.YesTxt, AppResources.NoTxt);

            // Retrying re-uploads the edited group page to the selected panel; without a selected
            // panel nothing is sent. The caller gets the user's choice.
            if (retry == true)
            {
                PelredexPanel currPanel;
                GroupPage grpToLoad;

                currPanel = App.commsController.GetSelectedPanel();
                grpToLoad = EditControlPage.EditedGroupPage;

                if (currPanel != null)
                {
                    App.commsController.BLEStartUploadBulkData(currPanel, grpToLoad, false);
                }
            }

            return retry;
        }

        private async Task<bool> ShowFirmwareUpdateAlert()
        {
            bool result = false;
            // Guards against stacked alerts when the badge tap and a bootloader status arrive
            // together; a call made while the alert is up returns false.
            if (isFirmwareUpdateAlertShown == false)
            {
                isFirmwareUpdateAlertShown = true;
                result = await DisplayAlert(AppResources.FirmwareUpdateTxt, AppResources.QuestionFirmwareUpdate, AppResources.YesTxt,
                                            AppResources.NoTxt);

                // Accepting sets the waiting flag and asks for the admin password; the
                // ConnectionStatusChanged handler then opens the bootloader page on
                // ConnectedAsAdmin. Declining drops a bootloader connection.
                if (result == true)
                {
                    isWaitingFirmUpdate = true;
                    await LoginAdmin(AppResources.RequestPanelPasswordTxt, false);
                    isFirmwareUpdateAlertShown = false;
                }
                else
                {
                    isWaitingFirmUpdate = false;

                    if (App.commsController.GetConnectionStatus() == ConnectionStatus.ConnectedasBootloader)
                    {
                        App.commsController.Disconnect(true, true);
                    }

                    isFirmwareUpdateAlertShown = false;
                }
            }
            else
            {
                isFirmwareUpdateAlertShown = true;
            }

            return result;
        }

        private async Task<bool> ShowDownloadFailAlert()
        {
            bool retry = await DisplayAlert(AppResources.BulkdataDownloadErrorTxt, AppResources.QuestionRetryBulkdataDownloadTxt,
                                            AppResources.YesTxt, AppResources.NoTxt);

            // Retry sends a CRC request, blocks the calling thread for 500 ms, then starts a new
            // download; declining disconnects fully.
            if (retry == true)
            {
                App.commsController.BLESendCRC(null);
                System.Threading.Thread.Sleep(500);
                App.commsController.panelDataDownload(null);
            }
            else
            {
                App.commsController.Disconnect(true, true);
            }

            return retry;
        }

        /// <summary>
        /// Runs for every status change and on appearing. Each case sets the label colour, usually
        /// closes any loading dialog and re-evaluates which controls are enabled.
        /// </summary>
        private async Task UpdateConnectionStatus(ConnectionStatus status)
        {
            statusImage.ConnStatus = status;

            switch (status)
            {
                case ConnectionStatus.NotSet:
                    groupLbl.TextColor = Color.Gray;
                    UserDialogs.Instance.HideLoading();
                    UpdateControlsStatus();
                    break;
                case ConnectionStatus.Disconnected:
                    groupLbl.TextColor = Color.Gray;
                    UserDialogs.Instance.HideLoading();
                    UpdateControlsStatus();

                    if (Settings.Connection == Settings.ConnectionType.Pelredex)
                    {
                        firmNotiBtn.IsVisible = false;
                    }

                    break;
                case ConnectionStatus.Scanning:
                case ConnectionStatus.ScanningWithAutoConnect:
                    groupLbl.TextColor = Color.Gray;
                    UserDialogs.Instance.HideLoading();
                     UpdateControlsStatus();
                    break;
                // These states leave the loading dialog open, since the connection sequence is
                // still running.
                case ConnectionStatus.AttemptingConnection:
                case ConnectionStatus.ConnectedDiscoverService:
                    groupLbl.TextColor = Color.Gray;
                    UpdateControlsStatus();
                    break;
                case ConnectionStatus.ConnectedGettingData:
                case ConnectionStatus.ConnectedAsUser:
                    notificator.HideToast();
                    
                    groupLbl.TextColor = Color.White;
                    UserDialogs.Instance.HideLoading();
                    // Reaching a user-level connection clears the direct-connect flag; Pelredex
                    // also refreshes the panel name in the label.
                    AppData.is_pelredex_direct_connect = false;
                    UpdateControlsStatus();

                    if (Settings.Connection == Settings.ConnectionType.Pelredex)
                    {
                        groupLbl.Text = GetPelredexDisplayName();
                    }
                    break;
                // retry true makes LoginAdmin title the prompt with the incorrect-password text.
                case ConnectionStatus.AdminPasswordWrong:
                    await LoginAdmin(AppResources.RequestPanelPasswordTxt, true);
                    break;
                case ConnectionStatus.ConnectedAsAdmin:
                    groupLbl.TextColor = Color.White;
                    UserDialogs.Instance.HideLoading();
                    UpdateControlsStatus();
                    break;
                case ConnectionStatus.ConnectedasBootloader:

                    // We are in BLE Bootloader

                    currentConnectionStatus = ConnectionStatus.ConnectedasBootloader;
                    await ShowFirmwareUpdateAlert();

                    break;
                case ConnectionStatus.ConnectedasContinueBootloader:

                    // We are in STM Bootloader

                    await Navigation.PushAsync(new BootloaderPage(FirmwareVersionStatus.ContinueSTMUpdate));
                    break;

                default:

                    UserDialogs.Instance.HideLoading();
                    UpdateControlsStatus();
                    break;
            }
        }

        /// <summary>
        /// Prefers the group's friendly name. Otherwise ConnEndPoint is parsed as a number and
        /// looked up in the known panels, giving the panel name or the number as text; for example
        /// "12345" with no name shows "12345". An unparsable or unknown endpoint gives "".
        /// </summary>
        private string GetPelredexDisplayName()
        {
            string display = "";
            if (String.IsNullOrEmpty(AppData.CurrentGroup.FriendlyGroupName))
            {
                //Only use 'ConnEndPoint' to determine which panel the app is connected to
                ulong connEndPoint;
                ulong.TryParse(AppData.CurrentGroup.ConnEndPoint, out connEndPoint);

                if (connEndPoint != 0 && AppData.dict_KnownPanels.ContainsKey(connEndPoint))
                {
                    PelredexPanelSettings panelSettings = AppData.dict_KnownPanels[connEndPoint];
                    
                    if (panelSettings != null)
                    {
                        if (!string.IsNullOrEmpty(panelSettings.PelredexName))
                        {
                            display = panelSettings.PelredexName;
                        }
                        else
                        {
                            display = Convert.ToString(connEndPoint);
                        }
                    }
                }
            }
            else
            {
                display = AppData.CurrentGroup.FriendlyGroupName;
            }

            return display;
        }
               
        /// <summary>
        /// Runs once, when Content is still null. Children added later are drawn above earlier
        /// ones, so the order here sets the layering from background up to the progress views.
        /// </summary>
        private void SetupLayouts()
        {
            if (Device.Idiom == TargetIdiom.Phone)
            {
                orbitsPanel = new RoundedBoxView
                {
                    Color = Color.Black,
                    Opacity = 0.3,
                    InputTransparent = true,
                    Stroke = Color.Black,
                    StrokeThickness = 1,
                    CornerRadius = 10
                };

                orbitsContainer = new RelativeLayout();

                // The phone orbit panel fills the bottom half. For a height of 800 the panel
                // starts at 400 with height 400, the control starts at 410 with height 390, and
                // the toggle sits 50 above at 350.
                orbitsContainer.Children.Add(
                    orbitsPanel,
                    Constraint.Constant(5),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (parent.Height / 2); }),
                    Constraint.RelativeToParent((parent) => { return parent.Width - 10; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height / 2; }));

                orbitsContainer.Children.Add(
                    orbitsControl,
                    Constraint.Constant(5),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (parent.Height / 2) + 10; }),
                    Constraint.RelativeToParent((parent) => { return parent.Width - 20; }),
                    Constraint.RelativeToParent((parent) => { return (parent.Height / 2) - 10; }));


                orbitsContainer.Children.Add(
                    buttonsToggleBtnPanel,
                    Constraint.Constant(5),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (parent.Height / 2) - 50; }));

                orbitsContainer.Children.Add(
                    buttonsToggleBtn,
                    Constraint.Constant(5),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (parent.Height / 2) - 50; }));

                phonePageRelativeLayout = new RelativeLayout();

                phonePageRelativeLayout.Children.Add(
                    backgroundView,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) => { return parent.Width; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height; }));

                phonePageRelativeLayout.Children.Add(
                    backgroundImg,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) => { return parent.Width; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height; }));

                phonePageRelativeLayout.Children.Add(
                    buttonContainer,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) => { return parent.Width; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height; }));

                phonePageRelativeLayout.Children.Add(
                    orbitsContainer,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) => { return parent.Width; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height; }));

                // Only width is constrained; titleBarContainer's own children fix the bar height.
                phonePageRelativeLayout.Children.Add(
                    titleBarContainer,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) => { return parent.Width; }));        // Height set to titleBarHeight

                phonePageRelativeLayout.Children.Add(
                  progressAnim,
                  Constraint.RelativeToParent((parent) => { return (parent.Width - progressAnimSize) / 2; }),
                  Constraint.RelativeToParent((parent) => { return (parent.Height / 4); }),
                  Constraint.Constant(progressAnimSize),
                  Constraint.Constant(progressAnimSize));


                phonePageRelativeLayout.Children.Add(
                    progressBarView,
                    Constraint.RelativeToParent((parent) => { return (parent.Width - 200) / 2; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height / 4; }),
                    Constraint.Constant(200),
                    Constraint.Constant(15));

                Content = phonePageRelativeLayout;
            }
            else
            {
                // The tablet layout has no orbits container, because LoadLayouts puts the orbit
                // control beside the buttons in the bottom band. The background image is added
                // later by SetBackgroundImage.
                tabletPageRelativeLayout = new RelativeLayout();

                tabletPageRelativeLayout.Children.Add(
                    backgroundView,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) => { return parent.Width; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height; }));

                tabletPageRelativeLayout.Children.Add(
                    buttonContainer,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) => { return parent.Width; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height; }));

                tabletPageRelativeLayout.Children.Add(
                    titleBarContainer,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) => { return parent.Width; }));        // Height set to titleBarHeight

                imgPanel = new RoundedBoxView
                {
                    Color = Color.Black,
                    Opacity = 0.3,
                    InputTransparent = true,
                    Stroke = Color.Black,
                    StrokeThickness = 1,
                    CornerRadius = 10
                };

                // Square panel right of the page list, above the bottom band. Side = min(H −
                // (H/2.5 + title height + 10), W − (list width + 15)) − 5, with list width W/6 in
                // landscape and W/4 otherwise. For 1200×800 and a 40-high bar: 430 vs 985, so the
                // side is 425 at x 770.
                tabletPageRelativeLayout.Children.Add(
                    imgPanel,
                    Constraint.RelativeToParent((parent) =>
                    {
                        var panelHeight = parent.Height - ((parent.Height / screenProportion) + titleBarPanel.Height + 10);
                        var maxPanelHeight = parent.Width > parent.Height ? parent.Width / 6 : parent.Width / 4;

                        return panelHeight > (parent.Width - (maxPanelHeight + 15)) ?
                            parent.Width - (parent.Width - (maxPanelHeight + 15)) : parent.Width - panelHeight;
                    }),
                    Constraint.RelativeToParent((parent) => { return titleBarPanel.Y * 2 + titleBarPanel.Height; }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        var panelHeight = parent.Height - ((parent.Height / screenProportion) + titleBarPanel.Height + 10);
                        var maxPanelHeight = parent.Width > parent.Height ? parent.Width / 6 : parent.Width / 4;

                        return panelHeight > (parent.Width - (maxPanelHeight + 15)) ?
                            (parent.Width - (maxPanelHeight + 15) - 5) : panelHeight - 5;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        var panelHeight = parent.Height - ((parent.Height / screenProportion) + titleBarPanel.Height + 10);
                        var maxPanelHeight = parent.Width > parent.Height ? parent.Width / 6 : parent.Width / 4;

                        return panelHeight > (parent.Width - (maxPanelHeight + 15)) ?
                            (parent.Width - (maxPanelHeight + 15) - 5) : panelHeight - 5;
                    }));

                tabletPageRelativeLayout.Children.Add(
                  progressAnim,
                  Constraint.RelativeToParent((parent) => { return (parent.Width - progressAnimSize) / 2; }),
                  Constraint.RelativeToParent((parent) => { return (parent.Height / 4); }),
                  Constraint.Constant(progressAnimSize),
                  Constraint.Constant(progressAnimSize));

                tabletPageRelativeLayout.Children.Add(
                    progressBarView,
                    Constraint.RelativeToParent((parent) => { return (parent.Width - 200) / 2; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height / 4; }),
                    Constraint.Constant(200),
                    Constraint.Constant(15));

                Content = tabletPageRelativeLayout;
            }
        }

        /// <summary>
        /// ObdaLio and Demo get the page-select arrow at the end of the bar; other types get the
        /// spacer instead. On tablets a spacer added earlier stays next to the arrow.
        /// </summary>
        private void LayoutTitleBar()
        {
            if (Settings.Connection == Settings.ConnectionType.ObdaLio ||
                Settings.Connection == Settings.ConnectionType.Demo)
            {
                if(Device.Idiom == TargetIdiom.Phone && titleBarLayout.Children.Contains(titlebarSpacer))
                {
                    titleBarLayout.Children.Remove(titlebarSpacer);
                }

                if (!titleBarLayout.Children.Contains(pageSelectBtn))
                {
                    titleBarLayout.Children.Add(pageSelectBtn);
                }
            }
            else
            {
                if (!titleBarLayout.Children.Contains(titlebarSpacer))
                {
                    titleBarLayout.Children.Add(titlebarSpacer);
                }

                if (titleBarLayout.Children.Contains(pageSelectBtn))
                {
                    titleBarLayout.Children.Remove(pageSelectBtn);
                }
            }
        }

        /// <summary>
        /// Replaces buttonsGrid through ResetButtonGrid, so AddControls must follow to fill it.
        /// </summary>
        private void LoadLayouts()
        {
            LayoutTitleBar();

            ResetButtonGrid();

            if (Device.Idiom == TargetIdiom.Phone)
            {
                // Row count is the larger of 1 and the highest Row, plus one, at 50 units per row.
                // Rows up to 2 give 3 rows and a 150-unit band; all buttons in row 0 still give 2
                // rows (100 units).
                int buttonHeight = 50, numberOfRows = 1;
                foreach (AppButton btn in AppData.CurrentGroup.Buttons)
                {
                    if (btn.Row > numberOfRows)
                    {
                        numberOfRows = btn.Row;
                    }
                }
                numberOfRows++;

                buttonContainer.Children.Clear();

                buttonContainer.Children.Add(
                    buttonPanel,
                    Constraint.Constant(5),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (buttonHeight * numberOfRows); }),
                    Constraint.RelativeToParent((parent) => { return parent.Width - 10; }),
                    Constraint.RelativeToParent((parent) => { return (buttonHeight * numberOfRows); }));

                buttonContainer.Children.Add(
                    buttonsGrid,
                    Constraint.Constant(10),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (buttonHeight * numberOfRows) + 5; }),
                    Constraint.RelativeToParent((parent) => { return parent.Width - 20; }),
                    Constraint.RelativeToParent((parent) => { return (buttonHeight * numberOfRows) - 10; }));

                buttonContainer.Children.Add(
                    orbitsToggleBtnPanel,
                    Constraint.RelativeToParent((parent) => { return parent.Width - 55; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (buttonHeight * numberOfRows) - 50; }));

                buttonContainer.Children.Add(
                    orbitsToggleBtn,
                    Constraint.RelativeToParent((parent) => { return parent.Width - 55; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (buttonHeight * numberOfRows) - 50; }));


                // The page list is only in the phone layout for ObdaLio and Demo, and is removed
                // otherwise, which also disables MovePagesMenu.
                if (Settings.Connection == Settings.ConnectionType.ObdaLio ||
                    Settings.Connection == Settings.ConnectionType.Demo)
                {
                    if (!phonePageRelativeLayout.Children.Contains(pages))
                    {
                        phonePageRelativeLayout.Children.Add(
                            pages,
                            Constraint.RelativeToParent((parent) => { return titleBarPanel.X * 2 + titleBarPanel.Width; }),
                            Constraint.RelativeToParent((parent) => { return titleBarPanel.Y + titleBarPanel.Height; }),
                            Constraint.RelativeToParent((parent) => { return titleBarPanel.Width / 2; }),
                            Constraint.RelativeToParent((parent) => { return parent.Height - (titleBarPanel.Y + titleBarPanel.Height) - 5; }));
                    }
                }
                else
                {
                    if (phonePageRelativeLayout.Children.Contains(pages))
                    {
                        phonePageRelativeLayout.Children.Remove(pages);
                    }
                }

                // Resets the flip so the buttons face the user and the orbits wait edge-on at −90,
                // as TogglePanel expects.
                orbitsContainer.RotationY = -90;
                buttonContainer.RotationY = 0;
                buttonContainer.IsVisible = true;
                orbitsContainer.IsVisible = false;
            }
            else
            {

                // Tablet band is height / 2.5: buttons take the left half and the orbit control
                // the right. For height 800 the band is 320, with the panel at y 485 and height
                // 310.
                buttonContainer.Children.Clear();

                buttonContainer.Children.Add(
                    buttonPanel,
                    Constraint.Constant(5),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (parent.Height / screenProportion) + 5; }),
                    Constraint.RelativeToParent((parent) => { return parent.Width - 10; }),
                    Constraint.RelativeToParent((parent) => { return (parent.Height / screenProportion) - 10; }));

                buttonContainer.Children.Add(
                    buttonsGrid,
                    Constraint.Constant(10),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (parent.Height / screenProportion) + 10; }),
                    Constraint.RelativeToParent((parent) => { return parent.Width / 2 - 20; }),
                    Constraint.RelativeToParent((parent) => { return (parent.Height / screenProportion) - 20; }));

                buttonContainer.Children.Add(
                    orbitsControl,
                    Constraint.RelativeToParent((parent) => { return parent.Width / 2 + 5; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height - (parent.Height / screenProportion) + 5; }),
                    Constraint.RelativeToParent((parent) => { return parent.Width / 2 - 10; }),
                    Constraint.RelativeToParent((parent) => { return (parent.Height / screenProportion) - 10; }));

                // The tablet list starts below the title bar at the left edge, W/6 wide in
                // landscape or W/4 otherwise, filling the height above the band.
                if (Settings.Connection == Settings.ConnectionType.ObdaLio ||
                    Settings.Connection == Settings.ConnectionType.Demo)
                {
                    if (!tabletPageRelativeLayout.Children.Contains(pages))
                    {
                        tabletPageRelativeLayout.Children.Add(
                            pages,
                            Constraint.Constant(5),
                            Constraint.RelativeToParent((parent) => { return titleBarPanel.Y * 2 + titleBarPanel.Height; }),
                            Constraint.RelativeToParent((parent) =>
                                                          {
                                                              return parent.Width > parent.Height ? parent.Width / 6 : parent.Width / 4;
                                                          }),
                            Constraint.RelativeToParent((parent) => { return parent.Height - ((parent.Height / screenProportion) + titleBarPanel.Height + 10); }));
                    }
                }
                else
                {
                    if (tabletPageRelativeLayout.Children.Contains(pages))
                    {
                        tabletPageRelativeLayout.Children.Remove(pages);
                    }
                }
            }


            // Reset Orbit Toggle Button to Levels
            levelCntrlShowing = false;
            // Hidden here so a page reload never shows edit controls; StartEditMode shows them
            // again.
            acceptDiscardLayout.IsVisible = false;
        }


        #region SetBackgroundImage

        /// <summary>
        /// Reapplies the current colours, then looks for "&lt;group ID&gt;.jpg". Full-screen pages
        /// fill, others fit, and phones always give the image the whole page.
        /// </summary>
        private void SetBackgroundImage()
        {
            Color[] bgColours = AppData.GetCurrentColours();
            SetBackgroundGradient(bgColours[0], bgColours[1], bgColours[2]);

            if (fileService.ImgExists(AppData.CurrentGroup.ID.ToString() + ".jpg") == true)
            {
                if (AppData.CurrentGroup.ImageFullScr == true)
                {
                    backgroundImg.Aspect = Aspect.AspectFill;
                }
                else
                {
                    backgroundImg.Aspect = Aspect.AspectFit;
                }

                // On tablets the image is removed and re-added so its constraints match the mode.
                // Full screen puts it under everything except the gradient view, which LowerChild
                // puts last to the very bottom. Otherwise it sits 5 inside imgPanel and the panel
                // is shown.
                if (Device.Idiom != TargetIdiom.Phone)
                {
                    tabletPageRelativeLayout.Children.Remove(backgroundImg);

                    if (AppData.CurrentGroup.ImageFullScr == true)
                    {
                        tabletPageRelativeLayout.Children.Add(
                            backgroundImg,
                            Constraint.Constant(0),
                            Constraint.Constant(0),
                            Constraint.RelativeToParent((parent) => { return parent.Width; }),
                            Constraint.RelativeToParent((parent) => { return parent.Height; }));

                        tabletPageRelativeLayout.LowerChild(backgroundImg);
                        tabletPageRelativeLayout.LowerChild(backgroundView);
                        imgPanel.IsVisible = false;
                    }
                    else
                    {
                        tabletPageRelativeLayout.Children.Add(
                            backgroundImg,
                            Constraint.RelativeToParent((parent) =>
                            {
                                var maxPanelHeight = parent.Width > parent.Height ? parent.Width / 6 : parent.Width / 4;
                                var imgSize = parent.Height - ((parent.Height / screenProportion) + titleBarPanel.Height + 10);

                                return imgSize > (parent.Width - (maxPanelHeight + 15)) ?
                                    parent.Width - (parent.Width - (maxPanelHeight + 15)) + 5 : parent.Width - imgSize + 5;

                            }),
                            Constraint.RelativeToParent((parent) => { return titleBarPanel.Y * 2 + titleBarPanel.Height + 5; }),
                            Constraint.RelativeToParent((parent) =>
                            {
                                var maxPanelHeight = parent.Width > parent.Height ? parent.Width / 6 : parent.Width / 4;
                                var imgSize = parent.Height - ((parent.Height / screenProportion) + titleBarPanel.Height + 10);

                                return imgSize > (parent.Width - (maxPanelHeight + 15)) ?
                                    (parent.Width - (maxPanelHeight + 15) - 15) : imgSize - 15;
                            }),
                            Constraint.RelativeToParent((parent) =>
                            {
                                var maxPanelHeight = parent.Width > parent.Height ? parent.Width / 6 : parent.Width / 4;
                                var imgSize = parent.Height - ((parent.Height / screenProportion) + titleBarPanel.Height + 10);

                                return imgSize > (parent.Width - (maxPanelHeight + 15)) ?
                                    (parent.Width - (maxPanelHeight + 15) - 15) : imgSize - 15;
                            }));

                        imgPanel.IsVisible = true;
                    }
                }

                // Any exception while setting the source is caught, leaving the previous source.
                try
                {
                    backgroundImg.Source = Path.Combine(fileService.GetDocPath(), AppData.CurrentGroup.ID.ToString() + ".jpg");
                }
                catch (Exception)
                {
                    //Image was deleted
                }
            }
            else
            {
                // Without an image file the source is cleared and, on tablets, the framed slot is
                // hidden and removed.
                backgroundImg.Source = null;

                if (Device.Idiom != TargetIdiom.Phone)
                {
                    imgPanel.IsVisible = false;
                    tabletPageRelativeLayout.Children.Remove(backgroundImg);
                }
            }
        }

        #endregion

        #region AddControls

        /// <summary>
        /// Does nothing if either argument is null; a non-blank SceneName always wins over the
        /// generated name.
        /// </summary>
        private void WriteButtonText(AppButton appBtn, TouchButton sceneBtn)
        {
            if (appBtn != null && sceneBtn != null)
            {
                string name;
                if (Settings.Connection == Settings.ConnectionType.Pelredex)
                {
                    if (AppData.isRouterMode())
                    {
                        // Router mode numbers by button Id, so Id 0 shows "1".
                        name = string.IsNullOrWhiteSpace(appBtn.SceneName) ? (appBtn.Id + 1).ToString() : appBtn.SceneName;
                    }
                    else
                    {
                        // Other Pelredex actions subtract 0x40 when at or above it, then add 1.
                        // For example Action 0x42 shows "Scene 3" and 0x05 shows "Scene 6".
                        uint sceneNum = (appBtn.Action >= 0x40) ? (appBtn.Action - 0x40 + 1) : (appBtn.Action + 1);
                        name = string.IsNullOrWhiteSpace(appBtn.SceneName) ? AppResources.SceneTxt + " " + sceneNum.ToString() : appBtn.SceneName;
                    }
                }
                else
                {
                    // Non-Pelredex actions split into block and scene, so Action 20 shows "Scene
                    // 2.4".
                    uint[] blockAndScene = GetBlockSceneNums(appBtn.Action);
                    name = string.IsNullOrWhiteSpace(appBtn.SceneName) ? AppResources.SceneTxt + " " + blockAndScene[0].ToString() + "." + blockAndScene[1].ToString() : appBtn.SceneName;
                }

                sceneBtn.Text = name;
            }
        }

        /// <summary>
        /// Rebuilds all controls from the edited page while in edit mode and from the current group
        /// otherwise. Every button starts disabled until UpdateControlsStatus enables it.
        /// </summary>
        private void AddControls()
        {
            buttonsGrid.Children.Clear();
            sceneRecallBtns = new List<TouchButton>();


            GroupPage gp = inEditControlsMode ? EditControlPage.EditedGroupPage : AppData.CurrentGroup;

            foreach (AppButton appButton in gp.Buttons)
            {
                if (appButton != null)
                {
                    switch (appButton.Type)
                    {
                        case AppButton.ButtonType.SceneRecall:
                            TouchButton touchButton = new TouchButton();

                            WriteButtonText(appButton, touchButton);

                            touchButton.TextColor = Color.White;
                            touchButton.BackgroundColor = AppData.ButtonColor;
                            touchButton.BorderColor = Color.White;
                            touchButton.BorderWidth = 1;
                            touchButton.StyleId = appButton.Id.ToString();
                            touchButton.IsEnabled = false;

                            touchButton.NewTouchButtonEvent += OnTouchButtonEvent;
                            sceneRecallBtns.Add(touchButton);
                            // Grid.Children.Add takes left, right, top and bottom with right and
                            // bottom exclusive. Column 1, ColSpan 2, Row 0, RowSpan 1 therefore
                            // spans columns 1–2 of row 0.
                            buttonsGrid.Children.Add(touchButton, appButton.Column, appButton.Column + appButton.ColSpan, appButton.Row, appButton.Row + appButton.RowSpan);
                            break;

                        case AppButton.ButtonType.Off:
                            TouchButton offButton = new TouchButton();

                            WriteButtonText(appButton, offButton);

                            offButton.TextColor = Color.White;
                            offButton.BackgroundColor = AppData.ButtonColor;
                            offButton.BorderColor = Color.White;
                            offButton.BorderWidth = 1;
                            offButton.StyleId = appButton.Id.ToString();
                            offButton.IsEnabled = false;

                            offButton.NewTouchButtonEvent += OnTouchButtonEvent;
                            // Off buttons join the scene list so enabling, low-lighting and the
                            // on/off guard treat them like scene buttons.
                            sceneRecallBtns.Add(offButton);
                            buttonsGrid.Children.Add(offButton, appButton.Column, appButton.Column + appButton.ColSpan, appButton.Row, appButton.Row + appButton.RowSpan);
                            break;

                        case AppButton.ButtonType.RaiseLevel:
                            raiseLevelBtn = new TouchButton
                            {
                                Text = "△",
                                TextColor = Color.White,
                                BackgroundColor = AppData.ButtonColor,
                                BorderColor = Color.White,
                                BorderWidth = 1,
                                StyleId = appButton.Id.ToString(),
                                IsEnabled = false
                            };

                            raiseLevelBtn.NewTouchButtonEvent += OnTouchButtonEvent;
                            buttonsGrid.Children.Add(raiseLevelBtn, appButton.Column, appButton.Column + appButton.ColSpan, appButton.Row, appButton.Row + appButton.RowSpan);
                            break;

                        case AppButton.ButtonType.LowerLevel:
                            lowerLevelBtn = new TouchButton
                            {
                                Text = "▽",
                                TextColor = Color.White,
                                BackgroundColor = AppData.ButtonColor,
                                BorderColor = Color.White,
                                BorderWidth = 1,
                                StyleId = appButton.Id.ToString(),
                                IsEnabled = false
                            };

                            lowerLevelBtn.NewTouchButtonEvent += OnTouchButtonEvent;
                            buttonsGrid.Children.Add(lowerLevelBtn, appButton.Column, appButton.Column + appButton.ColSpan, appButton.Row, appButton.Row + appButton.RowSpan);
                            break;

                        case AppButton.ButtonType.ToggleOnOff:
                            // Reuses the single switch image; only its Id and grid cell change.
                            onOffBtn.StyleId = appButton.Id.ToString();
                            buttonsGrid.Children.Add(onOffBtn, appButton.Column, appButton.Column + appButton.ColSpan, appButton.Row, appButton.Row + appButton.RowSpan);
                            break;

                        default:
                            break;
                    }
                }
            }


            orbitsControl.OrbitControlType = gp.ControlType;

            if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                currLevelControl = CurrLevelControl.Direct;
            }
            else
            {
                currLevelControl = CurrLevelControl.Proportional;
            }

            // Passing through Reset before SetOrbitLevelType always gives the orbit a fresh level
            // type. All orbits are then enabled, and UpdateControlsStatus may disable them again.
            orbitsControl.LevelType = OrbitsControlView.LvlControlType.Reset;
            SetOrbitLevelType();
            orbitsControl.LevelOrbitDisabled = false;
            orbitsControl.CtOrbitDisabled = false;
            orbitsControl.RgbOrbitDisabled = false;
            orbitsControl.SaturationOrbitDisabled = false;

            SetGroupLabelText(gp);

            SetOrbitContrlImg();
        }

        private void SetGroupLabelText(GroupPage groupPage)
        {
            if (groupLbl != null)
            {
                switch (Settings.Connection)
                {
                    case Settings.ConnectionType.ObdaLio:
                        groupLbl.Text = groupPage.GroupName;
                        break;
                    case Settings.ConnectionType.Pelredex:
                        groupLbl.Text = GetPelredexDisplayName();
                        break;
                    case Settings.ConnectionType.Demo:
                        groupLbl.Text = AppResources.DemoWorkgroup;
                        break;
                    default:
                        groupLbl.Text = AppResources.NoConnectionTxt;
                        break;
                }
            }
        }

        /// <summary>
        /// Phone only. Level shows the level thumbnail, and any other type shows the logo on
        /// ObdaLio and Demo; Pelredex picks CT or hue.
        /// </summary>
        private void SetOrbitContrlImg()
        {
            if (Device.Idiom == TargetIdiom.Phone && orbitsToggleBtn != null)
            {
                if (orbitsControl.OrbitControlType == GroupPage.OrbitControlType.Level)
                {
                    orbitsToggleBtn.Source = new FileImageSource { File = "lvlThumbnail.png" };
                }
                else if ((Settings.Connection == Settings.ConnectionType.ObdaLio || Settings.Connection == Settings.ConnectionType.Demo))
                {
                    orbitsToggleBtn.Source = new FileImageSource { File = "ic_logo_white_text_50x50.png" };
                }
                else if (orbitsControl.OrbitControlType == GroupPage.OrbitControlType.CT)
                {
                    orbitsToggleBtn.Source = new FileImageSource { File = "ctThumbnail.png" };
                }
                else
                {
                    orbitsToggleBtn.Source = new FileImageSource { File = "hueThumbnail.png" };
                }
            }
        }

        #endregion

        /// <summary>
        /// Four equal star columns and one star row definition; AddControls places buttons by each
        /// AppButton's Column and Row.
        /// </summary>
        private void ResetButtonGrid()
        {
            buttonsGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.StartAndExpand
            };

            buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        }

        /// <summary>
        /// Splits a 1-based combined number into block and scene with 16 scenes per block. Numbers
        /// 0–16 are block 1 unchanged, 17 becomes block 2 scene 1, and 32 becomes block 2 scene 16,
        /// because an exact multiple skips the round-up.
        /// </summary>
        public static uint[] GetBlockSceneNums(uint BlockAndSceneNum)
        {
            uint[] returnVal = new uint[2];

            if (BlockAndSceneNum <= 16)
            {
                returnVal[0] = 1;
                returnVal[1] = BlockAndSceneNum;
            }
            else
            {
                returnVal[0] = (uint)Math.Floor(BlockAndSceneNum / 16.0);

                if ((BlockAndSceneNum % 16.0) > 0)
                {
                    returnVal[0]++;
                }

                returnVal[1] = BlockAndSceneNum - (16 * (returnVal[0] - 1));
            }

            return returnVal;
        }

        /// <summary>
        /// Inverse of GetBlockSceneNums: block 2 scene 1 gives 17.
        /// </summary>
        public static uint GetBlockSceneComb(uint block, uint scene)
        {
            return ((block - 1) * 16 + scene);
        }

        // Screen orientation change
        protected override void OnSizeAllocated(double width, double height)
        {
            // On tablets, after a resize or rotation, a list that was shifted off is re-shifted by
            // its new width. iOS also repaints the gradient, grey while editing.
            base.OnSizeAllocated(width, height);

            if (Device.Idiom != TargetIdiom.Phone)
            {
                if (Settings.Connection == Settings.ConnectionType.ObdaLio ||
                     Settings.Connection == Settings.ConnectionType.Demo)
                {
                    if (pages.TranslationX != 0)
                    {
                        pages.TranslationX = (0 - pages.Bounds.Width) - 5;
                    }
                }

                if (Device.RuntimePlatform == Device.iOS)
                {
                    if (inEditControlsMode)
                    {

                        SetBackgroundGradient(Color.Gray, Color.Gray, Color.Gray);
                    }
                    else
                    {

                        Color[] bgColours = AppData.GetCurrentColours();
                        SetBackgroundGradient(bgColours[0], bgColours[1], bgColours[2]);
                    }
                }
            }
        }

        /// <summary>
        /// An undefined stored ControlType falls back to Level before the rebuild chain runs; with
        /// no current group nothing is built.
        /// </summary>
        private void LoadPage()
        {
            if (AppData.CurrentGroup != null)
            {
                if (!Enum.IsDefined(typeof(GroupPage.OrbitControlType), AppData.CurrentGroup.ControlType))
                {
                    AppData.CurrentGroup.ControlType = GroupPage.OrbitControlType.Level;
                }

                LoadLayouts();
                SetBackgroundImage();
                AddControls();
            }
        }

        protected override async void OnAppearing()
        {
            // Lifecycle handlers are attached on every appearance and removed in OnDisappearing.
            base.OnAppearing();

            helper.Suspending += OnSuspending;
            helper.Resuming += OnResuming;

            // An app launched from a file goes straight to import; the flag is cleared first so
            // returning here loads normally.
            if (App.launchedFromFile == true)
            {
                App.launchedFromFile = false;
                await App.GotoImportPage();
            }
            else if (inEditControlsMode)
            {
                AddMessagingCenterSubscriptions();
                SetEditTitleBtns(true);
                AddControls();
                UpdateControlsStatus();
            }
            else
            {
                // The first appearance builds the layouts and marks settings for saving.
                if (Content == null)
                {
                    SetupLayouts();
                    AppData.SettingsNeedSave = true;
                }

                LoadPage();

                pages.listView.ItemsSource = AppData.GroupPages;

                ConnectionStatus status = ConnectionStatus.NotSet;
                if (App.commsController != null)
                {
                    status = App.commsController.GetConnectionStatus();
                }

                // Demo is treated as connected as a user and gets no MessagingCenter
                // subscriptions, so comms notifications do not reach it.
                if (Settings.Connection == Settings.ConnectionType.Demo)
                {
                    await UpdateConnectionStatus(ConnectionStatus.ConnectedAsUser);
                }
                else
                {

                    await UpdateConnectionStatus(status);
                    AddMessagingCenterSubscriptions();

                }

                // Pelredex restores lit buttons and the firmware badge, shows refresh and
                // downloads panel data if a panel is selected. ObdaLio starts listening for the
                // workgroup.
                if (Settings.Connection == Settings.ConnectionType.Pelredex)
                {
                    List<AppButton> checkButtons = App.commsController.checkButtonToLit();
                    if (checkButtons != null)
                    {
                        litButton(checkButtons);
                    }

                    notifyFirmwareUpdate(App.commsController.getFirmwareUpdateStatus());

                    refreshBtn.IsVisible = true;
                    if (App.commsController.GetSelectedPanel() != null)
                    {
                        App.commsController.panelDataDownload(null);
                    }

                }
                else if (Settings.Connection == Settings.ConnectionType.ObdaLio)
                {
                    App.commsController.ListenForWorkgroup(Settings.Workgroup);
                }
            }

            // Saves when anything above, or earlier code, marked the settings as changed.
            if (AppData.SettingsNeedSave == true)
            {
                AppData.WriteGroupPages();
            }
        }

        /// <summary>
        /// Detaches lifecycle and MessagingCenter handlers so a hidden page neither updates nor
        /// sends; hiding the bar is posted to the main thread.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            helper.Suspending -= OnSuspending;
            helper.Resuming -= OnResuming;

            Device.BeginInvokeOnMainThread(async () =>
            {
                await HideProgressBar();
            });

            RemoveMessagingCenterSubscriptions();
            refreshBtn.IsVisible = false;
        }

        /// <summary>
        /// Clearing the level type before reapplying it brings the orbit back to a fresh state
        /// after resume.
        /// </summary>
        private void OnResuming()
        {
            orbitsControl.LevelType = OrbitsControlView.LvlControlType.Reset;

            UpdateControlsStatus();
            SetOrbitLevelType();
        }

        /// <summary>
        /// For ObdaLio, remembers the last router IP heard for the workgroup before the transport
        /// layer is disposed.
        /// </summary>
        private void OnSuspending()
        {
            if (App.commsController != null)
            {
                switch (Settings.Connection)
                {
                    case Settings.ConnectionType.ObdaLio:
                        string routerIP = App.commsController.GetLastHeardRouterIP(Settings.Workgroup);

                        if (routerIP != null)
                        {
                            Settings.LastSeenWorkgroupIP = routerIP;
                        }

                        break;

                    default: break;
                }
            }

            Comms.TransportLayer.Dispose();
        }

        /// <summary>
        /// Uses the selected panel's stored user password; an empty password sends nothing and
        /// leaves the admin session as it is.
        /// </summary>
        private void LoginUser()
        {
            string password = App.commsController.GetSelectedPanel().PanelSettings.UserPassword;

            if (!string.IsNullOrEmpty(password))
            {
                App.commsController.BLESendPassword(password, (int)AccessLevelsE.USER);
            }
        }

        /// <summary>
        /// Pelredex panels take a numeric password and others a text one. A retry swaps the title
        /// for the incorrect-password text, and the prompt waits 500 ms before opening.
        /// </summary>
        private async Task LoginAdmin(string instruction, bool retry)
        {
            InputType inputType = new InputType();

            if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                inputType = InputType.NumericPassword;
            }
            else
            {
                inputType = InputType.Password;
            }

            if (retry == true)
            {
                instruction = AppResources.IncorrectPasswordTxt;
            }

            await Task.Delay(500);

            PromptResult pr = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                Title = instruction,
                Text = "",
                IsCancellable = true,
                InputType = inputType
            });

            // A blank or cancelled entry is not sent. On Pelredex, cancelling after a mode-change
            // reset also clears the flag and disconnects.
            if (pr.Ok == true && !string.IsNullOrWhiteSpace(pr.Text))
            {
                await adminPasswordEntered(pr.Text);
            }
            else if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                if (panelNeedsReset == true)
                {
                    panelNeedsReset = false;
                    App.commsController.Disconnect(true, true);
                }
            }
        }

        /// <summary>
        /// ObdaLio and Demo check the password locally, and success restarts the login period from
        /// now. Pelredex sends it to the panel, and the reply comes back as a connection status.
        /// </summary>
        private async Task adminPasswordEntered(string str_Password)
        {
            if (Settings.Connection == Settings.ConnectionType.ObdaLio ||
              Settings.Connection == Settings.ConnectionType.Demo)
            {
                if (DependencyService.Get<IPasswordService>().ValidatePassword(str_Password, AppData.Security.Password) == true)
                {
                    await DisplayAlert(AppResources.LoginTxt, AppResources.PasswordToAppAcceptedTxt, AppResources.OkTxt);

                    AppData.LoginDateTime = DateTime.Now;
                }
                else
                {
                    await DisplayAlert(AppResources.IncorrectPasswordTxt, AppResources.PasswordEntryErrorTxt, AppResources.OkTxt);
                }
            }
            else if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                App.commsController.BLESendPassword(str_Password, (int)AccessLevelsE.ADMIN);
            }
        }

        /// <summary>
        /// Greys the page and swaps the title bar for accept/discard. The apply button stays hidden
        /// until the user returns from the editor. Controls are enabled for tapping, and the edited
        /// copy is reset.
        /// </summary>
        private void StartEditMode()
        {
            inEditControlsMode = true;
            SetBackgroundGradient(Color.Gray, Color.Gray, Color.Gray);
            backgroundImg.IsVisible = false;
            SetEditTitleBtns(false);
            titleBarLayout.IsVisible = false;
            acceptDiscardLayout.IsVisible = true;
            pages.IsVisible = false;
            LoLiteButtons();
            SetStatusLabel(AppResources.EditControlsInstTxt);
            EditControlPage.ResetEditedGroupPage();
            UpdateControlsStatus();
        }

        /// <summary>
        /// ID −1 opens the orbit settings; other IDs open that button.
        /// </summary>
        private async Task GotoEditMode(int ID)
        {
            await Navigation.PushAsync(new EditControlPage(ID));
        }

        /// <summary>
        /// Apply on Pelredex uploads the edited page and stays in edit mode until UploadFinish
        /// reports completion; without a selected panel nothing further happens. Other types save
        /// and close at once. Discard closes without copying anything.
        /// </summary>
        private void EditMenuTap(object sender, EventArgs e)
        {
            if (((Image)sender).StyleId == "applyEdits")
            {
                SetEditTitleBtns(false);
                if (Settings.Connection == Settings.ConnectionType.Pelredex)
                {
                    PelredexPanel currPanel = App.commsController.GetSelectedPanel();
                    GroupPage grpToWrite = EditControlPage.EditedGroupPage;

                    if (currPanel != null)
                    {
                        App.commsController.panelDataWriteMired(currPanel, grpToWrite);
                    }
                }
                else
                {
                    SaveChangesToControl();
                    AppData.WriteGroupPages();
                    CloseEditMode();
                }
            }
            else
            {
                CloseEditMode();
            }
        }

        /// <summary>
        /// inEditControlsMode is cleared before AddControls so the rebuild reads
        /// AppData.CurrentGroup instead of the discarded or already-copied edit copy.
        /// </summary>
        private void CloseEditMode()
        {
            SetEditTitleBtns(false);
            Color[] bgColours = AppData.GetCurrentColours();
            SetBackgroundGradient(bgColours[0], bgColours[1], bgColours[2]);
            backgroundImg.IsVisible = true;
            acceptDiscardLayout.IsVisible = false;
            titleBarLayout.IsVisible = true;
            inEditControlsMode = false;

            ConnectionStatus status = App.commsController.GetConnectionStatus();

            AddControls();

            UpdateControlsStatus();
            pages.IsVisible = true;

            // Pelredex leaves edit mode by refreshing lit buttons, the firmware badge and panel
            // data, as on appearing.
            if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                List<AppButton> checkButtons = App.commsController.checkButtonToLit();

                if (checkButtons != null)
                {
                    litButton(checkButtons);
                }

                notifyFirmwareUpdate(App.commsController.getFirmwareUpdateStatus());

                refreshBtn.IsVisible = true;

                if (App.commsController.GetSelectedPanel() != null)
                {
                    App.commsController.panelDataDownload(null);
                }
            }
        }

        /// <summary>
        /// Copies scene name, destination, action and constant-light for each button by Id, then
        /// the group's orbit fields. Positions and spans are not copied. Every edited Id must exist
        /// in the current group, since Find returns null otherwise.
        /// </summary>
        private void SaveChangesToControl()
        {
            GroupPage grpPage = EditControlPage.EditedGroupPage;

            foreach (AppButton editedButton in grpPage.Buttons)
            {
                AppButton currentMainPageButton = AppData.CurrentGroup.Buttons.Find(button => button.Id == editedButton.Id);
                currentMainPageButton.SceneName = editedButton.SceneName;
                currentMainPageButton.Destination = editedButton.Destination;
                currentMainPageButton.Action = editedButton.Action;
                currentMainPageButton.MaintainsConstLight = editedButton.MaintainsConstLight;
            }

            AppData.CurrentGroup.ControlType = grpPage.ControlType;
            AppData.CurrentGroup.HighestMired = grpPage.HighestMired;
            AppData.CurrentGroup.LowestMired = grpPage.LowestMired;
            AppData.CurrentGroup.OrbitDestination = grpPage.OrbitDestination;
        }

        /// <summary>
        /// Only the apply image is toggled; the discard image always stays visible while the
        /// accept/discard row is shown.
        /// </summary>
        private void SetEditTitleBtns(bool visibility)
        {
            View titleBtn = acceptDiscardLayout.Children.First(img => img.StyleId == "applyEdits");
            titleBtn.IsVisible = visibility;
        }
    }
}
