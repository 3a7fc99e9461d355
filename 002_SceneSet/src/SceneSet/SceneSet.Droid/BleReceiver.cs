/*
 * Forwards Bluetooth adapter state broadcasts to BLEControl as an enabled or disabled event.
 * TurningOn reports true and Off reports false; On, TurningOff and other values are ignored.
 * Events go nowhere while bleControl is null.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using System;

namespace SceneSet.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new[] { Android.Bluetooth.BluetoothAdapter.ActionStateChanged })]
    public class BleAdapterStateReceiver : BroadcastReceiver
    {
        public BLEControl bleControl;

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action.Equals(BluetoothAdapter.ActionStateChanged))
            {
                // The int.MinValue default sends a missing extra to the ignored default case.
                switch (intent.GetIntExtra(BluetoothAdapter.ExtraState, int.MinValue))
                {
                    case (int)State.TurningOn:
                        bleStateOn(true);
                        break;

                    case (int)State.Off:
                        bleStateOn(false);
                        break;

                    case (int)State.On:
                    case (int)State.TurningOff:
                    default:
                        break;
                }
            }
        }

        public void bleStateOn(bool bleEnabled)
        {
            bleControl?.handle_BLEAdapterEnabledEvent(bleEnabled);
        }
    }
}
