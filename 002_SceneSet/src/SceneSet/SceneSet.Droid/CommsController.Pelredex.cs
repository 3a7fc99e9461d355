using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Content;
using JulMar.Collections;
using Newtonsoft.Json;
using SceneSet.PlatformHelpers;
using Xamarin.Forms;

namespace SceneSet.Droid
{
    /// <summary>
    /// The Pelredex panel side of the controller: the BLE service and the panel protocol.
    /// </summary>
    public partial class CommsController
    {
        /*
         * Pelredex frames, both ways: [N][command][payload], N = the number of bytes after N; numbers are big-endian.
         *  01 upload       app:   [N] 01 [length 2][offset 2][text]  parts of the JSON text [{...}] (BulkdataJsonFormat),
         *                         then 07 with the text's CRC ends the upload
         *                  panel: 02 01 [1 stored | 0 refused]        also its answer to a settings write (03)
         *  02 download     app:   01 02                               asks for the settings and the panel data
         *                  panel: the settings (03), then [N] 02 [length 2][offset 2][text], the parts of [{...}]
         *  03 settings     both:  [N] 03 [advertise power][connection power][timeout s 2][flags][ble version 2][stm version 2]
         *                         [GTIN 6][user passcode][admin passcode][name], texts as [length][bytes]; flags are
         *                         paneldata_in_panelsetting with 01 scene store locked, 02 controls, 04 Bluetooth on;
         *                         a panel keeps its own versions and GTIN
         *  05 passcode     panel: 02 05 00 asks for it                app: [N] 05 [1 admin | 2 user][digits]
         *  06 passcode     panel: 02 06 [0 wrong | 1 admin | 2 user]
         *  07 CRC          app:   05 07 [CRC 4] of the text just moved (GetCRC.win_crc, the text padded with 00)
         *                  panel: 02 07 [1 same | 0 not] after a download (after an upload it answers 01)
         *  08 level        app:   02 08 [level]                       09 proportion  app: 02 09 [level]
         *  0A mireds       app:   03 0A [mireds 2]                    0B colour      app: 05 0B [x 2][y 2] (x, y * 65535)
         *  0C standard scenes, 0D factory reset   app: 01 0C | 01 0D  panel: 02 0C|0D [1 done | 0 refused]
         *  0E button       app:   03 0E [button id][0 down | 1 up | 2 long press | 3 cancel], or 01 0E: which is lit?
         *                  panel: 02 0E [lit button id | FF none]
         *  10 STM32 boot   app:   01 10                               the main firmware stops in its bootloader (admin only)
         *                  panel: 02 10 [01 OK | 05 NO]
         *  11 boot status  app:   02 11 00                            panel: 03 11 [next block 2], the block the bootloader wants;
         *                         a panel left in its bootloader says it so, instead of 06, to a right passcode
         *  12 program      app:   [N] 12 [block 2][CRC 4][data]       CRC = GetCRC.win_crc of the data
         *                  panel: 03 12 [next block 2]                the same block again if its CRC or place is wrong
         *  13 boot exit    app:   03 13 [blocks 2]                    panel: 02 13 [1 runs the new image | 0 blocks missing]
         *  14 BLE boot     app:   01 14                               the panel restarts as "PELREDEX OTA Bootloader" (admin only)
         *  The first two bytes of an STM32 image, and the first two data bytes of a .cyacd image's first row, are its version.
         *  The Bluetooth bootloader takes Cypress packets on the OTA characteristic: 01 [command] [length 2][data] [checksum 2] 17,
         *  little-endian, checksum = 0 - the sum of the bytes before it; 39 program row, data = a .cyacd row (array, row 2,
         *  length 2, data, checksum), answer 01 [00 OK | 08 bad checksum] 00 00 [checksum 2] 17; 3B exit: no answer, the panel
         *  runs the new firmware and ends the link (19), and the app connects to it again.
         */
        const byte command_settings = 0x03;
        const byte command_directLevel = 0x08;
        const byte command_directProportion = 0x09;
        const byte command_mireds = 0x0a;
        const byte command_xy = 0x0b;
        const byte command_defaultScenes = 0x0c;
        const byte command_factoryReset = 0x0d;

        const byte button_down = 0;
        const byte button_up = 1;
        const byte button_longPress = 2;
        const byte button_cancel = 3;
        const byte button_none = 0xff;

        const int textPart = 200;

        const byte boot_programRow = 0x39;
        const byte boot_exitBootloader = 0x3b;

        BLEControl bleControl;
        readonly object panelGate = new object();
        byte passwordType;
        byte litButtonId = button_none;
        byte[] downloadText;
        int downloadCount;
        BulkdataJsonFormat downloadBulk;
        PelredexPanel settingsWritten;
        FirmwareVersionStatus firmwareStatus;
        bootloader_Update stmImage;
        List<string> bleImage;
        bool stmUpload;
        int stmFirst;
        bool bleUpdate;
        int bleRow;
        bool bleUploaded;
        DateTime otaStart;

        public void InitBLE()
        {
            // Events and the adapter receiver are wired only once.
            if (bleControl == null)
            {
                bleControl = new BLEControl();
                bleControl.ConnectionEvent += BleControl_ConnectionEvent;
                bleControl.AlertInfoEvent += (sender, alertInfo) => Send(MessageCenterNotifications.notification_AlertInfo, alertInfo);
                bleControl.GeneralInfoEvent += (sender, info) => Send(MessageCenterNotifications.notification_GeneralInfo, info);
                bleControl.CharacteristicChangedEvent += BleControl_CharacteristicChangedEvent;
                bleControl.BLEAdapterEnabledEvent += BleControl_BLEAdapterEnabledEvent;
                bleControl.ConnectOnScanResultEvent += BleControl_ConnectOnScanResultEvent;

                BLEControl.bleAdapterStateReceiver = new BleAdapterStateReceiver { bleControl = bleControl };
                Android.App.Application.Context.RegisterReceiver(BLEControl.bleAdapterStateReceiver, new IntentFilter(BluetoothAdapter.ActionStateChanged));
            }
        }

        #region BLE events

        void BleControl_ConnectionEvent(object sender, ConnectionStatus status)
        {
            PelredexPanel panel = bleControl.GetRefSelectedPanel();
            SetConnectionStatus(status, panel?.PanelSettings.UUID, panel?.serialNumber ?? 0);
            // bleUpdate means enableBleOTA asked for the Bluetooth bootloader.
            if (status == ConnectionStatus.ConnectedasOTA && bleUpdate)
            {
                // connected to the Bluetooth bootloader: the upload goes, off the GATT callback's thread
                Task.Run(() => startBleBootloaderUpload());
            }
        }

        /* Bluetooth came on: the scan it stopped goes on */
        void BleControl_BLEAdapterEnabledEvent(object sender, bool bleEnabled)
        {
            // Only a scan still in progress is restarted, with its own auto-connect choice.
            if (bleEnabled && (connectionStatus == ConnectionStatus.Scanning || connectionStatus == ConnectionStatus.ScanningWithAutoConnect))
            {
                bleControl.startScanBT(connectionStatus == ConnectionStatus.ScanningWithAutoConnect);
            }
        }

        /* the scan picked a known panel to connect to */
        void BleControl_ConnectOnScanResultEvent(object sender, ulong sn)
        {
            PelredexPanelSettings known = AppData.dict_KnownPanels[sn];
            Connect(known.UUID, sn, null, false, known.PelredexName);
        }

        void BleControl_CharacteristicChangedEvent(object sender, BLEComms.SelectedPanelAndCharacteristicValue e)
        {
            byte[] frame = e.characteristicValue;
            PelredexPanel panel = e.selectedPanel;
            // In OTA mode the frames are Cypress bootloader answers, not [N][command] frames, so
            // they are handled before the length check. frame[1] is the status: 00 moves to the
            // next row, and anything else sends the same row again.
            if (connectionStatus == ConnectionStatus.ConnectedasOTA)
            {
                // the Bluetooth bootloader's answer: the row is taken, or it goes again
                SendBleRow(frame[1] == 0 ? bleRow + 1 : bleRow);
                return;
            }
            // frame[0] must equal the number of bytes after it; 02 06 01 is length 3. At least 3
            // bytes guarantees payload[0] exists. Anything else is dropped silently.
            if (panel == null || frame == null || frame.Length < 3 || frame[0] != frame.Length - 1)
            {
                return;
            }

            byte command = frame[1];
            byte[] payload = frame.Skip(2).ToArray();
            // Handlers share the download, upload and OTA fields, so each frame is handled
            // entirely under panelGate.
            lock (panelGate)
            {
                if (command == bleControl.command_requestPassword)
                {
                    // The panel's passcode request is answered with the stored user passcode.
                    BLESendPassword(panel.PanelSettings.UserPassword, (byte)AccessLevelsE.USER);
                }
                else if (command == bleControl.command_responsePasswordStatus)
                {
                    PasswordStatus(panel, payload[0]);
                }
                else if (command == command_settings)
                {
                    ReadSettings(panel, payload);
                }
                else if (command == bleControl.command_downloading)
                {
                    panelDataDownload(payload);
                }
                else if (command == bleControl.command_sendCRC)
                {
                    DownloadChecked(panel, payload[0] == 1);
                }
                else if (command == bleControl.command_uploading)
                {
                    UploadDone(panel, payload[0] == 1);
                }
                else if (command == command_defaultScenes || command == command_factoryReset)
                {
                    Send(MessageCenterNotifications.notification_GeneralInfo, payload[0] == 1 ? Resx.AppResources.SuccessTxt : Resx.AppResources.UploadFailTitle);
                    // A successful factory reset fetches the panel's data again.
                    if (command == command_factoryReset && payload[0] == 1)
                    {
                        panelDataDownload(null);
                    }
                }
                else if (command == bleControl.command_sendButtonClickResponse)
                {
                    litButtonId = payload[0];
                    Send(MessageCenterNotifications.notification_LightButtons, checkButtonToLit());
                }
                else if (command == bleControl.command_boot_startSTM32)
                {
                    if (payload[0] == bleControl.command_boot_startSTM32_OK)
                    {
                        startStm32BootloaderUpload();
                    }
                    else
                    {
                        Send(MessageCenterNotifications.notification_GeneralInfo, Resx.AppResources.UploadFailTitle);
                    }
                }
                else if (command == bleControl.command_boot_status || command == bleControl.command_boot_program)
                {
                    if (stmUpload)
                    {
                        // The next block is big-endian: 01 2C asks for block 300.
                        NextStmBlock((payload[0] << 8) | payload[1]);
                    }
                    else
                    {
                        // the panel was left in its bootloader: the update goes on from where it stopped
                        SetConnectionStatus(ConnectionStatus.ConnectedasContinueBootloader, panel.PanelSettings.UUID, panel.serialNumber);
                    }
                }
                else if (command == bleControl.command_boot_exit)
                {
                    // From here on, boot status frames count as a panel left in its bootloader,
                    // not as part of this upload.
                    stmUpload = false;
                    Send(MessageCenterNotifications.notification_SetUpdateTimer, false);
                    if (payload[0] == 1)
                    {
                        if (connectionStatus == ConnectionStatus.ConnectedasContinueBootloader)
                        {
                            // out of its bootloader, the panel has its data again
                            SetConnectionStatus(ConnectionStatus.ConnectedGettingData, panel.PanelSettings.UUID, panel.serialNumber);
                        }
                        Send(MessageCenterNotifications.notification_OTAProgress, 1.0);
                    }
                    else
                    {
                        Send(MessageCenterNotifications.notification_GeneralInfo, Resx.AppResources.UploadFailTitle);
                    }
                }
            }
        }

        void PasswordStatus(PelredexPanel panel, byte status)
        {
            string uuid = panel.PanelSettings.UUID;
            // This was set when the exit packet went out. The first passcode status afterwards
            // means the panel came back on its new Bluetooth firmware.
            if (bleUploaded)
            {
                // the panel is back with its new Bluetooth firmware
                bleUploaded = false;
                Send(MessageCenterNotifications.notification_SetUpdateTimer, false);
                Send(MessageCenterNotifications.notification_OTAProgress, 1.0);
            }
            if (status == bleControl.command_correct_admin)
            {
                SetConnectionStatus(ConnectionStatus.ConnectedAsAdmin, uuid, panel.serialNumber);
            }
            else if (status == bleControl.command_correct_user)
            {
                // A user answer while logged in as admin steps down to user; otherwise the first
                // login goes on to fetch data.
                SetConnectionStatus(connectionStatus == ConnectionStatus.ConnectedAsAdmin ? ConnectionStatus.ConnectedAsUser : ConnectionStatus.ConnectedGettingData,
                    uuid, panel.serialNumber);
            }
            else if (passwordType == (byte)AccessLevelsE.ADMIN)
            {
                // a wrong admin passcode leaves the user logged in
                Send(MessageCenterNotifications.notification_ConnectionStatusChanged,
                    new ConnectionStatusAndEndPoint { status = ConnectionStatus.AdminPasswordWrong, endPoint = uuid, serialNumber = panel.serialNumber });
            }
            else
            {
                SetConnectionStatus(ConnectionStatus.PasswordWrong, uuid, panel.serialNumber);
            }
        }

        void ReadSettings(PelredexPanel panel, byte[] p)
        {
            PelredexPanelSettings settings = panel.PanelSettings;
            settings.AdvertisePower = p[0];
            settings.ConnectionPower = p[1];
            // The layout is p[0..1] powers, p[2..3] timeout, p[4] flags, p[5..6] and p[7..8]
            // versions, p[9..14] GTIN, then three [length][UTF-8] texts from p[15]. SettingsBytes
            // must write the same order.
            settings.Timeout = (p[2] << 8) | p[3];
            settings.paneldata_in_panelsetting = p[4];
            panel.PanelData.sceneStoreLocked = (p[4] & 0x01) != 0;
            panel.PanelData.controlsEnabled = (p[4] & 0x02) != 0;
            panel.PanelData.bluetoothEnabled = (p[4] & 0x04) != 0;
            settings.bleFirmwareVersion = (ushort)((p[5] << 8) | p[6]);
            settings.stmFirmwareVersion = (ushort)((p[7] << 8) | p[8]);
            // The generation follows the version just read; UsePanelData compares against
            // getLatestOtaVersion for it.
            panel.setGeneration(settings.stmFirmwareVersion);
            settings.GTIN = 0;
            for (int i = 9; i < 15; i++)
            {
                // This builds 6 bytes high first: 00 00 00 00 01 02 gives 258.
                settings.GTIN = (settings.GTIN << 8) | p[i];
            }
            int at = 15;
            string[] texts = new string[3];
            for (int i = 0; i < texts.Length; i++)
            {
                texts[i] = Encoding.UTF8.GetString(p, at + 1, p[at]);
                // Each text moves the index by 1 + its length, so a 4-byte user passcode puts the
                // admin length at p[20].
                at += 1 + p[at];
            }
            settings.UserPassword = texts[0];
            settings.AdminPassword = texts[1];
            settings.PelredexName = texts[2];
        }

        byte[] SettingsBytes(PelredexPanel panel)
        {
            PelredexPanelSettings settings = panel.PanelSettings;
            // Bits 08 and 10 come unchanged from the stored value; bits 01, 02 and 04 come from
            // PanelData.
            byte flags = (byte)((settings.paneldata_in_panelsetting & 0x18) | (panel.PanelData.bluetoothEnabled ? 0x04 : 0) |
                (panel.PanelData.controlsEnabled ? 0x02 : 0) | (panel.PanelData.sceneStoreLocked ? 0x01 : 0));
            List<byte> bytes = new List<byte> { (byte)settings.AdvertisePower, (byte)settings.ConnectionPower, (byte)(settings.Timeout >> 8), (byte)settings.Timeout, flags,
                (byte)(settings.bleFirmwareVersion >> 8), (byte)settings.bleFirmwareVersion, (byte)(settings.stmFirmwareVersion >> 8), (byte)settings.stmFirmwareVersion };
            // Shifts of 40 down to 0 write the 48-bit GTIN as 6 bytes, high first.
            for (int shift = 40; shift >= 0; shift -= 8)
            {
                bytes.Add((byte)(settings.GTIN >> shift));
            }
            foreach (string text in new string[] { settings.UserPassword, settings.AdminPassword, settings.PelredexName })
            {
                // A null text goes out as length 0.
                byte[] textBytes = Encoding.UTF8.GetBytes(text ?? "");
                bytes.Add((byte)textBytes.Length);
                bytes.AddRange(textBytes);
            }
            return bytes.ToArray();
        }

        /* the panel has the CRC of the downloaded text: the data is the panel's now */
        void DownloadChecked(PelredexPanel panel, bool same)
        {
            BulkdataJsonFormat bulk = downloadBulk;
            // The pending download is used once; a CRC answer with nothing pending does nothing.
            downloadBulk = null;
            if (bulk == null)
            {
                return;
            }
            if (!same)
            {
                Send(MessageCenterNotifications.notification_DownloadFinish, -1);
                return;
            }
            // UsePanelData changes AppData and the pages, so it runs on the main thread.
            Device.BeginInvokeOnMainThread(() => UsePanelData(panel, bulk));
        }

        /* the panel's page: built from its GTIN and buttons, kept with its serial number as ConnEndPoint */
        void UsePanelData(PelredexPanel panel, BulkdataJsonFormat bulk)
        {
            string sn = panel.serialNumber.ToString();
            panel.PanelSettings.realGTIN = bulk.gp.rgtin;
            panel.PanelSettings.URL = bulk.gp.url;
            panel.PanelSettings.paneldata_in_panelsetting = bulk.gp.pd;
            panel.PanelData.destination = bulk.gp.gno;
            panel.PanelData.HighMired = uint.Parse(bulk.gp.hm);
            panel.PanelData.LowMired = uint.Parse(bulk.gp.lm);
            // A non-zero real GTIN takes precedence over the GTIN in the settings.
            ulong gtin = panel.PanelSettings.realGTIN != 0 ? panel.PanelSettings.realGTIN : panel.PanelSettings.GTIN;

            // This reuses this panel's page first, then the page with ConnEndPoint "0", and only
            // then adds a new one.
            GroupPage page = AppData.GroupPages.FirstOrDefault(groupPage => groupPage.ConnEndPoint == sn) ??
                AppData.GroupPages.FirstOrDefault(groupPage => groupPage.ConnEndPoint == "0");
            if (page == null)
            {
                page = GroupPage.CreateEmpty();
                AppData.GroupPages.Add(page);
            }
            // The page is passed by ref. The fields below are set after it, so they overwrite its
            // defaults.
            GroupPage.CreateDefault(ref page, gtin);
            page.ConnEndPoint = sn;
            page.FriendlyGroupName = bulk.gp.gnm;
            page.Destination = bulk.gp.gno;
            page.OrbitDestination = bulk.gp.ogno;
            page.HighestMired = panel.PanelData.HighMired;
            page.LowestMired = panel.PanelData.LowMired;
            for (int i = 0; i < bulk.btns.Count; i++)
            {
                // Entry i of btns is the button with Id i among the non-ToggleOrbits buttons,
                // matching the upload's order by Id.
                AppButton button = page.Buttons.FirstOrDefault(b => b.Id == i && b.Type != AppButton.ButtonType.ToggleOrbits);
                if (button != null)
                {
                    button.Destination = bulk.btns[i].gno;
                    button.Action = bulk.btns[i].sno;
                    button.MaintainsConstLight = bulk.btns[i].ml != 0;
                    // An empty scene name from the panel keeps the app's own name.
                    if (!string.IsNullOrEmpty(bulk.btns[i].sn))
                    {
                        button.SceneName = bulk.btns[i].sn;
                    }
                }
            }
            AppData.CurrentGroup = page;

            PelredexPanelSettings known = new PelredexPanelSettings();
            known.copy(ref panel.PanelSettings);
            if (AppData.dict_KnownPanels.TryGetValue(panel.serialNumber, out PelredexPanelSettings before))
            {
                // The panel does not carry the favourite flag, so it is kept from the earlier
                // entry.
                known.isFavourite = before.isFavourite;
            }
            AppData.dict_KnownPanels[panel.serialNumber] = known;
            AppData.WriteGroupPages();

            // the panel's firmware against the bundled one of its generation
            bool bleOld = panel.PanelSettings.bleFirmwareVersion < AppData.BleFirmVersion, stmOld = panel.PanelSettings.stmFirmwareVersion < panel.getLatestOtaVersion();
            firmwareStatus = bleOld && stmOld ? FirmwareVersionStatus.BothNeedUpdate : bleOld ? FirmwareVersionStatus.BLENeedUpdate :
                stmOld ? FirmwareVersionStatus.STMNeedUpdate : FirmwareVersionStatus.NoNeedUpdate;
            Send(MessageCenterNotifications.notification_FirmwareUpdateAction, firmwareStatus);

            // Only the first download after a login moves on to ConnectedAsUser; an admin stays
            // admin.
            if (connectionStatus == ConnectionStatus.ConnectedGettingData)
            {
                SetConnectionStatus(ConnectionStatus.ConnectedAsUser, panel.PanelSettings.UUID, panel.serialNumber);
            }
            Send(MessageCenterNotifications.notification_GroupPageChanged, page);
            Send(MessageCenterNotifications.notification_GtinChanged, gtin);
            Send(MessageCenterNotifications.notification_DownloadFinish, 100);
            RequestCurrentButtonStatus(page.ID);
        }

        /* the panel took (or refused) an upload or a settings write */
        void UploadDone(PelredexPanel panel, bool stored)
        {
            PelredexPanel written = settingsWritten;
            settingsWritten = null;
            if (stored && written != null)
            {
                panel.PanelSettings.PelredexName = written.PanelSettings.PelredexName;
                panel.PanelSettings.UserPassword = written.PanelSettings.UserPassword;
                panel.PanelSettings.AdminPassword = written.PanelSettings.AdminPassword;
                panel.PanelSettings.AdvertisePower = written.PanelSettings.AdvertisePower;
                panel.PanelSettings.ConnectionPower = written.PanelSettings.ConnectionPower;
                panel.PanelSettings.Timeout = written.PanelSettings.Timeout;
                // Byte 4 of the sent settings is the flags byte, so the stored value matches
                // exactly what the panel accepted.
                panel.PanelSettings.paneldata_in_panelsetting = SettingsBytes(written)[4];
                panel.PanelData.bluetoothEnabled = written.PanelData.bluetoothEnabled;
                panel.PanelData.controlsEnabled = written.PanelData.controlsEnabled;
                panel.PanelData.sceneStoreLocked = written.PanelData.sceneStoreLocked;
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (AppData.dict_KnownPanels.TryGetValue(panel.serialNumber, out PelredexPanelSettings known))
                    {
                        bool isFavourite = known.isFavourite;
                        known.copy(ref panel.PanelSettings);
                        known.isFavourite = isFavourite;
                        AppData.WriteGroupPages();
                    }
                });
            }
            Send(MessageCenterNotifications.notification_UploadFinish, stored ? 100 : -1);
        }

        #endregion

        #region panel protocol

        void SendFrame(byte command, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 2];
            // N counts the command and payload: SendFrame(0x08, 0x40) sends 02 08 40. A payload
            // over 254 bytes cannot be counted in N.
            frame[0] = (byte)(payload.Length + 1);
            frame[1] = command;
            payload.CopyTo(frame, 2);
            BLESendBytes(frame);
        }

        void SendButton(AppButton button, byte buttonEvent)
        {
            SendFrame(bleControl.command_sendButtonClickResponse, (byte)button.Id, buttonEvent);
        }

        void PanelOnSleep()
        {
            bleControl.stopScanBT();
        }

        void PanelOnResume()
        {
            // The scan stopped by PanelOnSleep starts again only if the status is still scanning.
            if (connectionStatus == ConnectionStatus.Scanning || connectionStatus == ConnectionStatus.ScanningWithAutoConnect)
            {
                bleControl.startScanBT(connectionStatus == ConnectionStatus.ScanningWithAutoConnect);
            }
        }

        void PanelButtonDown(AppButton button)
        {
            SendButton(button, button_down);
        }

        void PanelButtonUp(AppButton button)
        {
            SendButton(button, button_up);
        }

        void PanelButtonLongPress(AppButton button)
        {
            SendButton(button, button_longPress);
        }

        void PanelButtonCancel(AppButton button)
        {
            SendButton(button, button_cancel);
        }

        void PanelDirectLevel(int level)
        {
            SendFrame(command_directLevel, (byte)level);
        }

        void PanelDirectProportion(int proportion)
        {
            SendFrame(command_directProportion, (byte)proportion);
        }

        void PanelMireds(uint mireds)
        {
            // Mireds are big-endian: 370 goes out as 01 72.
            SendFrame(command_mireds, (byte)(mireds >> 8), (byte)mireds);
        }

        void PanelXY(float x, float y)
        {
            // x and y from 0 to 1 scale to 0..65535; 0.5 becomes 32767, sent 7F FF.
            ushort x16 = (ushort)(x * 65535), y16 = (ushort)(y * 65535);
            SendFrame(command_xy, (byte)(x16 >> 8), (byte)x16, (byte)(y16 >> 8), (byte)y16);
        }

        void PanelDisconnect(bool clearDictionary, bool perm_disconnect)
        {
            bleControl.disconnectCurrentPeripheral(clearDictionary, perm_disconnect);
        }

        public bool checkBleAdapter()
        {
            return bleControl.checkBleAdapter();
        }

        public void enableBluetoothAdapter()
        {
            bleControl.enableBluetoothAdapter();
        }

        public void Scan(bool autoConnect)
        {
            bleControl.startScanBT(autoConnect);
        }

        public void StopScan()
        {
            bleControl.stopScanBT();
        }

        /* a known panel starts from what the app knows of it; the passcode given is the one it is asked for */
        public void Connect(string UUID, UInt64 sn, string password, bool is_temp_connection, string str_panelName)
        {
            PelredexPanel panel = new PelredexPanel { serialNumber = sn };
            if (AppData.dict_KnownPanels.TryGetValue(sn, out PelredexPanelSettings known))
            {
                panel.PanelSettings.copy(ref known);
            }
            panel.PanelSettings.UUID = UUID;
            if (!string.IsNullOrEmpty(str_panelName))
            {
                panel.PanelSettings.PelredexName = str_panelName;
            }
            if (password != null)
            {
                // A null password keeps the known user passcode, which the panel's passcode
                // request later sends.
                panel.PanelSettings.UserPassword = password;
            }
            panel.setGeneration(panel.PanelSettings.stmFirmwareVersion);
            // State from the previous panel is cleared before connecting.
            litButtonId = button_none;
            firmwareStatus = FirmwareVersionStatus.NoNeedUpdate;
            stmUpload = false;
            bleControl.connectPeripheral(ref panel, is_temp_connection);
        }

        public void DisconnectAndStartScan()
        {
            bleControl.disconnectCurrentPeripheral(false, false);
            bleControl.startScanBT(false);
        }

        public void BLESendCRC(byte[] bytes_CRC_body)
        {
            byte[] body = bytes_CRC_body ?? new byte[0];
            // The text is padded with zeros to a multiple of 4: 10 bytes become 12, and null or
            // empty gives 0 bytes.
            byte[] padded = new byte[(body.Length + 3) / 4 * 4];
            body.CopyTo(padded, 0);
            uint crc = new GetCRC().win_crc(padded);
            // The CRC goes high byte first.
            SendFrame(bleControl.command_sendCRC, (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc);
        }

        public void CancelConnection()
        {
            bleControl.bool_cancelAllConnectionProcess = true;
        }

        /* null asks the panel for its data; the panel's download frames come back here */
        public void panelDataDownload(byte[] incomming_data)
        {
            if (incomming_data == null)
            {
                downloadText = null;
                SendFrame(bleControl.command_downloading);
                return;
            }

            // Length and offset are big-endian. A 500-byte text in parts of 200, 200 and 100
            // reports 40, then 80, then finishes.
            int length = (incomming_data[0] << 8) | incomming_data[1], offset = (incomming_data[2] << 8) | incomming_data[3];
            // A new length or no buffer starts the text over.
            if (downloadText == null || downloadText.Length != length)
            {
                downloadText = new byte[length];
                downloadCount = 0;
            }
            Array.Copy(incomming_data, 4, downloadText, offset, incomming_data.Length - 4);
            downloadCount += incomming_data.Length - 4;
            if (downloadCount < length)
            {
                Send(MessageCenterNotifications.notification_DownloadFinish, downloadCount * 100 / length);
                return;
            }

            byte[] text = downloadText;
            downloadText = null;
            try
            {
                // The text must start and end with the JSON list splitters; an empty text fails on
                // text[0]. Either failure reports -1 through the catch.
                if (text[0] != bleControl.common_startSplitter || text[1] != bleControl.common_startSplitter2 || text[text.Length - 1] != bleControl.common_endSplitter)
                {
                    throw new FormatException();
                }
                // Only the first element of the list is used.
                downloadBulk = JsonConvert.DeserializeObject<List<BulkdataJsonFormat>>(Encoding.UTF8.GetString(text))[0];
            }
            catch (Exception)
            {
                Send(MessageCenterNotifications.notification_DownloadFinish, -1);
                return;
            }
            // The CRC of what arrived goes back; the panel's 07 answer decides in DownloadChecked.
            BLESendCRC(text);
        }

        /* the page and the panel's settings as JSON text, sent in parts, then its CRC */
        public void BLEStartUploadBulkData(PelredexPanel editedPanelData, GroupPage editedGroupPage, bool addPanelData)
        {
            BulkdataJsonFormat bulk = new BulkdataJsonFormat();
            bulk.gp.gnm = editedPanelData.PanelSettings.PelredexName;
            bulk.gp.gno = editedGroupPage.Destination;
            bulk.gp.ogno = editedGroupPage.OrbitDestination;
            bulk.gp.hm = editedGroupPage.HighestMired.ToString();
            bulk.gp.lm = editedGroupPage.LowestMired.ToString();
            bulk.gp.rgtin = editedPanelData.PanelSettings.realGTIN;
            bulk.gp.url = editedPanelData.PanelSettings.URL;
            if (addPanelData)
            {
                // pd is only sent when the panel data is to be written.
                bulk.gp.pd = editedPanelData.PanelSettings.paneldata_in_panelsetting;
            }
            foreach (AppButton button in editedGroupPage.Buttons.Where(b => b.Type != AppButton.ButtonType.ToggleOrbits).OrderBy(b => b.Id))
            {
                bulk.btns.Add(new BulkdataJsonFormatButtons { gno = button.Destination, sno = button.Action, ml = button.MaintainsConstLight ? 1 : 0, sn = button.SceneName });
            }
            byte[] text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new List<BulkdataJsonFormat> { bulk }));

            Task.Run(() =>
            {
                for (int offset = 0; offset < text.Length; offset += textPart)
                {
                    int count = Math.Min(textPart, text.Length - offset);
                    // Length and offset go in two bytes each. 4 header bytes plus a 200-byte part
                    // make N = 205, which fits its one byte.
                    SendFrame(bleControl.command_uploading, new byte[] { (byte)(text.Length >> 8), (byte)text.Length, (byte)(offset >> 8), (byte)offset }
                        .Concat(text.Skip(offset).Take(count)).ToArray());
                    // Progress stays between 1 and 99 until the panel's answer reports 100. 450
                    // bytes report 44, 88, 99.
                    Send(MessageCenterNotifications.notification_UploadFinish, Math.Max(1, (offset + count) * 99 / text.Length));
                }
                BLESendCRC(text);
            });
        }

        public void enableStmOTA()
        {
            BLESendBytes(bleControl.command_boot_startSTM32_send);
        }

        /* the panel restarts as its Bluetooth bootloader; connected to it, the upload starts */
        public void enableBleOTA()
        {
            // ConnectionEvent starts the upload when the link comes up as ConnectedasOTA while
            // bleUpdate is set.
            bleUpdate = true;
            bleControl.bool_isOTAmode = true;
            if (connectionStatus == ConnectionStatus.ConnectedasOTA)
            {
                startBleBootloaderUpload();
            }
            else
            {
                SendFrame(bleControl.command_boot_startBLE);
            }
        }

        public void startBleBootloaderUpload()
        {
            // This is cleared first, so a later ConnectedasOTA event does not start the upload
            // again.
            bleUpdate = false;
            otaStart = DateTime.Now;
            Send(MessageCenterNotifications.notification_SetUpdateTimer, true);
            SendBleRow(1);
        }

        /* the bootloader says which block it wants next: the upload starts, or goes on, there */
        public void startStm32BootloaderUpload()
        {
            stmUpload = true;
            stmFirst = -1;
            otaStart = DateTime.Now;
            Send(MessageCenterNotifications.notification_SetUpdateTimer, true);
            BLESendBytes(bleControl.command_boot_status_send);
        }

        /* the block the bootloader wants, or the exit once it has them all */
        void NextStmBlock(int next)
        {
            List<string> blocks = stmImage.blocks;
            // Once the bootloader asks for a block past the last one, the exit frame carries the
            // block count instead of data.
            if (next >= blocks.Count)
            {
                SendFrame(bleControl.command_boot_exit, (byte)(blocks.Count >> 8), (byte)blocks.Count);
                return;
            }
            if (stmFirst < 0)
            {
                // This keeps the block this run started at, so a resumed update estimates its time
                // only from the blocks sent now.
                stmFirst = next;
            }
            OtaProgress(next, stmFirst, blocks.Count);
            byte[] data = Convert.FromHexString(blocks[next]);
            // The CRC covers only the block's data, which the bootloader checks before asking for
            // the next block.
            uint crc = new GetCRC().win_crc(data);
            SendFrame(bleControl.command_boot_program, new byte[] { (byte)(next >> 8), (byte)next, (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }
                .Concat(data).ToArray());
        }

        /* row of the .cyacd lines (the first is its header), or the exit after the last */
        void SendBleRow(int row)
        {
            bleRow = row;
            if (row < bleImage.Count)
            {
                // Progress counts the rows only, without the header.
                OtaProgress(row - 1, 0, bleImage.Count - 1);
                // The line's first character is not hex, so it is dropped before decoding.
                BLESendBytes(BootPacket(boot_programRow, Convert.FromHexString(bleImage[row].Substring(1))));
            }
            else
            {
                // The exit gets no answer; the next passcode status completes the update.
                bleUploaded = true;
                BLESendBytes(BootPacket(boot_exitBootloader, new byte[0]));
            }
        }

        /* a Cypress bootloader packet: 01 [command] [length 2] [data] [checksum 2] 17 */
        byte[] BootPacket(byte command, byte[] data)
        {
            // The Cypress length goes low byte first, unlike the panel protocol's big-endian
            // numbers.
            List<byte> packet = new List<byte> { 0x01, command, (byte)data.Length, (byte)(data.Length >> 8) };
            packet.AddRange(data);
            // The checksum is 0 minus the byte sum, low byte first. For example, 01 3B 00 00 sums
            // to 0x3C, so the checksum is C4 FF and the exit packet is 01 3B 00 00 C4 FF 17.
            int checksum = -packet.Sum(b => b);
            packet.AddRange(new byte[] { (byte)checksum, (byte)(checksum >> 8), 0x17 });
            return packet.ToArray();
        }

        /* done of count parts sent, first of them before this run: the page's progress and time left */
        void OtaProgress(int done, int first, int count)
        {
            double elapsed = (DateTime.Now - otaStart).TotalSeconds;
            Send(MessageCenterNotifications.notification_OTAProgress, (double)done / count);
            if (done > first)
            {
                // This runs only when done > first, so the division has no zero. The value is the
                // projected length of the whole run, then the seconds so far. For example, first
                // 100, done 150, count 500 and 30 s elapsed send [240, 30].
                Send(MessageCenterNotifications.notification_RemainingOtaTime, new int[] { (int)(elapsed * (count - first) / (done - first)), (int)elapsed });
            }
        }

        public void BLESendPassword(String str_pwd, byte byte_password_type)
        {
            // This is remembered so that a wrong-passcode answer can be told apart as admin or
            // user.
            passwordType = byte_password_type;
            SendFrame(bleControl.command_requestPassword, new byte[] { byte_password_type }.Concat(Encoding.ASCII.GetBytes(str_pwd)).ToArray());
        }

        public void RequestCurrentButtonStatus(long pageID)
        {
            // An empty 0E asks the panel which button is lit.
            SendFrame(bleControl.command_sendButtonClickResponse);
        }

        /* the buttons of the current page the panel lights */
        public List<AppButton> checkButtonToLit()
        {
            // This is null when there is no current page. FF matches a button only if one has Id
            // 255.
            return AppData.CurrentGroup?.Buttons.Where(button => button.Id == litButtonId && button.Type != AppButton.ButtonType.ToggleOrbits).ToList();
        }

        /* as the panel's data found it */
        public FirmwareVersionStatus getFirmwareUpdateStatus()
        {
            return firmwareStatus;
        }

        /* the update is done: the panel runs the bundled firmware, and the app leaves OTA mode */
        public void resetFirmwareUpdateStatus()
        {
            firmwareStatus = FirmwareVersionStatus.NoNeedUpdate;
            bleControl.bool_isOTAmode = false;
        }

        public void panelDataFactoryReset()
        {
            SendFrame(command_factoryReset);
        }

        public void panelDataSetDefaultScene()
        {
            SendFrame(command_defaultScenes);
        }

        public void setBleBootLoaderBlocks_list(List<string> list_bleBoot)
        {
            bleImage = list_bleBoot;
        }

        public void setStm32BootLoaderBlocks_obj(bootloader_Update obj_stm32Boot)
        {
            stmImage = obj_stm32Boot;
        }

        public void panelDataWriteMired(PelredexPanel editedPanelData, GroupPage editedGroupPage)
        {
            BLEStartUploadBulkData(editedPanelData, editedGroupPage, true);
        }

        public void panelDataWriteSceneStore(PelredexPanel editedPanelData)
        {
            settingsWritten = editedPanelData;
            SendFrame(command_settings, SettingsBytes(editedPanelData));
        }

        public void BLESendBytes(byte[] bytes_array)
        {
            bleControl.bt_sendBytes(bytes_array, true);
        }

        public void removeBond()
        {
            bleControl.removeBond();
        }

        public void createBond()
        {
            bleControl.createBond();
        }

        public ObservableDictionary<ulong, ElvotraBLEDevice> returnPeripheralDictionary()
        {
            return bleControl.returnPeripheralDictionary();
        }

        public List<ElvotraBLEDevice> GetNewFilteredDevices(ObservableDictionary<ulong, ElvotraBLEDevice> oldFilteredDevices, int minRSSI)
        {
            return bleControl.GetNewFilteredDevices(oldFilteredDevices, minRSSI);
        }

        public void PurgeMissingDevices()
        {
            bleControl.PurgeMissingDevices();
        }

        public PelredexPanel GetSelectedPanel()
        {
            return bleControl.GetRefSelectedPanel();
        }

        /* the panel is forgotten with its pages; a page stays current */
        public void RemoveKnownPanelAndGroupPages(ulong sn)
        {
            AppData.dict_KnownPanels.Remove(sn);
            // The matching pages are copied to a list before removing, since the list cannot
            // change while being enumerated.
            foreach (GroupPage page in AppData.GroupPages.Where(groupPage => groupPage.ConnEndPoint == sn.ToString()).ToList())
            {
                AppData.GroupPages.Remove(page);
            }
            // At least one page always remains, and the current page is always one of them.
            if (AppData.GroupPages.Count == 0)
            {
                AppData.CreateGroupAndSetCurrent();
            }
            else if (!AppData.GroupPages.Contains(AppData.CurrentGroup))
            {
                AppData.CurrentGroup = AppData.GroupPages[0];
            }
            AppData.WriteGroupPages();
        }

        #endregion
    }
}
