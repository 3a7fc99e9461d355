// Stand-in for Xamarin.Forms: cells, data templates, table views and list views (rows made from their items).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
    public class DataTemplate
    {
        readonly Func<object> loadTemplate;
        readonly Dictionary<BindableProperty, BindingBase> bindings = new Dictionary<BindableProperty, BindingBase>();
        readonly List<BindableObject> made = new List<BindableObject>();

        public DataTemplate(Type type)
        {
            loadTemplate = () => Activator.CreateInstance(type);
        }

        public DataTemplate(Func<object> loadTemplate)
        {
            this.loadTemplate = loadTemplate;
        }

        public object CreateContent()
        {
            var content = loadTemplate();
            if (content is BindableObject bindable)
            {
                foreach (var b in bindings)
                    bindable.SetBinding(b.Key, b.Value);
                made.Add(bindable);
            }
            return content;
        }

        // Forms makes a list's rows only when it shows them, so a binding set on the template after the list got its
        // items still reaches every row: here the rows already made get it too
        public void SetBinding(BindableProperty property, BindingBase binding)
        {
            bindings[property] = binding;
            foreach (var content in made)
                content.SetBinding(property, binding);
        }

        public void SetBinding(BindableProperty property, string path) => SetBinding(property, new Binding(path));
    }

    public abstract class Cell : Element
    {

        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(Cell), true);

        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double Height { get; set; } = -1;

        public event EventHandler Tapped;
        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        protected virtual void OnTapped()
        {
            Tapped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The user tapped the cell.</summary>
        public void SendTapped()
        {
            if (IsEnabled)
                OnTapped();
        }

        protected virtual void OnAppearing() => Appearing?.Invoke(this, EventArgs.Empty);

        protected virtual void OnDisappearing() => Disappearing?.Invoke(this, EventArgs.Empty);

    }

    public class ViewCell : Cell
    {
        View view;

        public View View
        {
            get => view;
            set
            {
                ReleaseChild(view);
                view = value;
                AdoptChild(value);
            }
        }

        public override IEnumerable<Element> HostChildren => view == null ? Enumerable.Empty<Element>() : new Element[] { view };
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell), null);
        public static readonly BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(TextCell), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(TextCell), Color.Default);
        public static readonly BindableProperty DetailColorProperty = BindableProperty.Create(nameof(DetailColor), typeof(Color), typeof(TextCell), Color.Default);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public Color DetailColor { get => (Color)GetValue(DetailColorProperty); set => SetValue(DetailColorProperty, value); }
    }

    public class SwitchCell : Cell
    {
        public static readonly BindableProperty OnProperty = BindableProperty.Create(nameof(On), typeof(bool), typeof(SwitchCell), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SwitchCell)b).OnChanged?.Invoke(b, new ToggledEventArgs((bool)n)));
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SwitchCell), null);

        public bool On { get => (bool)GetValue(OnProperty); set => SetValue(OnProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public event EventHandler<ToggledEventArgs> OnChanged;
    }

    public enum TableIntent { Menu, Settings, Form, Data }

    public abstract class TableSectionBase : BindableObject
    {
        /// <summary>
        /// Title is a plain property here, so it cannot be bound or raise change notification,
        /// unlike the bindable Title in Forms.
        /// </summary>
        public string Title { get; set; }
        public Color TextColor { get; set; }
    }

    public abstract class TableSectionBase<T> : TableSectionBase, IList<T>, INotifyCollectionChanged where T : BindableObject
    {
        readonly ObservableCollection<T> children = new ObservableCollection<T>();
        internal Element Owner;

        protected TableSectionBase()
        {
            children.CollectionChanged += (s, e) => CollectionChanged?.Invoke(this, e);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public T this[int index] { get => children[index]; set => children[index] = value; }
        public int Count => children.Count;
        public bool IsReadOnly => false;

        public void Add(T item)
        {
            children.Add(item);
            if (Owner != null && item is Element e)
                Owner.AdoptChild(e);
        }

        public void Add(IEnumerable<T> items)
        {
            foreach (var item in items)
                Add(item);
        }

        public void Clear() => children.Clear();
        public bool Contains(T item) => children.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => children.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => children.GetEnumerator();
        public int IndexOf(T item) => children.IndexOf(item);

        public void Insert(int index, T item)
        {
            children.Insert(index, item);
            if (Owner != null && item is Element e)
                Owner.AdoptChild(e);
        }

        public bool Remove(T item) => children.Remove(item);
        public void RemoveAt(int index) => children.RemoveAt(index);
        IEnumerator IEnumerable.GetEnumerator() => children.GetEnumerator();
    }

    public class TableSection : TableSectionBase<Cell>
    {
        public TableSection()
        {
        }

        public TableSection(string title)
        {
            Title = title;
        }
    }

    public class TableRoot : TableSectionBase<TableSection>
    {
        public TableRoot()
        {
        }

        public TableRoot(string title)
        {
            Title = title;
        }
    }

    public class TableView : View
    {
        TableRoot root = new TableRoot();

        public TableView()
        {
        }

        public TableView(TableRoot root)
        {
            Root = root;
        }

        public TableRoot Root
        {
            get => root;
            set
            {
                root = value ?? new TableRoot();
                Adopt();
                root.CollectionChanged += (s, e) => Adopt();
            }
        }

        void Adopt()
        {
            foreach (var section in root)
            {
                section.Owner = this;
                foreach (var cell in section)
                    if (cell.Parent != this)
                        AdoptChild(cell);
            }
        }

        protected override void OnSizeAllocated(double width, double height) => Arrange();

        internal override void Arrange() => Sizes.Rows(HostChildren.OfType<Cell>(), RowHeight, Width, 0);

        public TableIntent Intent { get; set; }
        public bool HasUnevenRows { get; set; }
        public int RowHeight { get; set; } = -1;

        public override IEnumerable<Element> HostChildren
        {
            get
            {
                Adopt();
                return root.SelectMany(s => s).Cast<Element>().ToList();
            }
        }
    }

    public enum SeparatorVisibility { Default, None }

    public enum ListViewCachingStrategy { RetainElement, RecycleElement, RecycleElementAndDataTemplate }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex)
        {
            SelectedItem = selectedItem;
            SelectedItemIndex = selectedItemIndex;
        }

        public object SelectedItem { get; }
        public int SelectedItemIndex { get; }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item, int itemIndex)
        {
            Group = group;
            Item = item;
            ItemIndex = itemIndex;
        }

        public object Group { get; }
        public object Item { get; }
        public int ItemIndex { get; }
    }

    public class ListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).ItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.OneWayToSource,
            propertyChanged: (b, o, n) => ((ListView)b).SelectedItemChanged(n));

        readonly List<Cell> rows = new List<Cell>();
        DataTemplate itemTemplate;
        object header;
        object footer;

        public ListView()
        {
        }

        public ListView(ListViewCachingStrategy strategy)
        {
            CachingStrategy = strategy;
        }

        /// <summary>
        /// Stored only: rows are made the same way for every strategy, with no cell reuse.
        /// </summary>
        public ListViewCachingStrategy CachingStrategy { get; }
        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public SeparatorVisibility SeparatorVisibility { get; set; }
        public int RowHeight { get; set; } = -1;
        public bool HasUnevenRows { get; set; }
        /// <summary>
        /// IsRefreshing is a plain property here, so it cannot be bound, unlike the bindable one in
        /// Forms; the Refreshing event below is never raised in this stub.
        /// </summary>
        public bool IsRefreshing { get; set; }
        /// <summary>
        /// Typed as SelectionMode, which includes Multiple, whereas a Forms ListView takes
        /// ListViewSelectionMode with only None and Single; Multiple acts like Single here.
        /// </summary>
        public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler Refreshing;

        public DataTemplate ItemTemplate
        {
            get => itemTemplate;
            set
            {
                itemTemplate = value;
                Rebuild();
            }
        }

        public object Header
        {
            get => header;
            set
            {
                ReleaseChild(header as Element);
                header = value;
                AdoptChild(header as Element);
            }
        }

        public object Footer
        {
            get => footer;
            set
            {
                ReleaseChild(footer as Element);
                footer = value;
                AdoptChild(footer as Element);
            }
        }

        protected override void OnSizeAllocated(double width, double height) => Arrange();

        internal override void Arrange()
        {
            double y = 0;
            if (header is VisualElement h)
            {
                h.Layout(new Rectangle(0, 0, Width, Sizes.Height(h, Width)));
                y = h.Height;
            }
            Sizes.Rows(rows, RowHeight, Width, y);
        }

        /// <summary>The rows made from the items, in order.</summary>
        public IReadOnlyList<Cell> Rows => rows;

        public override IEnumerable<Element> HostChildren
        {
            get
            {
                var list = new List<Element>();
                if (header is Element h)
                    list.Add(h);
                list.AddRange(rows);
                if (footer is Element f)
                    list.Add(f);
                return list;
            }
        }

        void ItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= SourceCollectionChanged;
            if (newValue is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += SourceCollectionChanged;
            Rebuild();
        }

        void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Host.IsMainThread)
                Rebuild();
            else
                Host.Post(Rebuild);
        }

        /// <summary>
        /// Every item gets its row at once, and any change to the source collection rebuilds all
        /// rows from scratch, running the template for each item again; Forms updates only the rows
        /// a change touches.
        /// </summary>
        void Rebuild()
        {
            foreach (var row in rows)
                ReleaseChild(row);
            rows.Clear();
            var source = ItemsSource;
            if (source == null)
                return;
            foreach (var item in source.Cast<object>().ToList())
            {
                Cell cell = itemTemplate?.CreateContent() as Cell;
                if (cell == null)
                    cell = new TextCell { Text = item?.ToString() };
                cell.BindingContext = item;
                rows.Add(cell);
                AdoptChild(cell);
            }
        }

        void SelectedItemChanged(object item)
        {
            int index = ItemsSource == null || item == null ? -1 : ItemsSource.Cast<object>().ToList().IndexOf(item);
            ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item, index));
        }

        /// <summary>The user tapped row index: the item is selected and tapped, as on a phone.</summary>
        public void NotifyRowTapped(int index)
        {
            var cell = rows[index];
            var item = cell.BindingContext;
            if (!cell.IsEnabled)
                return;
            if (SelectionMode != SelectionMode.None)
                SelectedItem = item;
            // Grouping is not supported in this stub, so Group is always null.
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item, index));
            cell.SendTapped();
        }

    }

    public enum SelectionMode { None, Single, Multiple }
}
