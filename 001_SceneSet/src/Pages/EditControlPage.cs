/*
 * Edits either one button of the current group or the group's orbit control settings. All edits go
 * into a static working copy, editedGroupPage, which ResetEditedGroupPage builds from
 * AppData.CurrentGroup; the original group is not changed here. The constructor picks a button
 * from that copy by Id, or marks orbit editing when given -1. OnAppearing then builds one of two
 * screens. Each control's event handler writes its new value straight into the copied button or
 * the copied group's orbit fields. Which controls appear depends on Settings.Connection, on
 * AppData.isRouterMode() and, for buttons, on the button type.
 */
using System;
using System.Linq;
using SceneSet.PlatformHelpers;
using SceneSet.Events;
using Xamarin.Forms;
using System.Collections.Generic;

namespace SceneSet
{
    /// <summary>
    /// Content page whose controls are created in code each time it appears, not declared in XAML.
    /// </summary>
    public class EditControlPage : ContentPage
    {
        /// <summary>
        /// Static, so the working copy is shared by every instance of this page and lasts between
        /// them; it must be set by ResetEditedGroupPage before a page is built with a button Id.
        /// </summary>
        private static GroupPage editedGroupPage;
        private StackLayout editSL;
        Color editLblColor = Color.Black;
        private Entry editGroupEntry;
        private Entry editSceneNameEntry;
        /// <summary>
        /// The block and scene pickers each read the other's SelectedIndex when rebuilding the
        /// button's Action, so both must exist before the user can change either one.
        /// </summary>
        private Picker groupNumPicker, blockNumPicker, sceneNumPicker;
        private Switch editCLSwitch;

        /// <summary>
        /// One radio button per orbit control type, with its caption label; the selection handlers
        /// keep exactly one of the three selected.
        /// </summary>
        RadioButtonView levelRadBtn, ctRadBtn, rgbRadBtn;
        Label levelRadLbl, ctRadLbl, rgbRadLbl;
        CTRangeContentView ctRangeContentView;

        /// <summary>
        /// Points at a button inside editedGroupPage.Buttons, so every edit changes the working
        /// copy directly; it is null when editing the orbit or when no button matched the Id.
        /// </summary>
        AppButton appButton;
        bool isEditingOrbit;

        public static GroupPage EditedGroupPage => editedGroupPage;

        /// <summary>
        /// A non-negative ID looks up a button in the working copy, -1 switches to orbit editing,
        /// and any other negative value sets neither.
        /// </summary>
        public EditControlPage(int ID)
        {
            appButton = null;

           
            if (ID >= 0)
            {
                try
                {
                    // First throws when no button has this Id, and the empty catch leaves
                    // appButton null; OnAppearing then builds the orbit screen. Because the lookup
                    // reads editedGroupPage, ResetEditedGroupPage has to run before this
                    // constructor.
                    appButton = editedGroupPage.Buttons.First(a => a.Id == ID);
                }
                catch(Exception)
                {
                    
                }
            }
            else if (ID == -1)
            {
                isEditingOrbit = true;
            }
        }

        /// <summary>
        /// Replaces Content every time the page appears, creating new controls and handler
        /// subscriptions. The values come from the working copy, so edits made before the page last
        /// disappeared are still shown.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A found button takes priority; in every other case, including an Id that did not
            // match, the orbit screen is built.
            if (appButton != null)
            {
                BuildButtonEditScreen();
            }
            else
            {
                BuildEditOrbitScreen();
            }
        }

        /// <summary>
        /// Rebuilds the working copy from AppData.CurrentGroup. Each button is recreated as a new
        /// AppButton with the same values, so editing the copy's buttons leaves the current group's
        /// buttons untouched. The group-level properties are copied one by one, so a property
        /// missing from this list keeps its default value in the copy.
        /// </summary>
        public static void ResetEditedGroupPage()
        {
            editedGroupPage = new GroupPage()
            {
                ID = AppData.CurrentGroup.ID,
                Buttons = new List<AppButton>()
            };


            foreach (AppButton b in AppData.CurrentGroup.Buttons)
            {
                // The copy keeps each button's Id and the original order, which the constructor's
                // lookup by Id depends on.
                AppButton nb = new AppButton(b.Id, b.Type, b.Destination, b.SceneName, b.Action, b.MaintainsConstLight, b.Row, b.RowSpan, b.Column, b.ColSpan);
                editedGroupPage.Buttons.Add(nb);
            }

            editedGroupPage.ControlType = AppData.CurrentGroup.ControlType;
            editedGroupPage.HighestMired = AppData.CurrentGroup.HighestMired;
            editedGroupPage.LowestMired = AppData.CurrentGroup.LowestMired;
            editedGroupPage.OrbitDestination = AppData.CurrentGroup.OrbitDestination;
            editedGroupPage.StartColor = AppData.CurrentGroup.StartColor;
            editedGroupPage.MidColor = AppData.CurrentGroup.MidColor;
            editedGroupPage.EndColor = AppData.CurrentGroup.EndColor;
            editedGroupPage.ConnEndPoint = AppData.CurrentGroup.ConnEndPoint;
            editedGroupPage.BackgroundImage = AppData.CurrentGroup.BackgroundImage;
            editedGroupPage.ConnType = AppData.CurrentGroup.ConnType;
            editedGroupPage.GradientImage = AppData.CurrentGroup.GradientImage;
            editedGroupPage.GroupColours = AppData.CurrentGroup.GroupColours;
            editedGroupPage.GroupName = AppData.CurrentGroup.GroupName;
            editedGroupPage.Destination = AppData.CurrentGroup.Destination;
        }

        /// <summary>
        /// Builds the orbit editor. On Pelredex connections only a CT group can be edited, and it
        /// shows just the CT range view; every other type shows the not-editable message and the
        /// method returns early. Other connections get a destination entry, three control-type
        /// radio buttons with tappable captions, and the CT range view.
        /// </summary>
        private void BuildEditOrbitScreen()
        {

            if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                if (editedGroupPage.ControlType == GroupPage.OrbitControlType.CT)
                {
                    ctRangeContentView = new CTRangeContentView();
                    ctRangeContentView.OnCTValueChanged += CtRangeContentView_OnCTValueChanged;
                    // Its change event copies the slider bounds into the working copy, the same as
                    // on the full screen.
                    Content = ctRangeContentView;
                }
                else
                {
                    Label noeditLbl = new Label()
                    {
                        Text = Resx.AppResources.NoEditable,
                        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Start,
                        WidthRequest = 60
                    };
                    Content = noeditLbl;
                }
                return;
            }

            StackLayout groupSL = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Children =
                {
                    new Label()
                    {
                        Text = Resx.AppResources.GroupTxt,
                        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        WidthRequest = 60
                    }
                }
            };

            if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                groupNumPicker = new Picker()
                {
                    Title = Resx.AppResources.DestinationTxt,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                };
                foreach (KeyValuePair<int, string> entry in AppData.DigiDimLightingDestinations)
                {
                    groupNumPicker.Items.Add(entry.Value);
                }

                groupNumPicker.SelectedIndex = AppData.DigiDimDestinationConversion.Where(entry => entry.Value == editedGroupPage.OrbitDestination).FirstOrDefault().Key;

                groupNumPicker.SelectedIndexChanged += (sender, args) =>
                {
                    editedGroupPage.OrbitDestination = AppData.DigiDimDestinationConversion.Where(entry => entry.Key == groupNumPicker.SelectedIndex).FirstOrDefault().Value;
                };

                groupSL.Children.Add(groupNumPicker);
            }
            else
            {
                // The orbit destination is edited as a number, and editEntry_ValueChanged checks
                // it and stores it because isEditingOrbit is set.
                editGroupEntry = new Entry()
                {
                    Text = editedGroupPage.OrbitDestination.ToString(),
                    Keyboard = Keyboard.Numeric,
                    WidthRequest = 100
                };

                editGroupEntry.TextChanged += editEntry_ValueChanged;

                groupSL.Children.Add(editGroupEntry);
            }


            // The initial selection comes from the copy's ControlType; ControlType on the radio
            // button is what RadioButtonSelected later writes back to the group.
            levelRadBtn = new RadioButtonView()
            {
                Selected = editedGroupPage.ControlType == GroupPage.OrbitControlType.Level,
                ControlType = GroupPage.OrbitControlType.Level
            };

            levelRadBtn.NewRadioButtonEvent += RadioButtonSelected;

            // Each radio button sits at the origin of its own RelativeLayout at a fixed 30 by 30
            // size.
            RelativeLayout radBtnRL1 = new RelativeLayout();
            radBtnRL1.Children.Add(
                levelRadBtn,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.Constant(30),
                Constraint.Constant(30)
            );

            levelRadLbl = new Label()
            {
                Text = Resx.AppResources.LevelOnlyTxt,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };

            ctRadBtn = new RadioButtonView()
            {
                Selected = editedGroupPage.ControlType == GroupPage.OrbitControlType.CT,
                ControlType = GroupPage.OrbitControlType.CT
            };

            ctRadBtn.NewRadioButtonEvent += RadioButtonSelected;

            RelativeLayout radBtnRL2 = new RelativeLayout();
            radBtnRL2.Children.Add(
                ctRadBtn,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.Constant(30),
                Constraint.Constant(30)
            );

            ctRadLbl = new Label()
            {
                Text = Resx.AppResources.CTAndLevelTxt,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };

            rgbRadBtn = new RadioButtonView()
            {
                Selected = editedGroupPage.ControlType == GroupPage.OrbitControlType.RGB_LIGHT,
                ControlType = GroupPage.OrbitControlType.RGB_LIGHT
            };

            rgbRadBtn.NewRadioButtonEvent += RadioButtonSelected;

            RelativeLayout radBtnRL3 = new RelativeLayout();
            radBtnRL3.Children.Add(
                rgbRadBtn,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.Constant(30),
                Constraint.Constant(30)
            );

            rgbRadLbl = new Label()
            {
                Text = Resx.AppResources.ColourAndLevelTxt,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };

            // One recognizer is shared by all three captions, and RadioLabelSelected tells them
            // apart by comparing the sender with each label field.
            TapGestureRecognizer radLblTapGR = new TapGestureRecognizer();
            radLblTapGR.Tapped += RadioLabelSelected;

            levelRadLbl.GestureRecognizers.Add(radLblTapGR); 
            ctRadLbl.GestureRecognizers.Add(radLblTapGR);
            rgbRadLbl.GestureRecognizers.Add(radLblTapGR);

            ctRangeContentView = new CTRangeContentView();
            ctRangeContentView.OnCTValueChanged += CtRangeContentView_OnCTValueChanged;

            // The level and RGB choices share a column, while the CT choice has its own column
            // next to the range view it controls.
            editSL = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Padding = new Thickness(20),
                Spacing = 10,
                Children =
                {
                    groupSL,

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.Start,
                        Children =
                        {
                            radBtnRL1,
                            levelRadLbl,
                            radBtnRL3,
                            rgbRadLbl
                        }
                    },

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.Start,
                        Children =
                        {
                            radBtnRL2,
                            ctRadLbl
                        }
                    },

                    ctRangeContentView
                }
            };


            // Has to run after every control above exists, because it sets the slider values, the
            // radio states and the range view's visibility.
            UpdateEditOrbitScreen();
            Content = editSL;

        }

        /// <summary>
        /// Brings the orbit controls into line with the working copy: the slider bounds, exactly
        /// one selected radio button, and a range view shown only for CT.
        /// </summary>
        private void UpdateEditOrbitScreen()
        {
            ctRangeContentView.SetSliderVals(editedGroupPage.HighestMired, editedGroupPage.LowestMired);

            rgbRadBtn.Selected = editedGroupPage.ControlType == GroupPage.OrbitControlType.RGB_LIGHT;
            ctRadBtn.Selected = editedGroupPage.ControlType == GroupPage.OrbitControlType.CT;
            levelRadBtn.Selected = editedGroupPage.ControlType == GroupPage.OrbitControlType.Level;

            if (editedGroupPage.ControlType == GroupPage.OrbitControlType.CT)
            {
                ctRangeContentView.IsVisible = true;
            }
            else
            {
                ctRangeContentView.IsVisible = false;
            }
        }

        /// <summary>
        /// Builds the button editor. Every editor control is created, but only the rows that fit
        /// the button type and connection are added. If none fit, the page shows the not-editable
        /// message instead.
        /// </summary>
        private void BuildButtonEditScreen()
        {
            editSceneNameEntry = new Entry()
            {
                Text = appButton.SceneName,
                Keyboard = Keyboard.Default,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 200
            };

            // Longer text is cut to 20 characters. Setting Text inside this handler raises
            // TextChanged again with the shortened text, which passes the check and is stored. For
            // example, pasting 25 characters keeps the first 20.
            editSceneNameEntry.TextChanged += (s, e) =>
            {
                if (editSceneNameEntry.Text.Length > 20)
                {
                    editSceneNameEntry.Text = editSceneNameEntry.Text.Substring(0, 20);
                }

                appButton.SceneName = editSceneNameEntry.Text;
            };

            StackLayout sceneNameSL = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Children =
                {
                    new Label()
                    {
                        Text = Resx.AppResources.FriendlySceneNameTxt,
                        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center
                    },
                    editSceneNameEntry
                }
            };

            // Items are the values of DigiDimLightingDestinations in enumeration order.
            // DigiDimDestinationConversion links a picker index (key) to a destination (value) in
            // both directions.
            groupNumPicker = new Picker()
            {
                Title = Resx.AppResources.DestinationTxt,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            foreach(KeyValuePair<int, string> entry in AppData.DigiDimLightingDestinations)
            {
                groupNumPicker.Items.Add(entry.Value);
            }

            // Finds the conversion entry whose value equals the button's destination and selects
            // its key as the index. If nothing matches, FirstOrDefault returns a default pair
            // whose Key is 0, so the first item is selected.
            groupNumPicker.SelectedIndex = AppData.DigiDimDestinationConversion.Where(entry => entry.Value == appButton.Destination).FirstOrDefault().Key;

            // The reverse lookup goes from the chosen index to a destination; an index with no
            // entry gives the default value of the value type.
            groupNumPicker.SelectedIndexChanged += (sender, args) =>
            {
                appButton.Destination = AppData.DigiDimDestinationConversion.Where(entry=>entry.Key == groupNumPicker.SelectedIndex).FirstOrDefault().Value;
            };

            // The numeric entry is always created but is only placed in the layout when the
            // connection is not Pelredex.
            editGroupEntry = new Entry()
            {
                Text = appButton.Destination.ToString(),
                Keyboard = Keyboard.Numeric,
                WidthRequest = 100
            };

            editGroupEntry.TextChanged += editEntry_ValueChanged;

            StackLayout groupSL = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Children =
                {
                    new Label()
                    {
                        Text = Resx.AppResources.GroupTxt,
                        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        WidthRequest = 60
                    }
                }
            };

            if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                groupSL.Children.Add(groupNumPicker);
            }
            else
            {
                groupSL.Children.Add(editGroupEntry);
            }

            // Splits the button's Action into its parts; index 0 is read as the block and index 1
            // as the scene.
            uint[] blockSceneNum = MainPage.GetBlockSceneNums(appButton.Action);

            sceneNumPicker = new Picker()
            {
                Title = Resx.AppResources.SceneTxt,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            // Items are "1" to "16", so index 0 shows scene 1.
            for (int i = 1; i <= 16; i++)
            {
                sceneNumPicker.Items.Add(i.ToString());
            }

            // On non-Pelredex connections and in Pelredex router mode the stored scene is
            // one-based, so scene 5 selects index 4, which shows "5". In Pelredex without router
            // mode the stored number is used as the index directly, so a stored 4 selects index 4.
            if (Settings.Connection != Settings.ConnectionType.Pelredex)
            {
                sceneNumPicker.SelectedIndex = (int)blockSceneNum[1] - 1;
            }
            else if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                if (AppData.isRouterMode())
                {
                    sceneNumPicker.SelectedIndex = (int)blockSceneNum[1] - 1;
                }
                else if (!AppData.isRouterMode())
                {
                    sceneNumPicker.SelectedIndex = (int)blockSceneNum[1];
                }
            }

            // Subscribed after the initial index is set, so setting up the picker does not rewrite
            // Action. blockNumPicker is only created further down, which works because this
            // handler runs only on later user changes. It reverses the conversion above: block
            // index 2 and scene index 4 give GetBlockSceneComb(3, 5) when one-based, or
            // GetBlockSceneComb(2, 4) in Pelredex without router mode.
            sceneNumPicker.SelectedIndexChanged+= (sender, args) =>
            {
                if (Settings.Connection != Settings.ConnectionType.Pelredex)
                {
                    appButton.Action = MainPage.GetBlockSceneComb((uint)(blockNumPicker.SelectedIndex + 1), (uint)(sceneNumPicker.SelectedIndex + 1));
                }
                else if (Settings.Connection == Settings.ConnectionType.Pelredex)
                {
                    if (AppData.isRouterMode())
                    {
                        appButton.Action = MainPage.GetBlockSceneComb((uint)(blockNumPicker.SelectedIndex + 1), (uint)(sceneNumPicker.SelectedIndex + 1));
                    }
                    else if (!AppData.isRouterMode())
                    {
                        appButton.Action = MainPage.GetBlockSceneComb((uint)blockNumPicker.SelectedIndex, (uint)sceneNumPicker.SelectedIndex);
                    }
                }
            };

            StackLayout sceneNumSL = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Children =
                {
                    new Label()
                    {
                        Text = Resx.AppResources.SceneTxt,
                        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        WidthRequest = 60
                    },
                    sceneNumPicker,
                    new Label()
                    {
                        Text = "(1 - 16)",
                        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center
                    }
                }
            };


            blockNumPicker = new Picker()
            {
                Title = Resx.AppResources.BlockTxt,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            // Items are "1" to "8", matching the "(1 - 8)" hint next to the picker.
            for (int i = 1; i < 9; i++)
            {
                blockNumPicker.Items.Add(i.ToString());
            }

            // Uses the same index conversion as the scene picker, applied to the block part of the
            // split Action.
            if (Settings.Connection != Settings.ConnectionType.Pelredex)
            {
                blockNumPicker.SelectedIndex = (int)blockSceneNum[0] - 1;
            }
            else if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                if (AppData.isRouterMode())
                {
                    blockNumPicker.SelectedIndex = (int)blockSceneNum[0] - 1;
                }
                else if (!AppData.isRouterMode())
                {
                    blockNumPicker.SelectedIndex = (int)blockSceneNum[0];
                }
            }

            // Rebuilds Action from both pickers with the same rules as the scene picker's handler,
            // so changing either picker keeps the block and scene consistent.
            blockNumPicker.SelectedIndexChanged += (sender, args) =>
            {
                if (Settings.Connection != Settings.ConnectionType.Pelredex)
                {
                    appButton.Action = MainPage.GetBlockSceneComb((uint)(blockNumPicker.SelectedIndex + 1), (uint)(sceneNumPicker.SelectedIndex + 1));
                }
                else if (Settings.Connection == Settings.ConnectionType.Pelredex)
                {
                    if (AppData.isRouterMode())
                    {
                        appButton.Action = MainPage.GetBlockSceneComb((uint)(blockNumPicker.SelectedIndex + 1), (uint)(sceneNumPicker.SelectedIndex + 1));
                    }
                    else if (!AppData.isRouterMode())
                    {
                        appButton.Action = MainPage.GetBlockSceneComb((uint)blockNumPicker.SelectedIndex, (uint)sceneNumPicker.SelectedIndex);
                    }
                }
            };

            StackLayout blockNumSL = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Children =
                {
                    new Label()
                    {
                        Text = Resx.AppResources.BlockTxt,
                        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        WidthRequest = 60
                    },
                    blockNumPicker,
                    new Label()
                    {
                        Text = "(1 - 8)",
                        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center
                    }
                }
            };

            // Shows the button's current constant-light flag, and editCLSwitch_Toggled writes
            // changes back.
            editCLSwitch = new Switch()
            {
                HeightRequest = 40,
                IsToggled = appButton.MaintainsConstLight
            };

            editCLSwitch.Toggled += editCLSwitch_Toggled;

            StackLayout sceneCLSL = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Children =
                {
                    new Label()
                    {
                        Text = Resx.AppResources.ConstantLightTxt,
                        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center
                    },
                    editCLSwitch
                }
            };

            // Starts with no rows; the checks below add them, and the row count decides between
            // this layout and the not-editable message.
            editSL = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Padding = new Thickness(20),
                Spacing = 10,
            };

            // Only scene-recall and off buttons get the friendly name row.
            if (appButton.Type == AppButton.ButtonType.SceneRecall || appButton.Type == AppButton.ButtonType.Off)
            {
                editSL.Children.Add(sceneNameSL);
            }

            // The numeric destination row is only shown when the connection is not Pelredex.
            if (Settings.Connection != Settings.ConnectionType.Pelredex)
            {
                editSL.Children.Add(groupSL);
            }

            if ((appButton.Type == AppButton.ButtonType.SceneRecall))
            {
                // Demo and ObdaLio scene-recall buttons get scene, block and constant-light rows.
                // A Pelredex scene-recall button gets only the scene row, and only when router
                // mode is off and the comms controller reports a selected panel.
                if (Settings.Connection == Settings.ConnectionType.Demo || Settings.Connection == Settings.ConnectionType.ObdaLio)
                {
                    editSL.Children.Add(sceneNumSL);
                    editSL.Children.Add(blockNumSL);
                    editSL.Children.Add(sceneCLSL);
                }
                else if ((Settings.Connection == Settings.ConnectionType.Pelredex) && (AppData.isRouterMode() == false) && (App.commsController.GetSelectedPanel() != null))
                {
                    editSL.Children.Add(sceneNumSL);
                }
            }
          
            // For example, a button that is neither scene recall nor off on a Pelredex connection
            // adds no rows and gets the message.
            if (editSL.Children.Count <= 0)
            {
                Label noeditLbl = new Label()
                {
                    Text = Resx.AppResources.NoEditable,
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Start,
                    WidthRequest = 60
                };
                Content = noeditLbl;
            }
            else
            {
                Content = editSL;
            }
        }

        /// <summary>
        /// Handles the numeric destination entry. Text that is not a valid unsigned number
        /// (including "-5" or an empty string) is ignored and the last stored value is kept. A
        /// number outside 1 to 65536 clears the entry, which raises the event again with empty text
        /// that is ignored in turn. For example, "0" and "70000" are cleared, while "12" stores 12.
        /// </summary>
        private void editEntry_ValueChanged(object sender, TextChangedEventArgs e)
        {
            Entry entry = (Entry)sender;

            if (entry == editGroupEntry)
            {
                uint address;

                if (UInt32.TryParse(e.NewTextValue, out address))
                {
                    if (address < 1 || address > 65536)
                    {
                        entry.Text = "";
                    }
                    else
                    {
                        // The same handler serves both screens, so it writes to whichever target
                        // is active: the edited button, the orbit destination, or both.
                        if (appButton != null)
                        {
                            appButton.Destination = address;
                        }

                        if (isEditingOrbit)
                        {
                            editedGroupPage.OrbitDestination = address;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the switch state straight into the working copy's button.
        /// </summary>
        private void editCLSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            appButton.MaintainsConstLight = editCLSwitch.IsToggled;
        }

        /// <summary>
        /// Tapping a caption works like tapping its radio button. All three are cleared first and
        /// the matching one is selected, so exactly one stays selected, and the CT range view is
        /// shown only for the CT caption.
        /// </summary>
        void RadioLabelSelected(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            levelRadBtn.Selected = false;
            ctRadBtn.Selected = false;
            rgbRadBtn.Selected = false;

            if (label == levelRadLbl)
            {
                levelRadBtn.Selected = true;
                editedGroupPage.ControlType = GroupPage.OrbitControlType.Level;
                ctRangeContentView.IsVisible = false;
            }
            else if (label == ctRadLbl)
            {
                ctRadBtn.Selected = true;
                editedGroupPage.ControlType = GroupPage.OrbitControlType.CT;
                ctRangeContentView.IsVisible = true;
            }
            else if (label == rgbRadLbl)
            {
                rgbRadBtn.Selected = true;
                editedGroupPage.ControlType = GroupPage.OrbitControlType.RGB_LIGHT;
                ctRangeContentView.IsVisible = false;
            }
        }

        /// <summary>
        /// Clears all three buttons, then selects the sender and copies its ControlType into the
        /// working copy, so the ControlType set when each button was created decides what the group
        /// becomes.
        /// </summary>
        void RadioButtonSelected(object sender, RadioButtonEventArgs e)
        {
            RadioButtonView rbv = (RadioButtonView)sender;

            levelRadBtn.Selected = false;
            ctRadBtn.Selected = false;
            rgbRadBtn.Selected = false;

            rbv.Selected = true;

            editedGroupPage.ControlType = rbv.ControlType;

            if (editedGroupPage.ControlType == GroupPage.OrbitControlType.CT)
            {
                ctRangeContentView.IsVisible = true;
            }
            else
            {
                ctRangeContentView.IsVisible = false;
            }
        }

        /// <summary>
        /// Copies both mired bounds from the range view into the working copy on every change, so
        /// the copy always holds the latest slider pair.
        /// </summary>
        private void CtRangeContentView_OnCTValueChanged(object sender, EventArgs e)
        {
            CTRangeContentView ctv = (CTRangeContentView)sender;

            editedGroupPage.HighestMired = ctv.HighestMired;
            editedGroupPage.LowestMired = ctv.LowestMired;
        }
    }
}
