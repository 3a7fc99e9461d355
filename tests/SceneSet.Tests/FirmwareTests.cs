/*
 * End-to-end firmware update tests on the panel Salon, driven through PanelPhone. Connected writes
 * the panel list with the Bluetooth and main versions chosen and connects with 1001.
 * OpenUpdatePage taps the firmware icon, confirms, enters the admin passcode and waits for the
 * bootloader page. Finish waits for the panel's own message, then for the completion alert at
 * 100%, and then for the panel data back on the control page. Rewrite changes the panel list while
 * the phone runs, which is how the tests cut the link and bring it back.
 */
using System.Text;
using Xunit;

namespace SceneSet.Tests
{
    /// <summary>
    /// The panel Salon (admin passcode 1111) with firmware older than the bundled one (Bluetooth 2.10,
    /// main 3.10 for its generation) is offered the update by the firmware icon and takes it through its bootloaders.
    /// </summary>
    public class FirmwareTests
    {
        /// <summary>
        /// Matched on screen exactly as written, without the accent that BleButton's label has.
        /// </summary>
        const string MainButton = "Mise a jour du firmware de STM";
        const string BleButton = "Mise à jour du firmware BLE";
        /// <summary>
        /// The alert that ends an update, whether main or Bluetooth.
        /// </summary>
        const string Complete = "dialog: [alert] mise à jour du firmware (wifi uniquement) - Firmware Update complete";

        static PanelPhone Connected(string bleVersion, string stmVersion)
        {
            // The two versions are written as JSON fields into Salon's entry in the panel list.
            var phone = new PanelPhone(PanelPhone.Panels(salon: $"\"bleVersion\": \"{bleVersion}\", \"stmVersion\": \"{stmVersion}\", "));
            phone.Connect("1001");
            return phone;
        }

        // the firmware icon, yes, the admin passcode: the update page
        static void OpenUpdatePage(PanelPhone phone)
        {
            // The icon is waited for before tapping. The tests that end with an update find it
            // gone, and Cancel leaves it in place.
            phone.Until("button:  (ConnNC.png)");
            phone.Tap("(ConnNC.png)");
            phone.Do("answer Oui");
            phone.Until("dialog: [prompt] Mot de passe du panneau");
            phone.Do("answer 1111");
            phone.Until("(BootloaderPage)");
        }

        // the update runs to its end; back on the control page the panel's data come in
        static void Finish(PanelPhone phone, string panelSays)
        {
            phone.Until(panelSays);
            phone.Until(Complete);
            // Completion must be shown at 100% progress.
            Assert.Contains("progress: 100%", phone.Screen);
            phone.Do("answer OK");
            // The panel data arrive after the alert, and the half-second wait comes before
            // MainPage is checked.
            phone.Until("'Salon': the app has its panel data");
            phone.Do("wait 0.5");
            Assert.Contains("(MainPage)", phone.Screen);
        }

        [Fact]
        public void OlderMainFirmware_IsOfferedAndUpdated()
        {
            using (var phone = Connected("2.10", "3.02"))
            {
                OpenUpdatePage(phone);
                // Bluetooth 2.10 is not older, so only the main button is offered.
                Assert.DoesNotContain(BleButton, phone.Screen);
                phone.Tap(MainButton);
                // Block 15 is the last block message waited for before the finish.
                phone.Until("'Salon': block 15 programmed");
                Finish(phone, "'Salon': main firmware 3.10 running");
                Assert.DoesNotContain("(ConnNC.png)", phone.Screen);
                phone.Menu("Paramètres des panneaux Pelredex");
                // Versions read as Bluetooth/main, now 2.10/3.10.
                Assert.Contains("Version du firmware: 2.10/3.10", phone.Screen);
            }
        }

        [Fact]
        public void OlderBluetoothFirmware_IsUpdatedThroughItsBootloader()
        {
            using (var phone = Connected("1.02", "3.10"))
            {
                OpenUpdatePage(phone);
                // Main 3.10 is not older, so only the Bluetooth button is offered.
                Assert.DoesNotContain(MainButton, phone.Screen);
                phone.Tap(BleButton);
                // The Bluetooth update runs through a device with another name, its bootloader,
                // before the panel comes back as Salon.
                phone.Until("'PELREDEX OTA Bootloader': restarts as its Bluetooth bootloader");
                phone.Until("'PELREDEX OTA Bootloader': row 1 programmed");
                Finish(phone, "'Salon': Bluetooth firmware 2.10 running");
                Assert.DoesNotContain("(ConnNC.png)", phone.Screen);
            }
        }

        [Fact]
        public void BothOlder_MainFirmwareFirst_ThenBluetooth()
        {
            using (var phone = Connected("1.02", "3.02"))
            {
                OpenUpdatePage(phone);
                phone.Tap(MainButton);
                Finish(phone, "'Salon': main firmware 3.10 running");
                // With both versions older, the main update runs first, and the update page must
                // be opened again from the icon for the Bluetooth one.
                OpenUpdatePage(phone);
                phone.Tap(BleButton);
                Finish(phone, "'Salon': Bluetooth firmware 2.10 running");
                Assert.DoesNotContain("(ConnNC.png)", phone.Screen);
            }
        }

        // the link is lost during the main update, and comes back
        static void Interrupt(PanelPhone phone, bool leavePage)
        {
            phone.Tap(MainButton);
            phone.Until("'Salon': block 1 programmed");
            // Setting advertising to false makes the panel disappear after block 1, so the link
            // drops in the middle of the update.
            phone.Rewrite(PanelPhone.Panels(salon: "\"bleVersion\": \"2.10\", \"stmVersion\": \"3.02\", \"advertising\": false, "));
            phone.Until("'Salon': disconnected");
            if (leavePage)
            {
                phone.Do("back");
            }
            // With advertising back, the panel returns in its main bootloader at the block where
            // it stopped.
            phone.Rewrite(PanelPhone.Panels(salon: "\"bleVersion\": \"2.10\", \"stmVersion\": \"3.02\", "));
            phone.Until("'Salon': in its main firmware's bootloader, at block");
        }

        [Fact]
        public void LinkBackDuringMainUpdate_TheUpdateGoesOnOnItsPage()
        {
            using (var phone = Connected("2.10", "3.02"))
            {
                OpenUpdatePage(phone);
                Interrupt(phone, false);
                phone.Until("'Salon': block 15 programmed");
                // The page was not left, so the update continues there to block 15 without another
                // tap.
                Assert.Contains("(BootloaderPage)", phone.Screen);
                Finish(phone, "'Salon': main firmware 3.10 running");
                Assert.DoesNotContain("(ConnNC.png)", phone.Screen);
            }
        }

        [Fact]
        public void InterruptedMainUpdate_IsOfferedOnTheNextConnectionAndResumes()
        {
            using (var phone = Connected("2.10", "3.02"))
            {
                OpenUpdatePage(phone);
                Interrupt(phone, true);

                // the update page left, the update is offered again and goes on where the panel stopped
                phone.Until("(BootloaderPage)");
                phone.Do("wait 0.5");
                Assert.Contains(MainButton, phone.Screen);
                Assert.DoesNotContain("(disabled)", phone.Screen);
                // The output of the tap and of up to 40 half-second waits (20 s) is collected
                // until the main firmware runs, so every block message of the resumed run can be
                // searched.
                var resumed = new StringBuilder(phone.Tap(MainButton));
                for (int i = 0; i < 40 && !resumed.ToString().Contains("main firmware 3.10 running"); i++)
                {
                    resumed.Append(phone.Do("wait 0.5"));
                }
                Assert.Contains("'Salon': block 15 programmed", resumed.ToString());
                // No block 0 message, so the resumed run did not start over.
                Assert.DoesNotContain("'Salon': block 0 programmed", resumed.ToString());
                Finish(phone, "'Salon': main firmware 3.10 running");
                Assert.DoesNotContain("(ConnNC.png)", phone.Screen);
            }
        }

        [Fact]
        public void Cancel_LeavesThePanelAsItWas()
        {
            using (var phone = Connected("2.10", "3.02"))
            {
                OpenUpdatePage(phone);
                phone.Tap("Annuler");
                phone.Until("'Salon': the app has its panel data");
                phone.Do("wait 0.5");
                // After Cancel the icon is still shown and the versions stay 2.10/3.02.
                Assert.Contains("button:  (ConnNC.png)", phone.Screen);
                phone.Menu("Paramètres des panneaux Pelredex");
                Assert.Contains("Version du firmware: 2.10/3.02", phone.Screen);
            }
        }
    }
}
