/*
 * Shows a settings backup and restore menu: a description cell and two MenuItemCells with
 * platform-specific icons. The page attaches no tap handlers itself. Its cells, buttons and dialog
 * methods are public so the import and export flow can be driven from outside the page. After an
 * import, ImportConfirmed reshapes the navigation stack so that PelredexConnectionPage ends up
 * showing. OnAppearing clears App.launchedFromFile each time the page is shown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Xamarin.Forms;

using Plugin.Media;

namespace SceneSet
{
    public class FileSharePage : ContentPage
    {
        public Button ImportDocPickerBtn;
        public Button ExportDocPickerBtn;

        /// <summary>
        /// Static, so the value is shared by every FileSharePage instance; it starts empty.
        /// </summary>
        public static string importFileUri = string.Empty;

        public MenuItemCell backupMenuItemCell, restoreMenuItemCell;

        double mainLabelSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
        double subLabelSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

        public FileSharePage()
        {
            Title = Resx.AppResources.FileSharePageTitleTxt;

            // On platforms other than iOS and Android the image stays "", and the second switch
            // below keeps that value.
            string image = "";
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    image = "ic_cloud_upload_black_64px.png";
                    break;

                case Device.Android:
                    image = "ic_cloud_upload_black_32px.png";
                    break;
            }
            backupMenuItemCell = new MenuItemCell(Resx.AppResources.BackupSettingsTxt, image);

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    image = "ic_cloud_download_black_64px.png";
                    break;

                case Device.Android:
                    image = "ic_cloud_download_black_32px.png";
                    break;
            }
            // Only the restore cell gets an explicit Height; HasUnevenRows lets that height take
            // effect.
            restoreMenuItemCell = new MenuItemCell(Resx.AppResources.RestoreSettingsTxt, image)
            {
                Height = 64
            };

            var table = new TableView
            {
                HasUnevenRows = true,
                Root = new TableRoot
                {
                    new TableSection(Resx.AppResources.BackupPromptTxt)
                    {
                        new PlainTextCell(Resx.AppResources.BackupDescTxt, Device.GetNamedSize(NamedSize.Small, typeof(Label))),
                        backupMenuItemCell,
						restoreMenuItemCell,
					},
                },
                Intent = TableIntent.Menu
            };
            Content = table;
        }

        public async Task<bool> ConfirmImport()
        {
            // Resolves to true when the Import button is pressed and false on Cancel.
            return await DisplayAlert(Resx.AppResources.ConfirmImportSettingsTxt, Resx.AppResources.ImportSettingsWarningTxt, Resx.AppResources.ImportTxt, Resx.AppResources.CancelTxt);
        }

        public async Task ImportConfirmed()
        {
            await DisplayAlert(Resx.AppResources.SuccessTxt, Resx.AppResources.SettingsImportedTxt, Resx.AppResources.OkTxt);
            // If PelredexConnectionPage is the root, popping to root reveals it. Otherwise any
            // copy already on the stack is removed and the page is pushed on top, so it appears
            // exactly once. An empty stack just pops to root.
            if (Navigation.NavigationStack.Count > 0)
            {
                if (Navigation.NavigationStack[0] == ((App)Application.Current).PelredexConnectionPage)
                {
                    await Navigation.PopToRootAsync();
                }
                else
                {
                    foreach (Page p in Navigation.NavigationStack)
                    {
                        if (p == ((App)Application.Current).PelredexConnectionPage)
                        {
                            // Remove this page from navstack
                            Navigation.RemovePage(p);
                            // Stops after the first match, which also ends enumeration right after
                            // the stack has been modified.
                            break;
                        }
                    }

                    await Navigation.PushAsync(((App)Application.Current).PelredexConnectionPage);
                }
            }
            else
            {
                await Navigation.PopToRootAsync();
            }
        }

        public async Task ImportExportError(string errorType, string errorText)
        {
            // The alert is skipped entirely if either string is null.
            if (errorType != null && errorText != null)
            {
                await DisplayAlert(errorType, errorText, Resx.AppResources.OkTxt);
            }
        }

        public void ExportConfirmed(string FileName)
        {
            // The file name is appended after a single space to the saved-to-file message.
            DisplayAlert(Resx.AppResources.SuccessTxt, Resx.AppResources.SettingsSavedToFileTxt + " " + FileName, Resx.AppResources.OkTxt);
        }

        public void NoNetwork()
        {
            DisplayAlert(Resx.AppResources.NoNetworkAccessTxt, Resx.AppResources.ConnectNetworkContinueTxt, Resx.AppResources.OkTxt);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Reset on every appearance, not only on the first one.
            App.launchedFromFile = false;
        }
    }
}
