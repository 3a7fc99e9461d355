// Stand-in for Xamarin.Forms: the element tree, visual elements and layouts (they hold children; nothing is drawn).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class ElementEventArgs : EventArgs
    {
        public ElementEventArgs(Element element)
        {
            Element = element;
        }

        public Element Element { get; }
    }

    public abstract class Element : BindableObject
    {
        Element parent;

        public Guid Id { get; } = Guid.NewGuid();
        public string StyleId { get; set; }

        public event EventHandler<ElementEventArgs> ChildAdded;
        public event EventHandler<ElementEventArgs> ChildRemoved;

        public Element Parent
        {
            get { return parent; }
            set
            {
                if (parent == value)
                    return;
                parent = value;
                if (value != null)
                    SetInheritedBindingContext(value.BindingContext);
                OnParentSet();
                OnPropertyChanged(nameof(Parent));
            }
        }

        protected virtual void OnParentSet()
        {
        }

        /// <summary>The elements this one holds, for the host (the launcher and the platform walk the tree).</summary>
        public virtual IEnumerable<Element> HostChildren => Enumerable.Empty<Element>();

        protected override void OnBindingContextChanged()
        {
            foreach (var child in HostChildren.ToList())
                child.SetInheritedBindingContext(BindingContext);
            base.OnBindingContextChanged();
        }

        internal void AdoptChild(Element child)
        {
            if (child == null)
                return;
            child.Parent = this;
            OnChildAdded(child);
        }

        internal void ReleaseChild(Element child)
        {
            if (child == null)
                return;
            if (child.Parent == this)
                child.Parent = null;
            OnChildRemoved(child);
        }

        protected virtual void OnChildAdded(Element child)
        {
            ChildAdded?.Invoke(this, new ElementEventArgs(child));
        }

        protected virtual void OnChildRemoved(Element child)
        {
            ChildRemoved?.Invoke(this, new ElementEventArgs(child));
        }

        /// <summary>
        /// Always gives null in this stub, unlike Xamarin.Forms, which looks the name up in the
        /// element's name scope.
        /// </summary>
        public T FindByName<T>(string name) where T : Element => null;
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused)
        {
            VisualElement = visualElement;
            IsFocused = isFocused;
        }

        public VisualElement VisualElement { get; }
        public bool IsFocused { get; }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true,
            propertyChanged: (b, o, n) => ((VisualElement)b).RequestChanged());
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1.0);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty BackgroundProperty = BindableProperty.Create(nameof(Background), typeof(Brush), typeof(VisualElement), null);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1.0,
            propertyChanged: (b, o, n) => ((VisualElement)b).RequestChanged());
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1.0,
            propertyChanged: (b, o, n) => ((VisualElement)b).RequestChanged());
        public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Create(nameof(MinimumWidthRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create(nameof(MinimumHeightRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty RotationProperty = BindableProperty.Create(nameof(Rotation), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty RotationXProperty = BindableProperty.Create(nameof(RotationX), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty RotationYProperty = BindableProperty.Create(nameof(RotationY), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1.0);
        public static readonly BindableProperty AnchorXProperty = BindableProperty.Create(nameof(AnchorX), typeof(double), typeof(VisualElement), 0.5);
        public static readonly BindableProperty AnchorYProperty = BindableProperty.Create(nameof(AnchorY), typeof(double), typeof(VisualElement), 0.5);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement), false);

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
        public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
        public double TranslationX { get => (double)GetValue(TranslationXProperty); set => SetValue(TranslationXProperty, value); }
        public double TranslationY { get => (double)GetValue(TranslationYProperty); set => SetValue(TranslationYProperty, value); }
        public double Rotation { get => (double)GetValue(RotationProperty); set => SetValue(RotationProperty, value); }
        public double RotationX { get => (double)GetValue(RotationXProperty); set => SetValue(RotationXProperty, value); }
        public double RotationY { get => (double)GetValue(RotationYProperty); set => SetValue(RotationYProperty, value); }
        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public double AnchorX { get => (double)GetValue(AnchorXProperty); set => SetValue(AnchorXProperty, value); }
        public double AnchorY { get => (double)GetValue(AnchorYProperty); set => SetValue(AnchorYProperty, value); }
        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; } = -1;
        public double Height { get; private set; } = -1;
        public Rectangle Bounds => new Rectangle(X, Y, Width, Height);
        public bool IsFocused { get; private set; }

        public event EventHandler SizeChanged;
        public event EventHandler<FocusEventArgs> Focused;
        public event EventHandler<FocusEventArgs> Unfocused;

        /// <summary>Gives the element its place; the host lays the shown page out at the phone's screen size.</summary>
        public void Layout(Rectangle bounds)
        {
            X = bounds.X;
            Y = bounds.Y;
            bool changed = Width != bounds.Width || Height != bounds.Height;
            Width = bounds.Width;
            Height = bounds.Height;
            if (changed)
            {
                OnSizeAllocated(Width, Height);
                SizeChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(Width));
                OnPropertyChanged(nameof(Height));
            }
            else
                Arrange();
        }

        /// <summary>Places the children again at the same size (the host lays the page out after every step).</summary>
        internal virtual void Arrange()
        {
        }

        protected virtual void OnSizeAllocated(double width, double height)
        {
        }

        void RequestChanged()
        {
            if (Parent is Layout layout && layout.Width >= 0)
                layout.ForceLayout();
        }

        /// <summary>
        /// No platform measures anything here. A view with no requests measures
        /// min(widthConstraint, 100) wide and 40 high: a constraint of 320 gives 100 by 40, and one
        /// of 60 gives 60 by 40. The height constraint and flags are ignored. Xamarin.Forms asks
        /// the platform for the content's size instead.
        /// </summary>
        public SizeRequest Measure(double widthConstraint, double heightConstraint, MeasureFlags flags = MeasureFlags.None)
        {
            var size = new Size(WidthRequest >= 0 ? WidthRequest : Math.Min(widthConstraint, 100), HeightRequest >= 0 ? HeightRequest : 40);
            return new SizeRequest(size, size);
        }

        public bool Focus()
        {
            IsFocused = true;
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }

        public void Unfocus()
        {
            if (!IsFocused)
                return;
            IsFocused = false;
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
        }

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public INavigation Navigation
        {
            get
            {
                for (Element e = this; e != null; e = e.Parent)
                    if (e is Page p && p.OwnNavigation != null)
                        return p.OwnNavigation;
                return null;
            }
        }
    }

    public enum MeasureFlags { None, IncludeMargins }

    public struct SizeRequest
    {
        public SizeRequest(Size request, Size minimum)
        {
            Request = request;
            Minimum = minimum;
        }

        public Size Request { get; set; }
        public Size Minimum { get; set; }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));

        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }

        readonly ObservableCollection<IGestureRecognizer> gestureRecognizers = new ObservableCollection<IGestureRecognizer>();

        public View()
        {
            gestureRecognizers.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (var g in e.NewItems.OfType<Element>())
                        g.Parent = this;
            };
        }

        public IList<IGestureRecognizer> GestureRecognizers => gestureRecognizers;

        protected override void OnBindingContextChanged()
        {
            foreach (var g in gestureRecognizers.OfType<Element>())
                g.SetInheritedBindingContext(BindingContext);
            base.OnBindingContextChanged();
        }
    }

    /// <summary>A list of children that makes its owner their parent.</summary>
    public class ElementCollection<T> : ObservableCollection<T> where T : Element
    {
        readonly Element owner;

        public ElementCollection(Element owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            owner.AdoptChild(item);
        }

        protected override void SetItem(int index, T item)
        {
            owner.ReleaseChild(this[index]);
            base.SetItem(index, item);
            owner.AdoptChild(item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            owner.ReleaseChild(item);
        }

        protected override void ClearItems()
        {
            var items = this.ToList();
            base.ClearItems();
            foreach (var item in items)
                owner.ReleaseChild(item);
        }
    }

    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness));
        public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);

        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool IsClippedToBounds { get => (bool)GetValue(IsClippedToBoundsProperty); set => SetValue(IsClippedToBoundsProperty, value); }

        public event EventHandler LayoutChanged;

        public void ForceLayout()
        {
            LayoutChildren(0, 0, Width, Height);
            LayoutChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Xamarin.Forms leaves this abstract. Here each child is placed at padding plus margin and
        /// given the remaining size, capped by its request. For example, width 300, padding 10 each
        /// side, margin 5 each side and WidthRequest 400 give x 15 and width 270. The x and y
        /// arguments are ignored.
        /// </summary>
        protected virtual void LayoutChildren(double x, double y, double width, double height)
        {
            var pad = Padding;
            foreach (var child in HostChildren.OfType<View>())
            {
                var m = child.Margin;
                double w = width - pad.HorizontalThickness - m.HorizontalThickness, h = height - pad.VerticalThickness - m.VerticalThickness;
                child.Layout(new Rectangle(pad.Left + m.Left, pad.Top + m.Top, child.WidthRequest >= 0 ? Math.Min(child.WidthRequest, w) : w, child.HeightRequest >= 0 ? Math.Min(child.HeightRequest, h) : h));
            }
        }

        internal override void Arrange() => LayoutChildren(0, 0, Width, Height);

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            LayoutChildren(0, 0, width, height);
        }

        /* a child added to a layout that already has its size gets its place at once */
        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            if (Width >= 0)
                LayoutChildren(0, 0, Width, Height);
        }

        /// <summary>
        /// Empty in this stub, unlike Xamarin.Forms, where this lays the children out again.
        /// </summary>
        protected void UpdateChildrenLayout()
        {
        }

        /// <summary>
        /// Does nothing here, where Xamarin.Forms would schedule a new layout. ForceLayout is what
        /// lays the children out again in this stub.
        /// </summary>
        protected virtual void InvalidateLayout()
        {
        }

        protected virtual void OnChildMeasureInvalidated()
        {
        }
    }

    public abstract class Layout<T> : Layout where T : View
    {
        ElementCollection<T> children;

        public IList<T> Children => InternalChildren;

        internal ElementCollection<T> InternalChildren => children ?? (children = new ElementCollection<T>(this));

        public override IEnumerable<Element> HostChildren => InternalChildren;

        /// <summary>Puts the view behind its siblings.</summary>
        public void LowerChild(View view)
        {
            int index = view is T item ? InternalChildren.IndexOf(item) : -1;
            if (index > 0)
                InternalChildren.Move(index, 0);
        }

        /// <summary>
        /// Never called in this stub, unlike Xamarin.Forms, which calls OnAdded and OnRemoved as
        /// children join or leave the layout. Here only OnChildAdded and OnChildRemoved run,
        /// through the children collection.
        /// </summary>
        protected virtual void OnAdded(T view)
        {
        }

        protected virtual void OnRemoved(T view)
        {
        }
    }

    /// <summary>The children of a layout, seen through the layout's own Add overloads.</summary>
    public abstract class ChildList : IList<View>
    {
        protected readonly IList<View> Items;

        protected ChildList(IList<View> items)
        {
            Items = items;
        }

        public View this[int index] { get => Items[index]; set => Items[index] = value; }
        public int Count => Items.Count;
        public bool IsReadOnly => false;
        public void Add(View item) => Items.Add(item);
        public void Clear() => Items.Clear();
        public bool Contains(View item) => Items.Contains(item);
        public void CopyTo(View[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
        public IEnumerator<View> GetEnumerator() => Items.GetEnumerator();
        public int IndexOf(View item) => Items.IndexOf(item);
        public void Insert(int index, View item) => Items.Insert(index, item);
        public bool Remove(View item) => Items.Remove(item);
        public void RemoveAt(int index) => Items.RemoveAt(index);
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public enum StackOrientation { Vertical, Horizontal }

    public class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical);
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6.0);

        public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

        protected override void LayoutChildren(double x, double y, double width, double height) => Sizes.Stack(this, width, height);
    }

    public class ContentView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => { ((Element)b).ReleaseChild((Element)o); ((Element)b).AdoptChild((Element)n); });

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        public override IEnumerable<Element> HostChildren => Content == null ? Enumerable.Empty<Element>() : new Element[] { Content };
    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame), Color.Default);
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Frame), -1f);

        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public bool HasShadow { get => (bool)GetValue(HasShadowProperty); set => SetValue(HasShadowProperty, value); }
        public float CornerRadius { get => (float)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    }

    public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }

    public class ScrollView : ContentView
    {
        public ScrollOrientation Orientation { get; set; }
        public double ScrollX { get; private set; }
        public double ScrollY { get; private set; }

        /// <summary>
        /// The offsets are set at once and the task is already complete. The animated flag is
        /// ignored and no scroll event is raised, unlike Xamarin.Forms.
        /// </summary>
        public Task ScrollToAsync(double x, double y, bool animated)
        {
            ScrollX = x;
            ScrollY = y;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing and leaves ScrollX and ScrollY unchanged, unlike Xamarin.Forms, which
        /// scrolls so the element sits at the given position.
        /// </summary>
        public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated) => Task.CompletedTask;

        /* the content is as tall as it wants, at least the scroll view's height */
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            if (Content != null)
                Content.Layout(new Rectangle(0, 0, width, Math.Max(height, Sizes.Height(Content, width))));
        }
    }

    public enum ScrollToPosition { MakeVisible, Start, Center, End }

    public enum GridUnitType { Absolute, Star, Auto }

    public struct GridLength
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
        public bool IsStar => GridUnitType == GridUnitType.Star;
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);

        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);
    }

    public class RowDefinition : BindableObject
    {
        public RowDefinition()
        {
        }

        public RowDefinition(GridLength height)
        {
            Height = height;
        }

        public GridLength Height { get; set; } = GridLength.Star;
    }

    public class ColumnDefinition : BindableObject
    {
        public ColumnDefinition()
        {
        }

        public ColumnDefinition(GridLength width)
        {
            Width = width;
        }

        public GridLength Width { get; set; } = GridLength.Star;
    }

    public class RowDefinitionCollection : List<RowDefinition>
    {
    }

    public class ColumnDefinitionCollection : List<ColumnDefinition>
    {
    }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);

        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();
        public double RowSpacing { get; set; } = 6;
        public double ColumnSpacing { get; set; } = 6;

        public new IGridList<View> Children => new GridList(this);

        protected override void LayoutChildren(double x, double y, double width, double height) => Sizes.GridLayout(this, width, height);

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);

        public interface IGridList<T> : IList<T> where T : View
        {
            void Add(View view, int left, int top);
            void Add(View view, int left, int right, int top, int bottom);
            void AddHorizontal(View view);
            void AddVertical(View view);
        }

        class GridList : ChildList, IGridList<View>
        {
            public GridList(Grid grid) : base(grid.InternalChildren)
            {
            }

            public void Add(View view, int left, int top)
            {
                SetColumn(view, left);
                SetRow(view, top);
                Items.Add(view);
            }

            /// <summary>
            /// Spans are clamped to at least one, so left 3 with right 2 gives a column span of 1.
            /// Xamarin.Forms throws ArgumentOutOfRangeException when right is not greater than left
            /// or bottom is not greater than top.
            /// </summary>
            public void Add(View view, int left, int right, int top, int bottom)
            {
                SetColumn(view, left);
                SetRow(view, top);
                SetColumnSpan(view, Math.Max(1, right - left));
                SetRowSpan(view, Math.Max(1, bottom - top));
                Items.Add(view);
            }

            /// <summary>
            /// The column is the current child count and the row is left as it is. With three
            /// children already present, the view goes to column 3 even if they span wider.
            /// Xamarin.Forms instead puts it after the rightmost occupied column and spans all
            /// rows.
            /// </summary>
            public void AddHorizontal(View view)
            {
                SetColumn(view, Items.Count);
                Items.Add(view);
            }

            /// <summary>
            /// Same shortcut for rows: the row is the current child count. Xamarin.Forms instead
            /// puts the view below the bottom-most occupied row and spans all columns.
            /// </summary>
            public void AddVertical(View view)
            {
                SetRow(view, Items.Count);
                Items.Add(view);
            }
        }
    }

    [Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8,
        PositionProportional = 3, SizeProportional = 12, All = -1
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, -1, -1));
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None);

        public const double AutoSize = -1;

        public new IAbsoluteList<View> Children => new AbsoluteList(this);

        protected override void LayoutChildren(double x, double y, double width, double height) => Sizes.Absolute(this, width, height);

        public static Rectangle GetLayoutBounds(BindableObject bindable) => (Rectangle)bindable.GetValue(LayoutBoundsProperty);
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);
        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);

        public interface IAbsoluteList<T> : IList<T> where T : View
        {
            void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None);
            void Add(View view, Point position);
        }

        class AbsoluteList : ChildList, IAbsoluteList<View>
        {
            public AbsoluteList(AbsoluteLayout layout) : base(layout.InternalChildren)
            {
            }

            public void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None)
            {
                SetLayoutBounds(view, bounds);
                SetLayoutFlags(view, flags);
                Items.Add(view);
            }

            public void Add(View view, Point position)
            {
                SetLayoutBounds(view, new Rectangle(position.X, position.Y, AutoSize, AutoSize));
                Items.Add(view);
            }
        }
    }

    public sealed class Constraint
    {
        internal Func<RelativeLayout, double> Measure;

        public static Constraint Constant(double size) => new Constraint { Measure = p => size };

        public static Constraint RelativeToParent(Func<RelativeLayout, double> measure) => new Constraint { Measure = measure };

        public static Constraint RelativeToView(View view, Func<RelativeLayout, View, double> measure) => new Constraint { Measure = p => measure(p, view) };

    }

    public class RelativeLayout : Layout<View>
    {
        public static readonly BindableProperty XConstraintProperty = BindableProperty.CreateAttached("XConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty YConstraintProperty = BindableProperty.CreateAttached("YConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty WidthConstraintProperty = BindableProperty.CreateAttached("WidthConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty HeightConstraintProperty = BindableProperty.CreateAttached("HeightConstraint", typeof(Constraint), typeof(RelativeLayout), null);

        public new IRelativeList<View> Children => new RelativeList(this);

        public static void SetXConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(XConstraintProperty, value);
        public static void SetYConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(YConstraintProperty, value);
        public static void SetWidthConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(WidthConstraintProperty, value);
        public static void SetHeightConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(HeightConstraintProperty, value);

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var child in InternalChildren)
            {
                double Eval(BindableProperty p, double fallback)
                {
                    var c = (Constraint)child.GetValue(p);
                    return c == null ? fallback : c.Measure(this);
                }
                // with no constraint a child is as big as it wants
                double w = Eval(WidthConstraintProperty, Sizes.Width(child, width));
                child.Layout(new Rectangle(Eval(XConstraintProperty, 0), Eval(YConstraintProperty, 0), w,
                    Eval(HeightConstraintProperty, Sizes.Height(child, w))));
            }
        }

        public interface IRelativeList<T> : IList<T> where T : View
        {
            void Add(View view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null);
            void Add(View view, System.Linq.Expressions.Expression<Func<Rectangle>> bounds);
        }

        class RelativeList : ChildList, IRelativeList<View>
        {
            public RelativeList(RelativeLayout layout) : base(layout.InternalChildren)
            {
            }

            public void Add(View view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null)
            {
                SetXConstraint(view, xConstraint);
                SetYConstraint(view, yConstraint);
                SetWidthConstraint(view, widthConstraint);
                SetHeightConstraint(view, heightConstraint);
                Items.Add(view);
            }

            public void Add(View view, System.Linq.Expressions.Expression<Func<Rectangle>> bounds)
            {
                var f = bounds.Compile();
                Add(view, Constraint.RelativeToParent(p => f().X), Constraint.RelativeToParent(p => f().Y),
                    Constraint.RelativeToParent(p => f().Width), Constraint.RelativeToParent(p => f().Height));
            }
        }
    }

}
