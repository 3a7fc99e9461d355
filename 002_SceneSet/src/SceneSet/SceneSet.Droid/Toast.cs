/*
 * Shows short text notices as long-duration, centred Android toasts through the shared IToast
 * interface, registered with the Xamarin.Forms dependency service. Below API 33 the toast uses a
 * custom white-on-dark-grey TextView, and from API 33 on it uses the standard MakeText toast. Only
 * one toast is kept at a time, and any previous one is cancelled before a new one appears.
 */
using Android.App;
using Android.Widget;
using Android.Views;
using Android.Content.PM;
using SceneSet.PlatformHelpers;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(SceneSet.Droid.Toast))]
namespace SceneSet.Droid {
    internal class Toast : IToast {
        Android.Widget.Toast toast;
        Android.Widget.TextView textView;

        public Toast() {
            // The TextView is built once and reused for every toast, so only its text changes from
            // call to call.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu) {
                textView = new Android.Widget.TextView(Android.App.Application.Context);
                textView.SetTextColor(ColorStateList.ValueOf(Color.White));
                textView.SetBackgroundColor(Color.DarkGray);
                textView.SetPadding(5, 5, 5, 5);
            }
        }

        public bool MakeToast(string TextToShow) {
            // Cancels the toast still showing, so a fast series of messages replaces one another
            // rather than queueing.
            HideToast();

            if (Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu) {
                textView.Text = TextToShow;
                toast = new Android.Widget.Toast(Android.App.Application.Context);
                toast.Duration = Android.Widget.ToastLength.Long;
                toast.View = textView;
            } else if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu) {
                toast = Android.Widget.Toast.MakeText(Android.App.Application.Context, TextToShow, Android.Widget.ToastLength.Long);
            }

            toast.SetGravity(GravityFlags.Center, 0, 0);
            toast.Show();
            
            // Returns true on every path that does not throw.
            return true;
        }

        public void HideToast() {
            if (toast != null) {
                toast.Cancel();
                toast = null;
            }
        }
    }
}
