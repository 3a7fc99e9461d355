/*
 * Lets the user choose a workgroup heard on the network and switches the app's settings to it.
 * Each time the page appears, it binds the list to App.commsController.RouterWorkgroups and starts
 * a listen lasting listenPeriod seconds. A one-shot timer of the same length then rebinds the list
 * and sets the status text, and the Refresh item starts the same cycle again. Picking a row stores
 * the workgroup name, the connection type and the last heard router IP in Settings. It then loads
 * the group pages, or creates a group when none can be read, and brings the app's
 * PelredexConnectionPage to the top of the stack.
 */
using System;
using Xamarin.Forms;
using SceneSet.PlatformHelpers;
using SceneSet.Resx;

namespace SceneSet
{
    class SelectWorkgroupPage : ContentPage
    {
        /// <summary>
        /// The time in seconds, used both for the listen and for the timer, so the results are
        /// shown just as the listen period ends.
        /// </summary>
        const int listenPeriod = 10;
        double smallLabelSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
        MenuItemCell refreshMenuItemCell;
        Label statusLabel;
        ListView workgroupsListView;

        public SelectWorkgroupPage()
        {
            Title = AppResources.SelectWorkgroupTxt;

            refreshMenuItemCell = new MenuItemCell(AppResources.RefreshTxt, "ic_menu_refresh.png");
            refreshMenuItemCell.Tapped += (sender, e) => ListenForWorkgroups();

            var tableView = new TableView
            {
                HasUnevenRows = true,
                Intent = TableIntent.Menu,
                Root = new TableRoot
                {
                    new TableSection(AppResources.WorkgroupSelectionTxt)
                    {
                        // The text is built once at construction, so this row keeps the old name
                        // until the page is created again.
                        new PlainTextCell(AppResources.CurrentWorkgroupTxt + " " + Settings.Workgroup, smallLabelSize),
                        refreshMenuItemCell
                    }
                }
            };

            statusLabel = new Label { FontSize = smallLabelSize, Margin = new Thickness(10, 0, 10, 0) };

            // rows show the workgroup name and when it was last heard
            var workgroupTemplate = new DataTemplate(typeof(TextCell));
            workgroupTemplate.SetBinding(TextCell.TextProperty, "Name");
            // Each row's detail reads as LastSeenTxt, a colon, then the FuzzyLastSeen value.
            workgroupTemplate.SetBinding(TextCell.DetailProperty, new Binding("FuzzyLastSeen", stringFormat: AppResources.LastSeenTxt + ": {0}"));

            workgroupsListView = new ListView
            {
                ItemTemplate = workgroupTemplate
            };
            workgroupsListView.ItemSelected += WorkgroupsListView_ItemSelected;

            Content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { tableView, statusLabel, workgroupsListView }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Bound on every appearance, so returning to the page shows the current collection
            // before the new listen ends.
            workgroupsListView.ItemsSource = App.commsController.RouterWorkgroups;
            ListenForWorkgroups();
        }

        void ListenForWorkgroups()
        {
            statusLabel.Text = AppResources.WaitingWorkgroupTxt;
            // Each call starts its own listen and its own timer, so two quick Refresh taps lead to
            // two later ShowWorkgroups calls.
            App.commsController.ListenForAllWorkgroups(listenPeriod);

            Device.StartTimer(TimeSpan.FromSeconds(listenPeriod), () =>
            {
                ShowWorkgroups();
                // Returning false stops Device.StartTimer after this single run.
                return false;
            });
        }

        void ShowWorkgroups()
        {
            // bind again so that the rows show the new last seen times
            workgroupsListView.ItemsSource = null;
            // Setting the same instance again would not count as a change, so clearing ItemsSource
            // first makes the ListView rebuild its rows.
            workgroupsListView.ItemsSource = App.commsController.RouterWorkgroups;

            // An empty collection at the end of the listen gives the cannot-see message.
            if (App.commsController.RouterWorkgroups.Count > 0)
            {
                statusLabel.Text = AppResources.FoundWorkgroupTxt;
            }
            else
            {
                statusLabel.Text = AppResources.CannotSeeWorkgroupTxt;
            }
        }

        async void WorkgroupsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            //deselect current item otherwise the same item cannot be selected again
            workgroupsListView.SelectedItem = null;

            // Clearing SelectedItem above raises ItemSelected again with a null item, and the as
            // cast also gives null for any other type. The check below skips both cases.
            Workgroup workgroup = e.SelectedItem as Workgroup;

            if (workgroup != null)
            {
                Settings.Workgroup = workgroup.Name;
                Settings.Connection = Settings.ConnectionType.ObdaLio;
                Settings.LastSeenWorkgroupIP = App.commsController.GetLastHeardRouterIP(workgroup.Name, true);
                // Cleared so that this choice stands on its own, without any earlier
                // choose-connection state.
                AppData.connectionFromChooseConnectionPage = Settings.ConnectionType.NotSet;

                // When the workgroup's group pages cannot be read, a new group is created and made
                // current, and the settings are flagged to be saved.
                if (!AppData.ReadGroupPages())
                {
                    AppData.CreateGroupAndSetCurrent();
                    AppData.SettingsNeedSave = true;
                }

                if (Navigation.NavigationStack.Count > 0)
                {
                    // When the connection page is the root of the stack, popping to root returns
                    // to it.
                    if (Navigation.NavigationStack[0] == ((App)Application.Current).PelredexConnectionPage)
                        await Navigation.PopToRootAsync();
                    else
                    {
                        // Otherwise the page is taken out of its old place in the stack and pushed
                        // on top. The break leaves the loop right after the removal.
                        foreach (Page pg in Navigation.NavigationStack)
                        {
                            if (pg == ((App)Application.Current).PelredexConnectionPage)
                            {
                                Navigation.RemovePage(pg);
                                break;
                            }
                        }
                        await Navigation.PushAsync(((App)Application.Current).PelredexConnectionPage);
                    }
                }
                else
                    await Navigation.PopToRootAsync();
            }
        }
    }
}
