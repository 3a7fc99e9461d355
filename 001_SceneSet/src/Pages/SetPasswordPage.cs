/*
 * Builds a security settings page as a menu-style table with three sections: backup, password
 * protection and router authorisation. Tapping the backup or router cells pushes other pages. The
 * password cells run prompt sequences that check the entered admin password against the stored
 * value and store a hash of a new one in AppData.Security.Password. SetupPasswordSection must be
 * rerun after every change to that stored value, because it rewrites the password cell's caption
 * and adds or removes the remove-password cell to match. Each change also sets
 * AppData.SettingsNeedSave so the new value is flagged for saving.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using SceneSet.PlatformHelpers;
using Xamarin.Essentials;
using SceneSet.Resx;

namespace SceneSet
{
    class SetPasswordPage : ContentPage
    {
        MenuItemCell backupMenuItemCell;
        MenuItemCell editSerNumMenuItemCell;
        MenuItemCell passwordMenuItemCell;
        MenuItemCell removePasswordMenuItemCell;
        /// <summary>
        /// Supplies CreateHash for new passwords; the tap handlers below call DependencyService.Get
        /// again when they validate an entry.
        /// </summary>
        IPasswordService passwordService = DependencyService.Get<IPasswordService>();
        /// <summary>
        /// Created with only its title; its cells are added after the table is built, so the remove
        /// cell can be included only for some connection types and later added or removed by
        /// SetupPasswordSection.
        /// </summary>
        TableSection passwordSection = new TableSection(AppResources.PreventChangesTxt);

        public SetPasswordPage()
        {
            Title = AppResources.SecurityPageTitleTxt;

            // Shared by all four cells and overwritten by each switch, so on a platform other than
            // iOS or Android every cell gets the empty file name.
            string imageFile = "";

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    // iOS uses the 64px icon variants and Android the 32px ones.
                    imageFile = "ic_cloud_upload_black_64px.png";
                    break;
                case Device.Android:
                    imageFile = "ic_cloud_upload_black_32px.png";
                    break;
            }

            backupMenuItemCell = new MenuItemCell(AppResources.BackupTxt, imageFile);

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    imageFile = "ic_security_black_64px.png";
                    break;
                case Device.Android:
                    imageFile = "ic_security_black_32px.png";
                    break;
            }

            editSerNumMenuItemCell = new MenuItemCell(AppResources.EditSerialNumsTxt, imageFile);

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    imageFile = "ic_security_black_64px.png";
                    break;
                case Device.Android:
                    imageFile = "ic_security_black_32px.png";
                    break;
            }

            passwordMenuItemCell = new MenuItemCell(AppResources.SetPasswordTxt, imageFile);

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    imageFile = "ic_security_black_64px.png";
                    break;
                case Device.Android:
                    imageFile = "ic_security_black_32px.png";
                    break;
            }

            removePasswordMenuItemCell = new MenuItemCell(AppResources.RemovePasswordProtectionTxt, imageFile);

            var tableView = new TableView
            {
                HasUnevenRows = true,
                Intent = TableIntent.Menu,
                Root = new TableRoot
                {
	                new TableSection(AppResources.BackupConfigTxt)
                    {
      		            new PlainTextCell(AppResources.RecommendBackupTxt, Device.GetNamedSize(NamedSize.Small, typeof(Label))),
                        backupMenuItemCell
                    },
                    passwordSection,
                    new TableSection(AppResources.AuthoriseRoutersTxt)
                    {
                        new PlainTextCell(AppResources.MustAddRouterNumTxt,
                            Device.GetNamedSize(NamedSize.Small, typeof(Label))),
                        editSerNumMenuItemCell
                    }
                }

            };


            // The warning text is added first so it sits above the set/change cell in the section.
            passwordSection.Add(new PlainTextCell(AppResources.UseOfPasswordWarningTxt, Device.GetNamedSize(NamedSize.Small, typeof(Label))));
            passwordSection.Add(passwordMenuItemCell);
            passwordMenuItemCell.Tapped += PasswordMenuItemCell_Tapped;

            // Only the BT_LAN and BT_Only connection types get the remove-password option; for any
            // other type the cell is never added and its tap handler is never attached.
            if (AppData.CurrentGroup.ConnType == CurrentGroup_Class.ConnTypes.BT_LAN ||
                AppData.CurrentGroup.ConnType == CurrentGroup_Class.ConnTypes.BT_Only)
            {
                // Added here regardless of the stored password; SetupPasswordSection, called next,
                // removes it again if no password is stored yet.
                passwordSection.Add(removePasswordMenuItemCell);
                removePasswordMenuItemCell.Tapped += RemovePasswordMenuItemCell_Tapped;
            }

            // Must run after the cells are in the section, since it checks Contains and sets the
            // caption from the current stored password.
            SetupPasswordSection();

            editSerNumMenuItemCell.Tapped += async (sender, e) =>
                await Navigation.PushAsync(new SetRoutersPage());

            backupMenuItemCell.Tapped += async (sender, e) =>
            {
                await Navigation.PushAsync(new FileSharePage());
            };

            Content = tableView;
        }

        /// <summary>
        /// Syncs the section with AppData.Security.Password. A null, empty or whitespace value
        /// means no password: the caption becomes SetPasswordTxt and the remove cell is taken out.
        /// Any other value gives ChangePasswordTxt and makes sure the remove cell is present. The
        /// Contains checks stop the cell from being removed or added twice, so this can be called
        /// after every change. The connection-type test mirrors the constructor, so the cell is
        /// never added for other types.
        /// </summary>
        void SetupPasswordSection()
        {
            if (string.IsNullOrWhiteSpace(AppData.Security.Password))
            {
                if (AppData.CurrentGroup.ConnType == CurrentGroup_Class.ConnTypes.BT_LAN ||
                    AppData.CurrentGroup.ConnType == CurrentGroup_Class.ConnTypes.BT_Only)
                {
                    if (passwordSection.Contains(removePasswordMenuItemCell))
                    {
                        passwordSection.Remove(removePasswordMenuItemCell);
                    }
                }

                passwordMenuItemCell.Text = AppResources.SetPasswordTxt;

            }
            else
            {
                if (AppData.CurrentGroup.ConnType == CurrentGroup_Class.ConnTypes.BT_LAN ||
                    AppData.CurrentGroup.ConnType == CurrentGroup_Class.ConnTypes.BT_Only)
                {
                    if (!passwordSection.Contains(removePasswordMenuItemCell))
                    {
                        passwordSection.Add(removePasswordMenuItemCell);
                    }
                }

                passwordMenuItemCell.Text = AppResources.ChangePasswordTxt;
            }
        }

        /// <summary>
        /// Asks for the current password and clears the stored value if it matches. Cancelling the
        /// prompt or entering only whitespace ends silently with no alert; a wrong entry shows the
        /// case warning.
        /// </summary>
        async void RemovePasswordMenuItemCell_Tapped(object sender, EventArgs e)
        {
            PromptResult pr = await AuthenticateAdmin();

            if (pr.Ok)
            {
                if (!string.IsNullOrWhiteSpace(pr.Text))
                {
                    // If we have access then proceed with password removal
                    if (DependencyService.Get<IPasswordService>().ValidatePassword(pr.Text,
                        AppData.Security.Password))
                    {
                        // An empty value is what SetupPasswordSection and
                        // PasswordMenuItemCell_Tapped treat as no password.
                        AppData.Security.Password = string.Empty;
                        AppData.SettingsNeedSave = true;
                        // Refreshed before the alert, so the remove cell disappears and the
                        // caption reverts to the set text.
                        SetupPasswordSection();
                        await DisplayAlert(AppResources.RemovePasswordTxt,
                            AppResources.PasswordRemovedTxt,
                            AppResources.OkTxt);
                    }
                    else // Incorrect password
                    {
                        await DisplayAlert(AppResources.IncorrectPasswordTxt,
                                AppResources.PasswordsCaseWarningTxt,
                            AppResources.OkTxt);
                    }
                }
            }
        }

        /// <summary>
        /// Cancelling the admin prompt or entering a blank password ends silently, as in the remove
        /// handler.
        /// </summary>
        async void PasswordMenuItemCell_Tapped(object sender, EventArgs e)
        {
            // If no current password then request new one, otherwise authenticate current administration password.
            if (string.IsNullOrWhiteSpace(AppData.Security.Password))
            {
                await SetNewPassword();
            }
            else
            {
                PromptResult pr = await AuthenticateAdmin();

                if (pr.Ok) 
                { 
                    if (!string.IsNullOrWhiteSpace(pr.Text))
                    {
                        // If we have access then proceed with password change
                        if (DependencyService.Get<IPasswordService>().ValidatePassword(pr.Text,
                            AppData.Security.Password))
                        {
                            await SetNewPassword();
                        }
                        else // Incorrect password
                        {
                            await DisplayAlert(AppResources.IncorrectPasswordTxt,
                                AppResources.PasswordsCaseWarningTxt,
                                AppResources.OkTxt);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the raw prompt result; callers check Ok and blank text themselves and then
        /// validate the text against the stored hash.
        /// </summary>
        async Task<PromptResult> AuthenticateAdmin()
        {
            // Request current password to provide administration access
            return await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    Title = AppResources.EnterAdminPasswordTxt,
                    Text = "",
                    IsCancellable = true,
                    InputType = InputType.Password
                });
        }

        /// <summary>
        /// Runs four steps: first entry, re-entry, a match check, then a confirmation dialog, and
        /// the hash is saved only when all of them pass. Cancelling either prompt or the
        /// confirmation leaves the stored password unchanged and shows no message. A blank first
        /// entry or a mismatch shows an error alert.
        /// </summary>
        async Task SetNewPassword()
        {
            PromptResult newPassword1 = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    Title = AppResources.EnterPasswordTxt,
                    Text = "",
                    IsCancellable = true,
                    InputType = InputType.Password
                });

            if (newPassword1.Ok)
            {
                if (!string.IsNullOrWhiteSpace(newPassword1.Text))
                {
                    PromptResult newPassword2 = await UserDialogs.Instance.PromptAsync(
                        new PromptConfig
                        {
                            Title = AppResources.ReEnterPasswordTxt,
                            Text = "",
                            IsCancellable = true,
                            InputType = InputType.Password
                        });

                    if (newPassword2.Ok)
                    {
                        // An ordinal comparison, so a difference in case or whitespace counts as a
                        // mismatch; a blank re-entry also ends up here as a mismatch.
                        if (newPassword1.Text == newPassword2.Text)
                        {
                            if (await DisplayAlert(AppResources.SetPasswordTxt,
                                    AppResources.ConfirmToSetPasswordTxt,
                                    AppResources.SetPasswordTxt,
                                    AppResources.CancelTxt))
                            {
                                // Only the hash from CreateHash is stored, not the entered text;
                                // ValidatePassword later compares new entries against it.
                                AppData.Security.Password = passwordService.CreateHash(newPassword1.Text);
                                AppData.SettingsNeedSave = true;
                                await DisplayAlert(AppResources.SetPasswordTxt,
                                    AppResources.PasswordSetTxt,
                                    AppResources.OkTxt);
                                // Changes the caption to ChangePasswordTxt and, for the BT_LAN and
                                // BT_Only types, adds the remove cell; this happens only after the
                                // success alert is dismissed.
                                SetupPasswordSection();
                            }
                        }
                        else
                        {
                            await DisplayAlert(AppResources.SetPasswordErrorTxt,
                                AppResources.PasswordsDoNotMatchErrorTxt,
                                AppResources.OkTxt);
                        }
                    }
                }
                else
                {
                    await DisplayAlert(AppResources.SetPasswordErrorTxt,
                        AppResources.PasswordEmptyErrorTxt,
                        AppResources.OkTxt);
                }
            }
        }
    }
}
