// Stand-in for Xamarin.Android's Android.Content (with .PM and .Res): contexts, intents, broadcasts, the content resolver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.OS;
using Xamarin.Forms;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string WifiService = "wifi";

        static readonly object gate = new object();
        static readonly List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
        static readonly Android.Net.Wifi.WifiManager wifiManager = new Android.Net.Wifi.WifiManager();

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case BluetoothService:
                    return Android.Bluetooth.BluetoothManager.Instance;
                case WifiService:
                    return wifiManager;
                // Any name but the two above gives null in this stub, while Android returns its
                // other system services, such as the connectivity or location manager, for their
                // names.
                default:
                    return null;
            }
        }

        /// <summary>The app's private files: $HOME/files.</summary>
        public virtual Java.IO.File FilesDir
        {
            get { return Android.OS.Environment.Folder(Path.Combine(Android.OS.Environment.Home, "files")); }
        }

        public virtual ContentResolver ContentResolver
        {
            get { return new ContentResolver(); }
        }

        public virtual Android.Content.Res.Resources Resources
        {
            get { return new Android.Content.Res.Resources(); }
        }

        /// <summary>
        /// The body is empty, so nothing is granted here; Android gives the named package access to
        /// the URI in the mode the flags ask for.
        /// </summary>
        public virtual void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags modeFlags)
        {
        }

        /// <summary>A share sheet is a notice naming the file and its type; the user's pick of an app is not played.</summary>
        public virtual void StartActivity(Intent intent)
        {
            var target = intent.Action == Intent.ActionChooser ? intent.GetParcelableExtra(Intent.ExtraIntent) as Intent : intent;
            if (target != null && target.Action == Intent.ActionSend)
            {
                var stream = target.GetParcelableExtra(Intent.ExtraStream) as Android.Net.Uri;
                Host.Notice("share: " + (stream == null ? "" : ContentResolver.PathOf(stream)) + " (" + target.Type + ")");
                return;
            }
            // Any other intent only posts a notice and starts nothing, whereas Android would
            // launch the matching activity or throw ActivityNotFoundException when nothing handles
            // it.
            Host.Notice("activity: " + target?.Action + (target?.Data == null ? "" : " " + target.Data));
        }

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (gate)
            {
                receivers.Add((receiver, filter, this));
            }
            // This stub always returns null, whereas Android returns the current sticky broadcast
            // that matches the filter when there is one.
            return null;
        }

        /// <summary>Delivers to the registered receivers whose filter has the action, on the main thread.</summary>
        internal static void Broadcast(Intent intent)
        {
            List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> matches;
            lock (gate)
            {
                matches = receivers.Where(r => r.filter.HasAction(intent.Action)).ToList();
            }
            foreach (var r in matches)
            {
                Host.Post(() => r.receiver.OnReceive(r.context, intent));
            }
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            actions.Add(action);
        }

        public bool HasAction(string action)
        {
            return actions.Contains(action);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        readonly List<string> categories = new List<string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public string DataString
        {
            get { return Data?.ToString(); }
        }

        public ICollection<string> Categories
        {
            get { return categories.Count == 0 ? null : categories; }
        }

        /// <summary>As Android: setting the data clears the type, and the other way round.</summary>
        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            Type = null;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            Data = null;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddCategory(string category)
        {
            categories.Add(category);
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, int value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            extras[name] = value;
            return this;
        }

        public int GetIntExtra(string name, int defaultValue)
        {
            return extras.TryGetValue(name, out var value) && value is int i ? i : defaultValue;
        }

        public string GetStringExtra(string name)
        {
            return extras.TryGetValue(name, out var value) ? value as string : null;
        }

        public Java.Lang.Object GetParcelableExtra(string name)
        {
            return extras.TryGetValue(name, out var value) ? value as Java.Lang.Object : null;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.PutExtra(ExtraIntent, target);
            chooser.PutExtra(ExtraTitle, title);
            return chooser;
        }
    }

    /// <summary>Opens what content:// and file:// URIs name; content URIs map onto the app's file_paths roots.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            string path = PathOf(uri);
            if (!File.Exists(path))
            {
                throw new Java.IO.FileNotFoundException(path + ": open failed: ENOENT (No such file or directory)");
            }
            return File.OpenRead(path);
        }

        /// <summary>The roots of the app's Resources/xml/file_paths.xml: external-path "external_files", files-path "files".</summary>
        static IEnumerable<(string name, string folder)> Roots
        {
            get
            {
                yield return ("external_files", Android.OS.Environment.ExternalStorageDirectory.AbsolutePath);
                yield return ("files", Path.GetFullPath(Path.Combine(Android.OS.Environment.Home, "files")));
            }
        }

        internal static Android.Net.Uri ContentUri(string authority, string file)
        {
            string full = Path.GetFullPath(file);
            foreach (var root in Roots)
            {
                if (full.StartsWith(root.folder + "/"))
                {
                    return Android.Net.Uri.Parse("content://" + authority + "/" + root.name + Android.Net.Uri.Encode(full.Substring(root.folder.Length)));
                }
            }
            throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + full);
        }

        internal static string PathOf(Android.Net.Uri uri)
        {
            if (uri.Scheme == "file")
            {
                return uri.Path;
            }
            if (uri.Scheme == "content" && uri.Path != null)
            {
                string path = uri.Path.TrimStart('/');
                int slash = path.IndexOf('/');
                if (slash > 0)
                {
                    foreach (var root in Roots)
                    {
                        if (root.name == path.Substring(0, slash))
                        {
                            return root.folder + path.Substring(slash);
                        }
                    }
                }
            }
            throw new Java.IO.FileNotFoundException("No content provider: " + uri);
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024,
    }
}

namespace Android.Content.Res
{
    public class ColorStateList : Java.Lang.Object
    {
        ColorStateList(int color)
        {
            DefaultColor = color;
        }

        public int DefaultColor { get; }

        public static ColorStateList ValueOf(Android.Graphics.Color color)
        {
            return new ColorStateList(color.ToArgb());
        }
    }

    /// <summary>A Pixel-sized phone (411 x 823 dp at 2.625 px per dp), or a tablet (800 x 1280 dp at 2) when the host says so.</summary>
    public class Resources : Java.Lang.Object
    {
        static bool Tablet
        {
            get { return Host.Idiom == TargetIdiom.Tablet; }
        }

        public Configuration Configuration
        {
            get { return new Configuration { ScreenWidthDp = Tablet ? 800 : 411, ScreenHeightDp = Tablet ? 1280 : 823 }; }
        }

        public Android.Util.DisplayMetrics DisplayMetrics
        {
            get
            {
                float density = Tablet ? 2f : 2.625f;
                return new Android.Util.DisplayMetrics
                {
                    Density = density,
                    WidthPixels = (int)Math.Ceiling(Configuration.ScreenWidthDp * density),
                    HeightPixels = (int)Math.Ceiling(Configuration.ScreenHeightDp * density),
                };
            }
        }
    }

    public class Configuration : Java.Lang.Object
    {
        public int ScreenWidthDp { get; set; }
        public int ScreenHeightDp { get; set; }
    }
}
