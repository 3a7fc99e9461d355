// Stand-in for Pelredex wall panels: the simulated BLE panels described in the JSON file named by SCENESET_PANELS.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Android.OS;
using Java.Util;

namespace Android.Bluetooth
{
    /// <summary>The panels file, read when Bluetooth is first used and again whenever it changes: either an array of
    /// panels or an object { "bluetoothOff": bool, "panels": [...] }. A new serial number brings a new panel; a panel's
    /// "advertising" and "rssi" follow the file (advertising false: out of reach); "bluetoothOff" switches the phone's
    /// Bluetooth when it changes. The rest of a panel's entry is its factory state, read again by a factory reset.</summary>
    internal static class PelredexPanels
    {
        const int WatchInterval = 300;

        static readonly object gate = new object();
        static readonly Dictionary<uint, SimulatedPanel> panels = new Dictionary<uint, SimulatedPanel>();
        static readonly ConcurrentDictionary<uint, JsonElement> entries = new ConcurrentDictionary<uint, JsonElement>();
        static string path;
        static string applied;
        static bool bluetoothOff;
        static Timer watch;

        internal static void Start()
        {
            lock (gate)
            {
                if (path != null)
                {
                    return;
                }
                path = System.Environment.GetEnvironmentVariable("SCENESET_PANELS") ?? "";
                if (path.Length == 0)
                {
                    return;
                }
                Read();
                watch = new Timer(_ => Read(), null, WatchInterval, WatchInterval);
            }
        }

        /// <summary>The panel's entry in the file as it is now.</summary>
        internal static JsonElement Entry(uint serial)
        {
            return entries[serial];
        }

        static void Read()
        {
            lock (gate)
            {
                JsonElement root;
                string text;
                try
                {
                    text = File.ReadAllText(path);
                    if (text == applied)
                    {
                        return;
                    }
                    root = JsonDocument.Parse(text).RootElement.Clone();
                }
                catch (Exception)
                {
                    // missing or half written: looked at again in a moment
                    return;
                }
                applied = text;
                JsonElement list = root.ValueKind == JsonValueKind.Array ? root : root.GetProperty("panels");
                foreach (JsonElement entry in list.EnumerateArray())
                {
                    uint serial = entry.GetProperty("serial").GetUInt32();
                    entries[serial] = entry;
                    if (!panels.TryGetValue(serial, out SimulatedPanel panel))
                    {
                        panel = new SimulatedPanel(serial);
                        panels[serial] = panel;
                        panel.Reset(entry);
                    }
                    panel.Follow(entry);
                }
                bool off = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("bluetoothOff", out JsonElement value) && value.GetBoolean();
                if (off != bluetoothOff)
                {
                    bluetoothOff = off;
                    if (off)
                    {
                        BluetoothAdapter.DefaultAdapter.Disable();
                    }
                    else
                    {
                        BluetoothAdapter.DefaultAdapter.Enable();
                    }
                }
            }
        }
    }

    /// <summary>One Pelredex panel. It advertises the Pelredex service with its serial number in the manufacturer data,
    /// asks a connected app for a passcode and answers the frames the app writes from what it holds. It says on
    /// standard error what it does, as a panel's lights would show it. Frames: [N][command][payload], N = bytes after N.
    /// Its two bootloaders take new firmware: the main (STM32) one block by block, each checked with its CRC, kept across
    /// links until the exit runs the new image; the Bluetooth one, under its own name and the OTA service, .cyacd rows in
    /// Cypress packets, each row checked with its checksum. Either then runs the version the image carries in its first bytes.</summary>
    internal class SimulatedPanel : SimulatedPeripheral
    {
        const string ServiceUuid = "0003cbbb-0000-1000-8000-00805f9b0132";
        const string CharacteristicUuid = "00000000-0000-1000-8000-00805f9b34fb";
        const string ConfigUuid = "00002902-0000-1000-8000-00805f9b34fb";
        const string OtaServiceUuid = "00060000-f8ce-11e4-abf4-0002a5d5c51b";
        const string OtaCharacteristicUuid = "00060001-f8ce-11e4-abf4-0002a5d5c51b";
        const string OtaName = "PELREDEX OTA Bootloader";
        const int ManufacturerId = 0x0438;
        const int TextPart = 200;
        const int OffScene = 15;
        const byte NoButton = 0xFF;
        // how long the main firmware's bootloader takes to write a block to flash (ms)
        const int ProgramTime = 250;

        const byte Upload = 0x01, Download = 0x02, Settings = 0x03, Passcode = 0x05, PasscodeStatus = 0x06, Crc = 0x07,
            Level = 0x08, Proportion = 0x09, Mireds = 0x0A, Colour = 0x0B, StandardScenes = 0x0C, FactoryReset = 0x0D, ButtonClick = 0x0E,
            StartStm = 0x10, BootStatus = 0x11, Program = 0x12, BootExit = 0x13, StartBle = 0x14;
        const byte Ok = 1, No = 5;
        // Cypress bootloader: commands, and the status of a row whose checksum is wrong
        const byte ProgramRow = 0x39, ExitBootloader = 0x3B, ChecksumError = 0x08;
        const byte Admin = 1, User = 2;
        const byte Down = 0, Up = 1, LongPress = 2, Cancel = 3;

        class PanelButton
        {
            public string Type;
            public uint Scene;
            public uint Destination;
            public bool ConstantLight;
            public string SceneName;
        }

        readonly uint serial;
        readonly UUID characteristicUuid = UUID.FromString(CharacteristicUuid);
        readonly UUID otaCharacteristicUuid = UUID.FromString(OtaCharacteristicUuid);
        readonly List<BluetoothGattService> panelServices = new List<BluetoothGattService>();
        readonly List<BluetoothGattService> otaServices = new List<BluetoothGattService>();

        // what the panel keeps
        ulong gtin;
        string userPasscode;
        string adminPasscode;
        ushort bleVersion;
        ushort stmVersion;
        int advertisePower;
        int connectionPower;
        int timeout;
        bool controlsEnabled;
        bool sceneStoreLocked;
        bool autoReconnect;
        uint destination;
        uint orbitDestination;
        uint lowMired;
        uint highMired;
        string url;
        List<PanelButton> buttons;
        int[] scenes;
        int level;
        uint mireds;
        double x;
        double y;
        byte lit;
        // the bootloaders, kept across links: the blocks of the new main firmware, the rows of the new Bluetooth firmware
        List<byte[]> stmImage;
        List<byte[]> bleRows;
        string panelName;
        Timer programmed;

        // the link
        BluetoothGatt link;
        Timer passcodeRequest;
        byte access;
        bool passcodeTried;
        byte[] sent;
        byte[] upload;
        int uploaded;
        DateTime rampStart;

        public SimulatedPanel(uint serial)
        {
            this.serial = serial;
            Address = string.Join(":", new[] { 0x50, 0xDE, (int)(serial >> 24) & 0xFF, (int)(serial >> 16) & 0xFF, (int)(serial >> 8) & 0xFF, (int)serial & 0xFF }.Select(b => b.ToString("X2")));
            ServiceUuids.Add(ParcelUuid.FromString(ServiceUuid));
            ManufacturerData[ManufacturerId] = new byte[] { 0, 0, 0, 0, (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial };
            var characteristic = new BluetoothGattCharacteristic(characteristicUuid);
            characteristic.AddDescriptor(new BluetoothGattDescriptor(UUID.FromString(ConfigUuid)));
            var service = new BluetoothGattService(UUID.FromString(ServiceUuid));
            service.AddCharacteristic(characteristic);
            panelServices.Add(service);
            Services = panelServices;
            var otaCharacteristic = new BluetoothGattCharacteristic(otaCharacteristicUuid);
            otaCharacteristic.AddDescriptor(new BluetoothGattDescriptor(UUID.FromString(ConfigUuid)));
            var otaService = new BluetoothGattService(UUID.FromString(OtaServiceUuid));
            otaService.AddCharacteristic(otaCharacteristic);
            otaServices.Add(otaService);
        }

        /// <summary>The factory state: the entry's values, standard scenes, lights off.</summary>
        public void Reset(JsonElement entry)
        {
            lock (this)
            {
                Name = entry.GetProperty("name").GetString();
                gtin = entry.GetProperty("gtin").GetUInt64();
                userPasscode = entry.GetProperty("userPasscode").GetString();
                adminPasscode = entry.GetProperty("adminPasscode").GetString();
                bleVersion = Version(entry.GetProperty("bleVersion").GetString());
                stmVersion = Version(entry.GetProperty("stmVersion").GetString());
                advertisePower = Number(entry, "advertisePower", 2);
                connectionPower = Number(entry, "connectionPower", 9);
                timeout = Number(entry, "timeout", 0);
                controlsEnabled = !entry.TryGetProperty("controlsEnabled", out JsonElement controls) || controls.GetBoolean();
                sceneStoreLocked = false;
                autoReconnect = true;
                destination = 127;
                orbitDestination = 127;
                lowMired = 150;
                highMired = 350;
                url = "";
                buttons = new List<PanelButton>();
                uint scene = 0;
                foreach (JsonElement button in entry.GetProperty("buttons").EnumerateArray())
                {
                    string type = button.GetProperty("type").GetString();
                    buttons.Add(new PanelButton
                    {
                        Type = type,
                        Scene = type == "scene" ? scene++ : type == "off" ? (uint)OffScene : 0,
                        Destination = destination,
                        ConstantLight = true,
                        SceneName = button.TryGetProperty("name", out JsonElement name) ? name.GetString() : "",
                    });
                }
                LoadStandardScenes();
                level = 0;
                mireds = (lowMired + highMired) / 2;
                lit = NoButton;
            }
        }

        /// <summary>What may change while the app runs: in reach or not, and the signal.</summary>
        public void Follow(JsonElement entry)
        {
            Rssi = Number(entry, "rssi", -50);
            bool advertising = !entry.TryGetProperty("advertising", out JsonElement value) || value.GetBoolean();
            bool inReach = SimulatedPeripherals.Find(Address) != null;
            if (advertising && !inReach)
            {
                SimulatedPeripherals.Add(this);
            }
            else if (!advertising && inReach)
            {
                SimulatedPeripherals.Remove(this);
                Say("out of reach");
                lock (this)
                {
                    // the link is lost (supervision timeout)
                    link?.PeerDisconnect(8);
                }
            }
        }

        static int Number(JsonElement entry, string name, int fallback)
        {
            return entry.TryGetProperty(name, out JsonElement value) ? value.GetInt32() : fallback;
        }

        // "3.10" -> 0x030A
        static ushort Version(string text)
        {
            string[] parts = text.Split('.');
            return (ushort)((int.Parse(parts[0]) << 8) | int.Parse(parts[1]));
        }

        // 0x030A -> "3.10"
        static string VersionText(ushort version)
        {
            return (version >> 8) + "." + (version & 0xFF).ToString("00");
        }

        void LoadStandardScenes()
        {
            // scene 1 full, evenly down to scene 15; scene 16 is off
            scenes = Enumerable.Range(0, 16).Select(s => s == OffScene ? 0 : 254 - s * 254 / OffScene).ToArray();
        }

        void Say(string what)
        {
            Console.Error.WriteLine("panel " + serial + " '" + Name + "': " + what);
        }

        public override void OnConnected(BluetoothGatt gatt)
        {
            lock (this)
            {
                link = gatt;
                access = 0;
                passcodeTried = false;
                upload = null;
                sent = null;
                // it asks for the passcode once the app listens, again until one comes; its Bluetooth bootloader does not
                if (bleRows == null)
                {
                    passcodeRequest = new Timer(_ => RequestPasscode(gatt), null, 1000, 3000);
                }
            }
            Say("connected");
        }

        void RequestPasscode(BluetoothGatt gatt)
        {
            lock (this)
            {
                if (link != gatt || passcodeTried)
                {
                    return;
                }
            }
            gatt.Notify(characteristicUuid, new byte[] { 2, Passcode, 0 });
        }

        public override void OnDisconnected(BluetoothGatt gatt)
        {
            lock (this)
            {
                if (link != gatt)
                {
                    return;
                }
                link = null;
                access = 0;
                passcodeRequest?.Dispose();
            }
            Say("disconnected");
        }

        void Answer(byte command, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 2];
            frame[0] = (byte)(payload.Length + 1);
            frame[1] = command;
            payload.CopyTo(frame, 2);
            link?.Notify(characteristicUuid, frame);
        }

        public override GattStatus OnWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value)
        {
            lock (this)
            {
                if (gatt == link && characteristic.Uuid.Equals(otaCharacteristicUuid))
                {
                    TakeBootPacket(value);
                    return GattStatus.Success;
                }
                if (gatt != link || value.Length < 2 || value[0] != value.Length - 1)
                {
                    Say("ignored " + BitConverter.ToString(value));
                    return GattStatus.Success;
                }
                byte command = value[1];
                byte[] p = value.Skip(2).ToArray();
                if (command == Passcode)
                {
                    TakePasscode(p[0], Encoding.ASCII.GetString(p, 1, p.Length - 1));
                }
                else if (access == 0)
                {
                    Say("ignored command " + command.ToString("X2") + ": no passcode yet");
                }
                else
                {
                    Take(command, p);
                }
            }
            return GattStatus.Success;
        }

        void TakePasscode(byte type, string code)
        {
            passcodeTried = true;
            if ((type == Admin && code == adminPasscode) || (type == User && code == userPasscode))
            {
                access = type;
                Say("passcode " + code + ": " + (type == Admin ? "administrator" : "user"));
                if (stmImage != null)
                {
                    Say("in its main firmware's bootloader, at block " + stmImage.Count);
                    Answer(BootStatus, (byte)(stmImage.Count >> 8), (byte)stmImage.Count);
                    return;
                }
                Answer(PasscodeStatus, type);
            }
            else
            {
                Say("passcode " + code + ": wrong");
                Answer(PasscodeStatus, 0);
            }
        }

        void Take(byte command, byte[] p)
        {
            if (stmImage != null)
            {
                Boot(command, p);
                return;
            }
            switch (command)
            {
                case Download:
                    Answer(Settings, SettingsBytes());
                    sent = Encoding.UTF8.GetBytes(PanelData());
                    for (int offset = 0; offset < sent.Length; offset += TextPart)
                    {
                        int count = Math.Min(TextPart, sent.Length - offset);
                        Answer(Download, new byte[] { (byte)(sent.Length >> 8), (byte)sent.Length, (byte)(offset >> 8), (byte)offset }.Concat(sent.Skip(offset).Take(count)).ToArray());
                    }
                    Say("sent its settings and panel data (" + sent.Length + " bytes)");
                    break;
                case Upload:
                    int length = (p[0] << 8) | p[1], at = (p[2] << 8) | p[3];
                    if (upload == null || upload.Length != length)
                    {
                        upload = new byte[length];
                        uploaded = 0;
                    }
                    Array.Copy(p, 4, upload, at, p.Length - 4);
                    uploaded += p.Length - 4;
                    break;
                case Crc:
                    uint crc = (uint)((p[0] << 24) | (p[1] << 16) | (p[2] << 8) | p[3]);
                    if (upload != null)
                    {
                        bool stored = access == Admin && uploaded == upload.Length && crc == CrcOf(upload) && StorePanelData(upload);
                        Say(stored ? "panel data stored" : "panel data refused");
                        Answer(Upload, (byte)(stored ? 1 : 0));
                        upload = null;
                    }
                    else
                    {
                        bool same = sent != null && crc == CrcOf(sent);
                        Say(same ? "the app has its panel data" : "the app did not get its panel data");
                        Answer(Crc, (byte)(same ? 1 : 0));
                    }
                    break;
                case Settings:
                    if (access == Admin)
                    {
                        StoreSettings(p);
                    }
                    else
                    {
                        Say("settings refused: not administrator");
                    }
                    Answer(Upload, (byte)(access == Admin ? 1 : 0));
                    break;
                case Level:
                case Proportion:
                    level = p[0];
                    lit = NoButton;
                    Say("level " + level);
                    break;
                case Mireds:
                    mireds = (uint)((p[0] << 8) | p[1]);
                    Say("colour temperature " + mireds + " mireds");
                    break;
                case Colour:
                    x = ((p[0] << 8) | p[1]) / 65535.0;
                    y = ((p[2] << 8) | p[3]) / 65535.0;
                    Say("colour x " + x.ToString("0.000") + " y " + y.ToString("0.000"));
                    break;
                case StandardScenes:
                    if (access == Admin)
                    {
                        LoadStandardScenes();
                        Say("standard scenes loaded: " + string.Join(" ", scenes));
                    }
                    Answer(StandardScenes, (byte)(access == Admin ? 1 : 0));
                    break;
                case FactoryReset:
                    if (access == Admin)
                    {
                        Reset(PelredexPanels.Entry(serial));
                        Say("factory reset");
                    }
                    Answer(FactoryReset, (byte)(access == Admin ? 1 : 0));
                    break;
                case ButtonClick:
                    if (p.Length == 2)
                    {
                        Click(p[0], p[1]);
                    }
                    Answer(ButtonClick, lit);
                    break;
                case StartStm:
                    if (access == Admin)
                    {
                        stmImage = new List<byte[]>();
                        Say("main firmware stopped in its bootloader");
                    }
                    Answer(StartStm, access == Admin ? Ok : No);
                    break;
                case StartBle:
                    if (access == Admin)
                    {
                        bleRows = new List<byte[]>();
                        Restart(true);
                    }
                    else
                    {
                        Say("Bluetooth bootloader refused: not administrator");
                    }
                    break;
                default:
                    Say("ignored command " + command.ToString("X2"));
                    break;
            }
        }

        /// <summary>The main firmware's bootloader: it wants its blocks in order, each with the CRC of its data, and
        /// answers a block or a status with the block it wants next; the exit runs the new image once it has them all.</summary>
        void Boot(byte command, byte[] p)
        {
            if (command == Program)
            {
                int block = (p[0] << 8) | p[1];
                uint crc = (uint)((p[2] << 24) | (p[3] << 16) | (p[4] << 8) | p[5]);
                byte[] data = p.Skip(6).ToArray();
                if (block == stmImage.Count && crc == CrcOf(data))
                {
                    stmImage.Add(data);
                    Say("block " + block + " programmed");
                }
                else
                {
                    Say("block " + block + " refused: it wants block " + stmImage.Count + " with its CRC");
                }
                // it answers once the block is written to flash
                byte[] next = { 3, Program, (byte)(stmImage.Count >> 8), (byte)stmImage.Count };
                BluetoothGatt gatt = link;
                programmed = new Timer(_ => gatt.Notify(characteristicUuid, next), null, ProgramTime, Timeout.Infinite);
            }
            else if (command == BootExit)
            {
                bool whole = stmImage.Count > 0 && ((p[0] << 8) | p[1]) == stmImage.Count;
                if (whole)
                {
                    stmVersion = (ushort)((stmImage[0][0] << 8) | stmImage[0][1]);
                    stmImage = null;
                    Say("main firmware " + VersionText(stmVersion) + " running");
                }
                else
                {
                    Say("stays in its bootloader: blocks missing");
                }
                Answer(BootExit, (byte)(whole ? 1 : 0));
            }
            else if (command == BootStatus)
            {
                Answer(BootStatus, (byte)(stmImage.Count >> 8), (byte)stmImage.Count);
            }
            else
            {
                Say("ignored command " + command.ToString("X2") + ": in its bootloader");
            }
        }

        /// <summary>It restarts as its Bluetooth bootloader, advertising the OTA service under the bootloader's name, or
        /// back as the panel; the link ends (19).</summary>
        void Restart(bool bootloader)
        {
            if (bootloader)
            {
                panelName = Name;
            }
            Name = bootloader ? OtaName : panelName;
            Services = bootloader ? otaServices : panelServices;
            ServiceUuids = new List<ParcelUuid> { ParcelUuid.FromString(bootloader ? OtaServiceUuid : ServiceUuid) };
            Say(bootloader ? "restarts as its Bluetooth bootloader" : "Bluetooth firmware " + VersionText(bleVersion) + " running");
            link?.PeerDisconnect(19);
        }

        /// <summary>The Bluetooth bootloader: Cypress packets 01 [command] [length 2] [data] [checksum 2] 17 (little-endian,
        /// the checksum makes the 16-bit sum of the packet 0). A program row carries a .cyacd row (array, row 2, length 2,
        /// data, checksum making its byte sum 0); the exit runs the firmware of the rows.</summary>
        void TakeBootPacket(byte[] packet)
        {
            int length = packet.Length < 7 ? -1 : packet[2] | (packet[3] << 8);
            bool whole = length == packet.Length - 7 && packet[0] == 0x01 && packet[packet.Length - 1] == 0x17 &&
                ((packet.Take(length + 4).Sum(b => b) + packet[length + 4] + (packet[length + 5] << 8)) & 0xFFFF) == 0;
            byte[] row = whole ? packet.Skip(4).Take(length).ToArray() : new byte[0];
            if (whole && packet[1] == ProgramRow)
            {
                bool good = row.Length > 6 && (row.Sum(b => b) & 0xFF) == 0;
                if (good)
                {
                    bleRows.Add(row);
                }
                Say("row " + (row.Length > 2 ? (row[1] << 8) | row[2] : 0) + (good ? " programmed" : " refused: its checksum is wrong"));
                byte[] answer = { 0x01, good ? (byte)0 : ChecksumError, 0, 0, 0, 0, 0x17 };
                int checksum = -answer.Take(4).Sum(b => b);
                answer[4] = (byte)checksum;
                answer[5] = (byte)(checksum >> 8);
                link.Notify(otaCharacteristicUuid, answer);
            }
            else if (whole && packet[1] == ExitBootloader && bleRows.Count > 0)
            {
                bleVersion = (ushort)((bleRows[0][5] << 8) | bleRows[0][6]);
                bleRows = null;
                Restart(false);
            }
            else
            {
                Say("bootloader ignored " + BitConverter.ToString(packet));
            }
        }

        void Click(byte id, byte what)
        {
            if (id >= buttons.Count)
            {
                Say("has no button " + id);
                return;
            }
            PanelButton button = buttons[id];
            if (button.Type == "raise" || button.Type == "lower")
            {
                if (what == Down)
                {
                    rampStart = DateTime.UtcNow;
                    return;
                }
                // the level moves 50 steps a second while the button is held
                int steps = 1 + (int)(DateTime.UtcNow - rampStart).TotalMilliseconds / 20;
                level = Math.Max(1, Math.Min(254, level + (button.Type == "raise" ? steps : -steps)));
                Say("button " + id + " (" + button.Type + "): level " + level);
            }
            else if (what == Down || what == Up)
            {
                level = scenes[button.Scene];
                lit = id;
                Say("button " + id + ": scene " + (button.Scene + 1) + " recalled, level " + level + ", button " + id + " lit");
            }
            else if (what == LongPress)
            {
                if (access == Admin && !sceneStoreLocked)
                {
                    scenes[button.Scene] = level;
                    lit = id;
                    Say("button " + id + ": level " + level + " stored in scene " + (button.Scene + 1));
                }
                else
                {
                    Say("button " + id + ": scene store refused");
                }
            }
        }

        // 0x01 scene store locked, 0x02 controls enabled, 0x04 Bluetooth on, 0x08 no auto reconnect
        byte Flags()
        {
            return (byte)((sceneStoreLocked ? 0x01 : 0) | (controlsEnabled ? 0x02 : 0) | (advertisePower != 0 || connectionPower != 0 ? 0x04 : 0) | (autoReconnect ? 0 : 0x08));
        }

        byte[] SettingsBytes()
        {
            var bytes = new List<byte> { (byte)advertisePower, (byte)connectionPower, (byte)(timeout >> 8), (byte)timeout, Flags(),
                (byte)(bleVersion >> 8), (byte)bleVersion, (byte)(stmVersion >> 8), (byte)stmVersion };
            for (int shift = 40; shift >= 0; shift -= 8)
            {
                bytes.Add((byte)(gtin >> shift));
            }
            foreach (string text in new[] { userPasscode, adminPasscode, Name })
            {
                byte[] textBytes = Encoding.UTF8.GetBytes(text);
                bytes.Add((byte)textBytes.Length);
                bytes.AddRange(textBytes);
            }
            return bytes.ToArray();
        }

        void StoreSettings(byte[] p)
        {
            advertisePower = p[0];
            connectionPower = p[1];
            timeout = (p[2] << 8) | p[3];
            sceneStoreLocked = (p[4] & 0x01) != 0;
            controlsEnabled = (p[4] & 0x02) != 0;
            autoReconnect = (p[4] & 0x08) == 0;
            // versions and GTIN (p[5..14]) are the panel's own
            int at = 15;
            string[] texts = new string[3];
            for (int i = 0; i < texts.Length; i++)
            {
                texts[i] = Encoding.UTF8.GetString(p, at + 1, p[at]);
                at += 1 + p[at];
            }
            userPasscode = texts[0];
            adminPasscode = texts[1];
            Name = texts[2];
            Say("settings stored: passcodes " + userPasscode + "/" + adminPasscode + ", powers " + advertisePower + "/" + connectionPower
                + ", timeout " + timeout + " s, controls " + (controlsEnabled ? "enabled" : "locked"));
        }

        /// <summary>The panel data as the app reads it: [{"v":1,"gp":{...},"btns":[...]}].</summary>
        string PanelData()
        {
            var data = new[]
            {
                new
                {
                    v = 1,
                    gp = new { gnm = Name, gno = destination, ogno = orbitDestination, hm = highMired.ToString(), lm = lowMired.ToString(), rgtin = gtin, url, pd = (int)Flags() },
                    btns = buttons.Select(b => new { gno = b.Destination, sno = b.Scene, ml = b.ConstantLight ? 1 : 0, sn = b.SceneName }).ToArray(),
                },
            };
            return JsonSerializer.Serialize(data);
        }

        bool StorePanelData(byte[] text)
        {
            try
            {
                JsonElement page = JsonDocument.Parse(text).RootElement[0];
                JsonElement gp = page.GetProperty("gp");
                Name = gp.GetProperty("gnm").GetString() ?? Name;
                destination = gp.GetProperty("gno").GetUInt32();
                orbitDestination = gp.GetProperty("ogno").GetUInt32();
                highMired = uint.Parse(gp.GetProperty("hm").GetString());
                lowMired = uint.Parse(gp.GetProperty("lm").GetString());
                int pd = gp.GetProperty("pd").GetInt32();
                if (pd != 0)
                {
                    sceneStoreLocked = (pd & 0x01) != 0;
                    controlsEnabled = (pd & 0x02) != 0;
                    autoReconnect = (pd & 0x08) == 0;
                }
                int i = 0;
                foreach (JsonElement b in page.GetProperty("btns").EnumerateArray().Take(buttons.Count))
                {
                    buttons[i].Destination = b.GetProperty("gno").GetUInt32();
                    buttons[i].Scene = Math.Min(b.GetProperty("sno").GetUInt32(), OffScene);
                    buttons[i].ConstantLight = b.GetProperty("ml").GetInt32() != 0;
                    buttons[i].SceneName = b.GetProperty("sn").GetString() ?? "";
                    i++;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>CRC-32/MPEG-2 over little-endian 32-bit words (the text padded with 00), as the panel's STM32 CRC unit does it.</summary>
        static uint CrcOf(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < bytes.Length; i += 4)
            {
                uint word = 0;
                for (int b = 0; b < 4; b++)
                {
                    word |= (uint)(i + b < bytes.Length ? bytes[i + b] : 0) << (8 * b);
                }
                crc ^= word;
                for (int bit = 0; bit < 32; bit++)
                {
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
            }
            return crc;
        }
    }
}
