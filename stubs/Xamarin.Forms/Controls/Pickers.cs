// Stand-in for Xamarin.Forms (not served here): Picker and DatePicker. The platform (the device) picks
// by setting SelectedIndex/SelectedItem or Date; the controls keep their state in step as Xamarin.Forms does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Xamarin.Forms
{
    public class Picker : View
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Picker), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Picker), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Picker), -1d,
            defaultValueCreator: b => Device.GetNamedSize(NamedSize.Default, (Element)b));
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(Picker), null,
            propertyChanged: (b, o, n) => ((Picker)b).OnItemsSourceChanged((IList)o, (IList)n));
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1, BindingMode.TwoWay,
            coerceValue: (b, v) => Math.Max(-1, Math.Min((int)v, ((Picker)b).Items.Count - 1)),
            propertyChanged: (b, o, n) => ((Picker)b).OnSelectedIndexChanged());
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(Picker), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Picker)b).UpdateSelectedIndex(n));

        // Where ItemDisplayBinding is evaluated against one item.
        static readonly BindableProperty DisplayProperty = BindableProperty.Create("Display", typeof(string), typeof(Picker), null);

        readonly ItemList items = new ItemList();
        BindingBase itemDisplayBinding;

        public Picker() { items.CollectionChanged += OnItemsCollectionChanged; }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public IList ItemsSource { get => (IList)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

        // The texts shown; built from ItemsSource (through ItemDisplayBinding) when it is set, and then locked.
        public IList<string> Items => items;

        public BindingBase ItemDisplayBinding
        {
            get => itemDisplayBinding;
            set
            {
                if (itemDisplayBinding == value) return;
                OnPropertyChanging();
                itemDisplayBinding = value;
                ResetItems();
                OnPropertyChanged();
            }
        }

        public event EventHandler SelectedIndexChanged;

        void OnSelectedIndexChanged()
        {
            UpdateSelectedItem(SelectedIndex);
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        void UpdateSelectedItem(int index)
        {
            if (index == -1) SelectedItem = null;
            else if (ItemsSource != null) SelectedItem = ItemsSource[index];
            else SelectedItem = Items[index];
        }

        void UpdateSelectedIndex(object selectedItem)
            => SelectedIndex = ItemsSource != null ? ItemsSource.IndexOf(selectedItem) : Items.IndexOf(selectedItem as string);

        void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            int oldIndex = SelectedIndex;
            int newIndex = SelectedIndex = Math.Max(-1, Math.Min(SelectedIndex, Items.Count - 1));
            if (newIndex == oldIndex) UpdateSelectedItem(newIndex);
        }

        void OnItemsSourceChanged(IList oldValue, IList newValue)
        {
            if (oldValue is INotifyCollectionChanged oldObservable) oldObservable.CollectionChanged -= OnItemsSourceCollectionChanged;
            if (newValue is INotifyCollectionChanged newObservable) newObservable.CollectionChanged += OnItemsSourceCollectionChanged;
            if (newValue != null)
            {
                items.IsLocked = true;
                ResetItems();
            }
            else
            {
                items.InternalClear();
                items.IsLocked = false;
            }
        }

        void OnItemsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    int index = e.NewStartingIndex < 0 ? Items.Count : e.NewStartingIndex;
                    foreach (object item in e.NewItems)
                        items.InternalInsert(index++, DisplayOf(item));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    int at = e.OldStartingIndex < 0 ? Items.Count - 1 : e.OldStartingIndex;
                    for (int i = 0; i < e.OldItems.Count && at < Items.Count; i++)
                        items.InternalRemoveAt(at);
                    break;
                default:
                    ResetItems();
                    break;
            }
        }

        void ResetItems()
        {
            if (ItemsSource == null) return;
            items.InternalClear();
            foreach (object item in ItemsSource)
                items.InternalInsert(items.Count, DisplayOf(item));
            UpdateSelectedItem(SelectedIndex);
        }

        // The item's text: ItemDisplayBinding's path (converter, format) evaluated on the item, or ToString().
        string DisplayOf(object item)
        {
            if (item == null) return null;
            if (!(ItemDisplayBinding is Binding binding)) return item.ToString();
            SetBinding(DisplayProperty, new Binding(binding.Path, BindingMode.OneWay, binding.Converter, binding.ConverterParameter, binding.StringFormat, item)
            {
                FallbackValue = binding.FallbackValue,
                TargetNullValue = binding.TargetNullValue,
            });
            var text = (string)GetValue(DisplayProperty);
            RemoveBinding(DisplayProperty);
            return text;
        }

        // Items: a list the app fills itself, or, while ItemsSource is set, one only the picker changes.
        sealed class ItemList : ObservableCollection<string>
        {
            bool internalChange;
            public bool IsLocked { get; set; }

            void Check()
            {
                if (IsLocked && !internalChange)
                    throw new InvalidOperationException("The Items list can not be manipulated if the ItemsSource property is set");
            }

            protected override void InsertItem(int index, string item) { Check(); base.InsertItem(index, item); }
            protected override void RemoveItem(int index) { Check(); base.RemoveItem(index); }
            protected override void SetItem(int index, string item) { Check(); base.SetItem(index, item); }
            protected override void ClearItems() { Check(); base.ClearItems(); }

            void Internal(Action change)
            {
                internalChange = true;
                try { change(); }
                finally { internalChange = false; }
            }

            public void InternalInsert(int index, string item) => Internal(() => InsertItem(index, item));
            public void InternalRemoveAt(int index) => Internal(() => RemoveItem(index));
            public void InternalClear() => Internal(ClearItems);
        }
    }

    public class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate)
        {
            OldDate = oldDate;
            NewDate = newDate;
        }

        public DateTime OldDate { get; }
        public DateTime NewDate { get; }
    }

    public class DatePicker : View
    {
        public static readonly BindableProperty FormatProperty = BindableProperty.Create(nameof(Format), typeof(string), typeof(DatePicker), "d");
        /// <summary>
        /// In this stub MinimumDate and MaximumDate are plain values: setting one neither checks it
        /// against the other nor moves Date into the new range, while Xamarin.Forms validates the
        /// bounds and pulls Date inside them; here Date is clamped only when Date itself is set.
        /// </summary>
        public static readonly BindableProperty MinimumDateProperty = BindableProperty.Create(nameof(MinimumDate), typeof(DateTime), typeof(DatePicker), new DateTime(1900, 1, 1));
        public static readonly BindableProperty MaximumDateProperty = BindableProperty.Create(nameof(MaximumDate), typeof(DateTime), typeof(DatePicker), new DateTime(2100, 12, 31));
        public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(DatePicker), default(DateTime), BindingMode.TwoWay,
            coerceValue: (b, v) => ((DatePicker)b).CoerceDate((DateTime)v),
            propertyChanged: (b, o, n) => ((DatePicker)b).DateSelected?.Invoke(b, new DateChangedEventArgs((DateTime)o, (DateTime)n)),
            defaultValueCreator: b => DateTime.Today);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(DatePicker), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(DatePicker), -1d,
            defaultValueCreator: b => Device.GetNamedSize(NamedSize.Default, (Element)b));

        public string Format { get => (string)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }
        public DateTime MinimumDate { get => (DateTime)GetValue(MinimumDateProperty); set => SetValue(MinimumDateProperty, value); }
        public DateTime MaximumDate { get => (DateTime)GetValue(MaximumDateProperty); set => SetValue(MaximumDateProperty, value); }
        public DateTime Date { get => (DateTime)GetValue(DateProperty); set => SetValue(DateProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

        // Raised only when the date changes (the day picked, a binding or code).
        public event EventHandler<DateChangedEventArgs> DateSelected;

        DateTime CoerceDate(DateTime value)
        {
            var date = value.Date;
            if (date > MaximumDate) date = MaximumDate;
            if (date < MinimumDate) date = MinimumDate;
            return date;
        }
    }
}
