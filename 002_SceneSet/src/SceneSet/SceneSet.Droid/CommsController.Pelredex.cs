using System;
using System.Collections.Generic;
using JulMar.Collections;
using SceneSet.PlatformHelpers;

namespace SceneSet.Droid
{
    /// <summary>
    /// The Pelredex panel side of the controller: the BLE service and the panel protocol.
    /// </summary>
    public partial class CommsController
    {
        BLEControl bleControl;

        public void InitBLE()
        {
            if (bleControl == null)
            {
                bleControl = new BLEControl();
            }
        }

        void PanelOnSleep()
        {
        }

        void PanelOnResume()
        {
        }

        void PanelButtonDown(AppButton button)
        {
        }

        void PanelButtonUp(AppButton button)
        {
        }

        void PanelButtonLongPress(AppButton button)
        {
        }

        void PanelButtonCancel(AppButton button)
        {
        }

        void PanelDirectLevel(int level)
        {
        }

        void PanelDirectProportion(int proportion)
        {
        }

        void PanelMireds(uint mireds)
        {
        }

        void PanelXY(float x, float y)
        {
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

        public void Connect(string UUID, UInt64 sn, string password, bool is_temp_connection, string str_panelName)
        {
        }

        public void DisconnectAndStartScan()
        {
            bleControl.disconnectCurrentPeripheral(false, false);
            bleControl.startScanBT(false);
        }

        public void BLESendCRC(byte[] bytes_CRC_body)
        {
        }

        public void CancelConection()
        {
            bleControl.bool_cancelAllConnectionProcess = true;
        }

        public void panelDataDownload(byte[] incomming_data)
        {
        }

        public void BLEStartUploadBulkData(PelredexPanel editedPanelData, GroupPage editedGroupPage, bool addPanelData)
        {
        }

        public void enableStmOTA()
        {
        }

        public void enableBleOTA()
        {
        }

        public void startBleBootloaderUpload()
        {
        }

        public void startStm32BootloaderUpload()
        {
        }

        public void BLESendPassword(String str_pwd, byte byte_password_type)
        {
        }

        public void RequestCurrentButtonStatus(long pageID)
        {
        }

        public List<AppButton> checkButtonToLit()
        {
            return null;
        }

        public FirmwareVersionStatus getFirmwareUpdateStatus()
        {
            return FirmwareVersionStatus.NoNeedUpdate;
        }

        public void resetFirmwareUpdateStatus()
        {
        }

        public void panelDataFactoryReset()
        {
        }

        public void panelDataSetDefaultScene()
        {
        }

        public void setBleBootLoaderBlocks_list(List<string> list_bleBoot)
        {
        }

        public void setStm32BootLoaderBlocks_obj(bootloader_Update obj_stm32Boot)
        {
        }

        public void panelDataWriteMired(PelredexPanel editedPanelData, GroupPage editedGroupPage)
        {
        }

        public void panelDataWriteSceneStore(PelredexPanel editedPanelData)
        {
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

        public void RemoveKnownPanelAndGroupPages(ulong sn)
        {
        }
    }
}
