/*
 * Turns Android GATT events for one panel connection into calls on the shared BLEControl, which
 * holds the BtGatt handle, the characteristic, tx_semaphore and the mode flags that both sides
 * read and set. A connect starts service discovery on a worker task. In OTA mode it also arms a
 * 25-second retry that unbonds and reconnects if no known service was found. A disconnect closes
 * the handle and picks a follow-up from the status: rescan, reconnect, unbond or raise an alert.
 * Service discovery prefers the OTA service and characteristic, enables notifications, asks for a
 * 512-byte MTU and, outside OTA mode, starts a 15-second bonding timer. Notifications are wrapped
 * with the selected panel and handed to BLEControl on a worker task, and write completions release
 * tx_semaphore.
 */
namespace SceneSet.Droid
{
    using Android.Bluetooth;
    using Android.OS;
    using Java.Util;
    using SceneSet;
    using SceneSet.PlatformHelpers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Bluetooth gatt callback.
    /// </summary>
    public class BTGattCallback : BluetoothGattCallback
    {
        /// <summary>
        /// Shared controller whose flags (temp connection, OTA mode, cancel, password received)
        /// steer each branch below, and whose BtGatt this class sets on discovery and clears on
        /// disconnect.
        /// </summary>
        private BLEControl bleCtrl;

        /// <summary>
        /// Main-looper handler for the OTA discovery retry; it is created on connect in OTA mode
        /// and disposed early once the panel service is found.
        /// </summary>
        private Handler connectionHandler;
        /// <summary>
        /// Main-looper handler for the 15-second bonding check set up by checkBondingExpire; a
        /// password-request notification or a cancelled check disposes it.
        /// </summary>
        private Handler checkConnectionHandler;

        /// <summary>
        /// Panel this connection targets; it is passed by ref to Connect for reconnects, attached
        /// to each notification and set to null on many disconnect paths.
        /// </summary>
        private PelredexPanel refSelectedPanel;

        /// <summary>
        /// Set only by OnServicesDiscovered, and read by the OTA retry timer and the timeout
        /// branch; it keeps its value across a disconnect until the next discovery sets it.
        /// </summary>
        private bool bool_isServiceFound;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SceneSet.Droid.BTGattCallback"/> class.
        /// </summary>
        /// <param name="bleControl">The BLE service.</param>
        /// <param name="selectedPanel">Selected panel.</param>
        public BTGattCallback(BLEControl bleControl, ref PelredexPanel selectedPanel)
        {
            this.bleCtrl = bleControl;
            // The ref parameter's reference is copied into a field, so setting this field to null
            // later does not clear the caller's variable.
            this.refSelectedPanel = selectedPanel;
        }

        /// <summary>
        /// Returns null after any disconnect path that has dropped the panel.
        /// </summary>
        public PelredexPanel GetRefSelectedPanel()
        {
            return this.refSelectedPanel;
        }

        /// <summary>
        /// The null check plus reset makes repeated calls do nothing after the first.
        /// </summary>
        public void DisposeCheckConnectionHandler()
        {
            if (checkConnectionHandler != null)
            {
                // RemoveCallbacksAndMessages(null) drops every pending runnable, so the delayed
                // bonding check cannot fire after disposal.
                checkConnectionHandler.RemoveCallbacksAndMessages(null);
                checkConnectionHandler.Dispose();
                checkConnectionHandler = null;
            }
        }

        /// <summary>
        /// Cancels the 25-second OTA retry; OnServicesDiscovered calls this when the panel service
        /// is present.
        /// </summary>
        public void DisposeConnectionHandler()
        {
            if(connectionHandler != null)
            {
                connectionHandler.RemoveCallbacksAndMessages(null);
                connectionHandler.Dispose();
                connectionHandler = null;
            }
        }

        /// <summary>
        /// Ons the state of the connection change.
        /// </summary>
        /// <param name="gatt">Bluetooth Gatt.</param>
        /// <param name="status">Status.</param>
        /// <param name="newState">New state.</param>
        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            // Any state change ends the static disconnect timeout. It is disposed but left
            // assigned.
            if (BLEControl.disconnectTimer != null)
            {
                BLEControl.disconnectTimer.Dispose();
            }

            if (this.bleCtrl != null)
            {
                switch (newState)
                {
                    // DISCONNECTED
                    case ProfileState.Disconnected:
                        // Both handlers run on worker tasks so this callback returns at once; they
                        // may sleep and call back into BLEControl.
                        _ = Task.Run(() => ConnectionStateChangedToDisconnected(gatt, status));
                        // A dropped link leaves no write completion to release a blocked sender,
                        // so the semaphore is freed here; releasing only at count 0 keeps it from
                        // growing past one.
                        if (this.bleCtrl.tx_semaphore.CurrentCount == 0)
                        {
                            this.bleCtrl.tx_semaphore.Release();
                        }
                        break;
                    // CONNECTED
                    case ProfileState.Connected:
                        _ = Task.Run(() => ConnectionStateChangedToConnected(gatt, status));                       
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// A temporary connection is closed after 300 ms without discovery. Otherwise scanning
        /// stops, discovery starts and ConnectedDiscoverService is reported.
        /// </summary>
        private void ConnectionStateChangedToConnected(BluetoothGatt gatt, GattStatus status)
        {
            if (this.bleCtrl.bool_isTempConnection)
            {
                System.Threading.Thread.Sleep(300);
                this.bleCtrl.disconnectCurrentPeripheral(false,false);
                return;
            }

            this.bleCtrl.handle_GeneralInfoEvent("Connected.");

            // Stop Scan
            this.bleCtrl.stopScanBT();

            if (this.bleCtrl.BtGatt != null)
            {
                // DiscoverServices only starts discovery; the outcome arrives later in
                // OnServicesDiscovered, which sets bool_isServiceFound.
                this.bleCtrl.BtGatt.DiscoverServices();
                this.bleCtrl.handle_ConnectionEvent(ConnectionStatus.ConnectedDiscoverService);

                if (this.bleCtrl.bool_isOTAmode)
                {
                    // The handler is bound to the main looper, so the delayed check runs there
                    // rather than on this worker task.
                    connectionHandler = new Handler(Android.OS.Looper.MainLooper);
                    if (!this.bleCtrl.bool_cancelAllConnectionProcess)
                    {
                        // After 25 * 1000 ms, with no cancel and no service found, the bond is
                        // removed and the same panel reconnected. Finding the panel service
                        // disposes this handler first. Finding the OTA service leaves it armed,
                        // but the flag it sets then makes the check do nothing.
                        connectionHandler.PostDelayed(() =>
                        {
                            // Checked again because cancellation can be requested during the
                            // 25-second wait.
                            if (!this.bleCtrl.bool_cancelAllConnectionProcess)
                            {
                                if (!bool_isServiceFound)
                                {
                                    this.bleCtrl.removeBond();
                                    this.bleCtrl.disconnectCurrentPeripheral(false,false);
                                    this.bleCtrl.Connect(ref this.refSelectedPanel);
                                }
                            }
                        }, 25 * 1000);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the static and instance GATT handles first. Then, unless the connection was
        /// temporary, it picks a follow-up from status.
        /// </summary>
        private void ConnectionStateChangedToDisconnected(BluetoothGatt gatt, GattStatus status)
        {
            BLEControl.bluetoothGatt = null;

            // Close releases the Android GATT client. Nulling BtGatt is what ConnectionStatusSync
            // watches to abort an in-progress setup.
            if (this.bleCtrl.BtGatt != null)
            {
                this.bleCtrl.BtGatt.Close();
                this.bleCtrl.BtGatt = null;
                this.bleCtrl.BtGattChar = null;
            }

            if (!this.bleCtrl.bool_isTempConnection)
            {
                switch (status)
                {
                    case GattStatus.Success: // Closed by user explicitly, according to Google it's only available on 21+ now
                        // A clean disconnect forgets the panel and restarts scanning with false
                        // when the app is in the foreground and not in direct-connect mode; the
                        // error paths pass true instead.
                        this.bleCtrl.handle_ConnectionEvent(ConnectionStatus.Disconnected);

                        this.refSelectedPanel = null;
                        if (!App.AppSuspended && !AppData.is_pelredex_direct_connect)
                        {
                            this.bleCtrl.startScanBT(false);
                        }

                        break;

                    // In OTA mode the panel is kept and reconnected. Otherwise the disconnect is
                    // reported and, if no password request was seen, the bond is removed and
                    // BondingFail raised.
                    case GattStatus.Success + 19: // Remote User Terminated
                        if (this.bleCtrl.bool_isOTAmode)
                        {
                            if (this.refSelectedPanel != null && !this.bleCtrl.bool_cancelAllConnectionProcess)
                            {
                                this.bleCtrl.Connect(ref this.refSelectedPanel);
                            }
                        }
                        else
                        {
                            this.refSelectedPanel = null;
                            this.bleCtrl.handle_ConnectionEvent(ConnectionStatus.Disconnected);
                            if (!this.bleCtrl.bool_isPasswordRequestReceived)
                            {
                                this.bleCtrl.removeBond();
                                this.bleCtrl.handle_AlertInfoEvent(AlertInfo.BondingFail);
                            }
                        }

                        // Runs after either branch. In non-OTA mode refSelectedPanel is already
                        // null here, so only an OTA flow with a finished upload reconnects and
                        // clears the upload flag.
                        if (this.bleCtrl.bool_isOTAuploadfinish && this.refSelectedPanel != null && !this.bleCtrl.bool_cancelAllConnectionProcess)
                        {
                            this.bleCtrl.Connect(ref this.refSelectedPanel);
                            this.bleCtrl.bool_isOTAuploadfinish = false;
                        }
                        break;

                    case GattStatus.Success + 8: //Connection TimeOut
                        if (!bool_isServiceFound && !this.bleCtrl.bool_isOTAmode)
                        {
                            goto default; // lost before its services were found: the connection failed
                        }
                        // With services found, the panel is dropped. Outside direct-connect the
                        // app rescans in the foreground or reports Disconnected when suspended; in
                        // direct-connect it raises ConnectFailTimeout. In OTA mode with no service
                        // found, nothing happens.
                        if (bool_isServiceFound && this.refSelectedPanel != null && !this.bleCtrl.bool_cancelAllConnectionProcess)
                        {
                            if (!AppData.is_pelredex_direct_connect)
                            {
                                this.refSelectedPanel = null;
                                if (!App.AppSuspended)
                                {
                                    this.bleCtrl.startScanBT(true);
                                }
                                else
                                {
                                    this.bleCtrl.handle_ConnectionEvent(ConnectionStatus.Disconnected);
                                }
                            }
                            else
                            {
                                this.refSelectedPanel = null;
                                this.bleCtrl.handle_AlertInfoEvent(AlertInfo.ConnectFailTimeout);
                            }
                        }
                        break;

                    // Any other status counts as a failed connection: report it, remove the bond,
                    // drop the panel, then rescan or alert depending on direct-connect mode.
                    default: // Error
                        this.bleCtrl.handle_ConnectionEvent(ConnectionStatus.Disconnected);
                        this.bleCtrl.removeBond();

                        this.refSelectedPanel = null;
                        if (!AppData.is_pelredex_direct_connect)
                        {
                            if (!App.AppSuspended)
                            {
                                this.bleCtrl.startScanBT(true);
                            }
                        }
                        else
                        {
                            this.bleCtrl.handle_AlertInfoEvent(AlertInfo.ConnectFailTimeout);
                        }
                        break;
                }
            }
            else
            {
                // A temporary connection raises no events and starts no rescan; only the panel
                // reference is dropped.
                refSelectedPanel = null;
            }
        }
    
        /// <summary>
        /// Waits 200 ms, then reports whether BtGatt is still set. The disconnect handler clears it
        /// on another task, so each setup step checks it before touching the link. Each call blocks
        /// the thread running OnServicesDiscovered.
        /// </summary>
        private bool ConnectionStatusSync()
        {
            System.Threading.Thread.Sleep(200);
            return (this.bleCtrl.BtGatt != null);
        }

        /// <summary>
        /// Ons the services discovered.
        /// </summary>
        /// <param name="gatt">Bluetooth Gatt.</param>
        /// <param name="status">Status.</param>
        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            // Only a successful discovery sets up the link. Authentication or encryption failures
            // go to checkBonding, and other statuses are ignored.
            if (status == GattStatus.Success)
            {
                if (gatt != null)
                {
                    IList<BluetoothGattService> bluetoothGattServices = gatt.Services;
                    if (bluetoothGattServices != null)
                    {
                        string otaUptServiceUUID = BLEControl.SERVICE_OTAUPDATE;
                        string illuServiceUUID = BLEControl.SERVICE_PELREDEX;

                        string otaUptDataCharacteristicUUID = BLEControl.str_characteristic_otaupdate;
                        string illuProxyUUID = BLEControl.str_characteristic_pelredex;
                        int serviceindex = 0;
                        int charateristicindex = 0;

                        // UUIDs are compared as strings, so the BLEControl constants must match
                        // Java's UUID.toString form, which is lowercase and hyphenated.
                        List<string> list_ServiceUUID = new List<string>();
                        for (int i = 0; i < bluetoothGattServices.Count; i++)
                        {
                            list_ServiceUUID.Add(bluetoothGattServices[i].Uuid.ToString());
                        }

                        // The OTA service wins when both are present. If neither is present,
                        // serviceindex stays 0 and the first service's characteristics are still
                        // searched.
                        if (list_ServiceUUID.Contains(otaUptServiceUUID))
                        {
                            serviceindex = list_ServiceUUID.IndexOf(otaUptServiceUUID);
                            bool_isServiceFound = true;
                            this.bleCtrl.handle_GeneralInfoEvent("Finding OTA service.");
                        }
                        else if (list_ServiceUUID.Contains(illuServiceUUID))
                        {
                            serviceindex = list_ServiceUUID.IndexOf(illuServiceUUID);
                            bool_isServiceFound = true;
                            // Finding the panel service cancels the OTA retry timer; the OTA
                            // branch leaves it armed.
                            DisposeConnectionHandler();
                        }
                        else
                        {
                            bool_isServiceFound = false;
                        }

                        // Guards index 0 when the service list is empty.
                        if (bluetoothGattServices.Count > serviceindex)
                        {
                            IList<BluetoothGattCharacteristic> bluetoothGattCharacteristics = bluetoothGattServices[serviceindex].Characteristics;
                            if (bluetoothGattCharacteristics != null)
                            {
                                bool charateristicUUIDExists = false;

                                List<string> list_CharacteristicUUID = new List<string>();
                                for (int i = 0; i < bluetoothGattCharacteristics.Count; i++)
                                {
                                    list_CharacteristicUUID.Add(bluetoothGattCharacteristics[i].Uuid.ToString());
                                }

                                // Same preference as for services: the OTA characteristic is taken
                                // over the panel characteristic.
                                if (list_CharacteristicUUID.Contains(otaUptDataCharacteristicUUID))
                                {
                                    charateristicindex = list_CharacteristicUUID.IndexOf(otaUptDataCharacteristicUUID);
                                    charateristicUUIDExists = true;
                                    this.bleCtrl.handle_GeneralInfoEvent("Finding OTA characteristic.");
                                }
                                else if (list_CharacteristicUUID.Contains(illuProxyUUID))
                                {
                                    charateristicindex = list_CharacteristicUUID.IndexOf(illuProxyUUID);
                                    charateristicUUIDExists = true;
                                }
                                else
                                {
                                    charateristicUUIDExists = false;
                                }

                                // Only a matching characteristic replaces BtGatt and BtGattChar;
                                // otherwise setup stops without any event.
                                if (charateristicUUIDExists && bluetoothGattCharacteristics.Count > charateristicindex)
                                {
                                    this.bleCtrl.BtGatt = gatt;
                                    this.bleCtrl.BtGattChar = bluetoothGattCharacteristics[charateristicindex];

                                    if (this.bleCtrl.BtGattChar != null)
                                    {
                                        // Each pause-and-check stops setup if a disconnect cleared
                                        // BtGatt in the meantime.
                                        if (!ConnectionStatusSync())
                                        {
                                            return;
                                        }
                                        // Enables local delivery to OnCharacteristicChanged. Only
                                        // for the OTA characteristic is the client configuration
                                        // descriptor also written to the device.
                                        this.bleCtrl.BtGatt.SetCharacteristicNotification(this.bleCtrl.BtGattChar, true);

                                        if (!ConnectionStatusSync())
                                        {
                                            return;
                                        }
                                        if (this.bleCtrl.BtGattChar.Uuid != null && this.bleCtrl.BtGattChar.Uuid.ToString().Equals(otaUptDataCharacteristicUUID))
                                        {
                                            if (this.bleCtrl.BtGattChar.GetDescriptor(UUID.FromString(this.bleCtrl.CLIENT_CHARACTERISTIC_CONFIG)) != null)
                                            {
                                            BluetoothGattDescriptor descriptor = this.bleCtrl.BtGattChar.GetDescriptor(UUID.FromString(this.bleCtrl.CLIENT_CHARACTERISTIC_CONFIG));
                                            
                                            // API 33 (Tiramisu) added a WriteDescriptor overload
                                            // that takes the value; older versions store the value
                                            // on the descriptor and then write it.
                                            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                                            {
                                                // Indications, which the client acknowledges, are
                                                // enabled for the OTA characteristic rather than
                                                // plain notifications.
                                                gatt.WriteDescriptor(descriptor, Android.Bluetooth.BluetoothGattDescriptor.EnableIndicationValue.ToArray());
                                            }
                                            else
                                            {
                                                descriptor.SetValue(Android.Bluetooth.BluetoothGattDescriptor.EnableIndicationValue.ToArray());
                                                gatt.WriteDescriptor(descriptor);
                                            }
                                            }
                                        }

                                        if (!ConnectionStatusSync())
                                        {
                                            return;
                                        }

                                        // RequestMtu returns false when the request cannot be
                                        // started, so it is retried up to 5 times in a row. True
                                        // means only that the request was accepted, not that 512
                                        // was granted.
                                        int mtuTriesLeft = 5;
                                        bool mtuSuccess = false;
                                        while ((mtuSuccess == false) && mtuTriesLeft > 0)
                                        {
                                            mtuSuccess = this.bleCtrl.BtGatt.RequestMtu(512);
                                            mtuTriesLeft--;
                                        }
                                        if (mtuSuccess)
                                        {
                                            this.bleCtrl.handle_GeneralInfoEvent("Set OTA mtu.");
                                        }

                                        if (this.bleCtrl.BtGattChar.Uuid.ToString().Equals(otaUptDataCharacteristicUUID))
                                        {
                                            this.bleCtrl.handle_ConnectionEvent(ConnectionStatus.ConnectedasOTA);
                                        }

                                        // Reset once setup completes, so later timers and
                                        // reconnects are not suppressed by an earlier cancel.
                                        this.bleCtrl.bool_cancelAllConnectionProcess = false;

                                        // if connected in OTA Update mode, do not do bond check
                                        if (!this.bleCtrl.bool_isOTAmode)
                                        {
                                            checkBondingExpire();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if (status == GattStatus.InsufficientAuthentication || status == GattStatus.InsufficientEncryption)
            {
                // A security failure during discovery hands over to checkBonding; discovery is not
                // repeated here.
                this.bleCtrl.checkBonding();
            }
        }

        /// <summary>
        /// Restarts the 15-second bonding timer, removing an earlier handler's callbacks so only
        /// one check is pending. If OnCharacteristicChanged has not seen a password request by
        /// then, the bond is removed and the panel disconnected.
        /// </summary>
        public void checkBondingExpire()
        {
            if (checkConnectionHandler != null)
            {
                checkConnectionHandler.RemoveCallbacksAndMessages(null);
                checkConnectionHandler.Dispose();
            }

            checkConnectionHandler = new Handler(Android.OS.Looper.MainLooper);
            if (checkConnectionHandler != null)
            {
                checkConnectionHandler.PostDelayed(() =>
                {
                     if (!this.bleCtrl.bool_cancelAllConnectionProcess)
                     {
                        if (this.bleCtrl != null)
                        {
                            if (!this.bleCtrl.bool_isPasswordRequestReceived)
                            {
                                this.bleCtrl.removeBond();
                                this.bleCtrl.disconnectCurrentPeripheral(false,true);
                            }
                        }
                     }
                     else
                     {
                        // When cancellation is set, the timer disposes its own handler instead of
                        // acting.
                        DisposeCheckConnectionHandler();
                     }
                }, 15 * 1000); // 15 sec on bonding expire, disconnect
            }
        }

        /// <summary>
        /// Ons the characteristic write.
        /// </summary>
        /// <param name="gatt">Bluetooth Gatt.</param>
        /// <param name="characteristic">Characteristic.</param>
        /// <param name="status">Status.</param>
        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            // Security failures start checkBonding on a worker task. Every status then releases
            // tx_semaphore when it is held, so a failed write does not leave the sender blocked.
            switch (status)
            {
                case GattStatus.Success:
                    break;
                case GattStatus.InsufficientAuthentication:
                case GattStatus.InsufficientEncryption:
                    //BOND
                    _ = Task.Run(() => this.bleCtrl.checkBonding());
                    break;
                default:
                    break;
            }

            if (this.bleCtrl.tx_semaphore.CurrentCount == 0)
            {
                this.bleCtrl.tx_semaphore.Release();
            }
        }

        /// <summary>
        /// Ons the characteristic read.
        /// </summary>
        /// <param name="gatt">Bluetooth Gatt.</param>
        /// <param name="characteristic">Characteristic.</param>
        /// <param name="value">Value.</param>
        /// <param name="status">Status.</param>
        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value, GattStatus status)
        {
            if (value != null)
            {
                if (value.Length > 0)
                {
                    StringBuilder builder = new StringBuilder(value.Length);
                }
            }
        }

        /// <summary>
        /// Ons the characteristic read.
        /// </summary>
        /// <param name="gatt">Bluetooth Gatt.</param>
        /// <param name="characteristic">Characteristic.</param>
        /// <param name="status">Status.</param>
        [Obsolete("Used natively in Android 12 and lower, Replaced With onCharacteristicRead(gatt, characteristic, characteristic.value, status) in API SDK LVL 33")]
        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            // Devices below API 33 call this overload; it forwards the characteristic's stored
            // value to the newer signature so both share one body.
            OnCharacteristicRead(gatt, characteristic, characteristic.GetValue(), status);
        }

        /// <summary>
        /// Ons the characteristic changed.
        /// </summary>
        /// <param name="gatt">Bluetooth Gatt.</param>
        /// <param name="characteristic">Characteristic.</param>
        /// <param name="value">Value.</param>
        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value)
        {
            // Captures the panel at arrival, so the handler keeps it even if a disconnect later
            // clears refSelectedPanel.
            BLEComms.SelectedPanelAndCharacteristicValue selectedPanelAndCharacteristicValue = new BLEComms.SelectedPanelAndCharacteristicValue
            {
                selectedPanel = this.refSelectedPanel,
                characteristicValue = value,
            };

            // Every incoming notification drops all callbacks pending on
            // BLEControl.responseHandler before the value is inspected.
            this.bleCtrl.responseHandler.RemoveCallbacksAndMessages(null);

            // A 3-byte frame whose second byte equals command_requestPassword counts as the
            // password request. It sets the flag the bonding checks read and cancels the 15-second
            // timer. For example, {a, command_requestPassword, b} matches, but a 4-byte frame with
            // the same second byte does not.
            if (value.Length == 3)
            {
                if (value[1] == this.bleCtrl.command_requestPassword)
                {
                    this.bleCtrl.bool_isPasswordRequestReceived = true;

                    DisposeCheckConnectionHandler();
                }
            }

            // Processing goes to a worker task so this GATT callback returns before the app
            // handles the data.
            _ = Task.Run(() => this.bleCtrl.handle_CharacteristicChangedEvent(selectedPanelAndCharacteristicValue));
            
        }

        /// <summary>
        /// Ons the characteristic changed.
        /// </summary>
        /// <param name="gatt">Bluetooth Gatt.</param>
        /// <param name="characteristic">Characteristic.</param>
        [Obsolete("Used natively in Android 12 and lower, Replaced With OnCharacteristicChanged(gatt, characteristic, characteristic.value) in API SDK LVL 33")]
        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            // Devices below API 33 call this overload, so both overloads share one body.
            OnCharacteristicChanged(gatt, characteristic, characteristic.GetValue());
        }

        /// <summary>
        /// Ons the descriptor write.
        /// </summary>
        /// <param name="gatt">Bluetooth Gatt.</param>
        /// <param name="descriptor">Descriptor.</param>
        /// <param name="status">Status.</param>
        public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
            // Only authentication and encryption failures lead to action; unlike a write
            // completion, tx_semaphore is not touched here.
            switch (status)
            {
                case GattStatus.Success:
                    break;
                case GattStatus.InsufficientAuthentication:
                case GattStatus.InsufficientEncryption:
                    //BOND
                    _ = Task.Run(() => this.bleCtrl.checkBonding());
                    break;
                default:
                    break;
            }
        }

    }
}
