/*
 * These tests drive the app through PhoneDriver, which taps controls by their text, sends text
 * commands and reads the screen as text, with page names in parentheses and "button:" or "label:"
 * entries. Disposing a driver and opening a new one on the same home folder stands for a restart,
 * so what the first run saved is checked by the second. MigrationTests write old settings files
 * into a fresh home before the first start and read the files back afterwards to see what the
 * start changed.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SceneSet.Tests
{
    /// <summary>The first start, the demo, About, and going back to the connection choice.</summary>
    public class StartTests
    {
        /// <summary>
        /// Accepts the EULA and picks the demo, the same way a user would on a first start; home
        /// goes unchanged to PhoneDriver, so a caller can reuse a folder from an earlier run.
        /// </summary>
        static PhoneDriver StartDemo(string home = null)
        {
            var phone = new PhoneDriver(home);
            phone.Tap("Accepter");
            phone.Tap("Mode DÉMO");
            return phone;
        }

        [Fact]
        public void FirstStartShowsTheEulaUntilItIsAccepted()
        {
            string home;
            using (var phone = new PhoneDriver())
            {
                home = phone.Home;
                Assert.Contains("(EULAPage)", phone.Screen);
                phone.Tap("Voir le EULA");
                Assert.Contains("(TextPage)", phone.Screen);
                Assert.Contains("Contrat de licence utilisateur final", phone.Screen);
                phone.Do("back");
                phone.Do("back");
                Assert.Contains("(EULAPage)", phone.Screen);
                phone.Tap("Accepter");
                Assert.Contains("(ChooseConnection)", phone.Screen);
            }
            // Same home, new driver: the acceptance must have been saved, because this start skips
            // the EULA page.
            using (var phone = new PhoneDriver(home))
                Assert.Contains("(ChooseConnection)", phone.Screen);
        }

        [Fact]
        public void DemoOpensItsDefaultPageAndTheNextStartGoesStraightToIt()
        {
            string home;
            using (var phone = StartDemo())
            {
                home = phone.Home;
                Assert.Contains("(MainPage)", phone.Screen);
                foreach (var button in new[] { "Scénario 1.1", "Scénario 1.2", "Scénario 1.3", "Scénario 1.4", "Off", "△", "▽" })
                    Assert.Contains("button: " + button, phone.Screen);
                Assert.Contains("Groupe de démonstration", phone.Screen);

                // the demo lights the pressed scene button itself
                phone.Tap("Scénario 1.3");
                // The colour in parentheses is what tells the pressed scene apart from the others,
                // so these asserts show the demo changed both buttons.
                Assert.Contains("button: Scénario 1.3 (#BFFFFFFF)", phone.Screen);
                Assert.Contains("button: Scénario 1.1 (#3FFFFFFF)", phone.Screen);
                // The hold command takes the number the driver gives the △ button rather than its
                // label.
                phone.Do($"hold {phone.Number("△")} 1");
                phone.Tap("Off");
            }
            // The restart on the same home opens MainPage directly, so choosing the demo was saved
            // as the connection.
            using (var phone = new PhoneDriver(home))
            {
                Assert.Contains("(MainPage)", phone.Screen);
                Assert.Contains("button: Scénario 1.1", phone.Screen);
            }
        }

        [Fact]
        public void AboutShowsTheAppVersionAndOpensLicencesAndHistory()
        {
            using (var phone = StartDemo())
            {
                phone.Tap("menu.png");
                // The menu puts up a choice, and "answer" picks one entry of it by its text.
                phone.Do("answer À propos de SceneSet");
                Assert.Contains("(AboutPage)", phone.Screen);
                Assert.Contains("SceneSet v1.0", phone.Screen);
                phone.Tap("Voir les concessions de licence");
                Assert.Contains("Newtonsoft.Json", phone.Screen);
                phone.Do("back");
                phone.Tap("Voir historique");
                Assert.Contains("1.0", phone.Screen);
                Assert.Contains("(TextPage)", phone.Screen);
            }
        }

        [Fact]
        public void ChooseConnectionFromTheMenuGoesBackToTheChoice()
        {
            using (var phone = StartDemo())
            {
                phone.Tap("menu.png");
                phone.Do("answer Choisissez votre connexion");
                Assert.Contains("(ChooseConnection)", phone.Screen);
                phone.Tap("Mode DÉMO");
                Assert.Contains("(MainPage)", phone.Screen);
            }
        }
    
    }

    /// <summary>The start moves version 1 settings (kept by Plugin.Settings) into the current settings file.</summary>
    [Collection("Sockets")]
    public class MigrationTests
    {
        /// <summary>
        /// The start reads the old keys, saves the group as a page in the new settings file and
        /// removes the moved keys. Because PropertyStore.json already holds a connection, the start
        /// goes straight to MainPage.
        /// </summary>
        [Fact]
        public void VersionOneSettingsBecomeAPageOfTheCurrentVersion()
        {
            var home = PhoneDriver.NewHome();
            Directory.CreateDirectory(Path.Combine(home, "files"));
            File.WriteAllText(Path.Combine(home, "files", "Settings.json"),
                "{\"FriendlyGroupNameKey\":\"Office\",\"GroupNumberKey\":\"7\",\"TermsAcceptedKey\":true,\"Scene1NameKey\":\"Bright\"}");
            File.WriteAllText(Path.Combine(home, "files", "PropertyStore.json"), "{\"ConnectionKey\":\"ObdaLio\"}");
            using (var phone = new PhoneDriver(home))
            {
                Assert.Contains("(MainPage)", phone.Screen);
                Assert.Contains("label: Office", phone.Screen);
                Assert.Contains("button: Bright", phone.Screen);
            }
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(home, "files", "Settings.json")));
            // The version key is read as a number. GroupNumberKey held the string "7", and the
            // page below must hold it as the number 7.
            Assert.Equal(7, (int)settings["SettingsVersionKey"]);
            Assert.Null(settings["FriendlyGroupNameKey"]);
            Assert.Null(settings["GroupNumberKey"]);
            // Pages live under .config, apart from the files folder. The migrated group is the
            // first entry of AppObjectGroupPages.
            var page = JObject.Parse(File.ReadAllText(Path.Combine(home, ".config", "SceneSetSettings.json")))["AppObjectGroupPages"][0];
            Assert.Equal(7, (int)page["GroupNumber"]);
        }

        [Fact]
        public void VersionTwoSettingsAreKeptWhenTheirPagesCannotBeSaved()
        {
            var home = PhoneDriver.NewHome();
            Directory.CreateDirectory(Path.Combine(home, "files"));
            File.WriteAllText(Path.Combine(home, "files", "Settings.json"),
                "{\"SettingsVersionKey\":2,\"FriendlyGroupNameKey\":\"Office\",\"GroupKey\":7,\"TermsAcceptedKey\":true,\"Scene1NameKey\":\"Bright\"}");
            File.WriteAllText(Path.Combine(home, "files", "PropertyStore.json"), "{\"ConnectionKey\":\"ObdaLio\"}");
            // the settings file cannot be written: a folder stands in its place
            var pages = Path.Combine(home, ".config", "SceneSetSettings.json");
            // A folder at the file's path makes every write of the settings file fail.
            Directory.CreateDirectory(pages);
            using (var phone = new PhoneDriver(home))
                Assert.Contains("(ChooseConnection)", phone.Screen);
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(home, "files", "Settings.json")));
            Assert.Equal(2, (int)settings["SettingsVersionKey"]);
            Assert.Equal("Office", (string)settings["FriendlyGroupNameKey"]);

            // once it can be written, the next start moves them
            Directory.Delete(pages);
            using (var phone = new PhoneDriver(home))
            {
                Assert.Contains("label: Office", phone.Screen);
                Assert.Contains("button: Bright", phone.Screen);
            }
        }
    }
}
