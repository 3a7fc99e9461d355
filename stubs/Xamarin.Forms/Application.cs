// Stand-in for Xamarin.Forms: Application, Device, DependencyService and MessagingCenter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Forms
{
    public enum OSAppTheme { Unspecified, Light, Dark }

    public class AppThemeChangedEventArgs : EventArgs
    {
        public AppThemeChangedEventArgs(OSAppTheme appTheme)
        {
            RequestedTheme = appTheme;
        }

        public OSAppTheme RequestedTheme { get; }
    }

    public class Application : Element
    {
        static Application current;
        Page mainPage;
        bool shown;
        IDictionary<string, object> properties;

        public Application()
        {
            current = this;
        }

        public static Application Current
        {
            get { return current; }
            set { current = value; }
        }

        /// <summary>Where the app's data lives; the platform sets it (Properties are kept there).</summary>
        public static string DataFolder;

        /// <summary>
        /// Nothing in this stub ever raises this event, so theme-change handlers never run; Forms
        /// raises it when the device switches between light and dark.
        /// </summary>
        public event EventHandler<AppThemeChangedEventArgs> RequestedThemeChanged;

        /// <summary>
        /// Always Light in this stub, where Forms reports the device's current theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public Page MainPage
        {
            get { return mainPage; }
            set
            {
                var old = mainPage;
                if (old != null)
                {
                    old.Parent = null;
                    old.SendDisappearingTree();
                }
                mainPage = value;
                ModalHost.Clear();
                if (value != null)
                {
                    value.Parent = this;
                    if (shown)
                        value.SendAppearingTree();
                }
                OnPropertyChanged();
            }
        }

        /// <summary>Kept across starts, as Forms keeps them in the app's storage.</summary>
        public IDictionary<string, object> Properties
        {
            get
            {
                if (properties == null)
                    properties = new PersistentProperties(DataFolder == null ? null : Path.Combine(DataFolder, "PropertyStore.json"));
                return properties;
            }
        }

        public Task SavePropertiesAsync()
        {
            (Properties as PersistentProperties)?.Save();
            return Task.CompletedTask;
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        /// <summary>The platform shows the main page once the activity is up (LoadApplication): only then does it appear.</summary>
        public void SendShown()
        {
            shown = true;
            mainPage?.SendAppearingTree();
        }

        public void SendStart() => OnStart();

        public void SendSleep()
        {
            OnSleep();
            SavePropertiesAsync();
        }

        public void SendResume() => OnResume();

        class PersistentProperties : Dictionary<string, object>, IDictionary<string, object>
        {
            readonly string file;

            public PersistentProperties(string file)
            {
                this.file = file;
                if (file != null && File.Exists(file))
                    foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file)))
                        base[kv.Key] = kv.Value;
            }

            /// <summary>
            /// Setting an entry through this indexer writes the whole store to disk at once; Forms
            /// keeps changes in memory until SavePropertiesAsync runs or the app goes to sleep.
            /// </summary>
            object IDictionary<string, object>.this[string key]
            {
                get { return base[key]; }
                set
                {
                    base[key] = value;
                    Save();
                }
            }

            public void Save()
            {
                if (file == null)
                    return;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonConvert.SerializeObject(this));
            }
        }
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
    }

    public enum TargetIdiom { Unsupported, Phone, Tablet, Desktop, TV, Watch }

    public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string UWP = "UWP";

        /// <summary>
        /// Fixed to Android in this stub, whereas Forms reports the platform the app is actually
        /// running on.
        /// </summary>
        public static string RuntimePlatform => Android;

        public static TargetIdiom Idiom => Host.Idiom;

        public static void BeginInvokeOnMainThread(Action action) => Host.Post(action);

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
        {
            var tcs = new TaskCompletionSource<object>();
            Host.Post(async () =>
            {
                try
                {
                    await funcTask();
                    tcs.SetResult(null);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            var tcs = new TaskCompletionSource<object>();
            Host.Post(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task;
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback) => Host.StartTimer(interval, callback);

        /// <summary>Android's sizes for the named text sizes.</summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Large: return 22;
                case NamedSize.Header: return 14;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 18;
            }
        }

        public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType());

        public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => GetNamedSize(size, targetElementType);
    }

    public enum DependencyFetchTarget { GlobalInstance, NewInstance }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        public Type Implementor { get; }
    }

    public static class DependencyService
    {
        static readonly object gate = new object();
        static readonly List<Type> implementors = new List<Type>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        /// <summary>Registers the [assembly: Dependency] types of these assemblies (Forms.Init does this).</summary>
        public static void Initialize(params Assembly[] assemblies)
        {
            lock (gate)
                foreach (var a in assemblies)
                    if (scanned.Add(a))
                        foreach (DependencyAttribute attr in a.GetCustomAttributes(typeof(DependencyAttribute), false))
                            implementors.Add(attr.Implementor);
        }

        public static void Register<T>() where T : class => Register<T, T>();

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (gate)
                implementors.Insert(0, typeof(TImpl));
        }

        public static void RegisterSingleton<T>(T instance) where T : class
        {
            lock (gate)
                instances[typeof(T)] = instance;
        }

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (gate)
            {
                if (fetchTarget == DependencyFetchTarget.GlobalInstance && instances.TryGetValue(typeof(T), out var existing))
                    return (T)existing;
                var type = implementors.FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
                if (type == null)
                    return null;
                var instance = (T)Activator.CreateInstance(type, true);
                if (fetchTarget == DependencyFetchTarget.GlobalInstance)
                    instances[typeof(T)] = instance;
                return instance;
            }
        }

        internal static void Reset()
        {
            lock (gate)
                instances.Clear();
        }
    }

    public static class MessagingCenter
    {
        class Subscription
        {
            public string Message;
            public Type Sender;
            public Type Args;
            /// <summary>
            /// Held as a strong reference, so a subscriber that is never unsubscribed stays alive
            /// and keeps getting messages; Forms holds subscribers weakly.
            /// </summary>
            public object Subscriber;
            public Action<object, object> Callback;
        }

        static readonly object gate = new object();
        static readonly List<Subscription> subscriptions = new List<Subscription>();

        /// <summary>
        /// Forms throws ArgumentNullException for a null subscriber or callback, but this stub
        /// accepts them; a null callback fails only later, when a matching message is delivered.
        /// </summary>
        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            Add(subscriber, message, typeof(TSender), typeof(TArgs), (s, a) =>
            {
                if (source == null || ReferenceEquals(s, source))
                    callback((TSender)s, (TArgs)a);
            });
        }

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            Add(subscriber, message, typeof(TSender), null, (s, a) =>
            {
                if (source == null || ReferenceEquals(s, source))
                    callback((TSender)s);
            });
        }

        static void Add(object subscriber, string message, Type sender, Type args, Action<object, object> callback)
        {
            lock (gate)
                subscriptions.Add(new Subscription { Subscriber = subscriber, Message = message, Sender = sender, Args = args, Callback = callback });
        }

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
        {
            Deliver(sender, message, typeof(TSender), typeof(TArgs), args);
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            Deliver(sender, message, typeof(TSender), null, null);
        }

        /// <summary>
        /// Neither Send overload checks its sender for null, while Forms throws
        /// ArgumentNullException there.
        /// </summary>
        static void Deliver(object sender, string message, Type senderType, Type argsType, object args)
        {
            List<Subscription> matches;
            lock (gate)
                matches = subscriptions.Where(s => s.Message == message && s.Sender == senderType && s.Args == argsType).ToList();
            foreach (var s in matches)
                s.Callback(sender, args);
        }

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
        {
            lock (gate)
                subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Message == message && s.Sender == typeof(TSender) && s.Args == typeof(TArgs));
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
        {
            lock (gate)
                subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Message == message && s.Sender == typeof(TSender) && s.Args == null);
        }

        internal static void Reset()
        {
            lock (gate)
                subscriptions.Clear();
        }
    }
}
