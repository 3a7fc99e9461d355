/*
 * Offers three preset button arrangements as tappable table rows, and tapping one replaces the
 * current group's buttons with that arrangement and returns to the previous page. The constructor
 * builds each ButtonLayout on a grid four columns wide, and wraps each one in a ViewCell whose
 * Tapped handler calls SetButtonLayout with that layout. SetButtonLayout turns each ButtonLocation
 * into an AppButton and numbers scene buttons in list order. It then appends one ToggleOrbits
 * button, stores the list in AppData.CurrentGroup and marks the settings for saving.
 * OnSizeAllocated keeps the static layoutWidth in step with the page width.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using SceneSet.Resx;

namespace SceneSet
{
    class ScreenBuilderPage : ContentPage
    {
        /// <summary>
        /// Static, so it holds the width set by the last ScreenBuilderPage that was sized, and 300
        /// until any page has been sized.
        /// </summary>
        public static double layoutWidth = 300;
        /// <summary>
        /// Layout heights are whole multiples of this value: a four-row layout is 4 × 55 = 220 and
        /// a two-row one is 110.
        /// </summary>
        const double rowHeight = 55;
        /// <summary>
        /// The list order is the order of the rows in the table. Left and Right are column edges
        /// from 0 to 4, and Top and Bottom are row edges.
        /// </summary>
        List<ButtonLayout> buttonLayouts = new List<ButtonLayout>();

        public ScreenBuilderPage()
        {
            Title = AppResources.ButtonLayoutPageTxt;

            // 4 scenes + off/raise/lower, as the default page
            buttonLayouts.Add(new ButtonLayout
            {
                Height = 4 * rowHeight,
                Buttons = new List<ButtonLocation>
                {
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 0, Right = 3, Top = 0, Bottom = 1 },
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 0, Right = 3, Top = 1, Bottom = 2 },
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 0, Right = 3, Top = 2, Bottom = 3 },
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 0, Right = 3, Top = 3, Bottom = 4 },
                    new ButtonLocation { Type = AppButton.ButtonType.Off, Left = 3, Right = 4, Top = 0, Bottom = 1 },
                    new ButtonLocation { Type = AppButton.ButtonType.RaiseLevel, Left = 3, Right = 4, Top = 1, Bottom = 2 },
                    new ButtonLocation { Type = AppButton.ButtonType.LowerLevel, Left = 3, Right = 4, Top = 2, Bottom = 3 }
                }
            });

            // 2 scenes + off/raise/lower
            buttonLayouts.Add(new ButtonLayout
            {
                Height = 2 * rowHeight,
                Buttons = new List<ButtonLocation>
                {
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 0, Right = 2, Top = 0, Bottom = 1 },
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 2, Right = 4, Top = 0, Bottom = 1 },
                    new ButtonLocation { Type = AppButton.ButtonType.Off, Left = 0, Right = 2, Top = 1, Bottom = 2 },
                    new ButtonLocation { Type = AppButton.ButtonType.RaiseLevel, Left = 2, Right = 3, Top = 1, Bottom = 2 },
                    new ButtonLocation { Type = AppButton.ButtonType.LowerLevel, Left = 3, Right = 4, Top = 1, Bottom = 2 }
                }
            });

            // 6 scenes + off
            buttonLayouts.Add(new ButtonLayout
            {
                Height = 4 * rowHeight,
                Buttons = new List<ButtonLocation>
                {
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 0, Right = 2, Top = 0, Bottom = 1 },
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 2, Right = 4, Top = 0, Bottom = 1 },
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 0, Right = 2, Top = 1, Bottom = 2 },
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 2, Right = 4, Top = 1, Bottom = 2 },
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 0, Right = 2, Top = 2, Bottom = 3 },
                    new ButtonLocation { Type = AppButton.ButtonType.SceneRecall, Left = 2, Right = 4, Top = 2, Bottom = 3 },
                    new ButtonLocation { Type = AppButton.ButtonType.Off, Left = 0, Right = 4, Top = 3, Bottom = 4 }
                }
            });

            TableSection layoutsSection = new TableSection(AppResources.ChooseButtonsForPageTxt);

            foreach (ButtonLayout buttonLayout in buttonLayouts)
            {
                // The cell is 25 taller than the layout it shows, so the four-row layouts get
                // cells of 220 + 25 = 245.
                ViewCell layoutViewCell = new ViewCell
                {
                    Height = buttonLayout.Height + 25,
                    View = new ButtonLayoutView(buttonLayout) { Margin = new Thickness(10, 5, 10, 5) }
                };
                // Since C# 5, each foreach pass has its own buttonLayout variable, so each cell's
                // handler passes the layout that cell shows.
                layoutViewCell.Tapped += async (sender, e) => { await SetButtonLayout(buttonLayout); };
                layoutsSection.Add(layoutViewCell);
            }

            // HasUnevenRows is needed for the TableView to use each ViewCell's own Height rather
            // than one fixed row height.
            Content = new TableView
            {
                HasUnevenRows = true,
                Intent = TableIntent.Menu,
                Root = new TableRoot { layoutsSection }
            };
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Subtracting 20 matches the 10 + 10 horizontal margin that the constructor gives each
            // ButtonLayoutView.
            layoutWidth = width - 20;
        }

        async Task SetButtonLayout(ButtonLayout buttonLayout)
        {
            // Rebuild the page buttons in the chosen places, as GroupPage.SetGroupPageControls does
            uint destination = AppData.CurrentGroup.Destination;
            // The list is built from scratch, so nothing from the group's previous buttons is
            // kept.
            List<AppButton> buttons = new List<AppButton>();
            // Ids follow the order of the Buttons list. The first layout gives ids 0 to 6 to its
            // seven buttons and 7 to the ToggleOrbits button added after the loop.
            int id = 0;
            // Scene actions count up from 1 in list order. In the six-scene layout the scene
            // buttons get actions 1 to 6, and its Off button gets no number.
            uint sceneNumber = 1;

            foreach (ButtonLocation buttLoc in buttonLayout.Buttons)
            {
                // Scene buttons keep this empty name, and only Off and the level buttons get a
                // label.
                string name = "";
                uint action = 0;
                if (buttLoc.Type == AppButton.ButtonType.SceneRecall)
                {
                    action = sceneNumber++;
                }
                else if (buttLoc.Type == AppButton.ButtonType.Off)
                {
                    name = AppResources.OffTxt;
                    // RaiseLevel and LowerLevel keep action 0 and differ only by their type and
                    // label.
                    action = 0x0f;
                }
                else if (buttLoc.Type == AppButton.ButtonType.RaiseLevel)
                {
                    name = "△";
                }
                else if (buttLoc.Type == AppButton.ButtonType.LowerLevel)
                {
                    name = "▽";
                }
                // The call passes Top as the row, Bottom − Top as the row count, Left as the
                // column and Right − Left as the column count. For the first layout's Off button
                // these are row 3? No: row 0 with 1 row, column 3 with 1 column.
                buttons.Add(new AppButton(id++, buttLoc.Type, destination, name, action, true,
                    buttLoc.Top, buttLoc.Bottom - buttLoc.Top, buttLoc.Left, buttLoc.Right - buttLoc.Left));
            }
            // Added after the loop with every position value 0, so it takes the next id and no
            // grid cell.
            buttons.Add(new AppButton(id, AppButton.ButtonType.ToggleOrbits, destination, "", 0, true, 0, 0, 0, 0));

            AppData.CurrentGroup.Buttons = buttons;
            // The new buttons are only flagged for saving here, and no save happens in this
            // method.
            AppData.SettingsNeedSave = true;

            // The page is popped only after the group has been updated, so the page below sees the
            // new buttons.
            await Navigation.PopAsync();
        }
    }
}
