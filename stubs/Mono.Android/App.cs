// Stand-in for Xamarin.Android's Android.App: the application context, activities with their lifecycle, services.
using System;
using System.IO;
using Android.Content;
using Android.OS;
using Xamarin.Forms;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataMimeType { get; set; }
        public string DataPathPattern { get; set; }
    }

    public class Application : Context
    {
        static Application context;

        /// <summary>The app's context, there from the start as on Android.</summary>
        public static Context Context
        {
            get { return context ?? (context = new Application()); }
        }
    }

    public abstract class Service : Context
    {
        public abstract IBinder OnBind(Intent intent);

        public virtual bool OnUnbind(Intent intent)
        {
            return false;
        }
    }

    /// <summary>The launcher plays the system: it calls the Perform* steps, which call the On* callbacks.</summary>
    public class Activity : Context
    {
        bool stopped;

        public Intent Intent { get; set; } = new Intent(Intent.ActionMain);

        public void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        public void PerformStart()
        {
            if (stopped)
            {
                stopped = false;
                OnRestart();
            }
            OnStart();
        }

        public void PerformResume()
        {
            OnResume();
        }

        public void PerformPause()
        {
            OnPause();
        }

        public void PerformStop()
        {
            stopped = true;
            OnStop();
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        /// <summary>A file picker (GET_CONTENT / OPEN_DOCUMENT, in a chooser or not): the driver names the file
        /// (or answers Cancel); the result comes back on the main thread as a content:// (or file://) Uri.</summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            bool chooser = intent.Action == Intent.ActionChooser;
            var target = chooser ? intent.GetParcelableExtra(Intent.ExtraIntent) as Intent : intent;
            if (target == null || (target.Action != Intent.ActionGetContent && target.Action != Intent.ActionOpenDocument))
            {
                // In this stub, any intent other than a GET_CONTENT or OPEN_DOCUMENT picker is
                // started and at once answered with Canceled. On Android the result comes from the
                // started activity when it finishes.
                StartActivity(intent);
                Host.Post(() => OnActivityResult(requestCode, Result.Canceled, null));
                return;
            }
            var dialog = new HostDialog
            {
                Kind = "file",
                Title = chooser ? intent.GetStringExtra(Intent.ExtraTitle) : target.Type,
                TakesText = true,
                Choices = { "Cancel" },
                Cancel = "Cancel",
            };
            Host.Show(dialog).ContinueWith(t => Host.Post(() =>
            {
                string answer = t.Result;
                if (string.IsNullOrEmpty(answer) || answer == "Cancel")
                {
                    OnActivityResult(requestCode, Result.Canceled, null);
                    return;
                }
                string path = Path.GetFullPath(answer);
                Android.Net.Uri uri;
                try
                {
                    uri = ContentResolver.ContentUri("com.android.externalstorage.documents", path);
                }
                catch (Java.Lang.IllegalArgumentException)
                {
                    uri = Android.Net.Uri.FromFile(new Java.IO.File(path));
                }
                OnActivityResult(requestCode, Result.Ok, new Intent().SetData(uri));
            }));
        }
    }
}
