// Stand-in for Xamarin.Forms (not served here): layouts (Grid, StackLayout, AbsoluteLayout, FlexLayout,
// ScrollView, Frame). Nothing is measured or arranged: rows, columns, bounds and flex values are kept as values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
    public sealed class RowDefinition : BindableObject
    {
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(GridLength), typeof(RowDefinition), GridLength.Star);

        public RowDefinition() { }
        public RowDefinition(GridLength height) { Height = height; }

        public GridLength Height { get => (GridLength)GetValue(HeightProperty); set => SetValue(HeightProperty, value); }
    }

    public sealed class ColumnDefinition : BindableObject
    {
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(GridLength), typeof(ColumnDefinition), GridLength.Star);

        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) { Width = width; }

        public GridLength Width { get => (GridLength)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
    }

    public class DefinitionCollection<T> : Collection<T> where T : BindableObject { }

    [TypeConverter(typeof(RowDefinitionCollectionTypeConverter))]
    public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition> { }

    [TypeConverter(typeof(ColumnDefinitionCollectionTypeConverter))]
    public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition> { }

    // The attribute form: RowDefinitions="Auto,*,2*,40".
    public sealed class RowDefinitionCollectionTypeConverter : TypeConverter
    {
        /// <summary>
        /// A null string makes value.Split throw NullReferenceException in this stub, whereas
        /// Xamarin.Forms checks for null and throws InvalidOperationException.
        /// </summary>
        public override object ConvertFromInvariantString(string value)
        {
            var converter = new GridLengthTypeConverter();
            var rows = new RowDefinitionCollection();
            foreach (var length in value.Split(','))
                rows.Add(new RowDefinition((GridLength)converter.ConvertFromInvariantString(length)));
            return rows;
        }
    }

    public sealed class ColumnDefinitionCollectionTypeConverter : TypeConverter
    {
        /// <summary>
        /// As with rows, a null string throws NullReferenceException here, whereas Xamarin.Forms
        /// throws InvalidOperationException.
        /// </summary>
        public override object ConvertFromInvariantString(string value)
        {
            var converter = new GridLengthTypeConverter();
            var columns = new ColumnDefinitionCollection();
            foreach (var length in value.Split(','))
                columns.Add(new ColumnDefinition((GridLength)converter.ConvertFromInvariantString(length)));
            return columns;
        }
    }

    public interface IGridList<T> : IList<T> where T : View
    {
        void Add(View view, int left, int top);
    }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0, validateValue: (b, v) => (int)v >= 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0, validateValue: (b, v) => (int)v >= 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1, validateValue: (b, v) => (int)v >= 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1, validateValue: (b, v) => (int)v >= 1);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6d);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6d);
        public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Create(nameof(RowDefinitions), typeof(RowDefinitionCollection), typeof(Grid), null,
            validateValue: (b, v) => v != null, defaultValueCreator: b => new RowDefinitionCollection());
        public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Create(nameof(ColumnDefinitions), typeof(ColumnDefinitionCollection), typeof(Grid), null,
            validateValue: (b, v) => v != null, defaultValueCreator: b => new ColumnDefinitionCollection());

        readonly GridChildren gridChildren;

        public Grid() { gridChildren = new GridChildren(base.Children); }

        public new IGridList<View> Children => gridChildren;

        public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
        public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
        public RowDefinitionCollection RowDefinitions { get => (RowDefinitionCollection)GetValue(RowDefinitionsProperty); set => SetValue(RowDefinitionsProperty, value); }
        public ColumnDefinitionCollection ColumnDefinitions { get => (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); set => SetValue(ColumnDefinitionsProperty, value); }

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);

        // The grid's children, with Add(view, column, row) placing the view as it adds it.
        sealed class GridChildren : IGridList<View>
        {
            readonly IList<View> inner;
            public GridChildren(IList<View> inner) { this.inner = inner; }

            /// <summary>
            /// This stub sets only Row and Column, so a view keeps any RowSpan or ColumnSpan it
            /// already had. Xamarin.Forms sends this overload through the span-taking Add, which
            /// also resets both spans to 1.
            /// </summary>
            public void Add(View view, int left, int top)
            {
                if (left < 0) throw new ArgumentOutOfRangeException(nameof(left));
                if (top < 0) throw new ArgumentOutOfRangeException(nameof(top));
                SetRow(view, top);
                SetColumn(view, left);
                inner.Add(view);
            }

            public View this[int index] { get => inner[index]; set => inner[index] = value; }
            public int Count => inner.Count;
            public bool IsReadOnly => inner.IsReadOnly;
            public void Add(View item) => inner.Add(item);
            public void Clear() => inner.Clear();
            public bool Contains(View item) => inner.Contains(item);
            public void CopyTo(View[] array, int arrayIndex) => inner.CopyTo(array, arrayIndex);
            public IEnumerator<View> GetEnumerator() => inner.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => inner.GetEnumerator();
            public int IndexOf(View item) => inner.IndexOf(item);
            public void Insert(int index, View item) => inner.Insert(index, item);
            public bool Remove(View item) => inner.Remove(item);
            public void RemoveAt(int index) => inner.RemoveAt(index);
        }
    }

    public enum StackOrientation { Vertical, Horizontal }

    public class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical);
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6d);

        public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    }

    [Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0,
        XProportional = 1 << 0,
        YProportional = 1 << 1,
        WidthProportional = 1 << 2,
        HeightProportional = 1 << 3,
        PositionProportional = XProportional | YProportional,
        SizeProportional = WidthProportional | HeightProportional,
        All = ~0,
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout),
            new Rectangle(0, 0, AutoSize, AutoSize));
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout),
            AbsoluteLayoutFlags.None);

        public static double AutoSize => -1;

        [TypeConverter(typeof(BoundsTypeConverter))]
        public static Rectangle GetLayoutBounds(BindableObject bindable) => (Rectangle)bindable.GetValue(LayoutBoundsProperty);
        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);
    }

    // "x, y" or "x, y, width, height"; a size may be "AutoSize".
    public sealed class BoundsTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var parts = (value ?? "").Split(',').Select(p => p.Trim()).ToArray();
            // Here "AutoSize" is accepted for x and y as well, where Xamarin.Forms allows it only
            // for width and height. A malformed number makes double.Parse throw FormatException
            // here, whereas Xamarin.Forms reports any unparsable part as
            // InvalidOperationException.
            double Number(string s) => s.Equals("AutoSize", StringComparison.OrdinalIgnoreCase) ? AbsoluteLayout.AutoSize
                : double.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture);
            if (parts.Length == 2) return new Rectangle(Number(parts[0]), Number(parts[1]), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize);
            if (parts.Length == 4) return new Rectangle(Number(parts[0]), Number(parts[1]), Number(parts[2]), Number(parts[3]));
            throw new InvalidOperationException($"Cannot convert \"{value}\" into Rectangle");
        }
    }

    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum FlexWrap { NoWrap, Wrap, Reverse }
    public enum FlexJustify { Start = 1, Center, End, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum FlexAlignItems { Stretch = 1, Center, Start, End }
    public enum FlexAlignContent { Stretch = 1, Center, Start, End, SpaceBetween, SpaceAround, SpaceEvenly }

    [TypeConverter(typeof(FlexBasisTypeConverter))]
    public struct FlexBasis : IEquatable<FlexBasis>
    {
        readonly bool isLength;
        readonly bool isRelative;

        public static FlexBasis Auto = new FlexBasis();

        public FlexBasis(float length, bool isRelative = false)
        {
            if (length < 0) throw new ArgumentException("should be a positive value", nameof(length));
            if (isRelative && length > 1) throw new ArgumentException("relative length should be in [0, 1]", nameof(length));
            isLength = !isRelative;
            this.isRelative = isRelative;
            Length = length;
        }

        public float Length { get; }
        internal bool IsAuto => !isLength && !isRelative;
        internal bool IsRelative => isRelative;

        public static implicit operator FlexBasis(float length) => new FlexBasis(length);

        public bool Equals(FlexBasis other) => isLength == other.isLength && isRelative == other.isRelative && Length == other.Length;
        public override bool Equals(object obj) => obj is FlexBasis other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(isLength, isRelative, Length);
        public override string ToString() => IsAuto ? "Auto" : isRelative ? (Length * 100).ToString(CultureInfo.InvariantCulture) + "%" : Length.ToString(CultureInfo.InvariantCulture);
    }

    // "Auto", "50%" or a length.
    public sealed class FlexBasisTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            // A null or malformed value makes float.Parse throw FormatException in this stub,
            // whereas Xamarin.Forms parses with TryParse and throws InvalidOperationException.
            string v = (value ?? "").Trim();
            if (v.Equals("auto", StringComparison.OrdinalIgnoreCase)) return FlexBasis.Auto;
            if (v.EndsWith("%", StringComparison.Ordinal))
                return new FlexBasis(float.Parse(v.TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture) / 100, isRelative: true);
            return new FlexBasis(float.Parse(v, NumberStyles.Number, CultureInfo.InvariantCulture));
        }
    }

    public class FlexLayout : Layout<View>
    {
        public static readonly BindableProperty DirectionProperty = BindableProperty.Create(nameof(Direction), typeof(FlexDirection), typeof(FlexLayout), FlexDirection.Row);
        public static readonly BindableProperty WrapProperty = BindableProperty.Create(nameof(Wrap), typeof(FlexWrap), typeof(FlexLayout), FlexWrap.NoWrap);
        public static readonly BindableProperty JustifyContentProperty = BindableProperty.Create(nameof(JustifyContent), typeof(FlexJustify), typeof(FlexLayout), FlexJustify.Start);
        public static readonly BindableProperty AlignItemsProperty = BindableProperty.Create(nameof(AlignItems), typeof(FlexAlignItems), typeof(FlexLayout), FlexAlignItems.Stretch);
        public static readonly BindableProperty AlignContentProperty = BindableProperty.Create(nameof(AlignContent), typeof(FlexAlignContent), typeof(FlexLayout), FlexAlignContent.Stretch);
        public static readonly BindableProperty GrowProperty = BindableProperty.CreateAttached("Grow", typeof(float), typeof(FlexLayout), 0f, validateValue: (b, v) => (float)v >= 0);
        public static readonly BindableProperty ShrinkProperty = BindableProperty.CreateAttached("Shrink", typeof(float), typeof(FlexLayout), 1f, validateValue: (b, v) => (float)v >= 0);
        public static readonly BindableProperty BasisProperty = BindableProperty.CreateAttached("Basis", typeof(FlexBasis), typeof(FlexLayout), FlexBasis.Auto);

        public FlexDirection Direction { get => (FlexDirection)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
        public FlexWrap Wrap { get => (FlexWrap)GetValue(WrapProperty); set => SetValue(WrapProperty, value); }
        public FlexJustify JustifyContent { get => (FlexJustify)GetValue(JustifyContentProperty); set => SetValue(JustifyContentProperty, value); }
        public FlexAlignItems AlignItems { get => (FlexAlignItems)GetValue(AlignItemsProperty); set => SetValue(AlignItemsProperty, value); }
        public FlexAlignContent AlignContent { get => (FlexAlignContent)GetValue(AlignContentProperty); set => SetValue(AlignContentProperty, value); }

        public static float GetGrow(BindableObject bindable) => (float)bindable.GetValue(GrowProperty);
        public static void SetGrow(BindableObject bindable, float value) => bindable.SetValue(GrowProperty, value);
        public static float GetShrink(BindableObject bindable) => (float)bindable.GetValue(ShrinkProperty);
        public static void SetShrink(BindableObject bindable, float value) => bindable.SetValue(ShrinkProperty, value);
        public static FlexBasis GetBasis(BindableObject bindable) => (FlexBasis)bindable.GetValue(BasisProperty);
        public static void SetBasis(BindableObject bindable, FlexBasis value) => bindable.SetValue(BasisProperty, value);
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : Layout
    {
        View content;

        public View Content
        {
            get => content;
            set
            {
                if (content == value) return;
                OnPropertyChanging();
                RemoveLogicalChild(content);
                content = value;
                AddLogicalChild(content);
                OnPropertyChanged();
            }
        }

        public override IEnumerable<Element> LogicalChildren => content == null ? Enumerable.Empty<Element>() : new Element[] { content };
    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);

        public bool HasShadow { get => (bool)GetValue(HasShadowProperty); set => SetValue(HasShadowProperty, value); }
    }
}
