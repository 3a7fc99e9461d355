// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, FormsAppCompatActivity and the platform that shows the page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Android.Content;
using Android.OS;
using Android.Views;
using Xamarin.Forms;
using AActivity = Android.App.Activity;
using ABitmap = Android.Graphics.Bitmap;
using ACanvas = Android.Graphics.Canvas;

namespace Xamarin.Forms.Platform.Android
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>Keeps the app's data in its files folder, makes its data folders, registers the [assembly: Dependency] and
        /// [assembly: ExportRenderer] types of the app's assemblies (Android loads them all), and starts the platform.</summary>
        public static void Init(Context activity, Bundle bundle)
        {
            Application.DataFolder = activity.FilesDir.AbsolutePath;
            // the app's data folders exist from install on, as on Android ($HOME/.config is ApplicationData here)
            System.IO.Directory.CreateDirectory(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.DoNotVerify));
            System.IO.Directory.CreateDirectory(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.DoNotVerify));
            var assemblies = LoadAppAssemblies(activity.GetType().Assembly);
            DependencyService.Initialize(assemblies);
            Platform.Start(activity, assemblies);
            IsInitialized = true;
        }

        static Assembly[] LoadAppAssemblies(Assembly app)
        {
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(new[] { app });
            while (queue.Count > 0)
            {
                var assembly = queue.Dequeue();
                if (!seen.Add(assembly.FullName))
                {
                    continue;
                }
                foreach (var name in assembly.GetReferencedAssemblies())
                {
                    if (!name.Name.StartsWith("System") && !name.Name.StartsWith("Microsoft") && name.Name != "netstandard" && name.Name != "mscorlib")
                    {
                        try
                        {
                            queue.Enqueue(Assembly.Load(name));
                        }
                        catch (System.IO.FileNotFoundException)
                        {
                            // a reference the app never ships
                        }
                    }
                }
            }
            // only assemblies built against Forms can carry its attributes
            var forms = typeof(Application).Assembly;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == forms || (!a.IsDynamic && a.GetReferencedAssemblies().Any(n => n.Name == forms.GetName().Name)))
                .ToArray();
        }
    }

    /// <summary>Runs the Forms app in the activity: OnStart starts it once, OnPause puts it to sleep, OnResume wakes it.</summary>
    public class FormsAppCompatActivity : AActivity
    {
        Application application;
        bool started;
        bool sleeping;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Application.Current = application;
            Host.Post(application.SendShown);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started && application != null)
            {
                started = true;
                application.SendStart();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (sleeping && application != null)
            {
                sleeping = false;
                application.SendResume();
            }
        }

        protected override void OnPause()
        {
            if (application != null)
            {
                sleeping = true;
                application.SendSleep();
            }
            base.OnPause();
        }
    }

    /// <summary>The phone's screen. After every step of the main loop it lays the shown page out, gives each shown element
    /// whose type has an ExportRenderer its renderer (the most derived registration wins), sizes it in pixels and draws it
    /// when new, resized or invalidated. Renderers of elements that left the app go (Dispose).</summary>
    public static class Platform
    {
        static readonly Dictionary<Type, Type> registered = new Dictionary<Type, Type>();
        static readonly Dictionary<VisualElement, IVisualElementRenderer> renderers = new Dictionary<VisualElement, IVisualElementRenderer>();
        static readonly Dictionary<IVisualElementRenderer, ABitmap> drawings = new Dictionary<IVisualElementRenderer, ABitmap>();
        static Context context;
        static Screen screen;
        static bool subscribed;
        static long downTime;

        internal static void Start(Context activity, IEnumerable<Assembly> assemblies)
        {
            context = activity;
            foreach (var assembly in assemblies)
            {
                foreach (ExportRendererAttribute export in assembly.GetCustomAttributes(typeof(ExportRendererAttribute), false))
                {
                    registered[export.Handler] = export.Target;
                }
            }
            if (!subscribed)
            {
                subscribed = true;
                Host.Stepped += Step;
            }
        }

        public static IVisualElementRenderer GetRenderer(VisualElement element)
        {
            return element != null && renderers.TryGetValue(element, out var renderer) ? renderer : null;
        }

        /// <summary>What the element's renderer last drew (null before it drew).</summary>

        /// <summary>A finger (pointer 0) at (x, y) in the renderer view's pixels; false if the element has no renderer.</summary>
        public static bool Touch(VisualElement element, MotionEventActions action, float x, float y)
        {
            var renderer = GetRenderer(element);
            if (renderer == null)
            {
                return false;
            }
            long now = System.Environment.TickCount64;
            if (action == MotionEventActions.Down)
            {
                downTime = now;
            }
            renderer.View.DispatchTouchEvent(new MotionEvent(downTime, now, action, x, y));
            return true;
        }

        static void Step()
        {
            var page = ModalHost.Top?.ShownPage;
            var screenSize = context?.Resources.Configuration;
            var metrics = context?.Resources.DisplayMetrics;
            var shown = new List<VisualElement>();
            screen?.Layout(0, 0, metrics.WidthPixels, metrics.HeightPixels);
            if (page != null && metrics != null)
            {
                page.Layout(new Rectangle(0, 0, screenSize.ScreenWidthDp, screenSize.ScreenHeightDp));
                Collect(page, shown);
            }
            foreach (var element in renderers.Keys.ToList())
            {
                if (!InApp(element))
                {
                    Remove(element);
                }
            }
            foreach (var element in shown)
            {
                Run(() =>
                {
                    if (!renderers.ContainsKey(element) && InApp(element))
                    {
                        Create(element);
                    }
                    if (renderers.TryGetValue(element, out var renderer))
                    {
                        Show(element, renderer, metrics.Density);
                    }
                });
            }
        }

        static void Collect(Element element, List<VisualElement> shown)
        {
            if (element is VisualElement visual)
            {
                if (!visual.IsVisible)
                {
                    return;
                }
                if (Registration(visual.GetType()) != null)
                {
                    shown.Add(visual);
                }
            }
            foreach (var child in element.HostChildren.ToList())
            {
                Collect(child, shown);
            }
        }

        static Type Registration(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                if (registered.TryGetValue(t, out var renderer))
                {
                    return renderer;
                }
            }
            return null;
        }

        /// <summary>In the app: under its main page or a page on its modal stack.</summary>
        static bool InApp(Element element)
        {
            var app = Application.Current;
            if (app == null)
            {
                return false;
            }
            var root = element;
            while (root.Parent != null && root.Parent != app)
            {
                root = root.Parent;
            }
            if (root.Parent != app)
            {
                return false;
            }
            return root == app.MainPage || (app.MainPage?.Navigation?.ModalStack.Contains(root) ?? false);
        }

        static void Create(VisualElement element)
        {
            var type = Registration(element.GetType());
            var renderer = (IVisualElementRenderer)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { context }, null);
            renderers[element] = renderer;
            screen = screen ?? new Screen(context);
            screen.AddView(renderer.View);
            renderer.SetElement(element);
        }

        static void Remove(VisualElement element)
        {
            var renderer = renderers[element];
            renderers.Remove(element);
            if (drawings.TryGetValue(renderer, out var bitmap))
            {
                drawings.Remove(renderer);
                bitmap.Recycle();
            }
            screen.RemoveView(renderer.View);
            Run(renderer.Dispose);
        }

        /// <summary>Sizes the renderer's view to the element (in pixels) and draws it if it is new, resized or invalidated.</summary>
        static void Show(VisualElement element, IVisualElementRenderer renderer, float density)
        {
            var view = renderer.View;
            int width = (int)Math.Ceiling(Math.Max(0, element.Width) * density);
            int height = (int)Math.Ceiling(Math.Max(0, element.Height) * density);
            view.Layout(0, 0, width, height);
            if (!view.dirty || width == 0 || height == 0)
            {
                return;
            }
            if (!drawings.TryGetValue(renderer, out var bitmap) || bitmap.Width != width || bitmap.Height != height)
            {
                bitmap?.Recycle();
                bitmap = ABitmap.CreateBitmap(width, height, ABitmap.Config.Argb8888);
                drawings[renderer] = bitmap;
            }
            bitmap.sk.Erase(SkiaSharp.SKColors.Transparent);
            view.DrawFromParent(new ACanvas(bitmap));
        }

        /// <summary>An exception from a renderer crashes the app, as on a phone: it is raised again on the main loop.</summary>
        static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                var crash = ExceptionDispatchInfo.Capture(e);
                Host.Post(() => crash.Throw());
            }
        }

        /// <summary>The window the renderers' views are in (their RootView), the size of the screen.</summary>
        class Screen : ViewGroup
        {
            public Screen(Context context) : base(context)
            {
                var metrics = context.Resources.DisplayMetrics;
                Layout(0, 0, metrics.WidthPixels, metrics.HeightPixels);
            }

            protected override void OnLayout(bool changed, int l, int t, int r, int b)
            {
            }
        }
    }
}
