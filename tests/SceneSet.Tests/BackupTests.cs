/*
 * End-to-end tests of settings backup and restore, driven through PhoneDriver against a router on
 * loopback. The RouterBackup fixture runs once for the class. It starts a router with workgroup
 * Office and takes a new phone through consent, Wi-Fi and the router choice. It then adds the page
 * Salon, opens the colours page and backs up, keeping the page rows, the shared .set path and a
 * copy of the archive. Each test then starts a phone on that home, or on a new one, and restores
 * the copy, checks that bad files are refused, or opens the copy from outside the app.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ObdaLioRouter;
using Xunit;

namespace SceneSet.Tests
{
    /// <summary>
    /// A router on loopback and a phone in router mode with two pages, "Groupe: 1" and "Salon", backed up through the app.
    /// Backup and restore are for the router and panel settings: a Demo backup holds no settings file.
    /// </summary>
    public sealed class RouterBackup : IDisposable
    {
        /// <summary>
        /// The options are parsed as command-line arguments. The workgroup Office is what the phone
        /// later waits for and taps.
        /// </summary>
        readonly RouterStandIn router = new RouterStandIn(RouterOptions.Parse(new[] { "--workgroup", "Office", "--serial", "222222" }));

        /// <summary>
        /// One home shared by every test in the class, since the fixture is built once.
        /// </summary>
        public string Home { get; } = PhoneDriver.NewHome();
        /// <summary>
        /// Holds the backup copy and the files made by the refusal test. Dispose deletes it.
        /// </summary>
        public string Files { get; } = Directory.CreateTempSubdirectory("sceneset-files-").FullName;
        public string Pages { get; }
        public string Shared { get; }
        // a copy outside the phone's storage roots: the picker hands it back as a file:// Uri
        public string Backup { get; }

        public RouterBackup()
        {
            // The router starts before the phone so the phone can hear Office when it lists
            // routers.
            router.Start();
            // The phone is disposed at the end of this block. Each test then starts its own
            // PhoneDriver on Home, which already holds the two pages.
            using (var phone = new PhoneDriver(Home))
            {
                phone.Tap("Accepter");
                phone.Tap("Wi-Fi");
                phone.WaitFor("Office");
                phone.Tap("Office");
                BackupTests.AddPage(phone, "Salon");
                Pages = BackupTests.PageRows(phone);
                // The default page comes first and the added page second. Each row shows its image
                // file in brackets before the name, which later tests match on.
                Assert.Matches(@"\| Groupe: 1\n.*\| Salon$", Pages);
                // the colours page makes the themes' gradient images
                phone.Tap("menu.png");
                phone.Do("answer Modifier cette page");
                phone.Tap("Couleurs d'arrière-plan");
                phone.Do("back");
                phone.Do("back");
                phone.Tap("menu.png");
                phone.Do("answer Sauvegarder & Partager");
                phone.Tap("Sauvegarder les paramètres");
                // Shared is the archive path taken from the share notice. If the notice is absent
                // it is empty, and the File.Copy below fails the fixture.
                Shared = Regex.Match(phone.Screen, @"notice: share: (.+) \(application/zip\)").Groups[1].Value;
            }
            Backup = Path.Combine(Files, "sauvegarde.set");
            File.Copy(Shared, Backup);
        }

        public void Dispose()
        {
            // The router is disposed and the Files folder removed. Home is left in place.
            router.Dispose();
            Directory.Delete(Files, true);
        }
    }

    [Collection("Sockets")]
    public class BackupTests : IClassFixture<RouterBackup>
    {
        /// <summary>
        /// All tests share the fixture's Home. Those that add a page on it restore the backup
        /// before they end, so Pages still describes that home.
        /// </summary>
        readonly RouterBackup fx;

        public BackupTests(RouterBackup fx)
        {
            this.fx = fx;
        }

        internal static void AddPage(PhoneDriver phone, string name)
        {
            phone.Tap("menu.png");
            phone.Do("answer Ajouter une nouvelle page");
            // Number locates the empty entry on screen, so the name is typed into that field.
            phone.Do($"type {phone.Number("entry: ''")} {name}");
            phone.Do("back");
        }

        // the page list of the control page (▲ slides it in): image files and names
        internal static string PageRows(PhoneDriver phone)
        {
            // The ▲ tap is skipped when rows are already on screen.
            if (!phone.Screen.Contains("row: ("))
                phone.Tap("▲");
            // Each row is cut to start at "row:" and the rows are joined with newlines. The
            // fixture's regex and the later equality checks depend on this shape.
            return string.Join("\n", phone.Screen.Split('\n').Where(l => l.Contains("row: (")).Select(l => l.Substring(l.IndexOf("row:")).Trim()));
        }

        /// <summary>
        /// The app's data folder inside a phone home, where SceneSetSettings.json and the page
        /// images are kept.
        /// </summary>
        static string Data(string home) => Path.Combine(home, ".config");

        // picks the file on the restore page and confirms; returns the alert that ends it
        static string Restore(PhoneDriver phone, string file)
        {
            phone.Tap("Restaurer les paramètres");
            // The file picker and then the confirmation alert must both appear before Importer is
            // answered.
            Assert.Contains("dialog: [file] Restaurer les paramètres", phone.Screen);
            phone.Do("answer " + file);
            Assert.Contains("dialog: [alert] Valider l'importation des paramètres ?", phone.Screen);
            return phone.Do("answer Importer");
        }

        [Fact]
        public void BackupWritesTheSetArchiveUnderDocumentsAndSharesIt()
        {
            // The file goes to sdcard/Documents in the phone's home. Its name is two digits, a
            // word and four digits, then (1)-SceneSet.set.
            Assert.Matches(@"^" + Regex.Escape(Path.Combine(fx.Home, "sdcard", "Documents")) + @"/\d\d-\w+-\d{4}\(1\)-SceneSet\.set$", fx.Shared);
            // A .set is a zip holding checksum.txt and temp.zip, the inner archive with the
            // settings and images.
            using (var set = ZipFile.OpenRead(fx.Shared))
            using (var inner = new ZipArchive(set.GetEntry("temp.zip").Open()))
            {
                Assert.NotNull(set.GetEntry("checksum.txt"));
                var names = inner.Entries.Select(e => e.FullName).ToList();
                Assert.Contains("SceneSetSettings.json", names);
                // The gradient image of every page listed in the rows must be in the inner
                // archive.
                foreach (Match image in Regex.Matches(fx.Pages, @"\((\d+_grad\.jpg)\)"))
                    Assert.Contains(image.Groups[1].Value, names);
                // There must be exactly five theme gradient images, made when the fixture opened
                // the colours page.
                Assert.Equal(5, names.Count(n => Regex.IsMatch(n, @"^\d+_themeGrad\.jpg$")));
            }
        }

        [Fact]
        public void RestoreReplacesTheCurrentPagesAndImagesWithThoseOfTheFile()
        {
            using (var phone = new PhoneDriver(fx.Home))
            {
                AddPage(phone, "Cuisine");
                // The new page's image is located from its row and must exist on disk before the
                // restore.
                string image = Regex.Match(PageRows(phone), @"\((\d+_grad\.jpg)\)[^\n]*\| Cuisine").Groups[1].Value;
                Assert.True(File.Exists(Path.Combine(Data(fx.Home), image)));
                phone.Tap("menu.png");
                phone.Do("answer Sauvegarder & Partager");

                Assert.Contains("dialog: [alert] Succès! - Paramètres importés!", Restore(phone, fx.Backup));
                phone.Do("answer OK");
                Assert.Contains("(MainPage)", phone.Screen);
                Assert.Equal(fx.Pages, PageRows(phone));
                // A restore also deletes the images of pages that are not in the backup.
                Assert.False(File.Exists(Path.Combine(Data(fx.Home), image)));
            }
        }

        [Fact]
        public void RestoreRefusesAFileThatIsNotASceneSetBackup()
        {
            // Three inputs that must be refused: plain text, a zip with no temp.zip, and a .set
            // whose inner zip has no settings file.
            string text = Path.Combine(fx.Files, "notes.txt"), zip = Path.Combine(fx.Files, "photos.zip"), empty = Path.Combine(fx.Files, "vide.set");
            File.WriteAllText(text, "pas une sauvegarde");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                archive.CreateEntry("photo.jpg");
            // a .set without settings, as a backup made in Demo mode is (with its checksum)
            var temp = new MemoryStream();
            using (var inner = new ZipArchive(temp, ZipArchiveMode.Create, true))
                inner.CreateEntry("lisezmoi.txt");
            using (var archive = ZipFile.Open(empty, ZipArchiveMode.Create))
            {
                using (var entry = archive.CreateEntry("temp.zip").Open())
                    entry.Write(temp.ToArray());
                using (var checksum = new StreamWriter(archive.CreateEntry("checksum.txt").Open()))
                    checksum.Write(Convert.ToBase64String(SHA256.HashData(temp.ToArray())));
            }

            using (var phone = new PhoneDriver(fx.Home))
            {
                phone.Tap("menu.png");
                phone.Do("answer Sauvegarder & Partager");
                // Each file ends with its own failure message, and OK closes it before the next
                // file is tried.
                foreach (var (file, message) in new[] { (text, "Exception logiciel : "), (zip, "données compressées manquantes !"), (empty, "paramètres données manquantes !") })
                {
                    Assert.Contains("dialog: [alert] L'importation a échouée - " + message, Restore(phone, file));
                    phone.Do("answer OK");
                }
                phone.Do("back");
                // After the three failed imports, the pages must be exactly those of the fixture.
                Assert.Equal(fx.Pages, PageRows(phone));
            }
        }

        [Fact]
        public void OpeningASetFileTakesItToTheRestorePage()
        {
            // The phone starts on the fixture's home with --open and the backup path.
            using (var phone = new PhoneDriver(fx.Home, null, "--open", fx.Backup))
            {
                // straight to the restore page, no picker: the opened file is the one to restore
                Assert.Contains("(FileSharePage)", phone.Screen);
                Assert.Contains("dialog: [alert] Valider l'importation des paramètres ?", phone.Screen);
                phone.Do("answer Importer");
                phone.Do("answer OK");
                Assert.Equal(fx.Pages, PageRows(phone));
            }
        }

        [Fact]
        public void OpeningASetFileOnTheFirstStart_TakesItToTheRestorePageOnceConnected()
        {
            // With no home given, the phone starts fresh, and the opened file waits until a router
            // is chosen.
            using (var phone = new PhoneDriver(null, null, "--open", fx.Backup))
            {
                phone.Tap("Accepter");
                phone.Tap("Wi-Fi");
                phone.WaitFor("Office");
                phone.Tap("Office");
                // WaitFor is used because the restore page appears only after the phone connects.
                phone.WaitFor("(FileSharePage)");
                Assert.Contains("dialog: [alert] Valider l'importation des paramètres ?", phone.Screen);
                phone.Do("answer Importer");
                phone.Do("answer OK");
                Assert.Equal(fx.Pages, PageRows(phone));
            }
        }

        [Fact]
        public void SettingsLeftInTheOldFolderAreKeptWhenTheDataFolderHasItsOwn()
        {
            // Settings exist both in the old Documents folder and in the data folder. Starting and
            // stopping the phone must not delete the old file.
            string home = PhoneDriver.NewHome(), old = Path.Combine(home, "Documents", "SceneSetSettings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            File.WriteAllText(old, "{}");
            Directory.CreateDirectory(Data(home));
            File.WriteAllText(Path.Combine(Data(home), "SceneSetSettings.json"), "{}");
            // The block is empty: the phone is only started and then disposed.
            using (new PhoneDriver(home))
            {
            }
            Assert.True(File.Exists(old));
        }

        [Fact]
        public void ImportFromTheConnectionChoiceGivesBackTheSamePagesInAFreshDataFolder()
        {
            string home;
            // A new home with no router: import is offered on the connection choice screen.
            using (var phone = new PhoneDriver())
            {
                home = phone.Home;
                phone.Tap("Accepter");
                phone.Tap("Importer une configuration");
                Assert.Contains("dialog: [alert] Veuillez noter", phone.Screen);
                phone.Do("answer OK");

                Assert.Contains("dialog: [alert] Succès! - Paramètres importés!", Restore(phone, fx.Backup));
                phone.Do("answer OK");
                Assert.Equal(fx.Pages, PageRows(phone));
            }
            // The images must be in the new home's data folder, and a second start on that home
            // must read the same pages back.
            foreach (Match image in Regex.Matches(fx.Pages, @"\((\d+_grad\.jpg)\)"))
                Assert.True(File.Exists(Path.Combine(Data(home), image.Groups[1].Value)));
            using (var phone = new PhoneDriver(home))
                Assert.Equal(fx.Pages, PageRows(phone));
        }
    }
}
