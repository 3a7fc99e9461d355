/*
 * An Android bound service that scans for, tracks and connects to BLE panels. OnScanResult rejects
 * devices advertising other services, derives a serial number from manufacturer data or the device
 * address, and records the device in a dictionary guarded by deviceListMutex. A repeating timer
 * gives devices unseen for over four seconds an RSSI of 255, which later filters skip and
 * PurgeMissingDevices removes. With auto-connect on, the strongest known panel, favourites first,
 * is reported after a two-second sampling window. Connect opens GATT with a BTGattCallback and
 * arms a five-second disconnect timer, while bt_sendBytes serialises writes with a semaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Util;
using JulMar.Collections;
using SceneSet.PlatformHelpers;
using Xamarin.Essentials;
using static Android.Bluetooth.BluetoothDevice;
using static Android.Bluetooth.BluetoothGatt;
using static BLEComms;

namespace SceneSet.Droid
{
    /// <summary>
    /// Registers the class as an Android service under this name; clients reach it through OnBind,
    /// which returns a LocalBinder.
    /// </summary>
    [Service(
    Name = "bluetoothlegatt.BluetoothLeService",
    Enabled = true)]
    public class BLEControl : Service
    {
        /// <summary>
        /// These handles are static, so every instance shares them; Initialize fills the manager
        /// and adapter only while they are still null, so the first values found are kept.
        /// </summary>
        public static Android.Bluetooth.BluetoothManager bluetoothManager;
        public static Android.Bluetooth.BluetoothAdapter bluetoothAdapter;
        static public Android.Bluetooth.LE.BluetoothLeScanner blescanner;
        static public BLEScanCallback blescannerCallback;
        static public BTGattCallback btGattCallback;
        public static BleAdapterStateReceiver bleAdapterStateReceiver;
        public static Android.Bluetooth.BluetoothDevice bluetoothDevice;
        public static Android.Bluetooth.BluetoothGatt bluetoothGatt;
        /// <summary>
        /// One-shot timer armed by Connect, which disposes any earlier one before replacing it;
        /// unless disposed first, it fires once, five seconds after arming, and disconnects the
        /// GATT.
        /// </summary>
        public static System.Threading.Timer disconnectTimer = null;


        /// <summary>
        /// Scan results are accepted only when every advertised service UUID equals this or
        /// SERVICE_OTAUPDATE, compared through the ParcelUuid copies below.
        /// </summary>
        public static string SERVICE_PELREDEX = "0003cbbb-0000-1000-8000-00805f9b0132";
        public static string str_characteristic_pelredex = "00000000-0000-1000-8000-00805f9b34fb";
        public static string SERVICE_OTAUPDATE = "00060000-f8ce-11e4-abf4-0002a5d5c51b";
        public static string str_characteristic_otaupdate = "00060001-f8ce-11e4-abf4-0002a5d5c51b";
        /// <summary>
        /// Standard Client Characteristic Configuration descriptor UUID (0x2902); the two byte
        /// arrays below are the little-endian values written to it to turn notifications off or on.
        /// </summary>
        public string CLIENT_CHARACTERISTIC_CONFIG = "00002902-0000-1000-8000-00805f9b34fb";

        /// <summary>
        /// Set by startScanBT and cleared by stopScanBT or after the first auto-connect choice, so
        /// each scan start yields at most one ConnectOnScanResultEvent.
        /// </summary>
        private bool autoConnect = false;
        /// <summary>
        /// Earliest time auto-connect may choose a device: scan start plus scanSampleTimeSpan, so
        /// nearby devices can be recorded before the strongest is picked.
        /// </summary>
        private DateTime scanSampleTime;

        /// <summary>
        /// A device whose name equals this puts Connect into OTA mode and is accepted by
        /// OnScanResult even without service UUIDs.
        /// </summary>
        public string OTAName = "PELREDEX OTA Bootloader";
        public bool bool_isPasswordRequestReceived = false;

        /// <summary>
        /// One-shot timer that its own callback re-arms, so it repeats every five seconds until
        /// stopScanBT disposes it.
        /// </summary>
        private System.Threading.Timer retireOldDevicesTimer;

        //BLE mode branch -------------------------------------------------------------------
        public bool bool_isTempConnection = false;

        //firmware OTA update branch -------------------------------------------------------------------
        public bool bool_isOTAmode = false;
        public bool bool_isOTAuploadfinish = false;
        public bool bool_cancelAllConnectionProcess = false;

        //BLE bootloader command response
        public byte command_password_wrong = 0x00;
        public byte command_boot_startSTM32_NO = 0x05;

        public byte[] DISABLE_NOTIFICATION_VALUE = new byte[2] { 0x00, 0x00 };
        public byte[] ENABLE_NOTIFICATION_VALUE = new byte[2] { 0x01, 0x00 };

        /// <summary>
        /// Parsed once per instance so OnScanResult compares Java UUIDs without reparsing the
        /// strings for each result.
        /// </summary>
        private Android.OS.ParcelUuid parceluuid_pelredex = Android.OS.ParcelUuid.FromString(SERVICE_PELREDEX);
        private Android.OS.ParcelUuid parceluuid_otaupdate = Android.OS.ParcelUuid.FromString(SERVICE_OTAUPDATE);

        //BLE common command respond
        public byte common_empty = 0x00;

        //Android MainThread Handler
        public Android.OS.Handler responseHandler = new Android.OS.Handler(Android.OS.Looper.MyLooper());

        /// <summary>
        /// Two-second sampling window that startScanBT adds to the current time to set
        /// scanSampleTime.
        /// </summary>
        TimeSpan scanSampleTimeSpan = new TimeSpan(0, 0, 2);
        /// <summary>
        /// Android creates the service through this constructor; passing the application context to
        /// Initialize makes the static manager and adapter available before any scan or connect.
        /// </summary>
        public BLEControl() : base()
        {
            this.Initialize(Android.App.Application.Context);
        }

        private Android.OS.IBinder mBinder;

        public event EventHandler<bool> BLEAdapterEnabledEvent;
        /// <summary>
        /// Like the other handle_ methods before CharacteristicChangedEvent, this raises its event
        /// only when a handler is attached, synchronously on the caller's thread.
        /// </summary>
        public void handle_BLEAdapterEnabledEvent(bool bleEnabled)
        {
            if (BLEAdapterEnabledEvent != null)
            {
                BLEAdapterEnabledEvent(this, bleEnabled);
            }
        }

        public event EventHandler<byte[]> ReceiveDataEvent;
        public void handle_ReceiveDataEvent(byte[] incomming_byte_data)
        {
            if (ReceiveDataEvent != null)
            {
                ReceiveDataEvent(this, incomming_byte_data);
            }
        }

        public event EventHandler<ScanStatus> ScanEvent;
        public void handle_ScanEvent(ScanStatus scanStatus)
        {
            if (ScanEvent != null)
            {
                ScanEvent(this, scanStatus);
            }
        }

        public event EventHandler<ConnectionStatus> ConnectionEvent;
        public void handle_ConnectionEvent(ConnectionStatus connectionStatus)
        {
            if (ConnectionEvent != null)
            {
                ConnectionEvent(this, connectionStatus);
            }
        }

        public event EventHandler<String> GeneralInfoEvent;
        public void handle_GeneralInfoEvent(String str_info)
        {
            if (GeneralInfoEvent != null)
            {
                GeneralInfoEvent(this, str_info);
            }
        }

        public event EventHandler<AlertInfo> AlertInfoEvent;
        public void handle_AlertInfoEvent(AlertInfo alertinfo)
        {
            if (AlertInfoEvent != null)
            {
                AlertInfoEvent(this, alertinfo);
            }
        }


        /// <summary>
        /// Carries the serial number chosen by auto-connect; raised from OnScanResult while
        /// deviceListMutex is held.
        /// </summary>
        public event EventHandler<UInt64> ConnectOnScanResultEvent;

        /// <summary>
        /// Scan results keyed by serial number; an RSSI of 255 marks a device that RetireOldDevices
        /// found stale.
        /// </summary>
        private JulMar.Collections.ObservableDictionary<UInt64, ElvotraBLEDevice> elvotraBLEDevices = new JulMar.Collections.ObservableDictionary<UInt64, ElvotraBLEDevice>();
        /// <summary>
        /// Guards elvotraBLEDevices. A Mutex is owned by the thread that takes it and is reentrant,
        /// so handlers raised under it on the same thread can call nullDict or clearDict without
        /// deadlocking.
        /// </summary>
        private Mutex deviceListMutex = new Mutex();

        /// <summary>
        /// One permit, so only one characteristic write from bt_sendBytes holds the channel at a
        /// time.
        /// </summary>
        public SemaphoreSlim tx_semaphore = new SemaphoreSlim(1, 1);

        //BLE deployment bootloader mode branch -------------------------------------------------------------------
        public byte command_uploading = 0x01;
        public byte command_downloading = 0x02;
        public byte command_requestPassword = 0x05;
        public byte command_responsePasswordStatus = 0x06;
        public byte command_sendCRC = 0x07;
        public byte command_sendButtonClickResponse = 0x0e;

        public byte command_correct_admin = 0x01;
        public byte command_correct_user = 0x02;

        public byte command_boot_startSTM32 = 0x10;
        public byte[] command_boot_startSTM32_send = new byte[2] { 0x01, 0x10 };
        public byte command_boot_status = 0x11;
        public byte[] command_boot_status_send = new byte[3] { 0x02, 0x11, 0x00 };

        public byte command_boot_program = 0x12;
        public byte command_boot_exit = 0x13;
        public byte command_boot_startBLE = 0x14;

        public byte command_boot_startSTM32_OK = 0x01;

        public byte common_ff = 0xff;

        public byte common_startSplitter = 0x5B;    //[
        public byte common_startSplitter2 = 0x7B;    //{
        public byte common_endSplitter = 0x5D;      //]

        /// <summary>
        /// Instance copies of the GATT handle and write characteristic used by bt_sendBytes,
        /// disconnectCurrentPeripheral and SetCharacteristicNotification; Connect clears both
        /// before each new connection.
        /// </summary>
        public BluetoothGatt BtGatt { get; set; }

        public BluetoothGattCharacteristic BtGattChar { get; set; }

        /// <summary>
        /// Each bind creates a new LocalBinder that wraps this same service instance.
        /// </summary>
        public override Android.OS.IBinder OnBind(Android.Content.Intent intent)
        {
            mBinder = new LocalBinder(this);
            return mBinder;
        }

        public override bool OnUnbind(Android.Content.Intent intent)
        {
            return base.OnUnbind(intent);
        }

        /// <summary>
        /// Lets a client in the same process obtain the service object directly through GetService.
        /// </summary>
        public class LocalBinder : Android.OS.Binder
        {
            BLEControl service;
            public LocalBinder(BLEControl service)
            {
                this.service = service;
            }

            public BLEControl GetService()
            {
                return service;
            }
        }

        /// <summary>
        /// Looks up the system BluetoothManager and its adapter only where the static fields are
        /// still null; it returns false on every path.
        /// </summary>
        public bool Initialize(Android.Content.Context ctxt)
        {
            bool RInit = false;

            if (bluetoothManager is null)
            {
                bluetoothManager = (Android.Bluetooth.BluetoothManager)ctxt.GetSystemService(Android.Content.Context.BluetoothService);
                if (bluetoothManager is null)
                {
                    RInit = false;
                }
            }

            if (bluetoothAdapter is null)
            {
                bluetoothAdapter = bluetoothManager.Adapter;
            }

            return RInit;
        }

        #region BLE bluetooth stack Events handler

        /// <summary>
        /// Bluetooth Adapter 
        /// </summary>
        /// <returns></returns>
        public bool checkBleAdapter()
        {
            if (bluetoothAdapter.IsEnabled)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void enableBluetoothAdapter()
        {
            // BluetoothAdapter.Enable is called only below Android 13 (Tiramisu); on newer
            // versions this method does nothing.
            if ((bluetoothAdapter != null) && (Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu))
            {
                bluetoothAdapter.Enable();
            }
        }

        /// <summary>
        /// BLE bluetooth stack connection
        /// </summary>

        public void startScanBT(Boolean autoConnect)
        {

            // Without an adapter nothing happens, not even the scanning event. Enabling is only
            // requested, not awaited, so the scan below may begin before the adapter is on.
            if (bluetoothAdapter != null)
            {
                if (!bluetoothAdapter.IsEnabled)
                {
                    enableBluetoothAdapter();
                }
            }
            else
            {
                return;
            }

            this.autoConnect = autoConnect;

            if (ConnectionEvent != null)
            {
                ConnectionEvent(this, autoConnect ? ConnectionStatus.ScanningWithAutoConnect : ConnectionStatus.Scanning);
            }

            //Perform the actual BT scan

            blescanner = bluetoothAdapter.BluetoothLeScanner;

            // An empty filter list lets every advertisement through; OnScanResult does the
            // filtering.
            var scanFilters = new List<ScanFilter>(2);
            var scanSettings = new ScanSettings.Builder().SetScanMode(Android.Bluetooth.LE.ScanMode.LowLatency).Build();

            blescannerCallback = new BLEScanCallback(this);

            if (autoConnect)
            {
                // Auto-connect in OnScanResult may act only after this instant.
                scanSampleTime = DateTime.Now + scanSampleTimeSpan;
            }

            // BluetoothLeScanner is null while Bluetooth is off, in which case no scan starts
            // although the scanning status has already been reported.
            if (blescanner != null)
            {
                blescanner.StartScan(scanFilters, scanSettings, blescannerCallback);
            }

            // Created only when absent; the callback re-arms the same timer, so calling
            // startScanBT again does not start a second one.
            if (retireOldDevicesTimer == null)
            {
                retireOldDevicesTimer = new System.Threading.Timer(
                        RetireOldDevicesTimerCallback, null, 5000, Timeout.Infinite);
            }
        }

        public void stopScanBT()
        {
            // Cleared first so any result still delivered while the scan stops cannot trigger a
            // connection.
            autoConnect = false;

            if (retireOldDevicesTimer != null)
            {
                retireOldDevicesTimer.Dispose();
                retireOldDevicesTimer = null;
            }

            if (blescanner != null)
            {
                blescanner.StopScan(blescannerCallback);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread five seconds after each arming; RetireOldDevices takes
        /// deviceListMutex itself.
        /// </summary>
        void RetireOldDevicesTimerCallback(object state)
        {
            RetireOldDevices();
            
            // the same timer again: once stopScanBT has disposed of it, it stays stopped
            retireOldDevicesTimer?.Change(5000, Timeout.Infinite);
        }

        public void connectPeripheral(ref PelredexPanel selectedPelredexPanel, bool is_temp_connection)
        {
            // Stored before Connect runs, so the flag is in place for the whole connection
            // attempt.
            bool_isTempConnection = is_temp_connection;
            Connect(ref selectedPelredexPanel);
        }

        /// <summary>
        /// Disconnect timer callback on a thread-pool thread: it disconnects the shared GATT, drops
        /// the callback so GetRefSelectedPanel returns null, and reports Disconnected.
        /// </summary>
        void DisconnectExistingConnection(object state)
        {
            bluetoothGatt?.Disconnect();
            btGattCallback = null;
            handle_ConnectionEvent(ConnectionStatus.Disconnected);
        }

        public bool Connect(ref PelredexPanel selectedPelredexPanel)
        {
            // A null panel or settings returns false with no side effects; an empty UUID, which
            // holds the hardware address recorded from a scan, also returns false further down.
            if(selectedPelredexPanel is null || selectedPelredexPanel.PanelSettings is null)
            {
                return false;
            }

            // Previously connected device.  Try to reconnect.

            bool_isPasswordRequestReceived = false;

            bool RInit = false;

            // Connect only ever sets bool_isOTAmode to true; a later call for a non-OTA panel
            // leaves it as it was.
            if (selectedPelredexPanel.PanelSettings.PelredexName != null && selectedPelredexPanel.PanelSettings.PelredexName.Equals(OTAName))
            {
                bool_isOTAmode = true;
            }

            if (!string.IsNullOrEmpty(selectedPelredexPanel.PanelSettings.UUID))
            {
                // GetRemoteDevice expects a colon-separated hardware address and throws for a
                // malformed one.
                bluetoothDevice = bluetoothAdapter.GetRemoteDevice(selectedPelredexPanel.PanelSettings.UUID);
                if (bluetoothDevice == null)
                {
                    RInit = false;
                }
                else
                {
                    // In OTA mode the bond is removed through the non-public removeBond and
                    // recreated if the state then reads None; checkBonding may block this thread
                    // for one second.
                    if (bool_isOTAmode)
                    {
                        handle_GeneralInfoEvent("Bonding with BLE device.");
                        removeBond();
                        checkBonding();
                    }

                    // The panel's stored name is replaced by the device's current name, which may
                    // be null.
                    selectedPelredexPanel.PanelSettings.PelredexName = bluetoothDevice.Name;

                    if (ConnectionEvent != null)
                    {
                        ConnectionEvent(this, ConnectionStatus.AttemptingConnection);
                    }


                    // With both handles cleared, writeCharacteristic returns false for every send
                    // until BtGattChar is set again.
                    bluetoothGatt = null;
                    this.BtGatt = null;
                    this.BtGattChar = null;

                    if (bluetoothGatt == null)
                    {
                        btGattCallback = new BTGattCallback(this, ref selectedPelredexPanel);
                        // autoConnect false requests a direct connection; results arrive on
                        // btGattCallback, and the service itself serves as the Context.
                        bluetoothGatt = bluetoothDevice.ConnectGatt(this, false, btGattCallback);

                        if(disconnectTimer != null)
                        {
                            disconnectTimer.Dispose();
                        }

                        // Armed five seconds ahead; unless disposed first,
                        // DisconnectExistingConnection then tears the connection down. The earlier
                        // timer was disposed above, so only one is pending.
                        disconnectTimer = new System.Threading.Timer(
                        DisconnectExistingConnection, null, 5000, Timeout.Infinite);

                        if (bluetoothGatt != null)
                        {
                            this.BtGatt = bluetoothGatt;
                            handle_GeneralInfoEvent("Connecting to BLE device.");
                        }

                        // True once ConnectGatt has been called, even if it returned null.
                        RInit = true;
                    }

                    // With a null BtGatt the reflection call throws inside refreshDeviceCache,
                    // which then just returns false.
                    refreshDeviceCache(this.BtGatt);
                }
            }
            else
            {
                RInit = false;
            }

            return RInit;
        }

        public PelredexPanel GetRefSelectedPanel()
        {

            // Returns null when no connection attempt exists or after the disconnect timer has
            // dropped the callback.
            if(btGattCallback != null)
            {
                return btGattCallback.GetRefSelectedPanel();
            }

            return null;
        }

        /// <summary>
        /// The callback's handlers are disposed before the GATT disconnect; Disconnected is raised
        /// only when perm_disconnect is true and a GATT handle exists, so a temporary disconnect
        /// stays silent here.
        /// </summary>
        public void disconnectCurrentPeripheral(bool clearDictionary, bool perm_disconnect)
        {
            if(btGattCallback != null)
            {
                btGattCallback.DisposeCheckConnectionHandler();
                btGattCallback.DisposeConnectionHandler();
            }

            if (clearDictionary)
            {
                clearDict();
            }

            if ((bluetoothAdapter != null) && (this.BtGatt != null))
            {
                this.BtGatt.Disconnect();
                

                if (perm_disconnect)
                {
                    handle_ConnectionEvent(ConnectionStatus.Disconnected);
                }
            }
        }

        /// <summary>
        /// Invokes the non-public refresh method of BluetoothGatt by reflection and returns its
        /// result; any failure, including a null gatt or a missing method, returns false.
        /// </summary>
        public static bool refreshDeviceCache(BluetoothGatt gatt)
        {
  
            try
            {
                Java.Lang.Reflect.Method refreshMethod = gatt.Class.GetMethod("refresh");

                if (refreshMethod != null)
                {
                    return (bool)refreshMethod.Invoke(gatt);
                }
            }
            catch (Exception)
            {

            }

            return false;
        }

        public void checkBonding()
        {
            // Only an unbonded device gets CreateBond, after a one-second blocking sleep on the
            // calling thread.
            Bond bondState = bluetoothDevice.BondState;
            if (Bond.None == bondState)
            {
                System.Threading.Thread.Sleep(1000);
                createBond();
            }
        }

        public void removeBond()
        {
            // removeBond is not public API, so it is looked up and invoked by reflection; a failed
            // lookup or call throws to the caller.
            var method = bluetoothDevice.Class.GetMethod("removeBond");
            method.Invoke(bluetoothDevice, null);
        }

        public void createBond()
        {
            bluetoothDevice.CreateBond();
        }

        //button & cmd branch -------------------------------------------------------------------
        public bool writeCharacteristic(BluetoothGatt gatt, BluetoothGattCharacteristic btGattChar, byte[] data)
        {
            // Only the characteristic is checked for null; gatt must be non-null or the write
            // throws.
            if (btGattChar == null)
            {
                return false;
            }
            
            // From Android 13 the overload taking the value returns a status code where 0 means
            // success; older versions store the value and write type on the characteristic and
            // return a bool.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
            {
                return gatt.WriteCharacteristic(btGattChar, data, (int)GattWriteType.Default) == 0;
            }
            else
            {
                btGattChar.WriteType = GattWriteType.Default;
                btGattChar.SetValue(data);
                return gatt.WriteCharacteristic(btGattChar);
            }
            
        }

        //button & cmd branch -------------------------------------------------------------------
        public void SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enabled)
        {
            // Does nothing when no adapter or GATT handle exists.
            if (bluetoothAdapter == null || BtGatt == null)
            {
                return;
            }

            // This enables notifications only locally; the peripheral also needs the
            // CLIENT_CHARACTERISTIC_CONFIG descriptor written, which this method does not do.
            BtGatt.SetCharacteristicNotification(characteristic, enabled);
        }

        public ObservableDictionary<UInt64, ElvotraBLEDevice> returnPeripheralDictionary()
        {
            // Returns the live dictionary itself, without taking deviceListMutex.
            return elvotraBLEDevices;
        }

        /// <summary>
        /// Returns devices with RSSI from minRSSI to 0 that oldFilteredDevices lacks, strongest
        /// first, and adds each to oldFilteredDevices so the next call returns only newer arrivals.
        /// Example with minRSSI -80: A at -60, B at -90, C at 255 and D at -50 already known give
        /// [A], and A is added. OrderByDescending buffers the source before the loop adds entries,
        /// so the additions do not disturb the query.
        /// </summary>
        public List<ElvotraBLEDevice> GetNewFilteredDevices(ObservableDictionary<UInt64, ElvotraBLEDevice> oldFilteredDevices, Int32 minRSSI)
        {
            deviceListMutex.WaitOne();
            var filteredDevices = elvotraBLEDevices.Where(
                        bleDevice => bleDevice.Value.RSSI >= minRSSI &&
                        bleDevice.Value.RSSI <= 0 && !oldFilteredDevices.ContainsKey(bleDevice.Key)).OrderByDescending(bleDevice => bleDevice.Value.RSSI);

            List<ElvotraBLEDevice> newFilteredDevices = new List<ElvotraBLEDevice>();

            foreach (var filteredDevice in filteredDevices)
            {
                oldFilteredDevices.Add(filteredDevice.Key, filteredDevice.Value);
                newFilteredDevices.Add(filteredDevice.Value);
            }

            deviceListMutex.ReleaseMutex();

            return newFilteredDevices;
        }

        internal void PurgeMissingDevices()
        {
            deviceListMutex.WaitOne();
            // Keys are collected first because removing from the dictionary while enumerating it
            // would throw.
            List<UInt64> RemovedDevices = new List<UInt64>();

            foreach (KeyValuePair<UInt64, ElvotraBLEDevice> bleDevice in elvotraBLEDevices)
            {
                // An RSSI above 0 is the 255 mark set by RetireOldDevices.
                if (bleDevice.Value.RSSI > 0)
                {
                    RemovedDevices.Add(bleDevice.Key);
                }
            }

            foreach (UInt64 serialNumber in RemovedDevices)
            {
                elvotraBLEDevices.Remove(serialNumber);
            }
            deviceListMutex.ReleaseMutex();
        }

        /// <summary>
        /// Same effect as clearDict: empties the scan list under the mutex.
        /// </summary>
        public void nullDict()
        {
            deviceListMutex.WaitOne();
            elvotraBLEDevices.Clear();
            deviceListMutex.ReleaseMutex();
        }

        public void clearDict()
        {
            deviceListMutex.WaitOne();
            elvotraBLEDevices.Clear();
            deviceListMutex.ReleaseMutex();
        }

        public event EventHandler<SelectedPanelAndCharacteristicValue> CharacteristicChangedEvent;

        /// <summary>
        /// Unlike the other handle_ methods this has no null check, so it requires at least one
        /// subscriber; with none it throws NullReferenceException.
        /// </summary>
        internal void handle_CharacteristicChangedEvent(SelectedPanelAndCharacteristicValue panelAndCharacteristicValue)
        {
            CharacteristicChangedEvent(this, panelAndCharacteristicValue);
        }

        /// <summary>
        /// Takes tx_semaphore before writing. A successful write returns with the semaphore still
        /// held, so the next send waits until it is released; a failed write releases it and, when
        /// awaitfeedback is true, retries once after 500 ms under the same rule.
        /// </summary>
        public void bt_sendBytes(byte[] bytes_to_send, bool awaitfeedback)
        {
            //semaphore acquire
            bool write_success = false;
            tx_semaphore.Wait();

            //actually send the data
            write_success = writeCharacteristic(this.BtGatt, this.BtGattChar, bytes_to_send);

            if (!write_success)
            {
                //semaphore release
                tx_semaphore.Release();

                if (awaitfeedback)
                {
                    // The retry runs on responseHandler's looper thread and blocks it in
                    // tx_semaphore.Wait while another write holds the permit.
                    responseHandler.PostDelayed(() =>
                    {
                        tx_semaphore.Wait();
                        write_success = writeCharacteristic(this.BtGatt, this.BtGattChar, bytes_to_send);

                        if (!write_success)
                        {
                            //semaphore release
                            tx_semaphore.Release();
                        }

                    }, 500);
                }

            }
        }

        /// <summary>
        /// Uppercase hex without separators: {0x0A, 0xFF} gives "0AFF"; null gives an empty string.
        /// </summary>
        public string bytesToHexString(byte[] bytes)
        {
            if (bytes != null)
            {
                return BitConverter.ToString(bytes).Replace("-", "");
            }
            else
            {
                return "";
            }
        }


        #endregion Classes and Interfaces

        /// <summary>
        /// BLE bluetooth stack receive callback
        /// </summary>
        public void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
            // One timestamp serves every comparison for this result, so update throttling and the
            // auto-connect window agree.
            DateTime now = DateTime.Now;

            // Manufacturer data is read for company identifier 1080, falling back to 1129 when
            // that is missing or empty.
            byte[] manData = result.ScanRecord.GetManufacturerSpecificData(1080);

            if (manData is null || manData.Length == 0)
            {
                manData = result.ScanRecord.GetManufacturerSpecificData(1129);
            }

            UInt32 serialNumber = 0;

            if (result.ScanRecord.ServiceUuids != null)
            {
                //Filter out non pelredex devices
                foreach (Android.OS.ParcelUuid parceluuid in result.ScanRecord.ServiceUuids.ToList())
                {
                    // Every advertised service UUID must be one of the two services; a single
                    // other UUID drops the whole result before the mutex is taken. An empty list
                    // passes.
                    if ((parceluuid.Uuid.CompareTo(parceluuid_pelredex.Uuid) != 0) && (parceluuid.Uuid.CompareTo(parceluuid_otaupdate.Uuid) != 0))
                    {
                        return;
                    }
                }

                // Fewer than 8 bytes leaves serialNumber at 0, so the result is ignored below.
                if (manData != null && manData.Length >= (8))
                {
                    byte[] serialBytes = AppData.get_part_bytearray_from_bytearray(4, 7, manData);
                    // Reversing makes BitConverter, little-endian on Android, read the bytes
                    // big-endian: if the helper returns 00 01 02 03, the serial is 0x00010203 =
                    // 66051.
                    byte[] serialBytesReversed = serialBytes.Reverse().ToArray();

                    serialNumber = BitConverter.ToUInt32(serialBytesReversed, 0);
                }
            }
            else if((result.Device.Name is not null) && result.Device.Name.Equals(this.OTAName))
            {
                // Without service UUIDs only a device named OTAName is accepted, its serial being
                // the last address byte: an address ending "3C" gives 60, and one ending "00"
                // gives 0 and is dropped.
                serialNumber = Convert.ToByte(result.Device.Address.Substring(result.Device.Address.Length - 2), 16);
            }

            if(serialNumber == 0)
            {
                return;
            }


            deviceListMutex.WaitOne();


            // A known device is updated at most once per second; results within a second of the
            // last update are dropped, so RSSI and name can lag by that much. An update also
            // replaces a stale 255 RSSI with a real one.
            if (elvotraBLEDevices.ContainsKey(serialNumber))
            {
                if(now > (elvotraBLEDevices[serialNumber].TimeLastSeen.AddSeconds(1)))
                {
                    if (elvotraBLEDevices[serialNumber].Name != result.Device.Name)
                    {
                        elvotraBLEDevices[serialNumber].Name = result.Device.Name;
                    }

                    elvotraBLEDevices[serialNumber].RSSI = result.Rssi;
                    elvotraBLEDevices[serialNumber].TimeLastSeen = now;
                }                
                
            }
            else
            {
                ElvotraBLEDevice elvotraBLEDevice = new ElvotraBLEDevice()
                {
                    Name = result.Device.Name,
                    UUID = result.Device.Address,
                    Paired = result.Device.BondState == Bond.Bonded,
                    RSSI = result.Rssi,
                    TimeLastSeen = now,
                    SerialNumber = serialNumber
                };

                // UpdateList is raised only when a new serial appears, not on updates, and its
                // handlers run while the mutex is held.
                elvotraBLEDevices.Add(serialNumber, elvotraBLEDevice);
                handle_ScanEvent(ScanStatus.UpdateList);
            }

            // Auto-connect needs a subscriber, autoConnect still on and the two-second sampling
            // window over.
            if(ConnectOnScanResultEvent is not null && autoConnect && now > scanSampleTime)
            {
                // Candidates were seen within four seconds, have a negative RSSI, are known panels
                // and have bit 0x08 of paneldata_in_panelsetting clear; the strongest comes first.
                var filteredDevices = elvotraBLEDevices.Where(
                        bleDevice => now <= bleDevice.Value.TimeLastSeen.AddSeconds(4) && 
                        bleDevice.Value.RSSI < 0 && AppData.dict_KnownPanels.ContainsKey(bleDevice.Key) &&
                        (AppData.dict_KnownPanels[bleDevice.Key].paneldata_in_panelsetting & 0x08) == 0).OrderByDescending(bleDevice => bleDevice.Value.RSSI);

                if(filteredDevices is not null && filteredDevices.Count() > 0)
                {
                    //Prioritise any favourites that are in the result;
                    bool is_favourite = false;
                    // The first favourite in signal order wins, otherwise the strongest candidate.
                    // Example: A at -50, not a favourite, and B at -70, a favourite, gives B.
                    foreach (var device in filteredDevices)
                    {
                        if (AppData.dict_KnownPanels.ContainsKey(device.Key))
                        {
                            if (AppData.dict_KnownPanels[device.Key].isFavourite)
                            {
                                ConnectOnScanResultEvent(this, device.Value.SerialNumber);
                                is_favourite = true;
                                break;
                            }
                            else
                            {
                                is_favourite = false;
                            }
                        }
                    }

                    if (!is_favourite)
                    {
                        var firstDevice = filteredDevices.First();
                        ConnectOnScanResultEvent(this, firstDevice.Value.SerialNumber);
                    }

                    // Cleared after one choice so later results in this scan do not raise the
                    // event again.
                    autoConnect = false;
                }
                    
            }

            deviceListMutex.ReleaseMutex();
        }

        /// <summary>
        /// Gives devices unseen for more than four seconds an RSSI of 255: being positive, it makes
        /// GetNewFilteredDevices (RSSI &lt;= 0) and auto-connect (RSSI &lt; 0) skip them and
        /// PurgeMissingDevices remove them. Only values change here, so setting them while
        /// enumerating the query is allowed.
        /// </summary>
        public void RetireOldDevices()
        {
            deviceListMutex.WaitOne();

            var now = DateTime.Now;

            foreach (ElvotraBLEDevice bleDevice in elvotraBLEDevices.Where(
                        bleDevice => now > bleDevice.Value.TimeLastSeen.AddSeconds(4)).Select(bleDevice => bleDevice.Value))
            {
                    bleDevice.RSSI = 255;
            }

            deviceListMutex.ReleaseMutex();
        }
    }
}
