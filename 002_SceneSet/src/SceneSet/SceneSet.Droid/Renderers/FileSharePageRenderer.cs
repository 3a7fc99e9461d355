/*
 * Backs up and restores the app's settings, group images and theme images as a single archive on
 * Android. Backup collects the files into an inner zip, hashes that zip with SHA-256, and wraps it
 * with a base64 checksum.txt in an outer ".set" zip that is offered through a share chooser. A
 * restore starts from a pending import URI left on the page or from a document-picker result. It
 * copies the archive locally, verifies the inner zip against its checksum, extracts the entries
 * into the documents folder, prunes group images absent from the backup, and reloads settings and
 * groups. Failures become RestoreError codes mapped to localized messages, with exception text
 * carried in the shared backupRestoreErrorStr field. The two tap handlers require an internet
 * connection, and backup and restore also request storage permission below Android 13.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using Plugin.CurrentActivity;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Internals;
using static Xamarin.Essentials.Permissions;
using SceneSet.PlatformHelpers;
using Java.Lang.Reflect;
using Android.Database;
using Java.IO;
using Android.Views.Accessibility;
using AndroidX.Core.Content;
using System.IO;
using System.Threading.Tasks;
using Plugin.Permissions;
using Java.Net;
using Plugin.Permissions.Abstractions;
using AndroidX.Core.App;
using Android;
using SceneSet.Resx;
using System.IO.Compression;
using System.Security.Cryptography;
using Android.Graphics;
using Xamarin.Essentials;
using Android.OS.Storage;
using Build = Android.OS.Build;
using Environment = Android.OS.Environment;

[assembly: ExportRenderer(typeof(SceneSet.FileSharePage), typeof(SceneSet.Droid.FileSharePageRenderer))]

namespace SceneSet.Droid
{
    /// <summary>
    /// Hooks the page's backup and restore cells and runs the file work itself, reporting outcomes
    /// back through page methods.
    /// </summary>
    public class FileSharePageRenderer : PageRenderer
    {
        /// <summary>
        /// Set in OnElementChanged and used by every handler for dialogs and callbacks.
        /// </summary>
        FileSharePage page;
        Context myContext;
        /// <summary>
        /// NoError means success; each other value maps to one message in Restore.
        /// </summary>
        enum RestoreError
        {
            NoError,
            Restore_ChecksumFailed,
            Restore_MissingChecksum,
            Restore_MissingZipFile,
            Restore_MissingSettingsFile,
            Restore_Exception
        }
        /// <summary>
        /// Last exception message from backup or restore, appended to the software-exception text
        /// shown to the user.
        /// </summary>
        string backupRestoreErrorStr;

        public FileSharePageRenderer(Context context) : base(context)
        {
            myContext = context;
        }

        /// <summary>
        /// Besides wiring the tap handlers, this also runs a restore when the page was opened to
        /// import a file.
        /// </summary>
        protected async override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            page = e.NewElement as FileSharePage;
            
            page.backupMenuItemCell.Tapped += ExportDocPickerBtn_Clicked;
            page.restoreMenuItemCell.Tapped += ImportDocPickerBtn_Clicked;

            // Check if this page load is the result of loading from an intent file
            if (!string.IsNullOrWhiteSpace(FileSharePage.importFileUri))
            {
                string uri = FileSharePage.importFileUri;
                // Cleared before awaiting so a later OnElementChanged does not run the same import
                // again.
                FileSharePage.importFileUri = string.Empty;
                await Restore(uri);
            }
        }

        async Task Restore(string uri)
        {
            if (page != null)
            {
                // If the user declines the confirmation, nothing is extracted or changed.
                if (await page.ConfirmImport())
                {
                    // Attempt restore
                    RestoreError restoreStatus = await RestoreBackup(uri);

                    if (restoreStatus == RestoreError.NoError)
                    {
                        await page.ImportConfirmed();
                    }
                    else
                    {
                        string errStr = string.Empty;
                        // NoError never reaches this switch. A storage permission refusal inside
                        // RestoreBackup also arrives here as Restore_Exception.
                        switch (restoreStatus)
                        {
                            case RestoreError.Restore_ChecksumFailed:
                                errStr = AppResources.SetFileChecksumErrorTxt;
                                break;
                            case RestoreError.Restore_MissingChecksum:
                                errStr = AppResources.SetFileChecksumMissingTxt;
                                break;
                            case RestoreError.Restore_MissingSettingsFile:
                                errStr = AppResources.SettingsDataMissingTxt;
                                break;
                            case RestoreError.Restore_MissingZipFile:
                                errStr = AppResources.CompressedDataMissingTxt;
                                break;
                            case RestoreError.Restore_Exception:
                                errStr = AppResources.SoftwareExceptionTxt + " : " + backupRestoreErrorStr;
                                break;
                        }
                        await page.ImportExportError(AppResources.ImportFailedTxt, errStr);
                    }
                }
            }
        }

        /// <summary>
        /// Requires internet access and storage permission, then builds a backup that includes
        /// themes and offers it to other apps.
        /// </summary>
        async void ExportDocPickerBtn_Clicked(object sender, EventArgs e)
        {
            if (isOnline())
            {
                if (!await GetFilePermissions())
                {
                    return;
                }

                string[] results = CreateBackup(true);

                // A null result means CreateBackup failed, and its exception text is already in
                // backupRestoreErrorStr.
                if (results != null)
                {
                    try
                    {
                        Android.OS.StrictMode.SetVmPolicy(new Android.OS.StrictMode.VmPolicy.Builder().Build());
                        Java.IO.File mediaFile = new Java.IO.File(results[0]);
                        // The share target receives a content URI from the FileProvider rather
                        // than a raw path, and it gets read access through the grant and the
                        // intent flag.
                        Android.Net.Uri uriforFile = FileProvider.GetUriForFile(Context, "com.elvotra.lumo.fileprovider", mediaFile);
                        Android.App.Application.Context.GrantUriPermission("*", uriforFile, Android.Content.ActivityFlags.GrantReadUriPermission);

                        var shareIntent = new Android.Content.Intent(Android.Content.Intent.ActionSend);

                        shareIntent.PutExtra(Android.Content.Intent.ExtraStream, uriforFile);
                        shareIntent.PutExtra(Android.Content.Intent.ExtraEmail, "");
                        shareIntent.SetType("application/zip");
                        shareIntent.SetFlags(Android.Content.ActivityFlags.GrantReadUriPermission);
                        myContext.StartActivity(Android.Content.Intent.CreateChooser(shareIntent, AppResources.ChooseAppTxt));
                    }
                    catch (System.Exception ex)
                    {
                        // Only failures while sharing land here; the backup file itself stays in
                        // Documents.
                        backupRestoreErrorStr = ex.Message;
                        await page.ImportExportError(AppResources.ExportFailedTxt,
                            AppResources.SoftwareExceptionTxt + " : " + backupRestoreErrorStr);
                    }
                }
                else
                {
                    await page.ImportExportError(AppResources.ExportFailedTxt,
                        AppResources.SoftwareExceptionTxt + " : " + backupRestoreErrorStr);
                }
            }
            else
            {
                page.NoNetwork();
            }
        }

        void ImportDocPickerBtn_Clicked(object sender, EventArgs e)
        {
            if (isOnline())
            {
                // Create intent to get appropriate docs and start it off
                Intent intent = new Intent(Intent.ActionGetContent);
                intent.SetType("application/*");
                intent.AddCategory(Intent.CategoryOpenable);
                Intent chooser = Intent.CreateChooser(intent, AppResources.RestoreSettingsTxt);

                // Note the Xamarin.Essentials call to "StartActivity" fails to return to our app after the child 
                // app has completed, hence the hard coding of the start activity command

                ((MainActivity)Context).StartActivity(chooser, OnActivityResult);
            }
            else
            {
                page.NoNetwork();
            }
        }

        /// <summary>
        /// A cancelled picker, or a result with no data URI, does nothing.
        /// </summary>
        async void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            if (data != null)
            {
                int result = data.GetIntExtra("result", 1);

                // A successful selection returns Result.Ok (-1)
                if (resultCode == Result.Ok && data.Data != null)
                {
                    // Get the file that has been selected
                    string uri = data.DataString;

                    await Restore(uri);
                }
            }
        }

        // Function to create a backup zip file and return the full zip filename.
        // Function returns a string array of 2 entries. The first entry is the full
        // path and filename to the backup file created. The second entry is the base filename
        // of this file used for sharing / emailing.
        public string[] CreateBackup(bool backupThemes)
        {
            // Every name in fileEntries is a bare file name relative to docPath, so the archive is
            // flat and restore writes the entries back by name.
            FileService fileService = new FileService();
            bool opSuccessful = true;
            List<string> fileEntries = new List<string>();
            string fName = null, outFile = null, dupeFile = null;
            string docPath = fileService.GetDocPath();
            // Reset so a stale message from an earlier run is not reported.
            backupRestoreErrorStr = string.Empty;

            // Create a Documents directory to put the finished backup
            if (!System.IO.Directory.Exists(System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory + "/", "Documents")))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory + "/", "Documents"));
            }

            // Either settings file is included only if present, so a backup may hold one, both or
            // neither.
            if (System.IO.File.Exists(System.IO.Path.Combine(docPath, "SceneSetSettings.json")))
            {
                fileEntries.Add("SceneSetSettings.json");
            }

            if (System.IO.File.Exists(System.IO.Path.Combine(docPath, "SceneSetSettingsIll.json")))
            {
                fileEntries.Add("SceneSetSettingsIll.json");
            }

            // Up to three images per group, full, thumbnail and gradient, each added only if it
            // exists.
            foreach (GroupPage groupPage in AppData.GroupPages)
            {
                // Add group images
                fName = (groupPage.ID).ToString() + ".jpg";
                if (System.IO.File.Exists(System.IO.Path.Combine(docPath, fName)))
                {
                    fileEntries.Add(fName);
                }
                fName = (groupPage.ID).ToString() + "_thumb.jpg";
                if (System.IO.File.Exists(System.IO.Path.Combine(docPath, fName)))
                {
                    fileEntries.Add(fName);
                }
                fName = (groupPage.ID).ToString() + "_grad.jpg";
                if (System.IO.File.Exists(System.IO.Path.Combine(docPath, fName)))
                {
                    fileEntries.Add(fName);
                }
            }

            // If selected also backup themes
            if (backupThemes)
            {
                if (fileService.FileExists("SceneSetThemes.json"))
                {
                    fileEntries.Add("SceneSetThemes.json");
                }

                List<string> themeGradFiles = System.IO.Directory.EnumerateFiles(docPath, "*_themeGrad.jpg", System.IO.SearchOption.TopDirectoryOnly).ToList();
                foreach (string themeGradFile in themeGradFiles)
                {
                    // Keeps only the part after the last slash, e.g. ".../7_themeGrad.jpg" becomes
                    // "7_themeGrad.jpg".
                    string baseFName = themeGradFile.Substring(themeGradFile.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
                    fileEntries.Add(baseFName);
                }
            }

            // Check if the file has a unique filename. Add a (1) (2) etc. to the filename if needed
            try
            {
                // Picks the first free numbered name for today's date, "(1)" on the first backup
                // and "(2)" if that already exists.
                int id = 0;
                do
                {
                    id += 1;
                    fName = $"{DateTime.Now.ToString("dd-MMMM-yyyy")}({id.ToString()})-SceneSet.set";
                    outFile = System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory + "/", "Documents", fName);

                } while (System.IO.File.Exists(outFile));

                // The inner archive is built beside the output in Documents and is deleted at the
                // end.
                dupeFile = System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory + "/", "Documents", "temp.zip");

                // Create the temp settings file
                using (FileStream zipToOpen = new FileStream(dupeFile, FileMode.OpenOrCreate))
                {
                    using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
                    {
                        foreach (string file in fileEntries)
                        {
                            if (file == "SceneSetSettings.json" || file == "SceneSetSettingsIll.json" || file == "SceneSetThemes.json")
                            {
                                archive.CreateEntryFromFile(System.IO.Path.Combine(docPath, file), file, CompressionLevel.Optimal);
                            }
                            else
                            {
                                archive.CreateEntryFromFile(System.IO.Path.Combine(docPath, file), file, CompressionLevel.Optimal);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The result is null on this path even if outFile was already named.
                opSuccessful = false;
                backupRestoreErrorStr = ex.Message;
            }

            if (opSuccessful && outFile != null)
            {
                // Compute a checksum and save to side of file
                byte[] checksum;
                // Hashing runs only after the using blocks above have closed the inner zip, so the
                // hash covers the complete file on disk.
                using (SHA256 sha256 = SHA256.Create())
                using (FileStream hashStream = GetFileStream(dupeFile))
                {
                    checksum = sha256.ComputeHash(hashStream);
                }
                try
                {
                    // Create the final compressed version and add the hash in the zip
                    using (FileStream zipToOpen = new FileStream(outFile, FileMode.OpenOrCreate))
                    {
                        using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
                        {
                            // The inner zip goes into the outer archive without compression.
                            // Restore hashes the extracted copy and compares the result with
                            // checksum.txt.
                            archive.CreateEntryFromFile(dupeFile, "temp.zip", CompressionLevel.NoCompression);
                            using (Stream entryStream = archive.CreateEntry("checksum.txt").Open())
                            using (StreamWriter streamWriter = new StreamWriter(entryStream))
                            {
                                // Stored as base64 text; RestoreBackup compares this string with
                                // the base64 SHA-256 of the extracted temp.zip.
                                streamWriter.Write(Convert.ToBase64String(checksum));
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    opSuccessful = false;
                    backupRestoreErrorStr = ex.Message;
                }
            }

            // Remove temporary file
            if (System.IO.File.Exists(dupeFile))
            {
                // Runs on success and failure alike; if dupeFile was never assigned, File.Exists
                // returns false for null and nothing is deleted.
                System.IO.File.Delete(dupeFile);
            }

            if (opSuccessful)
            {
                return new string[] { outFile, fName };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Opens read-only while allowing other handles to read and write the same file.
        /// </summary>
        static FileStream GetFileStream(string pathName)
        {
            return new FileStream(pathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// Turns an outer archive URI into restored files and settings, returning the first failure
        /// met. Temporary files are removed at the end either way.
        /// </summary>
        async Task<RestoreError> RestoreBackup(string zipFileName)
        {
            // Returns before backupRestoreErrorStr is reset.
            if (!await GetFilePermissions())
            {
                return RestoreError.Restore_Exception;
            }

            FileService fileService = new FileService();
            string docPath = fileService.GetDocPath();
            List<string> extractedfileEntries = new List<string>();
            // Local copy target for picker content, placed in the app's personal folder.
            string outFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "incoming.zip");
            RestoreError retStat = RestoreError.NoError;
            backupRestoreErrorStr = string.Empty;

            try
            {
                // Content URIs from the picker cannot be opened as paths, so the stream is copied
                // to incoming.zip first.
                if (zipFileName.StartsWith("content://"))
                {
                    // Need to copy from file picker to local disk file
                    Stream s = (Context as MainActivity).ContentResolver.OpenInputStream(Android.Net.Uri.Parse(zipFileName));
                    FileStream localFile = System.IO.File.Create(outFile);
                    s.CopyTo(localFile);
                    localFile.Close();
                    zipFileName = outFile;
                }
                else
                {
                    zipFileName = Android.Net.Uri.Parse(zipFileName).Path;
                }

                // Extract the inner temp file, use alternative method not requiring Directory.Exists() as security rights can block this under Android 13
                bool foundSettingsStandard = false, foundSettingsIll = false;

                // Only temp.zip and checksum.txt are taken from the outer archive, overwriting any
                // earlier copies in docPath.
                using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(zipFileName))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.FullName == "temp.zip")
                        {
                            entry.ExtractToFile(System.IO.Path.Combine(docPath, entry.FullName), true);
                        }
                        else if (entry.FullName == "checksum.txt")
                        {
                            entry.ExtractToFile(System.IO.Path.Combine(docPath, entry.FullName), true);
                        }
                    }
                }

                // The checks run in order: missing inner zip, then missing checksum, then a hash
                // mismatch. Only the first failure is reported.
                if (!fileService.FileExists("temp.zip"))
                {
                    retStat = RestoreError.Restore_MissingZipFile;
                }
                else if (!fileService.FileExists("checksum.txt"))
                {
                    retStat = RestoreError.Restore_MissingChecksum;
                }
                else if (fileService.LoadText("checksum.txt") != Convert.ToBase64String(SHA256.HashData(System.IO.File.ReadAllBytes(System.IO.Path.Combine(docPath, "temp.zip")))))
                {
                    // Any change to the inner zip bytes changes the SHA-256, so a mismatch stops
                    // the restore before anything is extracted from it.
                    retStat = RestoreError.Restore_ChecksumFailed;
                }
                else
                {
                    // Extract the  inner zip file
                    using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(System.IO.Path.Combine(docPath, "temp.zip")))
                    {
                        // Every entry name is recorded, including those the path check skips, and
                        // the list later decides which group images survive.
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            extractedfileEntries.Add(entry.FullName);

                            // The two settings files are always extracted and flagged, since their
                            // presence decides whether the restore proceeds.
                            if (entry.FullName == "SceneSetSettings.json" || entry.FullName == "SceneSetSettingsIll.json")
                            {
                                entry.ExtractToFile(System.IO.Path.Combine(docPath, entry.FullName), true);
                                if (entry.FullName == "SceneSetSettings.json")
                                {
                                    foundSettingsStandard = true;
                                }
                                else if (entry.FullName == "SceneSetSettingsIll.json")
                                {
                                    foundSettingsIll = true;
                                }
                            }
                            else
                            {
                                // Only extract entries whose path stays inside the documents folder
                                string entryPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(docPath, entry.FullName));
                                if (entryPath.StartsWith(System.IO.Path.GetFullPath(docPath) + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal))
                                {
                                    entry.ExtractToFile(entryPath, true);
                                }
                            }
                        }

                        // If we have a settings file then proceed with the restore
                        if (foundSettingsStandard || foundSettingsIll)
                        {
                            // Remove all group image files that we do not need
                            foreach (GroupPage groupPage in AppData.GroupPages)
                            {
                                // remove group images
                                string fName = (groupPage.ID).ToString() + ".jpg";
                                // Runs over the groups loaded before the restore. Each group image
                                // not named in the backup is deleted, so only images from the
                                // backup remain.
                                if (!extractedfileEntries.Contains(fName) && fileService.ImgExists(fName))
                                {
                                    fileService.DeleteImg(fName);
                                }

                                fName = (groupPage.ID).ToString() + "_thumb.jpg";
                                if (!extractedfileEntries.Contains(fName) && fileService.ImgExists(fName))
                                {
                                    fileService.DeleteImg(fName);
                                }

                                fName = (groupPage.ID).ToString() + "_grad.jpg";
                                if (!extractedfileEntries.Contains(fName) && fileService.ImgExists(fName))
                                {
                                    fileService.DeleteImg(fName);
                                }
                            }

                            // The in-memory groups are dropped so that ReadGroupPages rebuilds
                            // them from the restored files.
                            AppData.GroupPages.Clear();
                            AppData.CurrentGroup = null;
                            Settings.UpdateSettings();

                            // The current connection type is kept if its settings file came back.
                            // Otherwise it switches to the other type. If it is neither, the
                            // standard file is preferred when present.
                            if (Settings.Connection == Settings.ConnectionType.ObdaLio)
                            {
                                // Switch connection type if the restore holds no standard settings file
                                if (!foundSettingsStandard)
                                {
                                    Settings.Connection = Settings.ConnectionType.Pelredex;
                                }
                            }
                            else if (Settings.Connection == Settings.ConnectionType.Pelredex)
                            {
                                // Switch connection type if the restore holds no ill settings file
                                if (!foundSettingsIll)
                                {
                                    Settings.Connection = Settings.ConnectionType.ObdaLio;
                                }
                            }
                            else
                            {
                                // Otherwise prefer the standard settings file
                                if (foundSettingsStandard)
                                {
                                    Settings.Connection = Settings.ConnectionType.ObdaLio;
                                }
                                else
                                {
                                    Settings.Connection = Settings.ConnectionType.Pelredex;
                                }
                            }

                            // Reloads groups only after settings and connection type are set.
                            AppData.ReadGroupPages();
                        }
                        else
                        {
                            // Non-settings entries are extracted before this point, so their files
                            // remain in docPath.
                            retStat = RestoreError.Restore_MissingSettingsFile;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any I/O, zip or hashing exception ends the restore here, and the cleanup below
                // still runs.
                retStat = RestoreError.Restore_Exception;
                backupRestoreErrorStr = ex.Message;
            }

            // Cleanup
            if (fileService.FileExists("temp.zip"))
            {
                // Cleanup runs after success and every failure, since exceptions are caught above.
                fileService.DeleteText("temp.zip");
            }
            if (fileService.FileExists("checksum.txt"))
            {
                fileService.DeleteText("checksum.txt");
            }
            if (fileService.FileExists(outFile))
            {
                fileService.DeleteText(outFile);
            }

            return retStat;
        }
        /// <summary>
        /// True only when Xamarin.Essentials reports full internet access; local-only or
        /// constrained access counts as offline.
        /// </summary>
        public bool isOnline()
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false if storage permission is refused or the request throws.
        /// </summary>
        private async Task<bool> GetFilePermissions()
        {
            bool permissionGranted = false;

            // On Android 13 and later no storage permission is requested and access is assumed.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu)
            {
                try
                {
                    var status = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();

                    if (status != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                    {
                        // When Android advises a rationale, the page shows an explanation before
                        // the second request.
                        if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Plugin.Permissions.Abstractions.Permission.Storage))
                        {
                            await page.ImportExportError("File access required", "SceneSet requires permission to access external files");
                        }

                        // The permission is requested at most twice per call.
                        status = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
                    }

                    if (status == Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                    {
                        permissionGranted = true;
                    }
                }
                catch (System.Exception)
                {
                    //Something went wrong
                }
            }
            else
            {
                permissionGranted = true;
            }
            return permissionGranted;
        }
    }
}
