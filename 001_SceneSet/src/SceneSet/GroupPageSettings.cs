/*
 * Builds the split flyout for group page settings: a menu of tappable cells on the left and the
 * chosen settings page as the detail. The Group section holds the manual group settings cell; on
 * ObdaLio and Demo a find-group cell and a button-layout cell are added as well, and background
 * colour and picture cells always appear in the Page section. Each tap puts the cell's text into
 * the title and swaps in a new instance of its page, and the manual settings page is shown first.
 */
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using SceneSet.PlatformHelpers;
using SceneSet.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SceneSet
{
    class GroupPageSettingsMD : FlyoutPage
    {
        MenuItemCell manualGroupSettingMenuItemCell;
        MenuItemCell findGroupMenuItemCell;
        MenuItemCell changeLayoutMenuItemCell;
        MenuItemCell backgroundColoursMenuItemCell;
        MenuItemCell backgroundPictureMenuItemCell;

        public GroupPageSettingsMD()
        {
            // Split keeps the menu and the detail page on screen together.
            this.FlyoutLayoutBehavior = FlyoutLayoutBehavior.Split;
            Title = AppResources.MDGroupPageTitleTxt;

            var group = new TableSection(AppResources.GroupTxt);
            var page = new TableSection(AppResources.PageTxt);

            // Icons are 64 px on iOS and 32 px on Android. On any other platform fileName keeps
            // its previous value, which starts as the empty string.
            string fileName = "";
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    fileName = "ic_group_work_black_64px.png";
                    break;
                case Device.Android:
                    fileName = "ic_group_work_black_32px.png";
                    break;
            }

            manualGroupSettingMenuItemCell = new MenuItemCell(AppResources.ManualGroupSettingTxt,
                fileName);
            // Each tap builds a new detail page, so whatever the previous detail page held on
            // screen is dropped.
            manualGroupSettingMenuItemCell.Tapped +=
                (sender, e) =>
                {
                    Title = AppResources.GroupPageSettingsTxt + ": " +
                        manualGroupSettingMenuItemCell.Text;
                    Detail = new GroupPageSettingsPage();
                };
            group.Add(manualGroupSettingMenuItemCell);

            // Finding groups and changing the button layout are offered only for ObdaLio and Demo;
            // Pelredex pages take their layout from the panel definition.
            if (Settings.Connection == Settings.ConnectionType.ObdaLio ||
                Settings.Connection == Settings.ConnectionType.Demo)
            {
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        fileName = "ic_group_work_black_64px.png";
                        break;
                    case Device.Android:
                        fileName = "ic_group_work_black_32px.png";
                        break;
                }

                findGroupMenuItemCell = new MenuItemCell(AppResources.FindGroupTxt,
                    fileName);
                findGroupMenuItemCell.Tapped +=
                    (sender, e) =>
                    {
                        Title = AppResources.GroupPageSettingsTxt + ": " +
                            findGroupMenuItemCell.Text;
                        Detail = new FindGroupPage();
                    };
                group.Add(findGroupMenuItemCell);

                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        fileName = "ic_change_layout_black_64px.png";
                        break;
                    case Device.Android:
                        fileName = "ic_change_layout_black_32px.png";
                        break;
                }

                changeLayoutMenuItemCell = new MenuItemCell(AppResources.ButtonLayoutTxt,
                    fileName);
                changeLayoutMenuItemCell.Tapped +=
                    (sender, e) =>
                    {
                        Title = AppResources.GroupPageSettingsTxt + ": " +
                            changeLayoutMenuItemCell.Text;
                        Detail = new ScreenBuilderPage();
                    };
                page.Add(changeLayoutMenuItemCell);
            }

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    fileName = "ic_palette_black_64px.png";
                    break;
                case Device.Android:
                    fileName = "ic_palette_black_32px.png";
                    break;
            }

            backgroundColoursMenuItemCell = new MenuItemCell(AppResources.BackgroundColoursTxt,
                fileName);
            // The title becomes the settings prefix, ": " and the tapped cell's text.
            backgroundColoursMenuItemCell.Tapped +=
                (sender, e) =>
                {
                    Title = AppResources.GroupPageSettingsTxt + ": " +
                        backgroundColoursMenuItemCell.Text;
                    Detail = new SetColoursPage();
                };
            page.Add(backgroundColoursMenuItemCell);

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    fileName = "ic_insert_photo_black_64px.png";
                    break;
                case Device.Android:
                    fileName = "ic_insert_photo_black_32px.png";
                    break;
            }

            backgroundPictureMenuItemCell = new MenuItemCell(AppResources.BackgroundPictureTxt,
                fileName);
            backgroundPictureMenuItemCell.Tapped +=
                (sender, e) =>
                {
                    Title = AppResources.GroupPageSettingsTxt + ": " +
                        backgroundPictureMenuItemCell.Text;
                    Detail = new SetPhotoPage();
                };
            page.Add(backgroundPictureMenuItemCell);

            var menuTop = new ContentPage { Title = AppResources.OptionsTxt };
            // the user at the very least needs the manual group settings so they can return to the home page.

            menuTop.Content = new Frame { BorderColor = Color.Black, Content = new TableView { Intent = TableIntent.Menu, Root = new TableRoot { group, page } } };
            Flyout = menuTop;

            // Opens on the manual group settings, the same page the first menu cell shows.
            Detail = new GroupPageSettingsPage();
        }
    }
}
