/*
 * The Android entry activity. It initialises Forms, records the app version, notes a file the app
 * was opened with, and loads App. It also hands activity results to a single stored callback and
 * forwards pause and resume to the lifecycle helper.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace SceneSet.Droid
{
    /// <summary>
    /// With these configuration changes handled by the activity, rotating or resizing does not
    /// recreate it. The filter offers the app for viewing any MIME type whose path matches the .set
    /// pattern.
    /// </summary>
    [Activity(Label = "SceneSet", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataMimeType = "*/*", DataPathPattern = ".*\\.set")]
    public class MainActivity : FormsAppCompatActivity
    {
        Action<int, Result, Intent> activityResultCallback;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Forms.Init(this, savedInstanceState);
            App.AppVersion = typeof(MainActivity).Assembly.GetName().Version.ToString(2);

            // a .set file opened with the app goes to the restore page
            if (Intent?.Data != null)
            {
                // Both values are set before LoadApplication creates App below.
                FileSharePage.importFileUri = Intent.Data.ToString();
                App.launchedFromFile = true;
            }
            LoadApplication(new App());
        }

        /* start an activity and hand its result back to the caller (file picker) */
        public void StartActivity(Intent intent, Action<int, Result, Intent> callback)
        {
            // Only one callback is held, and every request uses code 0, so starting a second
            // activity before the first one returns replaces the first callback.
            activityResultCallback = callback;
            StartActivityForResult(intent, 0);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // The callback is not cleared after use, so it also receives any later result
            // delivered to this activity.
            activityResultCallback?.Invoke(requestCode, resultCode, data);
        }

        protected override void OnPause()
        {
            (DependencyService.Get<PlatformHelpers.ILifecycleHelper>() as LifecycleHelper)?.OnSuspending();
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();
            (DependencyService.Get<PlatformHelpers.ILifecycleHelper>() as LifecycleHelper)?.OnResuming();
        }
    }
}
