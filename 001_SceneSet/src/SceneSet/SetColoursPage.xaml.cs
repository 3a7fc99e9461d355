/*
 * Lets the user edit the three colour stops (start, mid, end) of AppData.CurrentGroup. Editing
 * happens on a gradient view with one overlaid orbit control per stop, and saved themes are
 * picked, added, edited or deleted in a sliding side panel. OnAppearing copies the on-screen
 * colours into the group and rebuilds the theme list from a JSON file, which is seeded from an
 * embedded resource when the file is empty. Selecting a theme or tapping the new or edit button
 * opens the accept/discard bar, and orbit changes recolour the view. Accept writes the view's
 * colours to the group and may add or update a theme, while discard restores the colours from the
 * group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;
using SceneSet.Events;
using System.Collections.ObjectModel;
using SceneSet.PlatformHelpers;
using SceneSet.Resx;
using Device = Xamarin.Forms.Device;

namespace SceneSet
{
	/// <summary>
	/// Main screen for displaying all colours, selecting the colour ramp position and calling the rgb controller.
	/// </summary>
	public class SetColoursPage : ContentPage
    {
        /// <summary>
        /// File name used both to load and to save themes through fileService; each theme's
        /// gradient thumbnail is stored separately under the theme ID followed by "_themeGrad.jpg".
        /// </summary>
        public const string ThemesFile = "SceneSetThemes.json";
        /// <summary>
        /// Null until ConstructThemesMenu's main-thread work runs, which is why the theme-selection
        /// handler checks it; each appearance replaces it with a new collection of freshly
        /// deserialized themes.
        /// </summary>
        private ObservableCollection<BindableTheme> TheThemes;

        private ThemeView themeView;
        private SetColourView setColourView;
        private OrbitsControlView orbitViewStart, orbitViewMid, orbitViewEnd;
        private ILifecycleHelper helper = DependencyService.Get<ILifecycleHelper>();
        private IFileService fileService = DependencyService.Get<IFileService>();
        private Image discardImg, applyImg, newThemeImg, deleteImg, editImg;
        private StackLayout mainLayout, newThemeImgHolder;
        private RelativeLayout controlsLayout, themesOuterLayout;
        private StackLayout acceptDiscardLayout, newThemeControls;
        /// <summary>
        /// Theme the page is showing or editing; OnAppearing replaces it with a non-editable theme
        /// built from the on-screen colours, so the edit and delete handlers do nothing until an
        /// editable theme is selected or added.
        /// </summary>
        private BindableTheme CurrentTheme = BindableTheme.CreateDefault();
        /// <summary>
        /// Theme to return to when DiscardTheme runs; it is set to CurrentTheme when a theme is
        /// picked or edit mode starts.
        /// </summary>
        private BindableTheme TempTheme = BindableTheme.CreateDefault();
        /// <summary>
        /// Placeholder of three zeroed colours; SetCurrentColorValues replaces it in the
        /// constructor with the group's own start, mid and end colour objects, so it refers to
        /// AppData.CurrentGroup's colours rather than holding copies.
        /// </summary>
        private AppColor[] currentColorValues = new AppColor[] { new AppColor(new double[4]), new AppColor(new double[4]), new AppColor(new double[4]) };
        /// <summary>
        /// isOrbitValueChanged records that an orbit control reported a value since the last apply
        /// or discard, and it decides whether ApplyOrAddTheme touches the theme list; newTheme then
        /// chooses between adding a theme and overwriting CurrentTheme.
        /// </summary>
        private bool isOrbitValueChanged, newTheme;

        /// <summary>
		/// Intitializes a new instance of the <see cref="T:SetColoursPage" /> class.
		/// </summary>
		public SetColoursPage()
        {
            Title = AppResources.SetColoursPageTxt;

            setColourView = new SetColourView();
            themeView = new ThemeView();
            // Picking a theme in the list previews it. The current theme is kept in TempTheme for
            // discard, the matching theme's colours go into the view and the orbits, and the panel
            // slides away with the accept bar showing. Nothing is written to the group until
            // accept is tapped.
            themeView.OnThemeSelected += (s, e) => {
                if(TheThemes != null){
                    TempTheme = CurrentTheme;
                    // Themes are matched by ID rather than by reference, because the list is
                    // rebuilt from JSON on each appearance; if no theme has the ID, the only
                    // change made is to TempTheme.
                    IEnumerable<BindableTheme> matchingThemes = from theme in TheThemes
                                                where theme.ID == e.ID
                                                select theme;
                    // A LINQ query is never null, so the count test alone decides; First picks the
                    // earliest entry when IDs repeat.
                    if(matchingThemes != null && matchingThemes.Count() > 0) {
                        // The delete and edit buttons stay hidden while the preview is pending;
                        // DiscardTheme or ApplyOrAddTheme shows them again for editable themes.
                        newThemeControls.IsVisible = false;
                        CurrentTheme = matchingThemes.First();
                        loadBackgroundColor(new AppColor[] {new AppColor(CurrentTheme.StartColor), new AppColor(CurrentTheme.MidColor), new AppColor(CurrentTheme.EndColor)});
                        applyImg.IsVisible = true;
                        acceptDiscardLayout.IsVisible = true;
                        movePanel("out");
                    }
                }
            };

            orbitViewStart = new OrbitsControlView();
            orbitViewMid = new OrbitsControlView();
            orbitViewEnd = new OrbitsControlView();

            // The orbit controls start hidden; only the one for the selected stop is shown, when
            // the colour view raises ColourPositionGo.
            orbitViewEnd.IsVisible = orbitViewMid.IsVisible = orbitViewStart.IsVisible = false;
            orbitViewEnd.ShowBackground = orbitViewMid.ShowBackground = orbitViewStart.ShowBackground = true;

            orbitViewStart.OrbitControlType = GroupPage.OrbitControlType.RGB_APP;
            orbitViewMid.OrbitControlType = GroupPage.OrbitControlType.RGB_APP;
            orbitViewEnd.OrbitControlType = GroupPage.OrbitControlType.RGB_APP;

            discardImg = new Image { Source = "ic_action_cancel" };

            applyImg = new Image { Source = "ic_action_accept" };
            newThemeImg = new Image { Source = "ic_action_new", WidthRequest = 50, HeightRequest = 50 };
            deleteImg = new Image { Source = "ic_action_discard", WidthRequest = 40, HeightRequest = 40 };
            editImg = new Image { Source = "ic_action_edit", WidthRequest = 40, HeightRequest = 40 };

            // Square holder for the new-theme button, placed above the themes panel and slid
            // together with it by movePanel. The integer overload of Color.FromRgba is used here,
            // so the alpha of 100 is on a 0 to 255 scale (about 39 percent opacity);
            // acceptDiscardLayout passes 0.5 to the double overload instead.
            newThemeImgHolder = new StackLayout
            {
                Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromRgba(0, 0, 0, 100), Children = {
                    new StackLayout{Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Transparent,Children = {newThemeImg}}
                }
            };
            acceptDiscardLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.FromRgba(0, 0, 0, 0.5),
                Children = { discardImg, applyImg }
            };

            controlsLayout = new RelativeLayout();

            // The gradient view fills the whole layout and is added first, so every control added
            // later is drawn over it.
            controlsLayout.Children.Add(setColourView, xConstraint: Constraint.Constant(0), yConstraint: Constraint.Constant(0), widthConstraint: Constraint.RelativeToParent(parent => { return parent.Width; }),
                                    heightConstraint: Constraint.RelativeToParent(parent => { return parent.Height; }));

            themesOuterLayout = new RelativeLayout { BackgroundColor = Color.FromRgba(0, 0, 0, 100), IsClippedToBounds = true };

            // Phones keep the same proportions in every orientation; other idioms switch between
            // portrait and landscape sizes in the branch below.
            if (Device.Idiom == TargetIdiom.Phone){
                if(Device.RuntimePlatform == Device.iOS){
                    // On iOS phones each orbit control is a square 4 units narrower than the page,
                    // with a 2 unit margin, centred vertically. For a 375 by 667 page the side is
                    // 371 and the top is 333.5 - 185.5 = 148.
                    controlsLayout.Children.Add(orbitViewStart, xConstraint: Constraint.Constant(2), yConstraint: Constraint.RelativeToParent(parent => { return parent.Height / 2 - (parent.Width - 4) / 2; }),
                                    widthConstraint: Constraint.RelativeToParent(parent => {return parent.Width - 4;}), heightConstraint: Constraint.RelativeToParent(parent => { return parent.Width - 4; }));
                    controlsLayout.Children.Add(orbitViewMid, xConstraint: Constraint.Constant(2), yConstraint: Constraint.RelativeToParent(parent => { return parent.Height / 2 - (parent.Width - 4) / 2; }),
                                    widthConstraint: Constraint.RelativeToParent(parent => {return parent.Width - 4;}), heightConstraint: Constraint.RelativeToParent(parent => { return parent.Width - 4; }));
                    controlsLayout.Children.Add(orbitViewEnd, xConstraint: Constraint.Constant(2), yConstraint: Constraint.RelativeToParent(parent => { return parent.Height / 2 - (parent.Width - 4) / 2; }),
                                    widthConstraint: Constraint.RelativeToParent(parent => {return parent.Width - 4;}), heightConstraint: Constraint.RelativeToParent(parent => { return parent.Width - 4; }));
                }
                else{
                    // Other phone platforms use a 10 unit margin. For a 360 by 640 page the side
                    // is 340, x is 10 and y is 320 - 170 = 150. All three controls share one spot
                    // and are shown one at a time.
                    controlsLayout.Children.Add(orbitViewStart, xConstraint: Constraint.Constant(10), yConstraint: Constraint.RelativeToParent(parent => { return parent.Height / 2 - (parent.Width - 20) / 2; }),
                                    widthConstraint: Constraint.RelativeToParent(parent => {return parent.Width - 20;}), heightConstraint: Constraint.RelativeToParent(parent => { return parent.Width - 20; }));
                    controlsLayout.Children.Add(orbitViewMid, xConstraint: Constraint.Constant(10), yConstraint: Constraint.RelativeToParent(parent => { return parent.Height / 2 - (parent.Width - 20) / 2; }),
                                    widthConstraint: Constraint.RelativeToParent(parent => {return parent.Width - 20;}), heightConstraint: Constraint.RelativeToParent(parent => { return parent.Width - 20; }));
                    controlsLayout.Children.Add(orbitViewEnd, xConstraint: Constraint.Constant(10), yConstraint: Constraint.RelativeToParent(parent => { return parent.Height / 2 - (parent.Width - 20) / 2; }),
                                    widthConstraint: Constraint.RelativeToParent(parent => {return parent.Width - 20;}), heightConstraint: Constraint.RelativeToParent(parent => { return parent.Width - 20; }));
                }
                // The themes panel takes the right 30 percent of the width and starts below the
                // new-theme holder, a square of the same width in the top-right corner. At width
                // 360 both are 108 wide, and the panel runs from y 108 to the bottom.
                controlsLayout.Children.Add(themesOuterLayout, xConstraint: Constraint.RelativeToParent(parent => { return parent.Width - (parent.Width * .3); }),
                                            yConstraint: Constraint.RelativeToParent(parent => { return (parent.Width * .3); }), widthConstraint: Constraint.RelativeToParent(parent => { return (parent.Width * .3); }),
                                            heightConstraint: Constraint.RelativeToParent(parent => { return parent.Height - (parent.Width * .3); }));
                controlsLayout.Children.Add(newThemeImgHolder, xConstraint: Constraint.RelativeToParent(parent => { return parent.Width - (parent.Width * .3); }),
                                            yConstraint: Constraint.Constant(0), widthConstraint: Constraint.RelativeToParent(parent => { return (parent.Width * .3); }),
                                            heightConstraint: Constraint.RelativeToParent(parent => { return (parent.Width * .3); }));
                // The accept/discard bar is pinned to the bottom using its own measured height and
                // is given no height constraint.
                controlsLayout.Children.Add(acceptDiscardLayout, xConstraint: Constraint.Constant(0), yConstraint: Constraint.RelativeToParent(parent => { return parent.Height - acceptDiscardLayout.Height; }),
                                            widthConstraint: Constraint.RelativeToParent(parent => { return parent.Width; }));

                themesOuterLayout.Children.Add(themeView, xConstraint: Constraint.Constant(0), yConstraint: Constraint.Constant(0), widthConstraint: Constraint.RelativeToParent(parent => { return parent.Width; }),
                                    heightConstraint: Constraint.RelativeToParent(parent => { return parent.Height; }));
            }
            else{
                // Tablets and desktops size the orbit controls through the orbitControl helpers,
                // which keep a square with a 40 unit margin on the shorter side.
                controlsLayout.Children.Add(orbitViewStart, xConstraint: Constraint.RelativeToParent(parent => { return orbitControlX(parent); }),
                                            yConstraint: Constraint.RelativeToParent(parent => { return orbitControlY(parent); }), widthConstraint: Constraint.RelativeToParent(parent => { return orbitControlWidth(parent); }),
                                            heightConstraint: Constraint.RelativeToParent(parent => { return orbitControlHeight(parent); }));
                controlsLayout.Children.Add(orbitViewMid, xConstraint: Constraint.RelativeToParent(parent => { return orbitControlX(parent); }),
                                            yConstraint: Constraint.RelativeToParent(parent => { return orbitControlY(parent); }), widthConstraint: Constraint.RelativeToParent(parent => { return orbitControlWidth(parent); }),
                                            heightConstraint: Constraint.RelativeToParent(parent => { return orbitControlHeight(parent); }));
                controlsLayout.Children.Add(orbitViewEnd, xConstraint: Constraint.RelativeToParent(parent => { return orbitControlX(parent); }),
                                            yConstraint: Constraint.RelativeToParent(parent => { return orbitControlY(parent); }), widthConstraint: Constraint.RelativeToParent(parent => { return orbitControlWidth(parent); }),
                                            heightConstraint: Constraint.RelativeToParent(parent => { return orbitControlHeight(parent); }));
                // The panel and the new-theme holder use 30 percent of the width in portrait and
                // 20 percent in landscape. On a 1024 by 768 landscape page both are 204.8 wide at
                // x 819.2, and the panel starts at y 204.8.
                controlsLayout.Children.Add(themesOuterLayout, xConstraint: Constraint.RelativeToParent(parent => { return  parent.Height > parent.Width ? parent.Width - (parent.Width * .3) : parent.Width - (parent.Width * .2); }),
                                            yConstraint: Constraint.RelativeToParent(parent => { return parent.Height > parent.Width ? (parent.Width * .3) : (parent.Width * .2); }), widthConstraint: Constraint.RelativeToParent(parent => { return parent.Height > parent.Width ? (parent.Width * .3) : (parent.Width * .2); }),
                                            heightConstraint: Constraint.RelativeToParent(parent => { return parent.Height > parent.Width ?  parent.Height - (parent.Width * .3) : parent.Height - (parent.Width * .2); }));
                controlsLayout.Children.Add(newThemeImgHolder, xConstraint: Constraint.RelativeToParent(parent => { return parent.Height > parent.Width ? parent.Width - (parent.Width * .3) : parent.Width - (parent.Width * .2); }),
                                            yConstraint: Constraint.Constant(0), widthConstraint: Constraint.RelativeToParent(parent => { return parent.Height > parent.Width ? (parent.Width * .3) : (parent.Width * .2); }),
                                            heightConstraint: Constraint.RelativeToParent(parent => { return parent.Height > parent.Width ? (parent.Width * .3) : (parent.Width * .2); }));
                themesOuterLayout.Children.Add(themeView, xConstraint: Constraint.Constant(0), yConstraint: Constraint.Constant(0), widthConstraint: Constraint.RelativeToParent(parent => { return parent.Width; }),
                                    heightConstraint: Constraint.RelativeToParent(parent => { return parent.Height; }));
                controlsLayout.Children.Add(acceptDiscardLayout, xConstraint: Constraint.Constant(0), yConstraint: Constraint.RelativeToParent(parent => { return parent.Height - acceptDiscardLayout.Height; }),
                                            widthConstraint: Constraint.RelativeToParent(parent => { return parent.Width; }));
            }

            // Delete and edit buttons for an editable CurrentTheme, placed in the top-left corner.
            // They are added last, so they sit above the other children, and they stay hidden
            // until DiscardTheme or ApplyOrAddTheme finds CurrentTheme editable.
            newThemeControls = new StackLayout { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start, IsVisible = false, Opacity = 0.1, BackgroundColor = Color.Black, Children = { deleteImg, editImg } };
            controlsLayout.Children.Add(newThemeControls, xConstraint: Constraint.Constant(5), yConstraint: Constraint.Constant(5));

            mainLayout = new StackLayout
                           {
                               HorizontalOptions = LayoutOptions.Center,
                               VerticalOptions = LayoutOptions.FillAndExpand,
                               Orientation = StackOrientation.Vertical,
                               BackgroundColor = Color.Black,
                               Spacing = 0,
                               Children = { controlsLayout }
                           };

            // Selecting a stop on the gradient hides every orbit control, and confirming the stop
            // shows the control for it.
            this.setColourView.ColourPositionSelected += new EventHandler<SetColourEventArgs>(this.setColourView_ColourPositionSelected);
            this.setColourView.ColourPositionGo += new EventHandler<SetColourEventArgs>(this.setColourView_ColourPositionGo);

            // All three orbit controls share one handler, which writes to whichever stop the
            // colour view currently has selected, not to a stop tied to the control that raised
            // the event.
            orbitViewStart.OrbitValueChanged += new EventHandler<OrbitEventArgs>(this.orbitView_OrbitValueChanged);
            orbitViewMid.OrbitValueChanged += new EventHandler<OrbitEventArgs>(this.orbitView_OrbitValueChanged);
            orbitViewEnd.OrbitValueChanged += new EventHandler<OrbitEventArgs>(this.orbitView_OrbitValueChanged);

            acceptDiscardLayout.IsVisible = false;

            // AppData.CurrentGroup must be set before the page is built, since the initial colours
            // are read straight from it.
            SetCurrentColorValues();
            loadBackgroundColor(currentColorValues);

            // Each image button gets its own tap recognizer wired to a single handler.
            var newThemeTap = new TapGestureRecognizer();
            newThemeTap.Tapped += StartNewTheme;
            newThemeImg.GestureRecognizers.Add(newThemeTap);
            var acceptTap = new TapGestureRecognizer();
            acceptTap.Tapped += ApplyOrAddTheme;
            applyImg.GestureRecognizers.Add(acceptTap);
            var discardTap = new TapGestureRecognizer();
            discardTap.Tapped += DiscardTheme;
            discardImg.GestureRecognizers.Add(discardTap);
            var deleteTap = new TapGestureRecognizer();
            deleteTap.Tapped += DeleteTheme;
            deleteImg.GestureRecognizers.Add(deleteTap);
            var editTap = new TapGestureRecognizer();
            editTap.Tapped += EditTheme;
            editImg.GestureRecognizers.Add(editTap);

            Content = mainLayout;
        }

        /// <summary>
        /// Frame of the orbit control on non-phone idioms. In portrait the side is the width minus
        /// 80, with x fixed at 40 and y centring the square. In landscape the side is the height
        /// minus 80, x centres the square and y works out to 40. For a 1024 by 768 landscape page
        /// the side is 688, x is 512 - 344 = 168 and y is 384 - 344 = 40.
        /// </summary>
        double orbitControlX(RelativeLayout parent) {
            if(parent.Height > parent.Width){
                return 40;
            }
            return (parent.Width / 2 - (parent.Height - 80) / 2);
        }
        double orbitControlY(RelativeLayout parent) {
            if(parent.Height > parent.Width){
                return parent.Height / 2 - (parent.Width - 80) / 2;
            }
            return parent.Height / 2 - (parent.Height - 80) / 2;
        }
        /// <summary>
        /// Width and height use the same formula, so the orbit control is always square.
        /// </summary>
        double orbitControlWidth(RelativeLayout parent) {
            if(parent.Height > parent.Width){
                return parent.Width - 80;
            }
            return parent.Height - 80;
        }
        double orbitControlHeight(RelativeLayout parent) {
            if(parent.Height > parent.Width){
                return parent.Width - 80;
            }
            return parent.Height - 80;
        }
        /// <summary>
        /// Slides the themes panel and the new-theme holder together over 800 ms. "out" shifts them
        /// right by the panel's current width, which moves them past the right edge since both are
        /// laid out flush against it. Any other value, such as "in", returns them to their laid-out
        /// position.
        /// </summary>
        void movePanel(string direction) {
            double curPos = direction == "out" ? themesOuterLayout.Bounds.Width : 0;
            themesOuterLayout.TranslateTo(curPos, 0, 800, Easing.CubicInOut);
            newThemeImgHolder.TranslateTo(curPos, 0, 800, Easing.CubicInOut);
        }
        /// <summary>
        /// Editing is allowed only for an editable theme, and newTheme is cleared so that accept
        /// overwrites CurrentTheme instead of adding a copy.
        /// </summary>
        void EditTheme (object sender, System.EventArgs e) {
            if(CurrentTheme.Editable){
                newTheme = false;
                GotoEditMode();
            }
        }
        /// <summary>
        /// A new theme starts from whatever colours are on screen; setting newTheme makes accept
        /// add a theme rather than overwrite CurrentTheme.
        /// </summary>
        void StartNewTheme(object sender, System.EventArgs e) {
            newTheme = true;
            GotoEditMode();
        }
        /// <summary>
        /// Shared by the new and edit buttons. It remembers CurrentTheme for discard, hides the
        /// delete and edit buttons, slides the panel out and shows the markers on the gradient. The
        /// accept button stays hidden until an orbit control reports a change, so at first only
        /// discard is offered.
        /// </summary>
        void GotoEditMode() {
            TempTheme = CurrentTheme;
            newThemeControls.IsVisible = false;
            movePanel("out");
            applyImg.IsVisible = false;
            acceptDiscardLayout.IsVisible = true;
            setColourView.MarkersVisible = true;
        }
        /// <summary>
        /// Writes CurrentTheme's four components per stop into the group's existing ColourValues
        /// arrays in place, then hides the orbit controls and reloads the view from the group.
        /// OnAppearing, DeleteTheme and ApplyOrAddTheme call it after CurrentTheme changes.
        /// </summary>
        void ResetOrbits() {
            AppData.CurrentGroup.StartColor.ColourValues[0] = CurrentTheme.StartColor[0];
            AppData.CurrentGroup.StartColor.ColourValues[1] = CurrentTheme.StartColor[1];
            AppData.CurrentGroup.StartColor.ColourValues[2] = CurrentTheme.StartColor[2];
            AppData.CurrentGroup.StartColor.ColourValues[3] = CurrentTheme.StartColor[3];
            AppData.CurrentGroup.MidColor.ColourValues[0] = CurrentTheme.MidColor[0];
            AppData.CurrentGroup.MidColor.ColourValues[1] = CurrentTheme.MidColor[1];
            AppData.CurrentGroup.MidColor.ColourValues[2] = CurrentTheme.MidColor[2];
            AppData.CurrentGroup.MidColor.ColourValues[3] = CurrentTheme.MidColor[3];
            AppData.CurrentGroup.EndColor.ColourValues[0] = CurrentTheme.EndColor[0];
            AppData.CurrentGroup.EndColor.ColourValues[1] = CurrentTheme.EndColor[1];
            AppData.CurrentGroup.EndColor.ColourValues[2] = CurrentTheme.EndColor[2];
            AppData.CurrentGroup.EndColor.ColourValues[3] = CurrentTheme.EndColor[3];

            orbitViewEnd.IsVisible = orbitViewMid.IsVisible = orbitViewStart.IsVisible = false;
            SetCurrentColorValues();
            loadBackgroundColor(currentColorValues);
        }
        /// <summary>
        /// Stores references to the group's colour objects, not copies, so later changes to those
        /// objects' ColourValues show up through currentColorValues.
        /// </summary>
        private void SetCurrentColorValues() {
            currentColorValues = new AppColor[] { AppData.CurrentGroup.StartColor, AppData.CurrentGroup.MidColor, AppData.CurrentGroup.EndColor };
        }

        /// <summary>
        /// Pushes a start, mid and end colour into both the gradient view and the three orbit
        /// controls. gradient needs at least three entries, each with four components read as red,
        /// green, blue and alpha.
        /// </summary>
        public void loadBackgroundColor(AppColor[] gradient)
        {
			// sets the colour ramp on the setColourView and orbitController
			setColourView.StartColour = new Color(gradient[0].ColourValues[0], gradient[0].ColourValues[1], gradient[0].ColourValues[2], gradient[0].ColourValues[3]);
			setColourView.MidColour = new Color(gradient[1].ColourValues[0], gradient[1].ColourValues[1], gradient[1].ColourValues[2], gradient[1].ColourValues[3]);
			setColourView.EndColour = new Color(gradient[2].ColourValues[0], gradient[2].ColourValues[1], gradient[2].ColourValues[2], gradient[2].ColourValues[3]);

			orbitViewStart.SetRGB(gradient[0]);
			orbitViewMid.SetRGB(gradient[1]);
			orbitViewEnd.SetRGB(gradient[2]);

			// Each SetOrbits flag is flipped rather than set to a fixed value, so every call
			// changes it whatever its previous state.
			orbitViewStart.SetOrbits = ! orbitViewStart.SetOrbits;
			orbitViewMid.SetOrbits = ! orbitViewMid.SetOrbits;
			orbitViewEnd.SetOrbits = ! orbitViewEnd.SetOrbits;

		}
        void setColourView_ColourPositionSelected(object sender, SetColourEventArgs e)
        {
            HideOrbits();
        }

        void setColourView_ColourPositionGo(object sender, SetColourEventArgs e)
        {
            ShowOrbits();
        }

        /// <summary>
        /// Shows only the orbit control that matches the stop the colour view has selected; if no
        /// stop matches, none is shown.
        /// </summary>
        void ShowOrbits() {
            if (setColourView.currColourPosition == SetColourView.ColourPosition.StartPos){
                orbitViewStart.IsVisible = true;
            }
            else if (setColourView.currColourPosition == SetColourView.ColourPosition.MidPos){
                orbitViewMid.IsVisible = true;
			}
			else if (setColourView.currColourPosition == SetColourView.ColourPosition.EndPos){
                orbitViewEnd.IsVisible = true;
            }
        }
        void HideOrbits() {
            orbitViewStart.IsVisible = false;
            orbitViewMid.IsVisible = false;
            orbitViewEnd.IsVisible = false;
        }

        /// <summary>
        /// Any report from an orbit control marks the edit as changed, including a swatch tap,
        /// because the flag is set before that check. A swatch tap closes the orbit controls and
        /// flips DefaultPosition on the colour view instead of changing a colour.
        /// </summary>
        void orbitView_OrbitValueChanged(object sender, OrbitEventArgs args)
        {
            isOrbitValueChanged = true;
            OrbitsControlView control = (OrbitsControlView)sender;
            if (args.SwatchTapped){
                HideOrbits();
                setColourView.DefaultPosition = ! setColourView.DefaultPosition;
                return;
            }
            // The control's channels are on a 0 to 255 scale, while Color.FromRgb here takes 0 to
            // 1 with alpha always 1. Red 255, green 128 and blue 0 become 1.0, about 0.502 and 0.
            Color newColour = Color.FromRgb(control.Red / 255.0, control.Green / 255.0, control.Blue / 255.0);
            if (setColourView.currColourPosition == SetColourView.ColourPosition.StartPos){
                setColourView.StartColour = newColour;
            }
            else if (setColourView.currColourPosition == SetColourView.ColourPosition.MidPos){
                setColourView.MidColour = newColour;
            }
            else if (setColourView.currColourPosition == SetColourView.ColourPosition.EndPos){
                setColourView.EndColour = newColour;
            }
            // The first change in edit mode reveals the accept button that GotoEditMode hid.
            if (! applyImg.IsVisible){
                applyImg.IsVisible = true;
            }
        }

        /// <summary>
        /// Throws away unapplied changes. CurrentTheme goes back to TempTheme, and the view is
        /// reloaded from AppData.CurrentGroup, which holds the colours from the last apply.
        /// Counting the loadBackgroundColor call at the end, each orbit's SetOrbits flag is flipped
        /// twice in this method.
        /// </summary>
        void DiscardTheme(object sender, System.EventArgs e) {
            isOrbitValueChanged = false;
            CurrentTheme = TempTheme;
            var colour = AppData.CurrentGroup.StartColor;
            setColourView.StartColour = new Color(colour.ColourValues[0], colour.ColourValues[1], colour.ColourValues[2], colour.ColourValues[3]);
            orbitViewStart.SetOrbits = ! orbitViewStart.SetOrbits;
            colour = AppData.CurrentGroup.MidColor;
            setColourView.MidColour = new Color(colour.ColourValues[0], colour.ColourValues[1], colour.ColourValues[2], colour.ColourValues[3]);
            orbitViewMid.SetOrbits = ! orbitViewMid.SetOrbits;
            colour = AppData.CurrentGroup.EndColor;
            setColourView.EndColour = new Color(colour.ColourValues[0], colour.ColourValues[1], colour.ColourValues[2], colour.ColourValues[3]);
            orbitViewEnd.SetOrbits = ! orbitViewEnd.SetOrbits;

            // An orbit control that is still open is closed and DefaultPosition is flipped, the
            // same as after a swatch tap.
            if (orbitViewStart.IsVisible || orbitViewMid.IsVisible || orbitViewEnd.IsVisible){
                HideOrbits();
                setColourView.DefaultPosition = ! setColourView.DefaultPosition;
            }

            setColourView.MarkersVisible = false;

            acceptDiscardLayout.IsVisible = false;
            movePanel("in");
            SetCurrentColorValues();
            loadBackgroundColor(currentColorValues);
            // Delete and edit come back only when the restored theme is editable.
            if(CurrentTheme.Editable){
                newThemeControls.IsVisible = true;
            }
            else{
                newThemeControls.IsVisible = false;
            }
        }

        /// <summary>
        /// Reads the themes JSON from the device file. When that is null, empty or whitespace, the
        /// JSON is rebuilt from the embedded resource SceneSet.Texts.theme.json and written back,
        /// so later reads come from the file.
        /// </summary>
        public string readJson () {
            string jsonString = fileService.LoadText(ThemesFile);
            if(string.IsNullOrWhiteSpace(jsonString)){
                try{
                    var assembly = IntrospectionExtensions.GetTypeInfo(GetType()).Assembly;
                    var resourceName = "SceneSet.Texts.theme.json";
                    using(Stream stream = assembly.GetManifestResourceStream(resourceName))
                    using(var reader = new StreamReader(stream))
                    {
                        // Lines are joined without separators, so line breaks are dropped; if the
                        // file returned null, the first concatenation treats it as empty.
                        string line;
                        while ((line = reader.ReadLine()) != null) {
                            jsonString += line;
                        }
                    }
                }
                catch(Exception) {
                
                }
                // Any exception while reading the resource is ignored, so jsonString is passed on
                // as it stood when reading stopped, which may be null, whitespace or partly read.
                writeJson(jsonString);
            }
            return jsonString;
        }

        /// <summary>
        /// Only an exactly empty string is skipped; null and whitespace strings are passed to
        /// SaveText.
        /// </summary>
        public void writeJson(string jsonString) {
            if(jsonString != string.Empty) {
                fileService.SaveText(ThemesFile, jsonString);
            }
        }

        /// <summary>
        /// Each time the page appears, the colours on screen become a non-editable CurrentTheme,
        /// also kept as TempTheme, and ResetOrbits copies them into the group; the theme list is
        /// rebuilt afterwards.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            BindableTheme tempTheme = BindableTheme.CreateDefault();
            tempTheme.Editable = false;
            // Xamarin Color components are doubles from 0 to 1, so themes store colours on that
            // scale, unlike the 0 to 255 values of the orbit controls.
            tempTheme.StartColor = new double[4] {setColourView.StartColour.R, setColourView.StartColour.G, setColourView.StartColour.B, setColourView.StartColour.A};
            tempTheme.MidColor = new double[4] {setColourView.MidColour.R, setColourView.MidColour.G, setColourView.MidColour.B, setColourView.MidColour.A};
            tempTheme.EndColor = new double[4] {setColourView.EndColour.R, setColourView.EndColour.G, setColourView.EndColour.B, setColourView.EndColour.A};
            CurrentTheme = tempTheme;
            TempTheme = tempTheme;
            ResetOrbits();
            ConstructThemesMenu();
        }

        /// <summary>
        /// Reading and deserializing happen on the calling thread. Building the collection, writing
        /// any missing thumbnails and binding the list are posted to the main thread, so TheThemes
        /// is still null or the previous collection until that work runs.
        /// </summary>
        void ConstructThemesMenu() {
            var jsonString = readJson();
            ObservableCollection<BindableTheme> loadedThemes = BindableTheme.DeserializeFromJson(jsonString);
            Device.BeginInvokeOnMainThread(() =>
            {
                TheThemes = new ObservableCollection<BindableTheme>();
                foreach (var theme in loadedThemes)
                {
                    TheThemes.Add(theme);
                    // A 100 by 100 thumbnail is generated only for themes whose file is missing,
                    // and GradientImage is set to null after the file is written.
                    if (!fileService.ImgExists(theme.ID + "_themeGrad.jpg"))
                    {
                        double[][] gradient = new double[3][] {
                            theme.StartColor,
                            theme.MidColor,
                            theme.EndColor
                        };
                        fileService.CreateGradientImage(gradient, theme.ID + "_themeGrad.jpg", 100f, 100f);
                        theme.GradientImage = null;
                    }

                }
                themeView.listView.ItemsSource = TheThemes;
            });
        }

        /// <summary>
        /// After confirmation, removes CurrentTheme and its thumbnail, then makes the first
        /// remaining theme current. That theme's colours are copied straight into the group without
        /// the accept bar, the group thumbnail is rebuilt and the JSON is saved. TheThemes[0]
        /// expects at least one theme to remain.
        /// </summary>
        async void DeleteTheme (object sender, System.EventArgs e) {
            if (CurrentTheme.Editable) {
                if (await DisplayAlert("", AppResources.ConfirmDeleteThemeTxt, AppResources.YesTxt, AppResources.NoTxt)) {
                    newThemeControls.IsVisible = false;
                    fileService.DeleteImg(CurrentTheme.ID + "_themeGrad.jpg");
                    TheThemes.Remove(CurrentTheme);
                    // The JSON is serialized before CurrentTheme changes, and it is written only
                    // after the group and its thumbnail are updated.
                    string jsonString = BindableTheme.SerializeToJson(TheThemes);
                    CurrentTheme = TheThemes[0];
                    ResetOrbits();
                    SetPageMenuGradientImg();
                    writeJson(jsonString);
                }
            }
        }

        /// <summary>
        /// Regenerates the 100 by 100 group thumbnail, named after the group ID with "_grad.jpg",
        /// from the group's current colours, then sets the group's GradientImage to null.
        /// </summary>
        void SetPageMenuGradientImg() {
            double[][] gradient = new double[3][] {
                AppData.CurrentGroup.StartColor.ColourValues,
                AppData.CurrentGroup.MidColor.ColourValues,
                AppData.CurrentGroup.EndColor.ColourValues
            };
            fileService.CreateGradientImage(gradient, AppData.CurrentGroup.ID.ToString() + "_grad.jpg", 100f, 100f);
            AppData.CurrentGroup.GradientImage = null;
        }
        /// <summary>
        /// Accept handler. The view's colours always go to the group as new four-component arrays,
        /// GroupColours is reset and SettingsNeedSave is raised. The theme list and its file change
        /// only when an orbit control reported a change; depending on newTheme, a new editable
        /// theme is added or CurrentTheme is overwritten.
        /// </summary>
        void ApplyOrAddTheme(object sender, System.EventArgs e) {
            AppData.CurrentGroup.StartColor.ColourValues = new double[4]{setColourView.StartColour.R, setColourView.StartColour.G, setColourView.StartColour.B, setColourView.StartColour.A};
            AppData.CurrentGroup.MidColor.ColourValues = new double[4]{setColourView.MidColour.R, setColourView.MidColour.G, setColourView.MidColour.B, setColourView.MidColour.A};
            AppData.CurrentGroup.EndColor.ColourValues = new double[4]{setColourView.EndColour.R, setColourView.EndColour.G, setColourView.EndColour.B, setColourView.EndColour.A};
            AppData.CurrentGroup.GroupColours = null;
            movePanel("in");
            acceptDiscardLayout.IsVisible = false;
            if(orbitViewStart.IsVisible || orbitViewMid.IsVisible || orbitViewEnd.IsVisible){
                HideOrbits();
                setColourView.DefaultPosition = ! setColourView.DefaultPosition;
            }
            setColourView.MarkersVisible = false;
            AppData.SettingsNeedSave = true;
            SetPageMenuGradientImg();
            // Previewing a theme without touching an orbit control leaves isOrbitValueChanged
            // false, so only the group changes.
            if(isOrbitValueChanged) {
                if (newTheme) {
                    var tempTheme = BindableTheme.CreateDefault();
                    tempTheme.Editable = true;
                    tempTheme.StartColor = new double[4]{setColourView.StartColour.R, setColourView.StartColour.G, setColourView.StartColour.B, setColourView.StartColour.A};
                    tempTheme.MidColor = new double[4]{setColourView.MidColour.R, setColourView.MidColour.G, setColourView.MidColour.B, setColourView.MidColour.A};
                    tempTheme.EndColor = new double[4]{setColourView.EndColour.R, setColourView.EndColour.G, setColourView.EndColour.B, setColourView.EndColour.A};
                    TheThemes.Add(tempTheme);
                    CurrentTheme = tempTheme;
                }
                else {
                    CurrentTheme.StartColor = new double[4]{setColourView.StartColour.R, setColourView.StartColour.G, setColourView.StartColour.B, setColourView.StartColour.A};
                    CurrentTheme.MidColor = new double[4]{setColourView.MidColour.R, setColourView.MidColour.G, setColourView.MidColour.B, setColourView.MidColour.A};
                    CurrentTheme.EndColor = new double[4]{setColourView.EndColour.R, setColourView.EndColour.G, setColourView.EndColour.B, setColourView.EndColour.A};
                }
                // The thumbnail uses the group's arrays, which were just filled from the view and
                // so hold the same colours as the theme.
                double[][] gradient = new double[3][] {
                    AppData.CurrentGroup.StartColor.ColourValues,
                    AppData.CurrentGroup.MidColor.ColourValues,
                    AppData.CurrentGroup.EndColor.ColourValues
                };
                fileService.CreateGradientImage(gradient, CurrentTheme.ID + "_themeGrad.jpg", 100f, 100f);
                CurrentTheme.GradientImage = null;
                writeJson(BindableTheme.SerializeToJson(TheThemes));
                isOrbitValueChanged = false;
                // ResetOrbits copies CurrentTheme's colours back into the group, which already
                // holds the same values, and hides the orbit controls again.
                ResetOrbits();
            }
            if (CurrentTheme.Editable) {
                newThemeControls.IsVisible = true;
            }
            else{
                newThemeControls.IsVisible = false;
            } 
        }
    }
}
