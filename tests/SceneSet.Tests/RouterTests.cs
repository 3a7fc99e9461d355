/*
 * End-to-end tests of the Wi-Fi path. Each test starts a RouterStandIn for workgroup Office with
 * serial 4242 and groups 7 and 2, drives the app through PhoneDriver, and checks the frames the
 * router received as exact strings. AssertReceived polls ReceivedFrames for up to 10 s, because
 * frames arrive independently of the screens the phone prints. Some tests reuse one HOME across
 * successive PhoneDriver processes, editing the saved JSON between runs to set state that the UI
 * would otherwise set. The Sockets collection keeps these tests from running in parallel with any
 * other test in that collection.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using ObdaLioRouter;
using Xunit;

namespace SceneSet.Tests
{
    /// <summary>WiFi, with the router stand-in (workgroup Office) beside the app.</summary>
    [Collection("Sockets")]
    public class RouterTests
    {
        /// <summary>
        /// Extra arguments are appended after the defaults, so a test can add to them, as the
        /// find-group test does by naming Dim a second time.
        /// </summary>
        static RouterStandIn StartRouter(params string[] more)
        {
            var router = new RouterStandIn(RouterOptions.Parse(new[] { "--workgroup", "Office", "--serial", "4242",
                "--group", "7=Kitchen", "--group", "2=Hall", "--scene", "7.1.1=Bright", "--scene", "7.1.2=Dim", "--scene", "7.1.15=Off" }.Concat(more).ToArray()));
            router.Start();
            return router;
        }

        // connects to the workgroup Office and, as a user must for commands to go out, authorises the router's serial
        static PhoneDriver ConnectWifi(bool authorise = true)
        {
            // A new driver with no home gets a fresh temporary one, so nothing is known or
            // authorised at the start.
            var phone = new PhoneDriver();
            phone.Tap("Accepter");
            phone.Tap("Wi-Fi");
            phone.WaitFor("row: Office");
            phone.Tap("row: Office");
            phone.WaitFor("ConnUser.png");
            if (authorise)
            {
                // The menu text is matched exactly as the app shows it.
                Menu(phone, "S'occuper du sytème");
                AddSerial(phone);
                phone.WaitFor("ConnUser.png");
            }
            return phone;
        }

        static void AddSerial(PhoneDriver phone)
        {
            // The serial page must open before a serial can be added; the dialog answer 4242 must
            // then show as a row.
            phone.Tap("Editer le numéro de série");
            Assert.Contains("(SetRoutersPage)", phone.Screen);
            phone.Tap("Ajouter un numéro de série");
            Assert.Contains("row: 4242", phone.Do("answer 4242"));
            // Two backs return from the serial page to the control page.
            phone.Do("back");
            phone.Do("back");
        }

        static void AssertReceived(RouterStandIn router, string frame)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            // Frames are compared as whole strings, checked every 100 ms.
            while (!router.ReceivedFrames.Contains(frame))
            {
                Assert.True(DateTime.UtcNow < end, $"the router never got {frame}; it got:\n" + string.Join("\n", router.ReceivedFrames));
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Returns the screen printed after tapping the menu, so callers can check which choices
        /// are offered before one is picked.
        /// </summary>
        static string Menu(PhoneDriver phone, string choice)
        {
            var choices = phone.Tap("menu.png");
            phone.Do("answer " + choice);
            return choices;
        }

        // Drags ring (0 = outermost) of the orbit view between two angles (135° minimum, 270° up = middle, 45° maximum)
        static void DragOrbit(PhoneDriver phone, int ring, int orbits, double from, double to)
        {
            // Reads the view's number and its size in pixels from its line on the current screen.
            var size = Regex.Match(phone.Screen, @"\[(\d+)\] view: OrbitsControlView \((\d+)x(\d+) px\)");
            double w = double.Parse(size.Groups[2].Value), h = double.Parse(size.Groups[3].Value), r = Math.Min(w, h) / 2;
            // The outermost ring sits 1.5 × round(r/10) inside the half-side, and each inner ring
            // steps by (outer − r/4)/orbits. For a 400×400 view: r = 200 and outer = 200 − 1.5 ×
            // 20 = 170; with 3 orbits, ring 1 gives 170 − (170 − 50)/3 = 130.
            double outer = r - 1.5 * Math.Round(r / 10), radius = outer - ring * (outer - r / 4) / orbits;
            // Screen y grows downward, so 270° is straight above the centre; with r = 200 and
            // radius 170, 180° gives "30 200". Coordinates are rounded to whole pixels in the
            // invariant culture.
            Func<double, string> at = a => string.Format(CultureInfo.InvariantCulture, "{0:0} {1:0}",
                w / 2 + radius * Math.Cos(a * Math.PI / 180), h / 2 + radius * Math.Sin(a * Math.PI / 180));
            var view = size.Groups[1].Value;
            // One down, a single move straight to the end angle, and an up there.
            phone.Do($"touch {view} down {at(from)}");
            phone.Do($"touch {view} move {at(to)}");
            phone.Do($"touch {view} up {at(to)}");
        }

        [Fact]
        public void ChooseWifi_ListsTheWorkgroupsHeard_PickingOneOpensTheConnectedControlPage()
        {
            using (var router = StartRouter())
            using (var phone = new PhoneDriver())
            {
                phone.Tap("Accepter");
                phone.Tap("Wi-Fi");
                Assert.Contains("(SelectWorkgroupPage)", phone.Screen);
                // The workgroup row shows once the router has been heard.
                phone.WaitFor("row: Office | Dernière vue");
                phone.Tap("row: Office");
                Assert.Contains("(MainPage)", phone.Screen);
                phone.WaitFor("ConnUser.png");
                AssertReceived(router, "V:2,C:166,A:1");
                // Tapping the status icon reports the connection.
                Assert.Contains("Connecté au routeur", phone.Tap("ConnUser.png"));
            }
        }

        [Fact]
        public void SceneOffAndRaiseLower_ReachTheRouter_AndTheAcknowledgedSceneLights()
        {
            using (var router = StartRouter())
            using (var phone = ConnectWifi())
            {
                phone.Tap("Scénario 1.3");
                AssertReceived(router, "V:2,C:11,A:1,K:1,G:1,B:1,S:3,F:200");
                // The acknowledged scene lights with this colour, while the other scene buttons
                // keep the unlit one.
                phone.WaitFor("button: Scénario 1.3 (#BFFFFFFF)");
                Assert.Contains("button: Scénario 1.1 (#3FFFFFFF)", phone.Screen);

                // held, raise and lower repeat until released
                phone.Do($"hold {phone.Number("△")} 0.5");
                phone.Do($"hold {phone.Number("▽")} 0.5");
                // Each held button must send its frame more than once.
                int raised = router.ReceivedFrames.Count(f => f == "V:2,C:17,A:1,P:1,G:1,F:15");
                Assert.True(raised > 1, "raise repeats while held");
                Assert.True(router.ReceivedFrames.Count(f => f == "V:2,C:17,A:1,P:-1,G:1,F:15") > 1, "lower repeats while held");
                // Half a second after release, the raise count is unchanged, so the repeats
                // stopped.
                phone.Do("wait 0.5");
                Assert.Equal(raised, router.ReceivedFrames.Count(f => f == "V:2,C:17,A:1,P:1,G:1,F:15"));

                // Off recalls scene 15 of the block; its ack turns raise/lower off
                phone.Tap("button: Off");
                AssertReceived(router, "V:2,C:11,A:1,K:1,G:1,B:1,S:15,F:200");
                // After Off's acknowledgement, raise shows as disabled.
                phone.WaitFor("button: △ (#3FFFFFFF) (disabled)");
                Assert.Contains("button: Scénario 1.3 (#3FFFFFFF)", phone.Screen);
            }
        }

        [Fact]
        public void OrbitDrag_SendsProportionAfterASceneAndLevelAfterOff_MiredsInCT_XYInColour()
        {
            using (var router = StartRouter())
            {
                string home;
                using (var phone = ConnectWifi())
                {
                    home = phone.Home;
                    phone.Tap("Scénario 1.1");
                    phone.WaitFor("button: Scénario 1.1 (#BFFFFFFF)");
                    // The image opens the orbit view; its only ring is dragged from 180° to the
                    // middle at 270°.
                    phone.Tap("image: ");
                    DragOrbit(phone, 0, 1, 180, 270);
                    AssertReceived(router, "V:2,C:15,A:1,P:0,G:1,B:0,S:0,F:15");

                    // near the middle the proportion snaps to 0 until the drag leaves the snap range
                    int sent = router.ReceivedFrames.Length;
                    // A drag to 262° stays within the snap range, so no frame carries the value
                    // that angle would give.
                    DragOrbit(phone, 0, 1, 270, 262);
                    DragOrbit(phone, 0, 1, 262, 240);
                    AssertReceived(router, "V:2,C:15,A:1,P:-22,G:1,B:0,S:0,F:15");
                    Assert.DoesNotContain(router.ReceivedFrames.Skip(sent), f => f.Contains(",P:-6,"));

                    phone.Tap("buttonPanel.png");
                    // After Off, the same drag sends a level frame instead of a proportion.
                    phone.Tap("button: Off");
                    phone.WaitFor("button: △ (#3FFFFFFF) (disabled)");
                    phone.Tap("image: ");
                    DragOrbit(phone, 0, 1, 180, 270);
                    AssertReceived(router, "V:2,C:13,A:1,G:1,L:127,F:15");
                }

                // the page's orbit type (EditControlPage sets it): CT, then colour
                var pages = Path.Combine(home, ".config", "SceneSetSettings.json");
                // The text edit relies on the saved JSON writing the key with no space after the
                // colon; otherwise Replace leaves the file unchanged.
                File.WriteAllText(pages, File.ReadAllText(pages).Replace("\"ControlType\":0", "\"ControlType\":1"));
                using (var phone = new PhoneDriver(home))
                {
                    phone.WaitFor("ConnUser.png");
                    phone.Tap("image: ");
                    // The CT layout has two rings; only the outer one is dragged.
                    DragOrbit(phone, 0, 2, 180, 270);
                    AssertReceived(router, "V:2,C:13,A:1,G:1,M:250,L:254,F:15");
                }

                File.WriteAllText(pages, File.ReadAllText(pages).Replace("\"ControlType\":1", "\"ControlType\":2"));
                using (var phone = new PhoneDriver(home))
                {
                    phone.WaitFor("ConnUser.png");
                    phone.Tap("image: ");
                    // The colour layout has three rings; the XY values depend on all three drags
                    // and on the view's size, so they are matched by pattern.
                    DragOrbit(phone, 2, 3, 180, 270);
                    DragOrbit(phone, 1, 3, 180, 270);
                    DragOrbit(phone, 0, 3, 180, 300);
                    var end = DateTime.UtcNow.AddSeconds(10);
                    while (!router.ReceivedFrames.Any(f => Regex.IsMatch(f, @"^V:2,C:13,A:1,G:1,CX:0\.\d\d;CY:0\.\d\d,L:254,F:15$")))
                    {
                        Assert.True(DateTime.UtcNow < end, "no XY: " + string.Join("\n", router.ReceivedFrames));
                        Thread.Sleep(100);
                    }
                }
            }
        }

        [Fact]
        public void FindGroupListsTheRoutersGroupsAndNamesThePage_TypingAGroupNumberSetsItsControls()
        {
            // the router lists Dim twice: the second one is not stored, and the group's scenes can still be read
            using (var router = StartRouter("--scene", "7.1.2=Dim"))
            using (var phone = ConnectWifi())
            {
                Menu(phone, "Modifier cette page");
                phone.Tap("Rechercher un groupe");
                Assert.Contains("row: Hall", phone.Screen);
                // Picking a group fills in its number and name on the page-editing screen.
                phone.Tap("row: Kitchen");
                Assert.Contains("entry: '7'", phone.Screen);
                Assert.Contains("entry: 'Kitchen'", phone.Screen);
                phone.Do("back");
                // Buttons take the router's scene names where it has them; the third scene has
                // none and keeps its default label.
                foreach (var name in new[] { "button: Bright", "button: Dim", "button: Scénario 1.3", "button: Off", "label: Kitchen" })
                    Assert.Contains(name, phone.Screen);
                phone.WaitFor("ConnUser.png");
                phone.Tap("button: Dim");
                AssertReceived(router, "V:2,C:11,A:1,K:1,G:7,B:1,S:2,F:200");

                Menu(phone, "Modifier cette page");
                // Changing only the group number keeps the button names but sends to group 2, for
                // both scene and orbit frames.
                phone.Do($"type {phone.Number("entry: '7'")} 2");
                phone.Do("back");
                phone.WaitFor("ConnUser.png");
                phone.Tap("button: Bright");
                AssertReceived(router, "V:2,C:11,A:1,K:1,G:2,B:1,S:1,F:200");
                phone.Tap("image: ");
                DragOrbit(phone, 0, 1, 180, 270);
                AssertReceived(router, "V:2,C:15,A:1,P:0,G:2,B:0,S:0,F:15");
            }
        }

        [Fact]
        public void Security_PasswordLoginThatExpiresOnSleep_RouterSerials_Logout()
        {
            using (var router = StartRouter())
            using (var phone = ConnectWifi(false))
            {
                // no router is authorised yet: a scene press does not go out
                phone.Tap("Scénario 1.2");
                // A second passes, and no scene-recall frame (the C:11 frames seen elsewhere after
                // a scene tap) has reached the router.
                Thread.Sleep(1000);
                Assert.DoesNotContain(router.ReceivedFrames, f => f.Contains("C:11"));

                Menu(phone, "S'occuper du sytème");
                phone.Tap("Définir le mot de passe");
                // The password is typed twice, then the setting is confirmed.
                phone.Do("answer secret");
                phone.Do("answer secret");
                Assert.Contains("Le mot de passe a été entré", phone.Do("answer Définir le mot de passe"));
                phone.Do("answer OK");

                AddSerial(phone);
                phone.WaitFor("ConnUser.png");
                phone.Tap("Scénario 1.2");
                AssertReceived(router, "V:2,C:11,A:1,K:1,G:1,B:1,S:2,F:200");

                // the password is set and nobody is logged in: the menu only offers to log in
                Assert.Contains("choices: Connexion | Régler le Groupe Principal | Choisissez", Menu(phone, "Connexion"));
                phone.Do($"type {phone.Number("entry:")} wrong");
                Assert.Contains("Mot de passe incorrect", phone.Tap("button: Connexion"));
                phone.Do("answer OK");
                phone.Do($"type {phone.Number("entry:")} secret");
                Assert.Contains("Mot de passe a été accepté", phone.Tap("button: Connexion"));
                phone.Do("answer OK");
                Assert.Contains("| Fermer la session |", Menu(phone, "Annuler"));

                // Sending the app home ends the session, so the menu offers Connexion again.
                phone.Do("home");
                phone.Do("wait 0.5");
                Assert.Contains("choices: Connexion |", Menu(phone, "Connexion"));
                phone.Do($"type {phone.Number("entry:")} secret");
                phone.Tap("button: Connexion");
                phone.Do("answer OK");
                // Logged in, the menu offers to close the session; choosing that brings Connexion
                // back.
                Assert.Contains("| Fermer la session |", Menu(phone, "Fermer la session"));
                Assert.Contains("choices: Connexion |", Menu(phone, "Annuler"));
            }
        }

        [Fact]
        public void StatusIconListensAgain_AndTheLastRouterIPIsKeptOnSuspendAndUsedWhenNoRouterIsHeard()
        {
            string home;
            // This run only authorises the router and saves the settings in the shared home.
            using (var router = StartRouter())
            using (var phone = ConnectWifi())
                home = phone.Home;

            // the workgroup is known but no router IP: nothing heard in the listen period, so disconnected
            var settings = Path.Combine(home, "files", "Settings.json");
            var json = JsonNode.Parse(File.ReadAllText(settings)).AsObject();
            // Removing the saved IP leaves the workgroup known, but with no address to fall back
            // on.
            json.Remove("LastSeenWorkgroupIPKey");
            File.WriteAllText(settings, json.ToJsonString());
            using (var phone = new PhoneDriver(home))
            {
                // With no router heard, the status icon shows disconnected within 20 s.
                phone.WaitFor("ConnNC.png", 20);
                using (var router = StartRouter())
                {
                    // Once a router runs, tapping the icon makes the app listen again and connect.
                    phone.Tap("ConnNC.png");
                    phone.WaitFor("ConnUser.png");
                }
            }

            // suspended before any router is heard, the app keeps the IP it saved and, hearing none, uses it
            using (var phone = new PhoneDriver(home))
            {
                // The app is sent home right away, before any router is heard.
                phone.Do("home");
                phone.WaitFor("ConnBusy.png", 20);
                // The saved settings still hold the loopback address after the suspend.
                Assert.Contains("127.0.0.1", File.ReadAllText(settings));
                using (var router = StartRouter())
                {
                    phone.WaitFor("ConnUser.png");
                    AssertReceived(router, "V:2,C:165,A:1");
                }
            }
        }

        // a group the router answers with an error is not left querying: it can be queried again
        [Fact]
        public void GroupQueryAnsweredWithAnError_TheGroupCanBeQueriedAgain()
        {
            using (var router = StartRouter())
            {
                // The protocol client is created directly on loopback with a callback that does
                // nothing.
                var obdaLio = new ObdaLio.ObdaLio(IPAddress.Loopback, (ip, command, reply) => { }, false);
                // Group 9 is not among the router's groups 7 and 2, and its query is answered with
                // an error.
                var group = new SceneSet.Shared.ObdaLioGroup(obdaLio, IPAddress.Loopback, 9);
                Assert.True(group.Discover());
                AssertReceived(router, "V:2,C:105,A:1,G:9");
                // Waits up to 5 s for the group to leave Discovering.
                for (var end = DateTime.UtcNow.AddSeconds(5); group.State == SceneSet.Shared.ObdaLioGroup.States.Discovering && DateTime.UtcNow < end; )
                    Thread.Sleep(100);
                Assert.True(group.Discover(), "a group whose query failed can be queried again");
                obdaLio.Dispose();
            }
        }

        // ObdaLioCommand.CompareGroupBlockScene: a button holds (block - 1) * 16 + scene
        [Fact]
        public void RecallAck_LightsTheButtonOfTheRecalledBlock_NotTheSameSceneOfBlock1()
        {
            using (var router = StartRouter())
            using (var phone = ConnectWifi())
            {
                Menu(phone, "Modifier les boutons de cette page");
                phone.Tap("Scénario 1.2");
                // The two pickers are found by text at the end of their lines; after these picks,
                // the button reads Scénario 2.1.
                phone.Do($"pick {phone.Number("| 16]")} 1");
                phone.Do($"pick {phone.Number("| 8]")} 2");
                phone.Do("back");
                phone.Tap("ic_action_accept");
                phone.Tap("Scénario 2.1");
                AssertReceived(router, "V:2,C:11,A:1,K:1,G:1,B:2,S:1,F:200");
                phone.WaitFor("button: Scénario 2.1 (#BFFFFFFF)");
                // Scénario 1.1 stays unlit: block 2, scene 1 is (2 − 1) × 16 + 1 = 17, while block
                // 1, scene 1 is 1.
                Assert.Contains("button: Scénario 1.1 (#3FFFFFFF)", phone.Screen);
            }
        }
    }
}
