/*
 * End-to-end tests of the app's Bluetooth panel path, run against two simulated panels described
 * by a JSON text. PanelPhone wraps a PhoneDriver: it writes that JSON, accepts the first screen
 * and opens the Bluetooth list. It appends every screen the driver returns to one growing log, so
 * Until can find text either on a screen or in a panel's "stderr:" line printed among them. Tests
 * change what the panels do mid-run by rewriting panels.json with Rewrite, then wait or refresh
 * until the app shows the change. Until only searches forward from where the previous match's
 * screen began, so successive Until calls must follow the order the texts are expected to appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SceneSet.Tests
{
    /// <summary>
    /// A phone with two simulated Pelredex panels (SCENESET_PANELS): Salon (4 scenes and Off, passcodes 0000/1111)
    /// and Cuisine (2 scenes, Off, raise, lower, colour temperature, passcodes 4321/9876). The panels say on standard
    /// error what they receive, as their lights would show it.
    /// </summary>
    public sealed class PanelPhone : IDisposable
    {
        /// <summary>
        /// Returns one JSON object holding both panels. The salon and cuisine texts are spliced in
        /// just before each panel's "buttons" key, so they must be whole "key": value pairs ending
        /// in ", ", for example "\"rssi\": -90, ". A key given that way appears after the default
        /// one of the same name in that panel's object.
        /// </summary>
        public static string Panels(string salon = "", string cuisine = "", bool bluetoothOff = false)
        {
            // bluetoothOff is written as a bare JSON literal, true or false, not as a string.
            return "{ \"bluetoothOff\": " + (bluetoothOff ? "true" : "false") + ", \"panels\": [ " +
                "{ \"serial\": 1001, \"name\": \"Salon\", \"gtin\": 5030797001008, \"userPasscode\": \"0000\", \"adminPasscode\": \"1111\", " +
                "\"bleVersion\": \"1.02\", \"stmVersion\": \"3.10\", \"rssi\": -50, " + salon +
                "\"buttons\": [ { \"type\": \"scene\", \"name\": \"Matin\" }, { \"type\": \"scene\", \"name\": \"Soir\" }, { \"type\": \"scene\" }, { \"type\": \"scene\" }, { \"type\": \"off\" } ] }, " +
                "{ \"serial\": 1002, \"name\": \"Cuisine\", \"gtin\": 5030797001107, \"userPasscode\": \"4321\", \"adminPasscode\": \"9876\", " +
                "\"bleVersion\": \"1.02\", \"stmVersion\": \"4.01\", \"rssi\": -72, " + cuisine +
                "\"buttons\": [ { \"type\": \"scene\" }, { \"type\": \"scene\" }, { \"type\": \"off\" }, { \"type\": \"raise\" }, { \"type\": \"lower\" } ] } ] }";
        }

        /// <summary>
        /// The driver that runs the launcher process; every command of this class goes through it.
        /// </summary>
        readonly PhoneDriver phone;
        /// <summary>
        /// All logged screen texts, appended in the order they were read, including panel lines the
        /// driver prefixed with "stderr: ".
        /// </summary>
        readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// Start offset in log of each logged screen; offsets only grow, so the list is sorted,
        /// which Until's Last lookup relies on.
        /// </summary>
        readonly List<int> screens = new List<int>();
        /// <summary>
        /// Offset in log where the next Until starts its search; it only ever moves forward.
        /// </summary>
        int mark;

        /// <summary>The phone on the panel list.</summary>
        public PanelPhone(string panels = null)
        {
            // A null home makes the driver create a fresh temporary one, so each PanelPhone starts
            // with no known panels.
            phone = new PhoneDriver(null, panels ?? Panels());
            // The first screen is logged so an Until can match text that was already on it.
            Log(phone.Screen);
            // Accepter is tapped on the driver directly, so its resulting screen is not logged;
            // the Bluetooth tap goes through Do and is.
            phone.Tap("Accepter");
            Tap("Bluetooth");
        }

        public string Screen => phone.Screen;

        public string Do(string command)
        {
            // The screen is logged before returning; phone.Screen is that same screen, since the
            // driver's Do sets it.
            Log(phone.Do(command));
            return phone.Screen;
        }

        void Log(string screen)
        {
            // The offset is taken before appending, so it marks where this screen starts.
            screens.Add(log.Length);
            log.Append(screen);
        }

        /// <summary>
        /// Number reads the element number from the current screen and throws if the text is not on
        /// it, so the text must already show.
        /// </summary>
        public string Tap(string text) => Do($"tap {phone.Number(text)}");

        public int Number(string text) => phone.Number(text);

        /// <summary>Lets time pass until the text shows (on a screen, or said by a panel) in or after the screen where
        /// the last text waited for showed: a panel's line and the screen it leads to come in either order.</summary>
        public string Until(string text, int seconds = 20)
        {
            // The deadline covers the whole wait, not each half-second step.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            int found;
            // Only the part of log from mark onward is searched, with ordinal comparison; found is
            // relative to mark.
            while ((found = log.ToString(mark, log.Length - mark).IndexOf(text, StringComparison.Ordinal)) < 0)
            {
                Assert.True(DateTime.UtcNow < end, $"'{text}' never showed; last screen:\n{phone.Screen}");
                // Each miss lets the phone wait half a second and logs whatever screen that
                // produces, panel lines included.
                Log(phone.Do("wait 0.5"));
            }
            // The mark moves to the start of the screen that holds the match, not to the match
            // itself. With screens at 0, 120 and 300, mark 120 and found 250, the match sits at
            // offset 370, so mark becomes 300. A following Until can then still match text
            // anywhere on that screen, which is how a panel's line and its screen can arrive in
            // either order.
            mark = screens.Last(start => start <= mark + found);
            return phone.Screen;
        }

        /// <summary>
        /// Overwrites the file the driver created and pointed SCENESET_PANELS at; the running app
        /// sees the change only through its own later reads.
        /// </summary>
        public void Rewrite(string panels) => File.WriteAllText(Path.Combine(phone.Home, "panels.json"), panels);

        public void Menu(string choice)
        {
            // Opens the menu, whose choices the next answer command picks by their text.
            Tap("menu.png");
            Do("answer " + choice);
        }

        /// <summary>Taps the panel's row and, asked for a passcode, gives it; ends on its control page.</summary>
        public void Connect(string serial, string passcode = null)
        {
            // The row must be on the current screen before Tap can find its number.
            Until("| " + serial + " |");
            Tap("| " + serial + " |");
            // The app first tries 0000 on its own; a given passcode is answered only after the
            // panel rejects that. Without one, the panel is expected to accept 0000, as Salon's
            // user passcode does.
            if (passcode != null)
            {
                Until("passcode 0000: wrong");
                Until("dialog: [prompt] Mot de passe du panneau");
                Do("answer " + passcode);
            }
            // Waits for the panel's data line, then for the control page in the same or a later
            // screen.
            Until("the app has its panel data");
            Until("(MainPage)");
        }

        public void LoginAdmin(string passcode)
        {
            // Login wants a passcode; the admin icon shows only once the panel accepts it as
            // admin.
            Menu("Connexion");
            Until("dialog: [prompt] Mot de passe du panneau");
            Do("answer " + passcode);
            Until("ConnAdmin.png");
        }

        public void Dispose() => phone.Dispose();
    }

    public class PanelListTests
    {
        /// <summary>
        /// The list rows carry name, serial and a signal icon; a rewritten rssi or advertising flag
        /// shows up only after a refresh.
        /// </summary>
        [Fact]
        public void ScanListsPanelsWithNameAndSignal_TheFiltersAndRefreshDropThoseOutOfReach()
        {
            using (var phone = new PanelPhone())
            {
                // With the default rssi values, Cuisine at -72 shows two bars and Salon at -50
                // shows four.
                phone.Until("tap area: Cuisine | 1002 | (ic_signal_2_bar_black_32px.png)");
                Assert.Contains("tap area: Salon | 1001 | (ic_signal_4_bar_black_32px.png)", phone.Screen);

                // no panel is known yet
                phone.Do($"toggle {phone.Number("switch:")}");
                Assert.DoesNotContain("tap area:", phone.Screen);
                phone.Do($"toggle {phone.Number("switch:")}");
                Assert.Contains("tap area: Salon", phone.Screen);

                // Cuisine's rssi drops to -90 while Salon keeps its defaults; after the refresh,
                // only Salon is listed.
                phone.Rewrite(PanelPhone.Panels(cuisine: "\"rssi\": -90, "));
                phone.Do("wait 2");
                phone.Tap("Actualiser");
                Assert.DoesNotContain("tap area: Cuisine", phone.Screen);
                Assert.Contains("tap area: Salon", phone.Screen);

                // Rewrite replaces the whole file, so Cuisine is back at -72 while Salon stops
                // advertising; after 11 s and a refresh, only Cuisine returns.
                phone.Rewrite(PanelPhone.Panels(salon: "\"advertising\": false, "));
                phone.Do("wait 11");
                phone.Tap("Actualiser");
                Assert.DoesNotContain("tap area: Salon", phone.Screen);
                phone.Until("tap area: Cuisine | 1002 | (ic_signal_2_bar_black_32px.png)");
            }
        }

        [Fact]
        public void IdentifyConnectsForAMomentWithoutAPasscode_AnotherPanelConnectedNextStays()
        {
            using (var phone = new PanelPhone())
            {
                phone.Until("| 1002 |");
                // The identify control is the element numbered just after the panel's row.
                phone.Do($"tap {phone.Number("| 1001 |") + 1}");
                phone.Until("panel 1001 'Salon': disconnected");
                Assert.DoesNotContain("passcode", phone.Screen);
                Assert.Contains("(SelectBtDevicePage)", phone.Screen);
                Assert.DoesNotContain("dialog:", phone.Screen);

                // within the identify's 5 s: its disconnect is stopped
                phone.Connect("1002", "4321");
                phone.Do("wait 5");
                phone.Tap("Scénario 2");
                phone.Until("'Cuisine': button 1: scene 2 recalled");
            }
        }

        [Fact]
        public void BluetoothOff_ThePageOffersToTurnItOn_AndScanningResumesOnceOn()
        {
            using (var phone = new PanelPhone(PanelPhone.Panels(bluetoothOff: true)))
            {
                // With Bluetooth off, the page opens on an alert instead of a list.
                Assert.Contains("dialog: [alert] Impossible de saisir le Bluetooth", phone.Screen);
                phone.Do("answer Oui");
                phone.Do("wait 4");
                // After answering Oui and waiting 4 s the list is still empty, since the panels
                // file still says Bluetooth is off.
                Assert.DoesNotContain("tap area:", phone.Screen);
                // The defaults turn Bluetooth on; the rows then appear without any further tap.
                phone.Rewrite(PanelPhone.Panels());
                phone.Until("tap area: Salon | 1001");
                phone.Until("tap area: Cuisine | 1002");
            }
        }

        [Fact]
        public void KnownPanels_AFavouriteIsKept_ARemovedPairingGoes()
        {
            using (var phone = new PanelPhone())
            {
                phone.Connect("1001");
                phone.Menu("Choisir un panneau Pelredex");
                phone.Tap("Éditer le nom connu du panneau");
                Assert.Contains("tap area: Salon | 1001", phone.Screen);
                // Tapping the empty heart marks the panel as a favourite; leaving the page and
                // opening it again shows that the mark was kept.
                phone.Tap("ic_favorite_border_black_24dp.png");
                Assert.Contains("(ic_favorite_black_24dp.png)", phone.Screen);
                phone.Do("back");
                phone.Tap("Éditer le nom connu du panneau");
                Assert.Contains("(ic_favorite_black_24dp.png)", phone.Screen);

                phone.Tap("Salon | 1001");
                // Tapping a known row offers to remove it; after Enlever, the list is empty and
                // shows its no-panel message.
                phone.Do("answer Enlever");
                Assert.DoesNotContain("1001", phone.Screen);
                Assert.Contains("Aucun panneau vu précédemment", phone.Screen);
            }
        }

        [Fact]
        public void SwitchToTheOtherPanel_Disconnect_AndCancelAConnectionAttempt()
        {
            using (var phone = new PanelPhone())
            {
                phone.Connect("1001");
                phone.Menu("Choisir un panneau Pelredex");
                // the first tap lets go of the panel in use ("try again")
                phone.Tap("| 1002 |");
                phone.Until("panel 1001 'Salon': disconnected");
                // A second passes after the disconnect before the new connection is tapped.
                phone.Do("wait 1");
                phone.Connect("1002", "4321");
                Assert.Contains("label: Cuisine", phone.Screen);

                phone.Menu("Déconnexion");
                phone.Until("panel 1002 'Cuisine': disconnected");
                Assert.Contains("(ChooseConnection)", phone.Screen);

                // a panel gone out of reach: the app waits for it until cancelled
                phone.Tap("Bluetooth");
                phone.Until("| 1001 |");
                phone.Rewrite(PanelPhone.Panels(salon: "\"advertising\": false, "));
                // Salon stops advertising and the panel reports it is out of reach, so the tap
                // only starts a waiting attempt.
                phone.Until("panel 1001 'Salon': out of reach");
                phone.Tap("| 1001 |");
                Assert.Contains("dialog: [loading] Connexion en cours", phone.Screen);
                phone.Do("answer Cancel");
                Assert.DoesNotContain("dialog:", phone.Screen);
                // Six seconds after cancelling, no notice has shown and the app is still on the
                // list page.
                phone.Do("wait 6");
                Assert.DoesNotContain("notice:", phone.Screen);
                Assert.Contains("(SelectBtDevicePage)", phone.Screen);
            }
        }

        [Fact]
        public void AnotherPanelTappedWhileAnAttemptIsInHand_OnlyLetsItGo_ThenConnectsAndStays()
        {
            using (var phone = new PanelPhone())
            {
                phone.Until("| 1002 |");
                // Salon stops advertising, so the tap on it below leaves an attempt that never
                // connects.
                phone.Rewrite(PanelPhone.Panels(salon: "\"advertising\": false, "));
                phone.Until("panel 1001 'Salon': out of reach");
                phone.Tap("| 1001 |");
                phone.Do("answer Cancel");

                // the cancelled attempt is still in hand: the tap lets it go ("try again") and starts none to drop
                phone.Tap("| 1002 |");
                // Exactly one toast shows for the tap on 1002.
                Assert.Single(Regex.Matches(phone.Screen, "notice: toast"));
                phone.Do("wait 5");
                phone.Connect("1002", "4321");
                // The six-second wait checks that the cancelled attempt does not drop the
                // connection made afterwards.
                phone.Do("wait 6");
                phone.Tap("Scénario 2");
                phone.Until("'Cuisine': button 1: scene 2 recalled");
            }
        }
    }

    public class PanelControlTests
    {
        [Fact]
        public void ConnectShowsThePanelsPage_AWrongPasscodeIsAskedAgain()
        {
            using (var phone = new PanelPhone())
            {
                phone.Until("| 1002 |");
                phone.Tap("| 1002 |");
                // The app's own first try with 0000 fails on Cuisine, and a wrong answer (1234) is
                // rejected and asked for again.
                phone.Until("passcode 0000: wrong");
                phone.Until("dialog: [prompt] Mot de passe du panneau");
                phone.Do("answer 1234");
                phone.Until("passcode 1234: wrong");
                phone.Until("dialog: [prompt] Mot de passe du panneau");
                phone.Do("answer 4321");
                phone.Until("label: Cuisine");
                // These are Cuisine's five buttons as the JSON lists them: two scenes, Off, raise
                // and lower.
                foreach (var button in new[] { "Scénario 1", "Scénario 2", "Off", "△", "▽" })
                {
                    Assert.Contains("button: " + button, phone.Screen);
                }
                Assert.Contains("ctThumbnail.png", phone.Screen);
                Assert.Contains("ConnUser.png", phone.Screen);

                // About names the connected panel's firmware
                phone.Menu("À propos de SceneSet");
                // The About text carries Cuisine's bleVersion and stmVersion joined by a slash.
                Assert.Contains("1.02/4.01 Digidim", phone.Screen);
            }
        }

        [Fact]
        public void ButtonsAndOrbitsReachThePanel_ItsAnswerLightsTheButton_ALongPressStoresAScene()
        {
            using (var phone = new PanelPhone())
            {
                phone.Connect("1002", "4321");
                phone.Tap("Scénario 2");
                phone.Until("scene 2 recalled, level 238, button 1 lit");
                // The panel's answer lights the recalled button with this colour; after Off, the
                // button returns to the other one.
                phone.Until("button: Scénario 2 (#BFFFFFFF)");
                // Holding lower for a second makes the panel report a level from button 4.
                phone.Do($"hold {phone.Number("▽")} 1");
                phone.Until("button 4 (lower): level ");
                phone.Tap("Off");
                phone.Until("scene 16 recalled, level 0");
                phone.Until("button: Scénario 2 (#3FFFFFFF)");

                // The thumbnail switches to the orbit view; the half-second wait lets it show
                // before its number is read.
                phone.Tap("ctThumbnail.png");
                phone.Do("wait 0.5");
                int orbits = phone.Number("view: OrbitsControlView");
                // A touch down and up at one point acts as a tap on the view; the level 42 reached
                // here is what the later scene store saves.
                phone.Do($"touch {orbits} down 76 527");
                phone.Do($"touch {orbits} up 76 527");
                phone.Until("'Cuisine': colour temperature ");
                phone.Do($"touch {orbits} down 231 527");
                phone.Do($"touch {orbits} up 231 527");
                phone.Until("'Cuisine': level 42");
                phone.Tap("buttonPanel.png");

                phone.LoginAdmin("9876");
                // the scene-store time of the page settings (panel admin) is the long press to hold
                phone.Menu("Modifier cette page");
                // Picks 4 as the scene-store time; the hold of 5 s below outlasts it, so the press
                // stores a scene instead of recalling one.
                phone.Do($"pick {phone.Number("picker Temps enregistrer le scénario")} 4");
                phone.Do("back");
                phone.Do($"hold {phone.Number("Scénario 1")} 5");
                phone.Until("level 42 stored in scene 1");
                phone.Until("Scénario enregistré");
                phone.Tap("Scénario 2");
                // Recalling scene 2 and then 1 shows that scene 1 now holds the stored level 42.
                phone.Tap("Scénario 1");
                phone.Until("scene 1 recalled, level 42");
            }
        }

        [Fact]
        public void AdminLoginWantsTheAdminPasscode_LogoutFallsBackToUser()
        {
            using (var phone = new PanelPhone())
            {
                phone.Connect("1001");
                phone.Menu("Connexion");
                phone.Until("dialog: [prompt] Mot de passe du panneau");
                // 0000 is Salon's user passcode, so it is refused for an admin login, and the
                // prompt then asks again.
                phone.Do("answer 0000");
                phone.Until("dialog: [prompt] Mot de passe incorrect!");
                phone.Do("answer 1111");
                phone.Until("ConnAdmin.png");
                phone.Tap("menu.png");
                // The settings entry appears in the menu only while logged in as admin.
                Assert.Contains("Paramètres des panneaux Pelredex", phone.Screen);
                phone.Do("answer Fermer la session");
                phone.Until("ConnUser.png");
                phone.Tap("menu.png");
                Assert.DoesNotContain("Paramètres des panneaux Pelredex", phone.Screen);
            }
        }
    }

    public class PanelSettingsTests
    {
        [Fact]
        public void SettingsUploadedToThePanelShowOnReconnecting()
        {
            using (var phone = new PanelPhone())
            {
                phone.Connect("1001");
                phone.LoginAdmin("1111");
                phone.Menu("Paramètres des panneaux Pelredex");
                phone.Do($"type {phone.Number("entry: 'Salon'")} Atelier");
                phone.Do($"type {phone.Number("entry: '0000'")} 2468");
                phone.Do($"type {phone.Number("entry: '1111'")} 1357");
                // Each picker is found by its label text and set by the text of the option to
                // choose.
                phone.Do($"pick {phone.Number("picker Puissance d'antenne")} Max. Puissance:");
                phone.Do($"pick {phone.Number("picker Puissance de connexion")} Puissance normale");
                phone.Do($"pick {phone.Number("picker délai")} 5 minutes");
                // The switch is the element numbered right after its label; toggling it turns
                // controls off, which the panel reports as locked.
                phone.Do($"toggle {phone.Number("Panneau contrôles activés") + 1}");
                phone.Tap("toolbar: Envoyer");
                // The panel's line shows what it stored; here the passcodes are the ones just
                // typed.
                phone.Until("settings stored: passcodes 2468/1357, powers 9/7, timeout 300 s, controls locked");
                phone.Until("Téléchargement réussi");

                phone.Do("back");
                phone.Menu("Déconnexion");
                phone.Tap("Bluetooth");
                phone.Until("| 1001 |");
                phone.Tap("| 1001 |");
                // The panel is connected again with no prompt, and the panel reports that 2468 was
                // accepted as the user passcode.
                phone.Until("passcode 2468: user");
                phone.Until("label: Atelier");
                phone.LoginAdmin("1357");
                phone.Menu("Paramètres des panneaux Pelredex");
                Assert.Contains("entry: 'Atelier'", phone.Screen);
                Assert.Contains("entry: '2468'", phone.Screen);
                Assert.Contains("entry: '1357'", phone.Screen);
                Assert.Contains("picker Puissance d'antenne: Max. Puissance:", phone.Screen);
                Assert.Contains("picker Puissance de connexion: Puissance normale", phone.Screen);
                Assert.Contains("5 minutes [", phone.Screen);
                // The switch sits on the line below its label, so the pattern spans a newline.
                Assert.Matches(@"Panneau contrôles activés:\n\s*\[\d+\] switch: off", phone.Screen);
            }
        }

        [Fact]
        public void StandardScenesAndFactoryResetWantTheAdminPasscode()
        {
            using (var phone = new PanelPhone())
            {
                phone.Connect("1001");
                phone.LoginAdmin("1111");
                phone.Menu("Paramètres des panneaux Pelredex");
                phone.Do($"type {phone.Number("entry: 'Salon'")} Atelier");
                phone.Tap("toolbar: Envoyer");
                phone.Until("Téléchargement réussi");

                phone.Tap("scénarios standards");
                // A wrong admin passcode (2222) loads nothing, and the tap must be made again.
                phone.Do("answer 2222");
                phone.Until("Mot de passe incorrect!");
                phone.Tap("scénarios standards");
                phone.Do("answer 1111");
                phone.Until("standard scenes loaded: 254 238 221");
                phone.Until("Succès!");

                // A factory reset also asks for the admin passcode; afterwards the name typed
                // earlier is gone and the panel is Salon again.
                phone.Tap("Activer panneau:");
                phone.Do("answer 1111");
                phone.Until("'Salon': factory reset");
                phone.Until("Succès!");
                phone.Do("back");
                phone.Until("label: Salon");
                phone.Menu("Paramètres des panneaux Pelredex");
                Assert.Contains("entry: 'Salon'", phone.Screen);
            }
        }
    }
}
