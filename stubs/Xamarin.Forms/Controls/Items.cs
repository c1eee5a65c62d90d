// Stand-in for Xamarin.Forms (not served here): items views (ListView and its cells, CollectionView,
// RefreshView, BindableLayout). They really realise their items: one cell or view per item, made from the
// item template, with the item as BindingContext, kept in step with the items source; the platform (the
// device) shows RealizedItems and taps, selects and pulls through the internal methods renderers call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public enum ListViewCachingStrategy { RetainElement = 0, RecycleElement = 1, RecycleElementAndDataTemplate = 3 }

    public enum SeparatorVisibility { Default = 0, None = 1 }

    public enum ScrollToPosition { MakeVisible = 0, Start = 1, Center = 2, End = 3 }

    public enum SelectionMode { None, Single, Multiple }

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

    public class SelectionChangedEventArgs : EventArgs
    {
        static readonly IReadOnlyList<object> None = new List<object>();

        internal SelectionChangedEventArgs(object previousSelection, object currentSelection)
        {
            PreviousSelection = previousSelection != null ? new List<object> { previousSelection } : None;
            CurrentSelection = currentSelection != null ? new List<object> { currentSelection } : None;
        }

        internal SelectionChangedEventArgs(IList<object> previousSelection, IList<object> currentSelection)
        {
            PreviousSelection = new List<object>(previousSelection);
            CurrentSelection = new List<object>(currentSelection);
        }

        public IReadOnlyList<object> PreviousSelection { get; }
        public IReadOnlyList<object> CurrentSelection { get; }
    }

    // Keeps one realised element per item of an items source, in item order, in step with INotifyCollectionChanged.
    sealed class ItemRealizer<T> where T : Element
    {
        readonly Func<object, T> create;
        readonly Action<T> added;
        readonly Action<T> removed;
        readonly List<T> elements = new List<T>();
        IEnumerable source;

        public ItemRealizer(Func<object, T> create, Action<T> added, Action<T> removed)
        {
            this.create = create;
            this.added = added;
            this.removed = removed;
        }

        public IReadOnlyList<T> Elements => elements;

        public void SetSource(IEnumerable newSource)
        {
            if (source is INotifyCollectionChanged oldObservable) oldObservable.CollectionChanged -= OnCollectionChanged;
            source = newSource;
            if (source is INotifyCollectionChanged newObservable) newObservable.CollectionChanged += OnCollectionChanged;
            Reset();
        }

        public void Reset()
        {
            foreach (var element in elements.ToList()) removed(element);
            elements.Clear();
            if (source == null) return;
            foreach (object item in source) Insert(elements.Count, item);
        }

        void Insert(int index, object item)
        {
            var element = create(item);
            elements.Insert(index, element);
            added(element);
        }

        void RemoveAt(int index)
        {
            var element = elements[index];
            elements.RemoveAt(index);
            removed(element);
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0 && e.NewStartingIndex <= elements.Count:
                    int at = e.NewStartingIndex;
                    foreach (object item in e.NewItems) Insert(at++, item);
                    break;
                case NotifyCollectionChangedAction.Add when e.NewStartingIndex < 0:
                    foreach (object item in e.NewItems) Insert(elements.Count, item);
                    break;
                case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0 && e.OldStartingIndex + e.OldItems.Count <= elements.Count:
                    for (int i = 0; i < e.OldItems.Count; i++) RemoveAt(e.OldStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Replace when e.OldStartingIndex >= 0 && e.OldStartingIndex + e.OldItems.Count <= elements.Count:
                    for (int i = 0; i < e.OldItems.Count; i++) RemoveAt(e.OldStartingIndex);
                    int put = e.OldStartingIndex;
                    foreach (object item in e.NewItems) Insert(put++, item);
                    break;
                default:
                    Reset();
                    break;
            }
        }
    }

    public abstract class Cell : Element
    {
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(Cell), true);

        readonly MenuItemList contextActions;

        protected Cell() { contextActions = new MenuItemList(this); }

        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }

        // The long-press menu; its items take the cell's BindingContext (the row's item).
        public IList<MenuItem> ContextActions => contextActions;

        public event EventHandler Tapped;

        // The platform: the row was tapped.
        protected internal virtual void OnTapped() => Tapped?.Invoke(this, EventArgs.Empty);

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var item in contextActions)
                SetInheritedBindingContext(item, BindingContext);
        }

        sealed class MenuItemList : ObservableCollection<MenuItem>
        {
            readonly Cell owner;
            public MenuItemList(Cell owner) { this.owner = owner; }
            protected override void InsertItem(int index, MenuItem item) { base.InsertItem(index, item); item.Parent = owner; }
            protected override void RemoveItem(int index) { this[index].Parent = null; base.RemoveItem(index); }
        }
    }

    [ContentProperty(nameof(View))]
    public class ViewCell : Cell
    {
        View view;

        public View View
        {
            get => view;
            set
            {
                if (view == value) return;
                OnPropertyChanging();
                RemoveLogicalChild(view);
                view = value;
                AddLogicalChild(view);
                OnPropertyChanged();
            }
        }

        public override IEnumerable<Element> LogicalChildren => view == null ? Enumerable.Empty<Element>() : new Element[] { view };
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell), null);
        public static readonly BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(TextCell), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(TextCell), Color.Default);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TextCell), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TextCell), null);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        protected internal override void OnTapped()
        {
            base.OnTapped();
            // Xamarin.Forms sets IsEnabled from the command's CanExecute whenever that changes;
            // this stub leaves IsEnabled as set and asks CanExecute at each tap instead.
            if (!IsEnabled || Command?.CanExecute(CommandParameter) == false) return;
            Command?.Execute(CommandParameter);
        }
    }

    public class ListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).cells.SetSource((IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).cells.Reset());
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((ListView)b).OnSelectedItemChanged(n));
        public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(ListView), -1);
        public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create(nameof(SeparatorVisibility), typeof(SeparatorVisibility), typeof(ListView), SeparatorVisibility.Default);
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).headerElement = ((ListView)b).ReplaceDecoration(((ListView)b).headerElement, n));
        public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).footerElement = ((ListView)b).ReplaceDecoration(((ListView)b).footerElement, n));
        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create(nameof(IsPullToRefreshEnabled), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(ListView), false, BindingMode.TwoWay);
        public static readonly BindableProperty RefreshCommandProperty = BindableProperty.Create(nameof(RefreshCommand), typeof(ICommand), typeof(ListView), null);

        readonly ItemRealizer<Cell> cells;
        Element headerElement;
        Element footerElement;
        int previousRowTapped = -1;

        public ListView()
        {
            cells = new ItemRealizer<Cell>(CreateCell, AddLogicalChild, RemoveLogicalChild);
        }

        public ListView(ListViewCachingStrategy cachingStrategy) : this() { CachingStrategy = cachingStrategy; }

        // Xamarin.Forms passes it to the constructor (also from XAML); the stand-in keeps it as a value.
        public ListViewCachingStrategy CachingStrategy { get; set; }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
        public int RowHeight { get => (int)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
        public SeparatorVisibility SeparatorVisibility { get => (SeparatorVisibility)GetValue(SeparatorVisibilityProperty); set => SetValue(SeparatorVisibilityProperty, value); }
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
        public bool IsPullToRefreshEnabled { get => (bool)GetValue(IsPullToRefreshEnabledProperty); set => SetValue(IsPullToRefreshEnabledProperty, value); }
        public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
        public ICommand RefreshCommand { get => (ICommand)GetValue(RefreshCommandProperty); set => SetValue(RefreshCommandProperty, value); }

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler Refreshing;

        // The rows' cells, in item order.
        internal IReadOnlyList<Element> RealizedItems => cells.Elements;

        // Header, rows, footer.
        public override IEnumerable<Element> LogicalChildren
        {
            get
            {
                var children = new List<Element>();
                if (headerElement != null) children.Add(headerElement);
                children.AddRange(cells.Elements);
                if (footerElement != null) children.Add(footerElement);
                return children;
            }
        }

        public void BeginRefresh()
        {
            if (RefreshCommand?.CanExecute(null) == false) return;
            SetValueFromRenderer(IsRefreshingProperty, true);
            Refreshing?.Invoke(this, EventArgs.Empty);
            RefreshCommand?.Execute(null);
        }

        public void EndRefresh() => SetValueFromRenderer(IsRefreshingProperty, false);

        // Nothing scrolls in the stand-in: every row is realised.
        public void ScrollTo(object item, ScrollToPosition position, bool animated) { }

        // The platform: the user pulled the list down.
        internal void SendRefreshing()
        {
            if (!IsPullToRefreshEnabled || !IsEnabled) return;
            BeginRefresh();
        }

        // The platform: the user tapped the row at this index. SelectedItem is set first (ItemSelected), then
        // the cell's Tapped (and TextCell.Command), then ItemTapped.
        internal void NotifyRowTapped(int index)
        {
            var cell = cells.Elements[index];
            bool changed = previousRowTapped != index;
            previousRowTapped = index;
            object item = cell.BindingContext;
            // This stub has no ListView.SelectionMode, so every tap selects the row's item;
            // Xamarin.Forms leaves SelectedItem alone when that mode is None.
            if (!Equals(SelectedItem, item)) SelectedItem = item;
            else if (changed) ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item, IndexOfItem(item)));
            cell.OnTapped();
            // Group is always null here because this stub has no grouping; Xamarin.Forms passes
            // the row's group when IsGroupingEnabled is on.
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item, IndexOfItem(item)));
        }

        void OnSelectedItemChanged(object item)
        {
            if (item == null) previousRowTapped = -1;
            ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item, IndexOfItem(item)));
        }

        int IndexOfItem(object item)
        {
            if (item == null) return -1;
            for (int i = 0; i < cells.Elements.Count; i++)
                if (Equals(cells.Elements[i].BindingContext, item)) return i;
            return -1;
        }

        // A row's cell: from the template (or the template the selector picks), or a TextCell showing the item.
        Cell CreateCell(object item)
        {
            var template = ItemTemplate;
            var cell = template == null ? new TextCell { Text = item?.ToString() } : (Cell)template.SelectDataTemplate(item, this).CreateContent();
            cell.BindingContext = item;
            return cell;
        }
    }

    public class CollectionView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CollectionView), null,
            propertyChanged: (b, o, n) => ((CollectionView)b).items.SetSource((IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(CollectionView), null,
            propertyChanged: (b, o, n) => ((CollectionView)b).items.Reset());
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(CollectionView), null,
            propertyChanged: (b, o, n) => ((CollectionView)b).headerElement = ((CollectionView)b).ReplaceDecoration(((CollectionView)b).headerElement, n));
        public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(CollectionView), null,
            propertyChanged: (b, o, n) => ((CollectionView)b).footerElement = ((CollectionView)b).ReplaceDecoration(((CollectionView)b).footerElement, n));
        public static readonly BindableProperty EmptyViewProperty = BindableProperty.Create(nameof(EmptyView), typeof(object), typeof(CollectionView), null,
            propertyChanged: (b, o, n) => ((CollectionView)b).UpdateEmptyView());
        public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(CollectionView), SelectionMode.None,
            propertyChanged: (b, o, n) => ((CollectionView)b).OnSelectionModeChanged((SelectionMode)n));
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(CollectionView), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((CollectionView)b).OnSelectionChanged(new SelectionChangedEventArgs(o, n)));
        public static readonly BindableProperty SelectedItemsProperty = BindableProperty.Create(nameof(SelectedItems), typeof(IList<object>), typeof(CollectionView), null, BindingMode.OneWay,
            coerceValue: (b, v) => v is SelectionList ? v : new SelectionList((CollectionView)b, v as IList<object>),
            propertyChanged: (b, o, n) => ((CollectionView)b).OnSelectionChanged(new SelectionChangedEventArgs((IList<object>)o ?? new List<object>(), (IList<object>)n ?? new List<object>())),
            defaultValueCreator: b => new SelectionList((CollectionView)b, null));
        public static readonly BindableProperty SelectionChangedCommandProperty = BindableProperty.Create(nameof(SelectionChangedCommand), typeof(ICommand), typeof(CollectionView), null);
        public static readonly BindableProperty SelectionChangedCommandParameterProperty = BindableProperty.Create(nameof(SelectionChangedCommandParameter), typeof(object), typeof(CollectionView), null);

        readonly ItemRealizer<View> items;
        Element headerElement;
        Element footerElement;
        Element emptyElement;
        object emptyShown;

        public CollectionView()
        {
            items = new ItemRealizer<View>(CreateItemView, view => { AddLogicalChild(view); UpdateEmptyView(); }, view => { RemoveLogicalChild(view); UpdateEmptyView(); });
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
        public object EmptyView { get => GetValue(EmptyViewProperty); set => SetValue(EmptyViewProperty, value); }
        public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public IList<object> SelectedItems { get => (IList<object>)GetValue(SelectedItemsProperty); set => SetValue(SelectedItemsProperty, value); }
        public ICommand SelectionChangedCommand { get => (ICommand)GetValue(SelectionChangedCommandProperty); set => SetValue(SelectionChangedCommandProperty, value); }
        public object SelectionChangedCommandParameter { get => GetValue(SelectionChangedCommandParameterProperty); set => SetValue(SelectionChangedCommandParameterProperty, value); }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        // The items' views, in item order.
        internal IReadOnlyList<Element> RealizedItems => items.Elements;

        // Header, the items (or the empty view when there are none), footer.
        public override IEnumerable<Element> LogicalChildren
        {
            get
            {
                var children = new List<Element>();
                if (headerElement != null) children.Add(headerElement);
                children.AddRange(items.Elements);
                if (emptyElement != null) children.Add(emptyElement);
                if (footerElement != null) children.Add(footerElement);
                return children;
            }
        }

        // Nothing scrolls in the stand-in: every item is realised.
        public void ScrollTo(int index, int groupIndex = -1, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true) { }
        public void ScrollTo(object item, object group = null, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true) { }

        // The selection command runs first, then SelectionChanged is raised, as in Xamarin.Forms.
        void OnSelectionChanged(SelectionChangedEventArgs args)
        {
            var command = SelectionChangedCommand;
            if (command != null && command.CanExecute(SelectionChangedCommandParameter))
                command.Execute(SelectionChangedCommandParameter);
            SelectionChanged?.Invoke(this, args);
        }

        void OnSelectionModeChanged(SelectionMode mode)
        {
            if (mode == SelectionMode.None || mode == SelectionMode.Multiple) SelectedItem = null;
            if (mode == SelectionMode.None || mode == SelectionMode.Single) SelectedItems.Clear();
        }

        // An item's view: from the template (or the template the selector picks), or a Label showing the item.
        View CreateItemView(object item)
        {
            var template = ItemTemplate;
            var view = template == null ? new Label { Text = item?.ToString() } : (View)template.SelectDataTemplate(item, this).CreateContent();
            view.BindingContext = item;
            return view;
        }

        // The empty view is shown (a logical child) only while there are no items.
        void UpdateEmptyView()
        {
            object wanted = items.Elements.Count == 0 ? EmptyView : null;
            if (Equals(emptyShown, wanted)) return;
            emptyShown = wanted;
            emptyElement = ReplaceDecoration(emptyElement, wanted);
        }

        // SelectedItems: every change raises SelectionChanged with the selection before and after.
        sealed class SelectionList : Collection<object>
        {
            readonly CollectionView owner;

            /// <summary>
            /// The given list is copied here, so later changes to SelectedItems do not reach it and
            /// its own changes are not watched; Xamarin.Forms' selection list writes through to the
            /// list it was given and follows that list's changes.
            /// </summary>
            public SelectionList(CollectionView owner, IList<object> items) : base(items != null ? new List<object>(items) : new List<object>()) { this.owner = owner; }

            void Change(Action change)
            {
                var before = this.ToList();
                change();
                owner.OnSelectionChanged(new SelectionChangedEventArgs(before, this.ToList()));
            }

            protected override void InsertItem(int index, object item) => Change(() => base.InsertItem(index, item));
            protected override void RemoveItem(int index) => Change(() => base.RemoveItem(index));
            protected override void SetItem(int index, object item) => Change(() => base.SetItem(index, item));
            protected override void ClearItems() { if (Count > 0) Change(() => base.ClearItems()); }
        }
    }

    public class RefreshView : ContentView
    {
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(RefreshView), false, BindingMode.TwoWay,
            coerceValue: (b, v) => ((RefreshView)b).CoerceIsRefreshing((bool)v),
            propertyChanged: (b, o, n) => ((RefreshView)b).OnIsRefreshingChanged((bool)n));
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(RefreshView), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(RefreshView), null);

        public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        public event EventHandler Refreshing;

        // The platform: the user pulled the content down.
        internal void SendRefresh() => SetValueFromRenderer(IsRefreshingProperty, true);

        // As in Xamarin.Forms, IsRefreshing going true (by the user, a binding or code) raises Refreshing and runs the command.
        void OnIsRefreshingChanged(bool refreshing)
        {
            if (!refreshing) return;
            Refreshing?.Invoke(this, EventArgs.Empty);
            Command?.Execute(CommandParameter);
        }

        // It can always go false; it cannot go true while disabled or while the command cannot execute.
        bool CoerceIsRefreshing(bool value)
        {
            if (!value) return false;
            if (!IsEnabled) return false;
            return Command == null || Command.CanExecute(CommandParameter);
        }
    }

    // Fills a layout's Children with one view per item of ItemsSource, made from ItemTemplate (or the template
    // ItemTemplateSelector picks), or a Label showing the item; kept in step with the source.
    public static class BindableLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.CreateAttached("ItemsSource", typeof(IEnumerable), typeof(BindableLayout), null,
            propertyChanged: (b, o, n) => ControllerOf(b).SetItemsSource((IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.CreateAttached("ItemTemplate", typeof(DataTemplate), typeof(BindableLayout), null,
            propertyChanged: (b, o, n) => ControllerOf(b).CreateChildren());
        public static readonly BindableProperty ItemTemplateSelectorProperty = BindableProperty.CreateAttached("ItemTemplateSelector", typeof(DataTemplateSelector), typeof(BindableLayout), null,
            propertyChanged: (b, o, n) => ControllerOf(b).CreateChildren());

        static readonly BindableProperty ControllerProperty = BindableProperty.CreateAttached("BindableLayoutController", typeof(Controller), typeof(BindableLayout), null,
            defaultValueCreator: b => new Controller((Layout<View>)b));

        public static IEnumerable GetItemsSource(BindableObject b) => (IEnumerable)b.GetValue(ItemsSourceProperty);
        public static void SetItemsSource(BindableObject b, IEnumerable value) => b.SetValue(ItemsSourceProperty, value);
        public static DataTemplate GetItemTemplate(BindableObject b) => (DataTemplate)b.GetValue(ItemTemplateProperty);
        public static void SetItemTemplate(BindableObject b, DataTemplate value) => b.SetValue(ItemTemplateProperty, value);
        public static DataTemplateSelector GetItemTemplateSelector(BindableObject b) => (DataTemplateSelector)b.GetValue(ItemTemplateSelectorProperty);
        public static void SetItemTemplateSelector(BindableObject b, DataTemplateSelector value) => b.SetValue(ItemTemplateSelectorProperty, value);

        static Controller ControllerOf(BindableObject b)
        {
            if (!(b is Layout<View>)) throw new InvalidOperationException("BindableLayout works on a Layout<View>");
            return (Controller)b.GetValue(ControllerProperty);
        }

        sealed class Controller
        {
            readonly Layout<View> layout;
            IEnumerable itemsSource;

            public Controller(Layout<View> layout) { this.layout = layout; }

            public void SetItemsSource(IEnumerable value)
            {
                if (itemsSource is INotifyCollectionChanged oldObservable) oldObservable.CollectionChanged -= OnCollectionChanged;
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged newObservable) newObservable.CollectionChanged += OnCollectionChanged;
                CreateChildren();
            }

            public void CreateChildren()
            {
                layout.Children.Clear();
                if (itemsSource == null) return;
                foreach (object item in itemsSource) layout.Children.Add(CreateItemView(item));
            }

            View CreateItemView(object item)
            {
                var template = (GetItemTemplate(layout) ?? GetItemTemplateSelector(layout))?.SelectDataTemplate(item, layout);
                // Xamarin.Forms' fallback Label takes the item as its BindingContext, with Text
                // bound to it; here Text is set once from ToString and BindingContext is not set
                // to the item.
                if (template == null) return new Label { Text = item?.ToString(), HorizontalTextAlignment = TextAlignment.Center };
                var view = (View)template.CreateContent();
                view.BindingContext = item;
                return view;
            }

            void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0:
                        int at = e.NewStartingIndex;
                        foreach (object item in e.NewItems) layout.Children.Insert(at++, CreateItemView(item));
                        break;
                    case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0:
                        for (int i = 0; i < e.OldItems.Count; i++) layout.Children.RemoveAt(e.OldStartingIndex);
                        break;
                    default:
                        // Replace, Move and any change without a starting index rebuild every
                        // child here; Xamarin.Forms applies Replace and Move position by position,
                        // keeping the views of items the change does not touch.
                        CreateChildren();
                        break;
                }
            }
        }
    }
}
