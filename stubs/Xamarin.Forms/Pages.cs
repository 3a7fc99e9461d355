// Stand-in for Xamarin.Forms: pages, the navigation stack (modal too), toolbar items and the page dialogs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        void InsertPageBefore(Page page, Page before);
        void RemovePage(Page page);
    }

    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness));
        public static readonly BindableProperty BackgroundImageSourceProperty = BindableProperty.Create(nameof(BackgroundImageSource), typeof(ImageSource), typeof(Page), null);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(Page), null);
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public ImageSource BackgroundImageSource { get => (ImageSource)GetValue(BackgroundImageSourceProperty); set => SetValue(BackgroundImageSourceProperty, value); }
        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        public string Icon { get; set; }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }

        public IList<ToolbarItem> ToolbarItems { get; }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        /// <summary>The navigation that pages inside this one use (a NavigationPage's stack, or a plain one).</summary>
        internal INavigation OwnNavigation;

        internal bool HasAppeared;

        public Page()
        {
            ToolbarItems = new ElementCollection<ToolbarItem>(this);
            OwnNavigation = new NavigationProxy(this);
        }

        public override IEnumerable<Element> HostChildren => ToolbarItems;

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual bool OnBackButtonPressed() => false;

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        internal void SendAppearing()
        {
            if (HasAppeared)
                return;
            HasAppeared = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        internal void SendDisappearing()
        {
            if (!HasAppeared)
                return;
            HasAppeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>This page and the page it shows (the top of a stack, a flyout's detail) appear.</summary>
        internal virtual void SendAppearingTree() => SendAppearing();

        internal virtual void SendDisappearingTree() => SendDisappearing();

        /// <summary>The page the user sees inside this one.</summary>
        public virtual Page ShownPage => this;

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return Host.Show(new HostDialog { Kind = "alert", Title = title, Message = message, Choices = { cancel } });
        }

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var answer = await Host.Show(new HostDialog { Kind = "alert", Title = title, Message = message, Choices = { accept, cancel } });
            return answer == accept;
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            var dialog = new HostDialog { Kind = "actionsheet", Title = title };
            if (destruction != null)
                dialog.Choices.Add(destruction);
            dialog.Choices.AddRange(buttons.Where(b => b != null));
            if (cancel != null)
                dialog.Choices.Add(cancel);
            dialog.Cancel = cancel;
            return Host.Show(dialog);
        }

        /// <summary>
        /// ForceLayout does nothing in this stub, unlike Xamarin.Forms, where it lays the page out
        /// again at its current size.
        /// </summary>
        public void ForceLayout()
        {
        }
    }

    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) =>
            {
                var page = (ContentPage)b;
                page.ReleaseChild((Element)o);
                page.AdoptChild((Element)n);
                if (page.Width >= 0)
                    ((View)n)?.Layout(new Rectangle(0, 0, page.Width, page.Height));
            });

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        public override IEnumerable<Element> HostChildren => Content == null ? base.HostChildren : base.HostChildren.Concat(new Element[] { Content });

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            Arrange();
        }

        internal override void Arrange()
        {
            var pad = Padding;
            Content?.Layout(new Rectangle(pad.Left, pad.Top, Width - pad.HorizontalThickness, Height - pad.VerticalThickness));
        }
    }

    /// <summary>Navigation of a page that is not in a NavigationPage: modal pages only, as in Forms.</summary>
    class NavigationProxy : INavigation
    {
        protected readonly Page owner;

        public NavigationProxy(Page owner)
        {
            this.owner = owner;
        }

        static List<Page> modal => ModalHost.Stack;

        public virtual IReadOnlyList<Page> NavigationStack => new[] { owner };
        public IReadOnlyList<Page> ModalStack => modal.ToList();

        public virtual Task PushAsync(Page page) => PushAsync(page, true);
        public virtual Task PushAsync(Page page, bool animated) => PushModalAsync(page);
        public virtual Task<Page> PopAsync() => PopAsync(true);
        public virtual Task<Page> PopAsync(bool animated) => Task.FromResult<Page>(null);
        public virtual Task PopToRootAsync() => PopToRootAsync(true);
        public virtual Task PopToRootAsync(bool animated) => Task.CompletedTask;
        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        public Task PushModalAsync(Page page, bool animated)
        {
            Application.Current?.MainPage?.ShownPage.SendDisappearing();
            modal.Add(page);
            page.Parent = Application.Current;
            page.SendAppearingTree();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated)
        {
            if (modal.Count == 0)
                return Task.FromResult<Page>(null);
            var page = modal[modal.Count - 1];
            modal.RemoveAt(modal.Count - 1);
            page.SendDisappearingTree();
            ModalHost.Top?.SendAppearingTree();
            return Task.FromResult(page);
        }

        public virtual void InsertPageBefore(Page page, Page before)
        {
        }

        public virtual void RemovePage(Page page)
        {
        }
    }

    /// <summary>The modal pages shown over the app's main page.</summary>
    public static class ModalHost
    {
        internal static readonly List<Page> Stack = new List<Page>();

        public static Page Top => Stack.Count > 0 ? Stack[Stack.Count - 1] : Application.Current?.MainPage;

        public static void Clear() => Stack.Clear();
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Page page)
        {
            Page = page;
        }

        public Page Page { get; }
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);

        readonly List<Page> stack = new List<Page>();

        public NavigationPage()
        {
            OwnNavigation = new StackNavigation(this);
        }

        public NavigationPage(Page root) : this()
        {
            Push(root);
        }

        public Page CurrentPage => stack.LastOrDefault();
        public IReadOnlyList<Page> Pages => stack;

        public event EventHandler<NavigationEventArgs> Pushed;
        public event EventHandler<NavigationEventArgs> Popped;

        public override IEnumerable<Element> HostChildren => stack;

        public override Page ShownPage => CurrentPage?.ShownPage ?? this;

        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);

        bool IsShown => HasAppeared;

        void Push(Page page)
        {
            if (page.Parent is NavigationPage other && other != this)
                throw new InvalidOperationException("Page must not already have a parent.");
            if (stack.Contains(page))
                throw new InvalidOperationException("Page must not already have a parent.");
            if (IsShown)
                CurrentPage?.SendDisappearingTree();
            stack.Add(page);
            AdoptChild(page);
            page.OwnNavigation = OwnNavigation;
            if (IsShown)
                page.SendAppearingTree();
            Pushed?.Invoke(this, new NavigationEventArgs(page));
        }

        Page Pop()
        {
            if (stack.Count <= 1)
                return null;
            var page = stack[stack.Count - 1];
            if (IsShown)
                page.SendDisappearingTree();
            stack.RemoveAt(stack.Count - 1);
            ReleaseChild(page);
            page.OwnNavigation = new NavigationProxy(page);
            if (IsShown)
                CurrentPage.SendAppearingTree();
            Popped?.Invoke(this, new NavigationEventArgs(page));
            return page;
        }

        internal override void SendAppearingTree()
        {
            SendAppearing();
            CurrentPage?.SendAppearingTree();
        }

        internal override void SendDisappearingTree()
        {
            CurrentPage?.SendDisappearingTree();
            SendDisappearing();
        }

        /// <summary>The hardware back button: the shown page may keep it, else the stack pops.</summary>
        public bool HandleBack()
        {
            if (CurrentPage != null && CurrentPage.SendBackButtonPressed())
                return true;
            return Pop() != null;
        }

        class StackNavigation : NavigationProxy
        {
            readonly NavigationPage nav;

            public StackNavigation(NavigationPage nav) : base(nav)
            {
                this.nav = nav;
            }

            public override IReadOnlyList<Page> NavigationStack => nav.stack.ToList();

            public override Task PushAsync(Page page, bool animated)
            {
                nav.Push(page);
                return Task.CompletedTask;
            }

            public override Task<Page> PopAsync(bool animated) => Task.FromResult(nav.Pop());

            public override Task PopToRootAsync(bool animated)
            {
                while (nav.stack.Count > 1)
                    nav.Pop();
                return Task.CompletedTask;
            }

            public override void InsertPageBefore(Page page, Page before)
            {
                // A page that is already in the stack is inserted a second time here, while
                // Xamarin.Forms throws an ArgumentException for it.
                int i = nav.stack.IndexOf(before);
                if (i < 0)
                    throw new ArgumentException("before must be a child of the NavigationPage");
                nav.stack.Insert(i, page);
                nav.AdoptChild(page);
                page.OwnNavigation = this;
            }

            public override void RemovePage(Page page)
            {
                // Removing the root page while it is also the current page does nothing here,
                // because Pop returns null when one page is left, while Xamarin.Forms throws an
                // InvalidOperationException. A page that is not in the stack is also ignored here,
                // while Xamarin.Forms throws an ArgumentException.
                if (page == nav.CurrentPage)
                {
                    nav.Pop();
                    return;
                }
                if (nav.stack.Remove(page))
                {
                    nav.ReleaseChild(page);
                    page.OwnNavigation = new NavigationProxy(page);
                }
            }
        }
    }

    public enum FlyoutLayoutBehavior { Default, SplitOnLandscape, Split, Popover, SplitOnPortrait }

    public class FlyoutPage : Page
    {
        Page flyout;
        Page detail;
        bool isPresented;

        public Page Flyout
        {
            get => flyout;
            set
            {
                // A flyout page with no Title is accepted here, while Xamarin.Forms throws an
                // InvalidOperationException.
                ReleaseChild(flyout);
                flyout = value;
                AdoptChild(value);
            }
        }

        public Page Detail
        {
            get => detail;
            set
            {
                var old = detail;
                if (old != null && HasAppeared)
                    old.SendDisappearingTree();
                ReleaseChild(old);
                detail = value;
                AdoptChild(value);
                if (value != null)
                    value.OwnNavigation = value is NavigationPage ? value.OwnNavigation : OwnNavigation;
                if (value != null && HasAppeared)
                    value.SendAppearingTree();
            }
        }

        public bool IsPresented
        {
            get => isPresented;
            set
            {
                // Setting the same value raises IsPresentedChanged again in this stub, while
                // Xamarin.Forms, where IsPresented is a bindable property, raises it only when the
                // value changes.
                isPresented = value;
                IsPresentedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public FlyoutLayoutBehavior FlyoutLayoutBehavior { get; set; }

        public event EventHandler IsPresentedChanged;

        /* a tablet shows the flyout beside the detail, a phone one over the other */
        protected override void OnSizeAllocated(double width, double height) => Arrange();

        internal override void Arrange()
        {
            double flyoutWidth = Device.Idiom == TargetIdiom.Tablet ? Math.Min(320, Width / 3) : 0;
            flyout?.Layout(new Rectangle(0, 0, flyoutWidth > 0 ? flyoutWidth : Width, Height));
            detail?.Layout(new Rectangle(flyoutWidth, 0, Width - flyoutWidth, Height));
        }

        public override IEnumerable<Element> HostChildren => new[] { flyout, detail }.Where(p => p != null);

        internal override void SendAppearingTree()
        {
            SendAppearing();
            flyout?.SendAppearingTree();
            detail?.SendAppearingTree();
        }

        internal override void SendDisappearingTree()
        {
            detail?.SendDisappearingTree();
            flyout?.SendDisappearingTree();
            SendDisappearing();
        }

    }

    public enum ToolbarItemOrder { Default, Primary, Secondary }

    public class MenuItem : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem), null);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MenuItem), null);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(MenuItem), null);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get; set; }
        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        public FileImageSource Icon { get => IconImageSource as FileImageSource; set => IconImageSource = value; }
        public bool IsEnabled { get; set; } = true;

        public event EventHandler Clicked;

        public void Activate()
        {
            if (!IsEnabled)
                return;
            Command?.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ToolbarItem : MenuItem
    {
        public ToolbarItem()
        {
        }

        public ToolbarItem(string name, string icon, Action activated, ToolbarItemOrder order = ToolbarItemOrder.Default, int priority = 0)
        {
            Text = name;
            if (icon != null)
                IconImageSource = icon;
            if (activated != null)
                Clicked += (s, e) => activated();
            Order = order;
            Priority = priority;
        }

        public ToolbarItemOrder Order { get; set; }
        public int Priority { get; set; }
    }
}
