using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JulMar.Collections;
using System.Globalization;

/*
This file contains all the interface and enumeration definitions for the Lumo Connection Service/Library
*/


namespace SceneSet.PlatformHelpers
{
    /// <summary>
    /// Values after NotSet are numbered implicitly in declaration order. Inserting or reordering
    /// members changes the number of every later member. default(ConnectionStatus) is NotSet.
    /// </summary>
    public enum ConnectionStatus
    {
        NotSet = 0,
        Disconnected,
        Scanning,
        ScanningWithAutoConnect,
        AttemptingConnection,
        ConnectedDiscoverService,
        ConnectedGettingData,
        ConnectedAsUser,
        ConnectedAsAdmin,
        PasswordWrong,
        AdminPasswordWrong,
        ConnectedasOTA,
        ConnectedasBootloader,
		ConnectedasContinueBootloader
    }

    /// <summary>
    /// With no explicit values, NoNeedUpdate is 0 and is the default. Inserting a member renumbers
    /// every member after it.
    /// </summary>
    public enum FirmwareVersionStatus
    {
        NoNeedUpdate,
        PhoneNeedUpdate,
        BLENeedUpdate,
        STMNeedUpdate,
        BothNeedUpdate,
        ContinueBLEUpdate,
		ContinueSTMUpdate,
    }


    /// <summary>
    /// Numbered from BondingFail = 0 in declaration order, so new members belong at the end to keep
    /// existing values.
    /// </summary>
    public enum AlertInfo
    {
        BondingFail = 0,
        ConnectFailTimeout,
        ModeChangeReset,
        PanelDataChange,
        PanelUpToDate,
        PanelButtonConfigFailure
    }

    /// <summary>
    /// StopRefresh is 0 and the default; UpdateList is 1.
    /// </summary>
    public enum ScanStatus
    {
        StopRefresh = 0,
        UpdateList,
    }


        /// <summary>
        /// This interface specifies the api that the platform-specific connection controllers must conform to.
        /// There is not a default class specified, it is up to the platform libraries to override this interface
        /// and provide platform specific code.
        /// 
        /// No implementation should deviate from this interface
        /// </summary>
    public interface ICommsController
    {

        #region listening methods
        void OnSleep();

        void OnResume();

        ObservableCollection<Workgroup> RouterWorkgroups { get; set; }

        void ListenForAllWorkgroups(int listenPeriod);

        /// <summary>
        /// A default on an interface parameter is applied at each call site. Calls made through
        /// ICommsController therefore use 10, whatever an implementation declares, and changing it
        /// only takes effect in callers that are rebuilt.
        /// </summary>
        void ListenForWorkgroup(string workgroup, int listenPeriod = 10);

        /// <summary>
        /// The same call-site rule applies to the default of includeNonRealRouters.
        /// </summary>
        string GetLastHeardRouterIP(string workgroup, bool includeNonRealRouters = true);
        
        List<string> GetRouterIPAddressesInWorkgroup(string workgroup);

        //TransportLayer methods
        void UseObdaLio(string routerIP);

        #endregion


        #region API methods



		/// <summary>
		/// Three positional strings in the order string_address2, string_address,
		/// string_subnetMask. A call with them swapped still compiles.
		/// </summary>
		bool IsInSameSubnetPCL(string string_address2, string string_address, string string_subnetMask);

        bool IsDiscovered();
        /// <summary>
        /// The list is passed by ref, so an implementation may replace it as well as fill it.
        /// Callers must pass an assigned variable, not a property.
        /// </summary>
        void GetGroups(ref List<GroupInfo> groupInfoList);
        /// <summary>
        /// The same ref rule applies to the scene dictionary.
        /// </summary>
        void GetGroupScenes(int group, ref Dictionary<int, string> scenesList);
        void ButtonDown(AppButton button, long pageID);
        void ButtonUp(AppButton button, long pageID);
        void ButtonLongPress(AppButton button, long pageID);
        void ButtonCancel(AppButton button, long pageID);

        void GroupDirectLevel(int level, long pageID);
        void GroupDirectProportion(int proportion, long pageID);
        void GroupMireds(UInt32 mireds, long pageID);
        void GroupXY(float x, float y, long pageID);

        //Pelredex AP methods

        ConnectionStatus GetConnectionStatus();
        void InitBLE();
        bool checkBleAdapter();


        void enableBluetoothAdapter();

        void Scan(bool autoConnect);

        void StopScan();

        /// <summary>
        /// BtCell opens a temporary connection with a null password, is_temp_connection true and an
        /// empty panel name.
        /// </summary>
        void Connect(string UUID, UInt64 sn, string password, bool is_temp_connection, string str_panelName);

        /// <summary>
        /// Both flags are positional bools. BtCell passes true, true when it drops an existing
        /// connection.
        /// </summary>
        void Disconnect(bool clearDictionary, bool perm_disconnect);

        void DisconnectAndStartScan();
        void BLESendCRC(byte[] bytes_CRC_body);
        void CancelConnection();

        void panelDataDownload(byte[] incomming_data);

        void BLEStartUploadBulkData(PelredexPanel editedPanelData, GroupPage editedGroupPage, bool addPanelData);

        void enableStmOTA();
        void enableBleOTA();
        void startBleBootloaderUpload();
        void startStm32BootloaderUpload();
        void BLESendPassword(String str_pwd, byte byte_password_type);
        void RequestCurrentButtonStatus(long pageID);

        List<AppButton> checkButtonToLit();

        FirmwareVersionStatus getFirmwareUpdateStatus();

        void resetFirmwareUpdateStatus();

        void panelDataFactoryReset();

        void panelDataSetDefaultScene();

        void setBleBootLoaderBlocks_list(List<string> list_bleBoot);

        void setStm32BootLoaderBlocks_obj(bootloader_Update obj_stm32Boot);

        void panelDataWriteMired(PelredexPanel editedPanelData, GroupPage editedGroupPage);

        void panelDataWriteSceneStore(PelredexPanel editedPanelData);

        void BLESendBytes(byte[] bytes_array);

        void removeBond();
        void createBond();
        ObservableDictionary<ulong, ElvotraBLEDevice> returnPeripheralDictionary();

        List<ElvotraBLEDevice> GetNewFilteredDevices(ObservableDictionary<ulong, ElvotraBLEDevice> oldFilteredDevices, int minRSSI);

        void PurgeMissingDevices();

        /// <summary>
        /// BtCell treats a non-null result as an open connection and will not start another.
        /// </summary>
        PelredexPanel GetSelectedPanel();

        void RemoveKnownPanelAndGroupPages(ulong sn);

        #endregion
    }

    public interface IToast
    {
        //a toast indicator that something is happening
        bool MakeToast(string TextToShow);

        void HideToast();
    }


    /// <summary>
    /// This interface is used by the PCL code to call any platform-specific file service functions, for example file copying and path discovery
    /// </summary>
    public interface IFileService
    {
        string GetDocPath();

        //migrate any existing prefs to settings...
        //this involves copying files to the documents directory from any archive file/embedded resource (but only on first run)
        void MigrateSettings();

        void SaveText(string filename, string text);
        string LoadText(string filename);
        void DeleteText(string filename);
        void RenameTextFile(string fromFilename, string toFilename, string backupFilename);

        //resize an image and write it to the documents directory
        void ResizeImage(string sourceFile, string targetFile, float maxWidth, float maxHeight);

        //create a gradient image in the documents dir
        void CreateGradientImage(double[][] colourValues, string targetFile, float width, float height);


        /// <summary>
        /// Checks if that img exists in folder
        /// </summary>
        /// <param name="imgName"></param>
        /// <returns></returns>
        bool ImgExists(string imgName);

        /// <summary>
        /// Delete img from folder
        /// </summary>
        void DeleteImg(string imgName);

        //temp function to get a directory list
        string[] GetDirContents();
    }

    /// <summary>
    /// This interface is used by the PCL code to call any platform-specific file service functions, for example file copying and path discovery
    /// </summary>
    public interface IGradientImg
    {
        void CreateImage(double[][] ColourValues, string targetFile, float maxWidth, float maxHeight);
        string GetImgPath();

        /// <summary>
        /// Checks if that img exists in folder
        /// </summary>
        /// <param name="imgName"></param>
        /// <returns></returns>
        bool ImgExists(string imgName);

        /// <summary>
        /// Delete img from folder
        /// </summary>
        void DeleteImg(string imgName);
    }


    /// <summary>
    /// This interface is used to get the current app culture info, essentially allowing us to get system-wide localisation
    /// </summary>
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
    }

    public interface ILifecycleHelper
    {
        event Action Suspending;
        event Action Resuming;
        bool SupportsCloudServices();
        double GetOsVersion();

        string[] GetIPAddress();
    }

    public interface IPasswordService
    {
        string CreateHash(string password);
        bool ValidatePassword(string password, string correctHash);
    }
}
