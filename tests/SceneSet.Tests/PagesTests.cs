/*
 * Drives the demo app through PhoneDriver and checks what it shows and what it saves. Most tests
 * first get past the opening screens in demo mode. They then tap labels, send text commands
 * (answer, type, pick, toggle, touch, back) and assert on the text dump in phone.Screen. Saved
 * state is checked by reading the JSON settings and theme files under the driver's home .config
 * folder, and by starting a second PhoneDriver on the same home. Written images are decoded with
 * SkiaSharp and their pixels compared within a tolerance. Touch points are worked out from the
 * view sizes printed on the screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xunit;

namespace SceneSet.Tests
{
    /// <summary>On the demo: the pages of the control page, their settings, controls and backgrounds.</summary>
    public class PagesTests
    {
        /// <summary>
        /// Passes the args straight to the driver, for example "--tablet", then taps "Accepter" and
        /// then "Mode DÉMO", so every caller starts past those two screens.
        /// </summary>
        static PhoneDriver StartDemo(params string[] args)
        {
            var phone = new PhoneDriver(null, null, args);
            phone.Tap("Accepter");
            phone.Tap("Mode DÉMO");
            return phone;
        }

        /// <summary>
        /// Opens the menu through its image label and answers with the choice text, which must
        /// match a menu entry exactly.
        /// </summary>
        static void Menu(PhoneDriver phone, string choice)
        {
            phone.Tap("menu.png");
            phone.Do("answer " + choice);
        }

        /// <summary>
        /// Every file the tests inspect, JSON or image, is looked up in the .config folder under
        /// the driver's home.
        /// </summary>
        static string DocFile(PhoneDriver phone, string name) => Path.Combine(phone.Home, ".config", name);

        /// <summary>
        /// Reads the settings file again on each call, so it reflects whatever the app last wrote;
        /// only element 0 of AppObjectGroupPages is returned.
        /// </summary>
        static JToken FirstPage(PhoneDriver phone) =>
            JObject.Parse(File.ReadAllText(DocFile(phone, "SceneSetSettingsDemo.json")))["AppObjectGroupPages"][0];

        /// <summary>
        /// Parsed afresh on each call, so a test can compare the theme count before and after a
        /// step.
        /// </summary>
        static JArray Themes(PhoneDriver phone) => JArray.Parse(File.ReadAllText(DocFile(phone, "SceneSetThemes.json")));

        // the size in px of the view a renderer draws, as the launcher prints it
        static (int, int) ViewSize(PhoneDriver phone, string type)
        {
            // Captures the width and height from a line such as "view: OrbitsControlView (600x800
            // px)", giving (600, 800); if no such line exists, the whole screen is the failure
            // message.
            var m = Regex.Match(phone.Screen, "view: " + type + @" \((\d+)x(\d+) px\)");
            Assert.True(m.Success, phone.Screen);
            return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        }

        static void Touch(PhoneDriver phone, string type, params (double X, double Y)[] path)
        {
            // Finds the view's number on screen and sends one touch per point: the first is down,
            // the last is up and any between are moves. Two equal points make a tap, and
            // coordinates are formatted as whole numbers.
            int n = phone.Number("view: " + type);
            for (int i = 0; i < path.Length; i++)
                phone.Do($"touch {n} {(i == 0 ? "down" : i == path.Length - 1 ? "up" : "move")} {path[i].X:0} {path[i].Y:0}");
        }

        // drags the hue orbit (the outer one) of a colour OrbitsControlView a quarter turn
        static void DragHueOrbit(PhoneDriver phone)
        {
            // With w=600 and h=800: r=300, Math.Round(30)=30 and ring=300-45=255. The drag then
            // goes from (555,400), right of centre, to (300,655), below centre, a quarter turn.
            // The last point is repeated so that the second is a move and the third the up.
            var (w, h) = ViewSize(phone, "OrbitsControlView");
            double r = Math.Min(w, h) / 2.0, ring = r - Math.Round(r / 10) * 1.5;
            Touch(phone, "OrbitsControlView", (w / 2.0 + ring, h / 2.0), (w / 2.0, h / 2.0 + ring), (w / 2.0, h / 2.0 + ring));
        }

        static void AssertColour(double[] expected, SKColor actual)
        {
            // The expected channels are fractions from 0 to 1, scaled to 0..255 with a margin of
            // ±10; for example 0.5 accepts 117.5 to 137.5. Alpha is not checked.
            Assert.InRange(actual.Red, expected[0] * 255 - 10, expected[0] * 255 + 10);
            Assert.InRange(actual.Green, expected[1] * 255 - 10, expected[1] * 255 + 10);
            Assert.InRange(actual.Blue, expected[2] * 255 - 10, expected[2] * 255 + 10);
        }

        // a gradient image is a JPEG running from the start colour (top right) through the mid to the end colour (bottom left)
        static void AssertGradientJpeg(string file, JToken colours)
        {
            // Checks that the file is encoded as JPEG, not just that it decodes.
            using (var codec = SKCodec.Create(file))
                Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
            using (var bitmap = SKBitmap.Decode(file))
            {
                // Samples three points: top-right for the start colour, the centre for the mid
                // colour and bottom-left for the end colour. The tolerance in AssertColour absorbs
                // JPEG loss.
                AssertColour(colours["StartColor"].ToObject<double[]>(), bitmap.GetPixel(bitmap.Width - 1, 0));
                AssertColour(colours["MidColor"].ToObject<double[]>(), bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2));
                AssertColour(colours["EndColor"].ToObject<double[]>(), bitmap.GetPixel(0, bitmap.Height - 1));
            }
        }

        [Fact]
        public void PagesAreAddedSwitchedAndDeletedAndComeBackOnTheNextStart()
        {
            string home;
            // The home path is kept so the second driver below can reopen the same saved state.
            using (var phone = StartDemo())
            {
                home = phone.Home;
                Menu(phone, "Ajouter une nouvelle page");
                Assert.Contains("(GroupPageSettingsPage)", phone.Screen);
                // The entry is taken to be the item numbered right after the "Nom du panneau"
                // label.
                phone.Do($"type {phone.Number("Nom du panneau") + 1} Salon");
                phone.Do("back");

                // the page list is out of sight until ▲ slides it in
                Assert.DoesNotContain("row:", phone.Screen);
                phone.Tap("▲");
                Assert.Contains("| Salon", phone.Screen);
                // Tapping a row in the list switches to that page and hides the list again.
                phone.Tap("| Groupe: 1");
                Assert.DoesNotContain("row:", phone.Screen);
                Menu(phone, "Modifier cette page");
                // The settings now belong to the switched-to page, so the new name is not shown.
                Assert.DoesNotContain("'Salon'", phone.Screen);
                phone.Do("back");

                Menu(phone, "Supprimer cette page");
                phone.Do("answer Oui");
                phone.Tap("▲");
                Assert.Contains("| Salon", phone.Screen);
                // After deleting the current page, only Salon is left in the list.
                Assert.DoesNotContain("Groupe: 1", phone.Screen);
            }
            // The driver is started with only the home folder, so the app starts from the files
            // saved by the first run.
            using (var phone = new PhoneDriver(home))
            {
                phone.Tap("▲");
                Assert.Contains("| Salon", phone.Screen);
                Assert.DoesNotContain("Groupe: 1", phone.Screen);
                // the last page cannot be deleted
                phone.Tap("menu.png");
                // The only remaining page has no delete entry in the menu.
                Assert.DoesNotContain("Supprimer cette page", phone.Screen);
            }
        }

        [Fact]
        public void EditThisPageRenamesWithinTwentyCharactersAndChangesTheLayout()
        {
            string home;
            using (var phone = StartDemo())
            {
                home = phone.Home;
                Menu(phone, "Modifier cette page");
                // The typed name is 31 characters long; the assertion below expects only the first
                // 20, "Salle à manger du pr".
                phone.Do($"type {phone.Number("Nom du panneau") + 1} Salle à manger du premier étage");
                Assert.Contains("entry: 'Salle à manger du pr'", phone.Screen);
                // the scene-store time is for a Pelredex administrator only
                Assert.DoesNotContain("picker", phone.Screen);

                phone.Tap("Pour changer d'agencement");
                Assert.Contains("(ScreenBuilderPage)", phone.Screen);
                // Choosing a layout row returns to the settings page rather than closing it.
                phone.Tap("row: Rappel de scénario | Rappel de scénario | Off");
                Assert.Contains("(GroupPageSettingsPage)", phone.Screen);
                phone.Do("back");
                // With this one-row layout the page shows Scénario 1.2 and ▽ but no Scénario 1.3,
                // and the next start shows the same.
                Assert.Contains("button: Scénario 1.2", phone.Screen);
                Assert.Contains("button: ▽", phone.Screen);
                Assert.DoesNotContain("Scénario 1.3", phone.Screen);
            }
            using (var phone = new PhoneDriver(home))
            {
                Assert.Contains("button: Scénario 1.2", phone.Screen);
                Assert.DoesNotContain("Scénario 1.3", phone.Screen);
                phone.Tap("▲");
                Assert.Contains("| Salle à manger du pr", phone.Screen);
            }
        }

        [Fact]
        public void OnATabletTheSettingsFlyoutOpensTheSameSettings()
        {
            using (var phone = StartDemo("--tablet"))
            {
                Menu(phone, "Modifier cette page");
                // On a tablet the settings open as GroupPageSettingsMD. Each tap below moves to a
                // section and checks one label that belongs to it.
                Assert.Contains("(GroupPageSettingsMD)", phone.Screen);
                Assert.Contains("Nom du panneau", phone.Screen);
                phone.Tap("Rechercher un groupe");
                Assert.Contains("Utiliser le nom du groupe", phone.Screen);
                phone.Tap("Couleurs d'arrière-plan");
                Assert.Contains("view: SetColourView", phone.Screen);
                phone.Tap("Image d'arrière-plan |");
                Assert.Contains("Choisir une image", phone.Screen);
                phone.Tap("Paramètres manuels du groupe");
                Assert.Contains("Nom du panneau", phone.Screen);
                phone.Tap("Disposition des touches");
                // A six-row layout is chosen here, and the main page then shows a Scénario 1.6
                // button.
                phone.Tap("row: Rappel de scénario | Rappel de scénario | Rappel de scénario | Rappel de scénario | Rappel de scénario | Rappel de scénario | Off");
                // the chosen layout closes the settings, as on the phone
                Assert.Contains("(MainPage)", phone.Screen);
                Assert.Contains("button: Scénario 1.6", phone.Screen);
            }
        }

        [Fact]
        public void EditedButtonIsKeptOnAcceptAndDroppedOnDiscard()
        {
            string home;
            using (var phone = StartDemo())
            {
                home = phone.Home;
                Menu(phone, "Modifier les boutons de cette page");
                phone.Tap("Scénario 1.2");
                Assert.Contains("(EditControlPage)", phone.Screen);
                Assert.Contains("picker Scénario: 2 ", phone.Screen);
                // The empty entry is the button name and the entry holding '1' receives 5, which
                // is saved below as Destination.
                phone.Do($"type {phone.Number("entry: ''")} Lecture");
                phone.Do($"type {phone.Number("entry: '1'")} 5");
                phone.Do($"pick {phone.Number("picker Scénario")} 3");
                // Picks 2 in the picker numbered just before the "(1 - 8)" label; the reopened
                // editor shows it as "2" among the eight choices.
                phone.Do($"pick {phone.Number("(1 - 8)") - 1} 2");
                // Turns the switch off, which is saved as MaintainsConstLight false.
                phone.Do($"toggle {phone.Number("switch: on")}");
                phone.Do("back");
                phone.Tap("ic_action_accept");
                Assert.Contains("button: Lecture", phone.Screen);

                Menu(phone, "Modifier les boutons de cette page");
                phone.Tap("Lecture");
                Assert.Contains("entry: '5'", phone.Screen);
                Assert.Contains("picker Scénario: 3 ", phone.Screen);
                Assert.Matches(@"picker [^:]+: 2 \[1 \| 2 \| 3 \| 4 \| 5 \| 6 \| 7 \| 8\]", phone.Screen);
                Assert.Contains("switch: off", phone.Screen);
                // This change is later cancelled, so the saved button must still read Lecture.
                phone.Do($"type {phone.Number("entry: 'Lecture'")} Autre");
                phone.Do("back");
                phone.Tap("ic_action_cancel");
                Assert.Contains("button: Lecture", phone.Screen);
                Assert.DoesNotContain("Autre", phone.Screen);
            }
            using (var phone = new PhoneDriver(home))
            {
                Assert.Contains("button: Lecture", phone.Screen);
                var button = FirstPage(phone)["Buttons"].First(b => (int)b["Id"] == 1);
                Assert.Equal(5, (int)button["Destination"]);
                // Scene 3 from the picker is stored as 16 + 3 = 19 in Action.
                Assert.Equal(16 + 3, (int)button["Action"]);
                Assert.False((bool)button["MaintainsConstLight"]);
            }
        }

        [Fact]
        public void EditedOrbitTypeAndColourTemperatureRangeAreKeptOnAccept()
        {
            using (var phone = StartDemo())
            {
                Menu(phone, "Modifier les boutons de cette page");
                phone.Tap("lvlThumbnail.png");
                var (w, h) = ViewSize(phone, "OrbitsControlView");
                // A tap in the middle of the orbit control opens its editor.
                Touch(phone, "OrbitsControlView", (w / 2.0, h / 2.0), (w / 2.0, h / 2.0));
                Assert.Contains("(EditControlPage)", phone.Screen);
                Assert.DoesNotContain("view: CTSliderView", phone.Screen);

                // Taps the item numbered just before the "Temp. et puissance" label; the regex
                // then reads the mark next to it, expecting ● for the chosen type.
                phone.Do($"tap {phone.Number("Temp. et puissance") - 1}");
                Assert.Equal("●", Regex.Match(phone.Screen, @"tap area: (\S)\s+\[\d+\] tap label: Temp").Groups[1].Value);
                Assert.Contains("view: CTSliderView", phone.Screen);
                Assert.Contains("label: 2855 K", phone.Screen);
                Assert.Contains("label: 6650 K", phone.Screen);
                phone.Do($"tap {phone.Number("button: -")}");
                phone.Do($"tap {phone.Number("button: -")}");
                // The two presses of "-" take the shown lower temperature from 2855 K to 2840 K.
                Assert.Contains("label: 2840 K", phone.Screen);
                phone.Do($"type {phone.Number("entry: '1'")} 7");
                phone.Do("back");
                phone.Tap("ic_action_accept");

                // a second edit, discarded
                Menu(phone, "Modifier les boutons de cette page");
                Touch(phone, "OrbitsControlView", (w / 2.0, h / 2.0), (w / 2.0, h / 2.0));
                Assert.Contains("label: 2840 K", phone.Screen);
                phone.Do($"tap {phone.Number("Couleur et puissance") - 1}");
                Assert.DoesNotContain("view: CTSliderView", phone.Screen);
                phone.Do("back");
                phone.Tap("ic_action_cancel");
                phone.Tap("buttonPanel.png");
                Assert.Contains("image: ic_logo_white_text_50x50.png", phone.Screen);

                // The settings must hold the first, accepted edit: ControlType 1 and
                // OrbitDestination 7 from the typed entry.
                var page = FirstPage(phone);
                Assert.Equal(1, (int)page["ControlType"]);
                // 1,000,000 / 2840 K = 352.1 mired, saved as 352.
                Assert.Equal(352, (int)page["HighestMired"]);
                Assert.Equal(7, (int)page["OrbitDestination"]);
            }
        }

        [Fact]
        public void TheLongPressRingTicksWithNothingListening()
        {
            // The view is built on its own, with no app and no handlers attached; the test checks
            // only that End is recorded in ProgressEvent.
            var ring = new ProgressAnimView();
            ring.ProgressAnimTick(ProgressAnimView.ProgressAnimEvType.End, true);
            Assert.Equal(ProgressAnimView.ProgressAnimEvType.End, ring.ProgressEvent);
        }

        [Fact]
        public void ColourThemesAreAppliedMadeEditedAndDeletedAsGradientJpegs()
        {
            using (var phone = StartDemo())
            {
                Menu(phone, "Modifier cette page");
                phone.Tap("Couleurs d'arrière-plan");
                Assert.Contains("(SetColoursPage)", phone.Screen);
                var blue = Themes(phone).First(t => (long)t["ID"] == 2);
                // The theme file for ID 2 must already be a gradient matching its three colours.
                AssertGradientJpeg(DocFile(phone, "2_themeGrad.jpg"), blue);

                // apply a theme: the page takes its colours and its gradient image is made again
                phone.Tap("(2_themeGrad.jpg)");
                phone.Tap("ic_action_accept");
                var page = FirstPage(phone);
                // Applying the theme rewrites the page's own gradient, named from the page ID plus
                // "_grad.jpg", with the theme's colours.
                AssertGradientJpeg(DocFile(phone, page["ID"] + "_grad.jpg"), blue);

                // make a theme: the start marker, then its colour orbit
                phone.Tap("ic_action_new");
                var (w, h) = ViewSize(phone, "SetColourView");
                // Taps 104 px in from the right edge and 156 px down, where the start marker is
                // expected, before the orbit view appears.
                Touch(phone, "SetColourView", (w - 104, 156), (w - 104, 156));
                // Waits for the orbit view, because the drag reads its size from the screen.
                phone.WaitFor("view: OrbitsControlView");
                DragHueOrbit(phone);
                phone.Tap("ic_action_accept");
                var made = Themes(phone).Last();
                // Six themes after adding one, so the demo begins with five; the new theme is the
                // last entry and is editable.
                Assert.Equal(6, Themes(phone).Count);
                Assert.True((bool)made["Editable"]);
                Assert.NotEqual(blue["StartColor"].ToString(), made["StartColor"].ToString());
                Assert.Contains($"row: ({made["ID"]}_themeGrad.jpg)", phone.Screen);
                AssertGradientJpeg(DocFile(phone, made["ID"] + "_themeGrad.jpg"), made);

                // edit it: the end marker
                phone.Tap("ic_action_edit");
                // The end marker is tapped at the mirror point, 104 px from the left and 156 px
                // from the bottom.
                Touch(phone, "SetColourView", (104, h - 156), (104, h - 156));
                phone.WaitFor("view: OrbitsControlView");
                DragHueOrbit(phone);
                phone.Tap("ic_action_accept");
                var edited = Themes(phone).Last();
                Assert.Equal(6, Themes(phone).Count);
                // Editing keeps the same ID and count and rewrites the same file, so the theme is
                // changed in place.
                Assert.Equal((long)made["ID"], (long)edited["ID"]);
                Assert.NotEqual(made["EndColor"].ToString(), edited["EndColor"].ToString());
                AssertGradientJpeg(DocFile(phone, made["ID"] + "_themeGrad.jpg"), edited);

                phone.Tap("ic_action_discard");
                // Discarding asks for confirmation. After "Oui" the row, the JPEG and the list
                // entry are gone, leaving five themes.
                phone.Do("answer Oui");
                Assert.DoesNotContain($"{made["ID"]}_themeGrad.jpg", phone.Screen);
                Assert.False(File.Exists(DocFile(phone, made["ID"] + "_themeGrad.jpg")));
                Assert.Equal(5, Themes(phone).Count);
            }
        }

        /// <summary>
        /// Fills a bitmap with one colour, encodes it as JPEG at quality 90 and writes it into the
        /// folder, returning the full path.
        /// </summary>
        static string MakeJpeg(string folder, string name, int width, int height, SKColor colour)
        {
            var file = Path.Combine(folder, name);
            using (var bitmap = new SKBitmap(width, height))
            {
                bitmap.Erase(colour);
                using (var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90))
                    File.WriteAllBytes(file, data.ToArray());
            }
            return file;
        }

        static void AssertPicture(string file, SKColor colour, int maxWidth)
        {
            using (var bitmap = SKBitmap.Decode(file))
            {
                // The width must be at least 1 and strictly below maxWidth, so the saved picture
                // has been scaled down. The centre pixel is checked after scaling the colour to
                // fractions, so Red becomes {1, 0, 0}.
                Assert.InRange(bitmap.Width, 1, maxWidth - 1);
                AssertColour(new[] { colour.Red / 255.0, colour.Green / 255.0, colour.Blue / 255.0 }, bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2));
            }
        }

        [Fact]
        public void BackgroundPictureComesFromTheLibraryOrTheCameraAndCanBeExpandedAndRemoved()
        {
            string home;
            using (var phone = StartDemo())
            {
                home = phone.Home;
                // One landscape source (2400x1800) and one portrait source (1800x2400) are written
                // into home, so an answer can name their paths.
                var red = MakeJpeg(home, "red.jpg", 2400, 1800, SKColors.Red);
                var blue = MakeJpeg(home, "blue.jpg", 1800, 2400, SKColors.Blue);
                string id = (string)FirstPage(phone)["ID"];
                Menu(phone, "Modifier cette page");
                phone.Tap("Image d'arrière-plan");
                // The remove icon appears only once a picture exists.
                Assert.DoesNotContain("ic_action_cancel", phone.Screen);

                phone.Tap("Choisir une image");
                Assert.Contains("dialog: [photo]", phone.Screen);
                phone.Do("answer " + red);
                AssertPicture(DocFile(phone, id + ".jpg"), SKColors.Red, 2400);
                using (var image = SKBitmap.Decode(DocFile(phone, id + ".jpg")))
                    AssertPicture(DocFile(phone, id + "_thumb.jpg"), SKColors.Red, image.Width / 2);
                Assert.Contains("image: ic_action_cancel", phone.Screen);

                phone.Tap("Prendre une photo");
                phone.Do("answer " + blue);
                AssertPicture(DocFile(phone, id + ".jpg"), SKColors.Blue, 1800);
                // For the 1800 px wide portrait source, the saved picture must be narrower than
                // 1800 and the thumbnail narrower than 900.
                AssertPicture(DocFile(phone, id + "_thumb.jpg"), SKColors.Blue, 1800 / 2);

                phone.Do($"toggle {phone.Number("switch: off")}");
                phone.Do("back");
                phone.Do("back");
                // The switch, flipped to on, is read back as ImageFullScr true after leaving both
                // pages.
                Assert.True((bool)FirstPage(phone)["ImageFullScr"]);
            }
            using (var phone = new PhoneDriver(home))
            {
                string id = (string)FirstPage(phone)["ID"];
                Menu(phone, "Modifier cette page");
                phone.Tap("Image d'arrière-plan");
                // On the next start the switch shows on, and flipping it shows off again.
                phone.Do($"toggle {phone.Number("switch: on")}");
                Assert.Contains("switch: off", phone.Screen);
                // Removing the picture deletes both the picture and its thumbnail and hides the
                // remove icon.
                phone.Tap("ic_action_cancel");
                Assert.DoesNotContain("ic_action_cancel", phone.Screen);
                Assert.False(File.Exists(DocFile(phone, id + ".jpg")));
                Assert.False(File.Exists(DocFile(phone, id + "_thumb.jpg")));
                phone.Do("back");
                phone.Do("back");
                Assert.False((bool)FirstPage(phone)["ImageFullScr"]);
            }
        }
    }
}
