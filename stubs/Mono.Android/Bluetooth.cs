// Stand-in for Xamarin.Android's Android.Bluetooth (and .LE): the adapter, LE scanning and GATT links to simulated peripherals.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Java.Util;
using Xamarin.Forms;

namespace Android.Bluetooth
{
    public enum State
    {
        Off = 10,
        TurningOn = 11,
        On = 12,
        TurningOff = 13,
    }

    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12,
    }

    public enum GattStatus
    {
        Success = 0,
        InsufficientAuthentication = 5,
        InsufficientEncryption = 15,
        Failure = 257,
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3,
    }

    public enum GattWriteType
    {
        NoResponse = 1,
        Default = 2,
        Signed = 4,
    }

    public sealed class BluetoothManager : Java.Lang.Object
    {
        internal static readonly BluetoothManager Instance = new BluetoothManager();

        BluetoothManager()
        {
        }

        public BluetoothAdapter Adapter
        {
            get { return BluetoothAdapter.DefaultAdapter; }
        }
    }

    /// <summary>On at the start; Enable and Disable switch it and broadcast ACTION_STATE_CHANGED (via the TURNING_ state).</summary>
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";
        public const string ExtraPreviousState = "android.bluetooth.adapter.extra.PREVIOUS_STATE";

        static readonly BluetoothAdapter adapter = new BluetoothAdapter();
        readonly BluetoothLeScanner scanner = new BluetoothLeScanner();
        volatile State state = State.On;

        BluetoothAdapter()
        {
        }

        /// <summary>The first use of Bluetooth brings the simulated panels (PelredexPanels.cs) into range.</summary>
        public static BluetoothAdapter DefaultAdapter
        {
            get
            {
                PelredexPanels.Start();
                return adapter;
            }
        }

        public bool IsEnabled
        {
            get { return state == State.On; }
        }

        /// <summary>Null while the adapter is off, as on Android.</summary>
        public BluetoothLeScanner BluetoothLeScanner
        {
            get { return IsEnabled ? scanner : null; }
        }

        public bool Enable()
        {
            if (state != State.Off)
            {
                return true;
            }
            // on at once, before the app hears it turning on: a scan started then finds the scanner
            state = State.On;
            Announce(State.Off, State.TurningOn);
            Announce(State.TurningOn, State.On);
            return true;
        }

        public bool Disable()
        {
            if (state != State.On)
            {
                return true;
            }
            // On Android, Disable only starts the switch-off and returns, and the adapter turns
            // off later. This stub broadcasts TurningOff, stops every scan, queues a disconnect
            // for each link and broadcasts Off, all before returning.
            Switch(State.TurningOff);
            scanner.StopAll();
            BluetoothGatt.LoseAll();
            Switch(State.Off);
            return true;
        }

        void Switch(State next)
        {
            var previous = state;
            state = next;
            Announce(previous, next);
        }

        static void Announce(State previous, State next)
        {
            var intent = new Intent(ActionStateChanged);
            intent.PutExtra(ExtraPreviousState, (int)previous);
            intent.PutExtra(ExtraState, (int)next);
            Context.Broadcast(intent);
        }

        /// <summary>Any valid address gives a device ("00:11:22:AA:BB:CC", upper case), known to the stack or not.</summary>
        public BluetoothDevice GetRemoteDevice(string address)
        {
            if (address == null || address.Length != 17 || !address.Split(':').All(b => b.Length == 2 && b.All(c => "0123456789ABCDEF".IndexOf(c) >= 0)))
            {
                throw new Java.Lang.IllegalArgumentException(address + " is not a valid Bluetooth address");
            }
            return new BluetoothDevice(address);
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string address)
        {
            Address = address;
        }

        public string Address { get; }

        public string Name
        {
            get { return SimulatedPeripherals.Find(Address)?.Name; }
        }

        public Bond BondState
        {
            get { return SimulatedPeripherals.Find(Address)?.BondState ?? Bond.None; }
        }

        public bool CreateBond()
        {
            var peripheral = SimulatedPeripherals.Find(Address);
            if (peripheral == null)
            {
                return false;
            }
            // This stub marks a known peripheral Bonded at once, with no Bonding state, no pairing
            // and no ACTION_BOND_STATE_CHANGED broadcast. On Android, CreateBond only starts
            // bonding, and the outcome arrives later through that broadcast.
            peripheral.BondState = Bond.Bonded;
            return true;
        }

        /// <summary>Hidden API (removeBond), reached by reflection as on Android.</summary>
        internal bool RemoveBond()
        {
            var peripheral = SimulatedPeripherals.Find(Address);
            if (peripheral != null)
            {
                peripheral.BondState = Bond.None;
            }
            return true;
        }

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            // The context and autoConnect are ignored here, so a missing device always gives up
            // after GiveUpDelay with status 133. On Android, autoConnect set to true makes the
            // stack keep waiting for the device instead.
            return BluetoothGatt.Connect(this, callback);
        }

        public override string ToString()
        {
            return Address;
        }
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
        }

        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
        }

        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }

        /// <summary>API 33; by default it calls the deprecated overload, as Android does.</summary>
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value, GattStatus status)
        {
#pragma warning disable CS0618
            OnCharacteristicRead(gatt, characteristic, status);
#pragma warning restore CS0618
        }

        [Obsolete("deprecated")]
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }

        /// <summary>API 33; by default it calls the deprecated overload, as Android does.</summary>
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value)
        {
#pragma warning disable CS0618
            OnCharacteristicChanged(gatt, characteristic);
#pragma warning restore CS0618
        }

        [Obsolete("deprecated")]
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
        }

        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
        }

        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
        {
        }
    }

    /// <summary>A GATT client link to a simulated peripheral. Its callbacks come on pool threads, one at a time and in order,
    /// as Android's binder calls do; one request at a time (a second one while busy is refused, as on Android).</summary>
    public sealed class BluetoothGatt : Java.Lang.Object
    {
        /// <summary>How long the link takes to come up.</summary>
        const int LinkDelay = 100;
        /// <summary>How long the stack tries a device that does not answer before it gives up (status 133).</summary>
        const int GiveUpDelay = 30000;
        const int StatusDeviceNotConnected = 4;
        const int StatusWriteRequestBusy = 201;

        /// <summary>The links that are up: switching the adapter off loses them.</summary>
        static readonly HashSet<BluetoothGatt> links = new HashSet<BluetoothGatt>();

        readonly object gate = new object();
        readonly BluetoothDevice device;
        readonly BluetoothGattCallback callback;
        readonly HashSet<UUID> notifying = new HashSet<UUID>();
        SimulatedPeripheral peripheral;
        Task queue = Task.CompletedTask;
        ProfileState state = ProfileState.Connecting;
        bool busy;
        bool closed;
        IList<BluetoothGattService> services = new List<BluetoothGattService>();

        BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            this.device = device;
            this.callback = callback;
        }

        public BluetoothDevice Device
        {
            get { return device; }
        }

        public IList<BluetoothGattService> Services
        {
            get { return services; }
        }

        /// <summary>Connects to the simulated peripheral with that address; with none there, a disconnect with status 133
        /// when the stack gives up, unless the app disconnects (cancels) first.</summary>
        internal static BluetoothGatt Connect(BluetoothDevice device, BluetoothGattCallback callback)
        {
            var gatt = new BluetoothGatt(device, callback);
            var found = BluetoothAdapter.DefaultAdapter.IsEnabled ? SimulatedPeripherals.Find(device.Address) : null;
            gatt.Post(() =>
            {
                lock (gatt.gate)
                {
                    if (gatt.state != ProfileState.Connecting)
                    {
                        return false;
                    }
                    gatt.state = found == null ? ProfileState.Disconnected : ProfileState.Connected;
                    gatt.peripheral = found;
                }
                if (found == null)
                {
                    gatt.callback.OnConnectionStateChange(gatt, (GattStatus)133, ProfileState.Disconnected);
                    return true;
                }
                lock (links)
                {
                    links.Add(gatt);
                }
                found.OnConnected(gatt);
                gatt.callback.OnConnectionStateChange(gatt, GattStatus.Success, ProfileState.Connected);
                return true;
            }, found == null ? GiveUpDelay : LinkDelay);
            return gatt;
        }

        bool Connected
        {
            get { return state == ProfileState.Connected && !closed; }
        }

        /// <summary>Runs after the earlier callbacks, on a pool thread; an exception escaping the app's callback crashes the app.</summary>
        void Post(Func<bool> step, int delay = 0)
        {
            lock (gate)
            {
                queue = queue.ContinueWith(async _ =>
                {
                    if (delay > 0)
                    {
                        await Task.Delay(delay);
                    }
                    if (closed)
                    {
                        return;
                    }
                    try
                    {
                        step();
                    }
                    catch (Exception e)
                    {
                        var crash = ExceptionDispatchInfo.Capture(e);
                        Host.Post(() => crash.Throw());
                    }
                }, TaskScheduler.Default).Unwrap();
            }
        }

        bool Start()
        {
            lock (gate)
            {
                if (!Connected || busy)
                {
                    return false;
                }
                busy = true;
                return true;
            }
        }

        void Done()
        {
            lock (gate)
            {
                busy = false;
            }
        }

        public bool DiscoverServices()
        {
            if (!Connected)
            {
                return false;
            }
            Post(() =>
            {
                services = peripheral.Services.ToList();
                callback.OnServicesDiscovered(this, GattStatus.Success);
                return true;
            });
            return true;
        }

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            lock (gate)
            {
                if (!Connected)
                {
                    return false;
                }
                if (enable)
                {
                    notifying.Add(characteristic.Uuid);
                }
                else
                {
                    notifying.Remove(characteristic.Uuid);
                }
                return true;
            }
        }

        /// <summary>API 33: 0 when the write was sent (OnCharacteristicWrite follows), else a BluetoothStatusCodes error.</summary>
        public int WriteCharacteristic(BluetoothGattCharacteristic characteristic, byte[] value, int writeType)
        {
            if (!Connected)
            {
                return StatusDeviceNotConnected;
            }
            if (!Start())
            {
                return StatusWriteRequestBusy;
            }
            var data = (byte[])value.Clone();
            Post(() =>
            {
                var status = peripheral.OnWrite(this, characteristic, data);
                Done();
                callback.OnCharacteristicWrite(this, characteristic, status);
                return true;
            });
            return 0;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            return WriteCharacteristic(characteristic, characteristic.GetValue() ?? new byte[0], (int)characteristic.WriteType) == 0;
        }

        public int WriteDescriptor(BluetoothGattDescriptor descriptor, byte[] value)
        {
            if (!Connected)
            {
                return StatusDeviceNotConnected;
            }
            if (!Start())
            {
                return StatusWriteRequestBusy;
            }
            // This stub only stores the value and always reports Success, and the peripheral's
            // OnWrite is never called. On Android the write goes to the remote device, and the
            // device's answer sets the status.
            descriptor.SetValue(value);
            Post(() =>
            {
                Done();
                callback.OnDescriptorWrite(this, descriptor, GattStatus.Success);
                return true;
            });
            return 0;
        }

        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            return WriteDescriptor(descriptor, descriptor.GetValue() ?? new byte[0]) == 0;
        }

        public bool RequestMtu(int mtu)
        {
            if (!Start())
            {
                return false;
            }
            Post(() =>
            {
                Done();
                callback.OnMtuChanged(this, Math.Min(mtu, 517), GattStatus.Success);
                return true;
            });
            return true;
        }

        public void Disconnect()
        {
            lock (gate)
            {
                if (state == ProfileState.Connecting)
                {
                    state = ProfileState.Disconnected;
                    return;
                }
                if (!Connected)
                {
                    return;
                }
                state = ProfileState.Disconnecting;
            }
            Post(() =>
            {
                Drop();
                callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected);
                return true;
            });
        }

        /// <summary>No callbacks after this; a live link is dropped.</summary>
        public void Close()
        {
            lock (gate)
            {
                closed = true;
            }
            Drop();
        }

        void Drop()
        {
            SimulatedPeripheral linked;
            lock (gate)
            {
                linked = peripheral;
                peripheral = null;
                state = ProfileState.Disconnected;
                busy = false;
            }
            lock (links)
            {
                links.Remove(this);
            }
            linked?.OnDisconnected(this);
        }

        /// <summary>Each link up ends as a lost link does (8: supervision timeout).</summary>
        internal static void LoseAll()
        {
            lock (links)
            {
                foreach (var gatt in links)
                {
                    gatt.PeerDisconnect(8);
                }
            }
        }

        /// <summary>Hidden API (refresh: clears the service cache), reached by reflection as on Android.</summary>
        internal bool Refresh()
        {
            // Returns true without clearing anything, unlike Android's refresh, which drops the
            // cached service table. Here DiscoverServices copies the peripheral's services afresh
            // on every call.
            return true;
        }

        /// <summary>The peripheral notifies a characteristic; it arrives if the app enabled notifications for it.</summary>
        internal void Notify(UUID characteristicUuid, byte[] value)
        {
            var data = (byte[])value.Clone();
            Post(() =>
            {
                var characteristic = services.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Uuid.Equals(characteristicUuid));
                lock (gate)
                {
                    if (!Connected || characteristic == null || !notifying.Contains(characteristicUuid))
                    {
                        return false;
                    }
                }
                characteristic.SetValue(data);
                callback.OnCharacteristicChanged(this, characteristic, data);
                return true;
            });
        }

        /// <summary>The peripheral ends the link (19: the remote user terminated it).</summary>
        internal void PeerDisconnect(int status)
        {
            Post(() =>
            {
                lock (gate)
                {
                    if (!Connected)
                    {
                        return false;
                    }
                }
                Drop();
                callback.OnConnectionStateChange(this, (GattStatus)status, ProfileState.Disconnected);
                return true;
            });
        }
    }

    public class BluetoothGattService : Java.Lang.Object
    {
        readonly List<BluetoothGattCharacteristic> characteristics = new List<BluetoothGattCharacteristic>();

        internal BluetoothGattService(UUID uuid)
        {
            Uuid = uuid;
        }

        public UUID Uuid { get; }

        public IList<BluetoothGattCharacteristic> Characteristics
        {
            get { return characteristics; }
        }

        internal void AddCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            characteristics.Add(characteristic);
        }
    }

    public class BluetoothGattCharacteristic : Java.Lang.Object
    {
        readonly List<BluetoothGattDescriptor> descriptors = new List<BluetoothGattDescriptor>();
        byte[] value;

        internal BluetoothGattCharacteristic(UUID uuid)
        {
            Uuid = uuid;
        }

        public UUID Uuid { get; }
        public GattWriteType WriteType { get; set; } = GattWriteType.Default;

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }

        public byte[] GetValue()
        {
            return value;
        }

        public BluetoothGattDescriptor GetDescriptor(UUID uuid)
        {
            return descriptors.FirstOrDefault(d => d.Uuid.Equals(uuid));
        }

        internal void AddDescriptor(BluetoothGattDescriptor descriptor)
        {
            descriptors.Add(descriptor);
        }
    }

    public class BluetoothGattDescriptor : Java.Lang.Object
    {
        byte[] value;

        internal BluetoothGattDescriptor(UUID uuid)
        {
            Uuid = uuid;
        }

        public static IList<byte> EnableNotificationValue
        {
            get { return new byte[] { 0x01, 0x00 }; }
        }

        public static IList<byte> EnableIndicationValue
        {
            get { return new byte[] { 0x02, 0x00 }; }
        }

        public UUID Uuid { get; }

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }

        public byte[] GetValue()
        {
            return value;
        }
    }

    /// <summary>A BLE peripheral the stand-in stack can see: it advertises while a scan runs, and takes GATT links.
    /// The simulated Pelredex panels (PelredexPanels.cs) fill the registry.</summary>
    internal class SimulatedPeripheral
    {
        public string Address;
        public string Name;
        public int Rssi = -50;
        public Bond BondState = Bond.None;
        public List<ParcelUuid> ServiceUuids = new List<ParcelUuid>();
        public Dictionary<int, byte[]> ManufacturerData = new Dictionary<int, byte[]>();
        public List<BluetoothGattService> Services = new List<BluetoothGattService>();

        internal ScanRecord Advertisement()
        {
            return new ScanRecord(ServiceUuids.Count == 0 ? null : ServiceUuids.ToList(), new Dictionary<int, byte[]>(ManufacturerData), Name);
        }

        public virtual void OnConnected(BluetoothGatt gatt)
        {
        }

        /// <summary>The app wrote a characteristic; the status goes back in OnCharacteristicWrite.</summary>
        public virtual GattStatus OnWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value)
        {
            return GattStatus.Success;
        }

        public virtual void OnDisconnected(BluetoothGatt gatt)
        {
        }
    }

    internal static class SimulatedPeripherals
    {
        static readonly object gate = new object();
        static readonly List<SimulatedPeripheral> peripherals = new List<SimulatedPeripheral>();

        public static void Add(SimulatedPeripheral peripheral)
        {
            lock (gate)
            {
                peripherals.Add(peripheral);
            }
        }

        public static void Remove(SimulatedPeripheral peripheral)
        {
            lock (gate)
            {
                peripherals.Remove(peripheral);
            }
        }

        public static void Clear()
        {
            lock (gate)
            {
                peripherals.Clear();
            }
        }

        public static List<SimulatedPeripheral> All()
        {
            lock (gate)
            {
                return peripherals.ToList();
            }
        }

        public static SimulatedPeripheral Find(string address)
        {
            lock (gate)
            {
                return peripherals.FirstOrDefault(p => string.Equals(p.Address, address, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanMode
    {
        LowLatency = 2,
    }

    public enum ScanCallbackType
    {
        AllMatches = 1,
    }

    public enum ScanFailure
    {
        AlreadyStarted = 1,
    }

    public sealed class ScanFilter : Java.Lang.Object
    {
    }

    public sealed class ScanSettings : Java.Lang.Object
    {
        ScanSettings(ScanMode scanMode)
        {
            ScanMode = scanMode;
        }

        public ScanMode ScanMode { get; }

        public sealed class Builder : Java.Lang.Object
        {
            ScanMode scanMode;

            public Builder SetScanMode(ScanMode scanMode)
            {
                this.scanMode = scanMode;
                return this;
            }

            public ScanSettings Build()
            {
                return new ScanSettings(scanMode);
            }
        }
    }

    public sealed class ScanRecord : Java.Lang.Object
    {
        readonly IDictionary<int, byte[]> manufacturerData;

        internal ScanRecord(IList<ParcelUuid> serviceUuids, IDictionary<int, byte[]> manufacturerData, string deviceName)
        {
            ServiceUuids = serviceUuids;
            this.manufacturerData = manufacturerData;
            DeviceName = deviceName;
        }

        /// <summary>Null when the advertisement lists no service UUIDs, as on Android.</summary>
        public IList<ParcelUuid> ServiceUuids { get; }
        public string DeviceName { get; }

        public byte[] GetManufacturerSpecificData(int manufacturerId)
        {
            return manufacturerData.TryGetValue(manufacturerId, out var data) ? data : null;
        }
    }

    public sealed class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device, ScanRecord scanRecord, int rssi)
        {
            Device = device;
            ScanRecord = scanRecord;
            Rssi = rssi;
        }

        public BluetoothDevice Device { get; }
        public ScanRecord ScanRecord { get; }
        public int Rssi { get; }
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
        }

        public virtual void OnScanFailed(ScanFailure errorCode)
        {
        }
    }

    /// <summary>While a scan runs, each simulated peripheral's advertisement is reported about every half second.</summary>
    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        const int AdvertisingInterval = 500;

        readonly object gate = new object();
        readonly Dictionary<ScanCallback, Timer> scans = new Dictionary<ScanCallback, Timer>();

        internal BluetoothLeScanner()
        {
        }

        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            lock (gate)
            {
                if (scans.ContainsKey(callback))
                {
                    ThreadPool.QueueUserWorkItem(_ => callback.OnScanFailed(ScanFailure.AlreadyStarted));
                    return;
                }
                // Filters and settings are ignored, so every simulated peripheral is reported on
                // each pass. Android would report only devices that match a non-empty filter list,
                // at a rate set by the scan mode.
                scans[callback] = new Timer(_ => Advertise(callback), null, AdvertisingInterval / 5, Timeout.Infinite);
            }
        }

        public void StopScan(ScanCallback callback)
        {
            lock (gate)
            {
                if (scans.TryGetValue(callback, out var timer))
                {
                    timer.Dispose();
                    scans.Remove(callback);
                }
            }
        }

        internal void StopAll()
        {
            lock (gate)
            {
                foreach (var timer in scans.Values)
                {
                    timer.Dispose();
                }
                scans.Clear();
            }
        }

        void Advertise(ScanCallback callback)
        {
            foreach (var peripheral in SimulatedPeripherals.All())
            {
                lock (gate)
                {
                    if (!scans.ContainsKey(callback))
                    {
                        return;
                    }
                }
                try
                {
                    callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(new BluetoothDevice(peripheral.Address), peripheral.Advertisement(), peripheral.Rssi));
                }
                catch (Exception e)
                {
                    var crash = ExceptionDispatchInfo.Capture(e);
                    Host.Post(() => crash.Throw());
                }
            }
            lock (gate)
            {
                if (scans.TryGetValue(callback, out var timer))
                {
                    timer.Change(AdvertisingInterval, Timeout.Infinite);
                }
            }
        }
    }
}
