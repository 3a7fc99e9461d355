/*
 * Builds a settings page for the current group's scene-recall and Off buttons. Each button gets a
 * block entry (1 to 8), a scene entry (1 to 16) and a constant-light switch, and a separate switch
 * decides whether scene names are copied from a list fetched through the comms controller. The
 * constructor first creates the controls, keyed to buttons by StyleId, and then lays them out. The
 * change handlers look the button up again by that key, write the new action number, name or flag
 * straight into AppData.CurrentGroup, and mark settings as needing a save. OnAppearing refreshes
 * the scene-name dictionary that SetSceneName reads, and a colour-temperature range view at the
 * end writes the group's mired limits.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;

namespace SceneSet
{
    class AdvancedGroupSettings : ContentPage
    {
        private Switch copySceneNamesSwitch;
        /// <summary>
        /// Scene names keyed by action number, filled by the comms controller in
        /// CheckForSceneNames; it stays empty when there is no controller, and then SetSceneName
        /// keeps every existing name.
        /// </summary>
        private Dictionary<int, string> scenesList = new Dictionary<int, string>();
        Label sceneNamesLabel;
        double mainLabelSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
        double subLabelSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

        /// <summary>
        /// Per-button controls, matched to their button by StyleId holding the button Id as text
        /// rather than by list position.
        /// </summary>
        List<Entry> butBlock = new List<Entry>();
        List<Entry> butScene = new List<Entry>();
        List<Switch> constantLightSwitch = new List<Switch>();

        /// <summary>
        /// Last valid scene and block numbers, shared by all buttons; each handler overwrites both
        /// before computing an action, so no per-button value carries over between edits.
        /// </summary>
        uint sceneNum = 1;
        uint blockNum = 1;

        public AdvancedGroupSettings()
        {
            Title = Resx.AppResources.AdvancedGroupPageTitleTxt;

            sceneNamesLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = subLabelSize,
                Text = Resx.AppResources.ChangeSceneNamesTxt
            };
            copySceneNamesSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 40,
                WidthRequest = 100,
                IsToggled = true
            };
            // Only the label text follows the switch; names change only when a block or scene
            // entry is later edited and SetSceneName reads IsToggled.
            copySceneNamesSwitch.Toggled += delegate (object sender, ToggledEventArgs e)
             {
                 if (sceneNamesLabel != null)
                     sceneNamesLabel.Text = (e.Value) ? Resx.AppResources.ChangeSceneNamesTxt : Resx.AppResources.DoNotChangeSceneNamesTxt;
             };

            StackLayout changeScenesStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = {
                    copySceneNamesSwitch,
                    sceneNamesLabel
                }
            };


            /* Get the button settings only */
            foreach (AppButton button in AppData.CurrentGroup.Buttons)
            {
                // Only these two types carry a block/scene action; other button types get no
                // controls on this page.
                if ((button.Type == AppButton.ButtonType.SceneRecall)||(button.Type == AppButton.ButtonType.Off))
                {
                    // Element 0 is the block and element 1 the scene, the same order the handlers
                    // read when falling back to a button's stored action.
                    uint[] blockAndSceneNums = MainPage.GetBlockSceneNums(button.Action);
                    string blockText = blockAndSceneNums[0].ToString();
                    string sceneText = blockAndSceneNums[1].ToString();

                    bool mLight = button.MaintainsConstLight;
                    string buttonID = button.Id.ToString();

                    Entry bEntry = new Entry
                    {
                        Text = blockText,
                        Keyboard = Keyboard.Numeric,
                        WidthRequest = 100,
                        StyleId = buttonID
                    };
                    // Subscribed after the initializer has set Text, so filling in the current
                    // values does not fire the handler or rewrite the button.
                    bEntry.TextChanged += this.blockEntry_ValueChanged;
                    butBlock.Add(bEntry);

                    Entry sEntry = new Entry
                    {
                        Text = sceneText,
                        Keyboard = Keyboard.Numeric,
                        WidthRequest = 100,
                        StyleId = buttonID
                    };
                    sEntry.TextChanged += this.sceneEntry_ValueChanged;
                    butScene.Add(sEntry);

                    Switch cLightSwitch = new Switch
                    {
                        HeightRequest = 40,
                        WidthRequest = 100,
                        IsToggled = mLight,
                        StyleId = buttonID
                    };
                    cLightSwitch.Toggled += constantLightSwitch_Toggled;
                    constantLightSwitch.Add(cLightSwitch);

                }
            }


            StackLayout stackLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    new Label
                    {
                        FontSize = mainLabelSize,
                        TextColor = (Color)Application.Current.Resources["AccentColor"],
                        Text = Resx.AppResources.UpdateNamesFromRouterTxt
                    },
                    changeScenesStackLayout
                }
            };

            // Counts scene and Off buttons alike, so a scene button after an Off button skips a
            // number; Scene, Off, Scene gives "Scene 1", Off, "Scene 3".
            int i = 0;
            foreach (AppButton button in AppData.CurrentGroup.Buttons)
            {
                if ((button.Type == AppButton.ButtonType.SceneRecall)|| (button.Type == AppButton.ButtonType.Off))
                {
                    String nameLbl = ((button.Type == AppButton.ButtonType.SceneRecall) ? Resx.AppResources.SceneButtonTxt + " " + (i+1).ToString() : Resx.AppResources.OffButtonTxt);
               

                    stackLayout.Children.Add(new Label
                    {
                        Text = nameLbl,
                        TextColor = (Color)Application.Current.Resources["AccentColor"],
                        FontSize = mainLabelSize,
                        HorizontalTextAlignment = TextAlignment.Start
                    });

                    /* find block scene entries and constant light switch for this button */
                    Entry theBlockEntry = butBlock.Where(p => p.StyleId == button.Id.ToString()).FirstOrDefault();
                    // If two buttons share an Id, FirstOrDefault returns the first control made
                    // for that Id.
                    Entry theSceneEntry = butScene.Where(p => p.StyleId == button.Id.ToString()).FirstOrDefault();
                    Switch theConstLightSwitch = constantLightSwitch.Where(p => p.StyleId == button.Id.ToString()).FirstOrDefault();

                    /* this is the middle layout */
                    stackLayout.Children.Add(BuildButtonConfig(theBlockEntry, theSceneEntry, theConstLightSwitch));
                    i++;
                }
            }

            /* Add this at the end to create some space - so when setting via bluetooth */
            /* the ok button doesn't cover up the selection options */
            CTRangeContentView ctRangeContentView = new CTRangeContentView();
            // The handler copies both mired limits from the view into the current group whenever
            // the view raises this event.
            ctRangeContentView.OnCTValueChanged += ctRangeContentView_OnCTValueChanged;
            stackLayout.Children.Add(ctRangeContentView);

            // The ScrollView lets the per-button rows grow past the screen height.
            Content = new ScrollView { Content = stackLayout, Padding = new Thickness(10) };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Refetched on every appearance, so the name list is current before the next block or
            // scene edit.
            CheckForSceneNames();
        }

        private void CheckForSceneNames()
        {
            if (App.commsController != null)
            {
                // If Destination is below int.MaxValue the group number is requested; otherwise
                // int.MaxValue itself is passed as the group number.
                int groupNumber = AppData.CurrentGroup.Destination < int.MaxValue ? AppData.CurrentGroup.GroupNumber : int.MaxValue;
                // scenesList is passed by ref, so the controller can fill it or replace it with
                // another dictionary.
                App.commsController.GetGroupScenes(groupNumber, ref scenesList);
            }
        }
        private string SetSceneName(uint sceneNumber, string currentName)
        {
            // With the switch off, or with no entry for this action number, the name already on
            // the button is returned unchanged.
            if (copySceneNamesSwitch != null && copySceneNamesSwitch.IsToggled)
            {
                string sceneLbl;
                // Keyed by the full action number, not the scene entry alone; block 2 scene 3
                // looks up key (2 - 1) * 16 + 3 = 19.
                if (scenesList.TryGetValue((int)sceneNumber, out sceneLbl))
                {
                    return sceneLbl;
                }
                return currentName;
            }
            return currentName;
        }

        /* Scene entry */
        private void sceneEntry_ValueChanged(System.Object sender, TextChangedEventArgs e)
        {
            var entry = sender as Entry;
            uint enteredScene;


            if (entry != null)
            {
                if (uint.TryParse(e.NewTextValue, out enteredScene))
                {
                    // Only 1 to 16 is accepted; empty, non-numeric or out-of-range text leaves the
                    // button and the save flag untouched, so a half-typed value is ignored until
                    // it becomes valid.
                    if ((0 < enteredScene) && (enteredScene < 17))
                    {
                        sceneNum = enteredScene;

                        int ID;

                        // On a failed parse ID is 0, and the lookup then finds a button only if
                        // one has Id 0.
                        int.TryParse(entry.StyleId, out ID);
                        AppButton btn = AppData.CurrentGroup.Buttons.Where(i => i.Id == ID).FirstOrDefault();

                        Entry theBlockEntry = butBlock.Where(p => p.StyleId == entry.StyleId).FirstOrDefault();
                        uint bNum;
                        // Pairs the new scene with the block currently typed in this button's own
                        // block entry when that text is 1 to 8.
                        if (theBlockEntry != null && uint.TryParse(theBlockEntry.Text, out bNum) && (0 < bNum) && (bNum < 9))
                            blockNum = bNum;
                        else /* this button's own block, not the last one edited */
                            blockNum = MainPage.GetBlockSceneNums(btn?.Action ?? 1)[0];

                        if (btn != null)
                        {
                            // Blocks 1 to 8 and scenes 1 to 16 map to actions 1 to 128; block 3
                            // scene 5 gives (3 - 1) * 16 + 5 = 37.
                            btn.Action = (((blockNum - 1) * 16) + sceneNum);
                            // Runs after Action is updated, so the name lookup uses the new action
                            // number.
                            btn.SceneName = SetSceneName(btn.Action, btn.SceneName);
                        }
                        // Set even when no button matched the Id.
                        AppData.SettingsNeedSave = true;
                    }
                }
            }
        }

        /* Block Entry */
        private void blockEntry_ValueChanged(System.Object sender, TextChangedEventArgs e)
        {
            var entry = sender as Entry;
            uint enteredBlock;

            if (entry != null)
            {
                if (uint.TryParse(e.NewTextValue, out enteredBlock))
                {
                    // Mirrors the scene handler: only 1 to 8 is accepted, and anything else leaves
                    // the button unchanged.
                    if ((0 < enteredBlock) && (enteredBlock < 9))
                    {
                        blockNum = enteredBlock;

                        int ID;

                        int.TryParse(entry.StyleId, out ID);
                        AppButton btn = AppData.CurrentGroup.Buttons.Where(i => i.Id == ID).FirstOrDefault();

                        Entry theSceneEntry = butScene.Where(p => p.StyleId == entry.StyleId).FirstOrDefault();
                        uint sNum;
                        // Pairs the new block with this button's scene entry when it holds 1 to
                        // 16; otherwise it uses the scene decoded from the button's stored action.
                        if (theSceneEntry != null && uint.TryParse(theSceneEntry.Text, out sNum) && (0 < sNum) && (sNum < 17))
                            sceneNum = sNum;
                        else /* this button's own scene, not the last one edited */
                            sceneNum = MainPage.GetBlockSceneNums(btn?.Action ?? 1)[1];

                        if (btn != null)
                        {
                            /* NOTE: that block numbers are 1 - 8 so need to remove 1 before computing the action number */
                            btn.Action = (((blockNum - 1) * 16) + sceneNum);
                            // The lookup uses the recomputed action; block 8 scene 16 gives key 7
                            // * 16 + 16 = 128.
                            btn.SceneName = SetSceneName(btn.Action, btn.SceneName);
                        }
                        AppData.SettingsNeedSave = true;
                    }
                }
            }
        }

        void ctRangeContentView_OnCTValueChanged(object sender, EventArgs e)
        {
            CTRangeContentView ctv = (CTRangeContentView)sender;
            // Both limits are copied on every change, whichever one moved.
            AppData.CurrentGroup.HighestMired = ctv.HighestMired;
            AppData.CurrentGroup.LowestMired = ctv.LowestMired;
            AppData.SettingsNeedSave = true;
        }

        void constantLightSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            int ID;

            // The cast expects a Switch sender, and only the per-button switches are wired to this
            // handler; their StyleId gives back the button Id.
            int.TryParse(((Switch)sender).StyleId, out ID);
            AppButton btn = AppData.CurrentGroup.Buttons.Where(i => i.Id == ID).FirstOrDefault();

            if (btn != null)
                btn.MaintainsConstLight = e.Value;

            AppData.SettingsNeedSave = true;
        }

        /// <summary>
        /// Stacks three rows: the block entry with its 1 - 8 hint, the scene entry with its 1 - 16
        /// hint, and the constant-light switch, indented 20 units on each side. The entries and
        /// switch passed in are the same instances the handlers identify by StyleId.
        /// </summary>
        StackLayout BuildButtonConfig(Entry blockEntry, Entry sceneEntry, Switch constLightSwitch)
        {
            return new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Start,
                Padding = new Thickness(20, 0, 20, 0),
                Children = {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.Start,
                        Children = {
                            new Label
                            {
                                Text = Resx.AppResources.BlockTxt,
                                FontSize=subLabelSize,
                                HorizontalTextAlignment = TextAlignment.Start,
                                VerticalTextAlignment = TextAlignment.Center
                            },
                            blockEntry,
                            new Label
                            {
                                Text = "(1 - 8)",
                                FontSize=subLabelSize,
                                HorizontalTextAlignment = TextAlignment.Start,
                                VerticalTextAlignment = TextAlignment.Center
                            }
                        }
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.Start,
                        Children = {
                            new Label
                            {
                                Text = Resx.AppResources.SceneTxt,
                                FontSize=subLabelSize,
                                HorizontalTextAlignment = TextAlignment.Start,
                                VerticalTextAlignment = TextAlignment.Center
                            },
                            sceneEntry,
                            new Label
                            {
                                Text = "(1 - 16)",
                                FontSize=subLabelSize,
                                HorizontalTextAlignment = TextAlignment.Start,
                                VerticalTextAlignment = TextAlignment.Center
                            },
                        }
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.Start,
                        Children = {
                            new Label
                            {
                                Text = Resx.AppResources.ConstantLightTxt,
                                FontSize=subLabelSize,
                                HorizontalTextAlignment = TextAlignment.Start,
                                VerticalTextAlignment = TextAlignment.Center
                            },
                            constLightSwitch
                        }
                    }
                }
            };
        }
    }
}
