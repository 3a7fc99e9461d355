/*
 * Lets the user pick a group from a list that App.commsController fills. A selection writes the
 * group number into AppData.CurrentGroup and, if the first switch is on, the group name. When a
 * controller is present, it also fetches that group's scenes and updates the scene name and
 * destination of each matching button. Settings are then marked for saving and the page pops. The
 * search bar filters by name only when search is pressed, and it restores the full list once the
 * text is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

using SceneSet.PlatformHelpers;

namespace SceneSet
{
    class FindGroupPage : ContentPage
	{
		ListView groupsListView;
        /// <summary>
        /// The master list is never modified by filtering; filters build new lists, so clearing the
        /// search can reassign this one.
        /// </summary>
        List<GroupInfo> groupInfoList;
        Dictionary<int, string> scenesList;

        SearchBar searchBar;

        CustomSwitchCell useGroupNameSwitchCell, useSceneNamesSwitchCell;

        public FindGroupPage()
        {
            Title = Resx.AppResources.FindGroupPageTitleTxt;

            // Set up the list with the group names in based upon current connection type (Elvotra or Pelredex)
            groupInfoList = new List<GroupInfo>();
            // With no controller the list stays empty and the page shows no groups.
            if (App.commsController != null)
            {
                App.commsController.GetGroups(ref groupInfoList);
            }

            // RetainElement caching is used with a TextCell template whose Text is bound to each
            // GroupInfo's Name.
            groupsListView = new ListView(ListViewCachingStrategy.RetainElement)
            {
                ItemsSource = groupInfoList,
                ItemTemplate = new DataTemplate(typeof(TextCell)),
            };
            groupsListView.ItemTemplate.SetBinding(TextCell.TextProperty, "Name");
            groupsListView.ItemSelected += async (sender, e) =>
            {
				// Clearing SelectedItem further down raises ItemSelected again with a null item,
				// and this guard ignores that second call.
				if (groupsListView.SelectedItem != null)
                {
                    GroupInfo groupInfo = (GroupInfo)e.SelectedItem;
                    // The group number is cast to uint to match Destination's type.
                    AppData.CurrentGroup.Destination = (uint)groupInfo.Number;
                    if (useGroupNameSwitchCell != null && useGroupNameSwitchCell.On)
                    {
                        AppData.CurrentGroup.FriendlyGroupName = groupInfo.Name;
                    }

                    if (App.commsController != null)
                    {
                        scenesList = new Dictionary<int, string>();
                        // Destination is clamped so the uint fits in an int, e.g. 3000000000
                        // becomes 2147483647, while 42 passes through unchanged.
                        int destination = (AppData.CurrentGroup.Destination < int.MaxValue) ? (int)(AppData.CurrentGroup.Destination) : int.MaxValue;
                        App.commsController.GetGroupScenes(destination, ref scenesList);

                        // Visits ids 0 to MaxButtonsPerPage-1 and takes the first button with each
                        // id; missing ids are skipped, and buttons whose ids fall outside that
                        // range are untouched.
                        for (int buttonNo = 0; buttonNo < AppData.MaxButtonsPerPage; buttonNo++)
                        {
                            var btn = (from i in AppData.CurrentGroup.Buttons where i.Id == buttonNo select i).FirstOrDefault();
                            if (btn != null)
                            {
                                // The button's Action is used as the scene-number key into
                                // scenesList.
                                btn.SceneName = SetSceneName(btn.Action, btn.SceneName);
                                btn.Destination = AppData.CurrentGroup.Destination;
                            }
                        }
                    }

                    // Set even when there is no controller, because Destination and possibly the
                    // name have already changed.
                    AppData.SettingsNeedSave = true;

                    // Deselect Item
                    groupsListView.SelectedItem = null;

                    await Navigation.PopAsync();
                }
	        };

            searchBar = new SearchBar
            {
                Placeholder = Resx.AppResources.SearchForGroupTxt,
                HeightRequest = 30,
                PlaceholderColor = (Color)Application.Current.Resources["PlaceholderColor"],
                TextColor = (Color)Application.Current.Resources["PrimaryColor"]
            };
            searchBar.SearchButtonPressed += FilterGroups;
            searchBar.CancelButtonColor = Color.Red;
            // TextChanged only restores the full list when the text is blank; typing alone does
            // not filter.
            searchBar.TextChanged += searchBar_TextChanged;

            useGroupNameSwitchCell = new CustomSwitchCell { Text = Resx.AppResources.UseGroupNameTxt, TextColor = (Color)Application.Current.Resources["PrimaryColor"], On = true };
            useSceneNamesSwitchCell = new CustomSwitchCell { Text = Resx.AppResources.UseSceneNamesTxt, TextColor = (Color)Application.Current.Resources["PrimaryColor"], On = true };

            var table = new TableView
            {
                VerticalOptions = LayoutOptions.Fill,
                Intent = TableIntent.Menu,
                Root = new TableRoot
                {
                    new TableSection(Resx.AppResources.UseRouterNamesTxt)
                    {
                        new PlainTextCell(Resx.AppResources.UseRouterNamesInstTxt, Device.GetNamedSize(NamedSize.Small, typeof(Label))),
                        useGroupNameSwitchCell,
                        useSceneNamesSwitchCell,
                    },
                }
            };

            var groupNamesLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Vertical,
                Padding = 10,
                Children =
				{
                    table,
					searchBar,
					groupsListView,
				}
            };
            Content = groupNamesLayout;
        }

        void searchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(searchBar.Text))
            {
                groupsListView.ItemsSource = groupInfoList;
            }
        }

		public void FilterGroups(object sender, EventArgs args)
        {
            // Null text becomes "", which every name contains. Both sides are lowercased, so "kit"
            // matches "Kitchen".
            string text = searchBar.Text ?? "";
            var filteredResult = groupInfoList.Where(groupInfo => groupInfo.Name.ToLower().Contains(text.ToLower()));
            List<GroupInfo> filteredGroups = new List<GroupInfo>();
            foreach (GroupInfo group in filteredResult)
            {
                filteredGroups.Add(group);
            }

            groupsListView.ItemsSource = filteredGroups;
        }

        /// <summary>
        /// With the scene-names switch off, the existing name is returned unchanged. With it on,
        /// the name for sceneNum is taken from scenesList, or "" if it is absent, which replaces
        /// any current name. This relies on scenesList having been filled just before the call.
        /// </summary>
        string SetSceneName(uint sceneNum, string currentName)
        {
            String retVal = "";
            if (useSceneNamesSwitchCell != null && useSceneNamesSwitchCell.On)
            {
                if (scenesList.TryGetValue((int)sceneNum, out retVal))
                {
                    // Current scene name successfully found in scenes dictionary; return it, otherwise return empty string
                    return retVal;
                }
                else
                {
                    return "";
                }
            }

            return currentName;
        }
    }
}
