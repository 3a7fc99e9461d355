// Stand-in for Xamarin.Android's Android.OS (and Android.OS.Storage): build facts, the main looper, storage folders.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
    }

    public interface IParcelable
    {
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    public enum BuildVersionCodes
    {
        Tiramisu = 33,
    }

    /// <summary>The phone runs Android 13.</summary>
    public class Build : Java.Lang.Object
    {
        public class VERSION
        {
            public static BuildVersionCodes SdkInt
            {
                get { return BuildVersionCodes.Tiramisu; }
            }

            public static string Release
            {
                get { return "13"; }
            }
        }
    }

    /// <summary>There is one looper, the main thread's (the host's loop); other threads have none.</summary>
    public sealed class Looper : Java.Lang.Object
    {
        static readonly Looper main = new Looper();

        Looper()
        {
        }

        public static Looper MainLooper
        {
            get { return main; }
        }

        public static Looper MyLooper()
        {
            return Host.IsMainThread ? main : null;
        }
    }

    /// <summary>Runs its messages on the main loop; they can be taken back until they run.</summary>
    public class Handler : Java.Lang.Object
    {
        readonly object gate = new object();
        readonly HashSet<object> pending = new HashSet<object>();

        public Handler(Looper looper)
        {
            // The looper is only checked for null; each handler runs its messages on the host's
            // main loop, whichever looper it was given.
            if (looper == null)
            {
                throw new Java.Lang.NullPointerException("Attempt to read from field 'android.os.MessageQueue android.os.Looper.mQueue' on a null object reference");
            }
        }

        public bool Post(Action action)
        {
            return PostDelayed(action, 0);
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            var message = new object();
            lock (gate)
            {
                pending.Add(message);
            }
            void Run()
            {
                lock (gate)
                {
                    if (!pending.Remove(message))
                    {
                        return;
                    }
                }
                action();
            }
            if (delayMillis <= 0)
            {
                Host.Post(Run);
            }
            else
            {
                Host.StartTimer(TimeSpan.FromMilliseconds(delayMillis), () =>
                {
                    Run();
                    return false;
                });
            }
            return true;
        }

        /// <summary>A null token removes every message and callback not yet run.</summary>
        public void RemoveCallbacksAndMessages(Java.Lang.Object token)
        {
            lock (gate)
            {
                // The token is ignored, so any call clears every pending message of this handler;
                // Android clears only those posted with a matching token, and all of them only for
                // a null token.
                pending.Clear();
            }
        }
    }

    /// <summary>The phone's shared storage, a folder under $HOME (read each time, as tests change it).</summary>
    public static class Environment
    {

        public static Java.IO.File ExternalStorageDirectory
        {
            get { return Folder(System.IO.Path.Combine(Home, "sdcard")); }
        }

        internal static string Home
        {
            get { return System.Environment.GetEnvironmentVariable("HOME") ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile); }
        }

        internal static Java.IO.File Folder(string path)
        {
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }

    public sealed class StrictMode : Java.Lang.Object
    {
        /// <summary>
        /// Does nothing here, where Android installs the policy for the whole process.
        /// </summary>
        public static void SetVmPolicy(VmPolicy policy)
        {
        }

        public sealed class VmPolicy : Java.Lang.Object
        {
            public sealed class Builder : Java.Lang.Object
            {
                public VmPolicy Build()
                {
                    return new VmPolicy();
                }
            }
        }
    }

    public sealed class ParcelUuid : Java.Lang.Object, IParcelable
    {
        public ParcelUuid(Java.Util.UUID uuid)
        {
            Uuid = uuid;
        }

        public Java.Util.UUID Uuid { get; }

        public static ParcelUuid FromString(string uuid)
        {
            return new ParcelUuid(Java.Util.UUID.FromString(uuid));
        }

        public override string ToString()
        {
            return Uuid.ToString();
        }
    }
}

namespace Android.OS.Storage
{
    public class StorageManager : Java.Lang.Object
    {
    }
}
