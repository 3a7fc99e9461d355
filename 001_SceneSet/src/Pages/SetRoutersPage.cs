/*
 * Edits the router serial numbers kept in AppData.Security.RouterNumbers. The first table section
 * lists the numbers, and the second holds the add and remove menu items. Adding asks for a number,
 * rejects anything that is not a positive int or is already listed, and appends it. Removing
 * offers the numbers in an action sheet, asks for confirmation and removes the chosen entry. After
 * each change the settings are flagged for saving, and SetupSerialNumsSection rebuilds the rows
 * and the enabled state of the remove item.
 */
using System;
using System.Linq;
using Acr.UserDialogs;
using Xamarin.Forms;
using SceneSet.Resx;

namespace SceneSet
{
    class SetRoutersPage : ContentPage
    {
        MenuItemCell addSerNumMenuItemCell;
        MenuItemCell removeSerNumMenuItemCell;
        TableSection serialNumsSection = new TableSection(AppResources.RoutersTxt);

        public SetRoutersPage()
        {
            Title = AppResources.RouterSerialPageTitleTxt;

            // On platforms other than iOS and Android this stays empty, so both menu items get an
            // empty image name.
            string imageFile = "";

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    imageFile = "ic_security_black_64px.png";
                    break;
                case Device.Android:
                    imageFile = "ic_security_black_32px.png";
                    break;
            }

            addSerNumMenuItemCell = new MenuItemCell(AppResources.AddSerialNumTxt, imageFile);
            removeSerNumMenuItemCell = new MenuItemCell(AppResources.RemoveSerialNumTxt, imageFile);

            var tableView = new TableView
            {
                HasUnevenRows = true,
                Intent = TableIntent.Menu,
                Root = new TableRoot
                {
                    serialNumsSection,
                    new TableSection(AppResources.SerialNumsTxt)
                    {
                        addSerNumMenuItemCell,
                        removeSerNumMenuItemCell
                    }
                }
            };

            // This must come after both menu cells are created, because it sets
            // removeSerNumMenuItemCell.IsEnabled.
            SetupSerialNumsSection();

            addSerNumMenuItemCell.Tapped += AddSerNumMenuItemCell_Tapped;
            removeSerNumMenuItemCell.Tapped += RemoveSerNumMenuItemCell_Tapped;

            Content = tableView;
        }

        void SetupSerialNumsSection()
        {
            // The rows are cleared and refilled so they always match the list, in its order.
            serialNumsSection.Clear();

            foreach (AppSecurity.SerialNumber item in AppData.Security.RouterNumbers)
            {
                serialNumsSection.Add(new PlainTextCell(item.SerNum.ToString(), Device.GetNamedSize(NamedSize.Medium, typeof(Label))));
            }

            // The remove item is disabled while the list is empty, so the action sheet never opens
            // with no numbers to choose.
            removeSerNumMenuItemCell.IsEnabled = AppData.Security.RouterNumbers.Count > 0;
        }

        async void AddSerNumMenuItemCell_Tapped(object sender, EventArgs e)
        {
            PromptResult pr = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    Title = AppResources.AddSerialNumTxt,
                    Text = "",
                    IsCancellable = true,
                    InputType = InputType.Number
                });

            if (pr.Ok)
            {
                int serNum;

                // TryParse fails on empty text, on non-digits and on values beyond the int range.
                // Zero and negative numbers are rejected too, so "0" or "-5" both lead to the
                // incorrect-number alert.
                if (!int.TryParse(pr.Text, out serNum) || serNum <= 0)
                {
                    await DisplayAlert(AppResources.InvalidTxt,
                        AppResources.SerialNumIncorrectTxt,
                        AppResources.OkTxt);
                }
                else if (AppData.Security.RouterNumbers.Any(item => item.SerNum == serNum))
                {
                    await DisplayAlert(AppResources.InvalidTxt,
                        AppResources.DuplicateSerialNumTxt,
                        AppResources.OkTxt);
                }
                else
                {
                    AppData.Security.RouterNumbers.Add(new AppSecurity.SerialNumber() { SerNum = serNum });
                    AppData.SettingsNeedSave = true;
                    SetupSerialNumsSection();
                }
            }
        }

        async void RemoveSerNumMenuItemCell_Tapped(object sender, EventArgs e)
        {
            // The sheet returns the text of the button pressed: a number's string, or the cancel
            // text.
            string choice = await DisplayActionSheet(AppResources.RemoveSerialNumTxt, AppResources.CancelTxt, null,
                AppData.Security.RouterNumbers.Select(item => item.SerNum.ToString()).ToArray());

            // The entry is matched by its string form, so the cancel text or a null answer matches
            // no number and nothing happens. Adding refuses duplicates, so at most one entry
            // matches.
            AppSecurity.SerialNumber serialNumber = AppData.Security.RouterNumbers.FirstOrDefault(item => item.SerNum.ToString() == choice);

            if (serialNumber != null)
            {
                if (await DisplayAlert(AppResources.RemoveSerialNumTxt,
                        AppResources.ConfirmRemoveSerialNumTxt,
                        AppResources.YesTxt,
                        AppResources.NoTxt))
                {
                    // The entry found above is removed only after the user answers Yes.
                    AppData.Security.RouterNumbers.Remove(serialNumber);
                    AppData.SettingsNeedSave = true;
                    SetupSerialNumsSection();
                }
            }
        }
    }
}
