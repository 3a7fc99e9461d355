namespace SceneSet.Droid
{
    using Android.Bluetooth.LE;

    /// <summary>
    /// Ble scan callback.
    /// </summary>
    public class BLEScanCallback : ScanCallback
    {
        private BLEControl bleCtrl;

        /// <summary>
        /// Initializes a new instance of the <see cref="BLEScanCallback"/> class.
        /// </summary>
        /// <param name="bleControl">The BLE service.</param>
        public BLEScanCallback(BLEControl bleControl)
        {
            this.bleCtrl = bleControl;
        }

        /// <summary>
        /// Ons the scan result.
        /// </summary>
        /// <param name="callbackType">Callback type.</param>
        /// <param name="result">Result.</param>
        public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
            base.OnScanResult(callbackType, result);

            if (this.bleCtrl != null)
            {
                // Results reach BLEControl only when one was given; with a null control, scan
                // results go only to the base class.
                this.bleCtrl.OnScanResult(callbackType, result);
            }
        }

        /// <summary>
        /// Ons the scan failed.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public override void OnScanFailed(ScanFailure errorCode)
        {
            // Failures go only to the base class; BLEControl is not told that the scan failed.
            base.OnScanFailed(errorCode);
        }
    }
}
