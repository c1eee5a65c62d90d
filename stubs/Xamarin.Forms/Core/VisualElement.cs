// Stand-in for Xamarin.Forms (not served here): visual elements, views, layouts and templates.
// Nothing is drawn; sizes are values the platform hands out through Layout(bounds).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
    public class VisualElement : NavigableElement, IResourcesProvider
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Create(nameof(MinimumWidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create(nameof(MinimumHeightRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty RotationProperty = BindableProperty.Create(nameof(Rotation), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(VisualElement), null,
            propertyChanged: (b, o, n) => ((VisualElement)b).OnStyleChanged((Style)o, (Style)n));
        public static readonly BindableProperty IsFocusedProperty = BindableProperty.Create(nameof(IsFocused), typeof(bool), typeof(VisualElement), false);

        ResourceDictionary resources;
        TriggerCollection triggers;
        Style implicitStyle;

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
        public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public double Rotation { get => (double)GetValue(RotationProperty); set => SetValue(RotationProperty, value); }
        public double TranslationX { get => (double)GetValue(TranslationXProperty); set => SetValue(TranslationXProperty, value); }
        public double TranslationY { get => (double)GetValue(TranslationYProperty); set => SetValue(TranslationYProperty, value); }
        public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }
        public bool IsFocused => (bool)GetValue(IsFocusedProperty);

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; } = -1;
        public double Height { get; private set; } = -1;
        public Rectangle Bounds => new Rectangle(X, Y, Width, Height);

        public event EventHandler SizeChanged;
        public event EventHandler<FocusEventArgs> Focused;
        public event EventHandler<FocusEventArgs> Unfocused;

        public bool IsResourcesCreated => resources != null;

        public ResourceDictionary Resources
        {
            get => resources ?? (resources = new ResourceDictionary());
            set => resources = value;
        }

        public IList<TriggerBase> Triggers => triggers ?? (triggers = new TriggerCollection(this));

        public IList<Behavior> Behaviors { get; } = new List<Behavior>();

        // Gives the element its bounds (the platform's layout pass; nothing is measured here).
        public void Layout(Rectangle bounds)
        {
            bool sizeChanged = bounds.Width != Width || bounds.Height != Height;
            X = bounds.X;
            Y = bounds.Y;
            Width = bounds.Width;
            Height = bounds.Height;
            // Only a change of size raises notices here, and X and Y never report a change. A move
            // that keeps the size raises nothing. In Xamarin.Forms, X and Y are bindable
            // properties that notify when they change.
            if (sizeChanged)
            {
                OnSizeAllocated(Width, Height);
                OnPropertyChanged(nameof(Width));
                OnPropertyChanged(nameof(Height));
                SizeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected virtual void OnSizeAllocated(double width, double height) { }

        // As on Android, a hidden view takes the focus too (a hidden date picker opens its dialog).
        public bool Focus()
        {
            if (IsFocused) return true;
            if (!IsEnabled) return false;
            // Focus is set here directly, without asking any platform, so it succeeds for any
            // enabled element. Xamarin.Forms instead raises a focus request to the renderer and
            // returns that answer, which is false when no renderer is attached.
            SetValueSilentOrigin(IsFocusedProperty, true);
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }

        public void Unfocus()
        {
            if (!IsFocused) return;
            // Unfocus likewise clears the flag and raises Unfocused itself, where Xamarin.Forms
            // sends an unfocus request to the platform.
            SetValueSilentOrigin(IsFocusedProperty, false);
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            ApplyImplicitStyle();
        }

        void OnStyleChanged(Style oldStyle, Style newStyle)
        {
            oldStyle?.Unapply(this);
            if (newStyle != null)
            {
                implicitStyle?.Unapply(this);
                implicitStyle = null;
                newStyle.Apply(this);
            }
        }

        // Implicit styles: the nearest style keyed by this type (or a base type, where it applies to derived types).
        internal void ApplyImplicitStyle()
        {
            if (Style != null || Parent == null) return;
            for (var type = GetType(); type != null && type != typeof(BindableObject); type = type.BaseType)
            {
                if (TryGetResource(type.FullName, out var found) && found is Style style
                    && (type == GetType() || style.ApplyToDerivedTypes))
                {
                    if (ReferenceEquals(style, implicitStyle)) return;
                    implicitStyle?.Unapply(this);
                    implicitStyle = style;
                    style.Apply(this);
                    return;
                }
            }
        }
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
        public VisualElement VisualElement { get; }
        public bool IsFocused { get; }
    }

    public abstract class Behavior : BindableObject { }

    // Elements that can reach the navigation of the page they sit on.
    public class NavigableElement : Element
    {
        public INavigation Navigation
        {
            get
            {
                for (Element e = this; e != null; e = e.Parent)
                    if (e is Page page && page.OwnNavigation != null) return page.OwnNavigation;
                return Application.Current?.NavigationProxy;
            }
        }
    }

    public interface IGestureRecognizer { }

    public class GestureRecognizer : Element, IGestureRecognizer { }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));

        readonly GestureList gestures;

        public View() { gestures = new GestureList(this); }

        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }

        public IList<IGestureRecognizer> GestureRecognizers => gestures;

        protected override void OnBindingContextChanged()
        {
            foreach (var g in gestures.OfType<BindableObject>())
                SetInheritedBindingContext(g, BindingContext);
            base.OnBindingContextChanged();
        }

        sealed class GestureList : ObservableCollection<IGestureRecognizer>
        {
            readonly View owner;
            public GestureList(View owner) { this.owner = owner; }
            protected override void InsertItem(int index, IGestureRecognizer item)
            {
                base.InsertItem(index, item);
                if (item is Element e) e.Parent = owner;
            }
        }
    }

    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness));
        public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);
        public static readonly BindableProperty CascadeInputTransparentProperty = BindableProperty.Create(nameof(CascadeInputTransparent), typeof(bool), typeof(Layout), true);

        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool IsClippedToBounds { get => (bool)GetValue(IsClippedToBoundsProperty); set => SetValue(IsClippedToBoundsProperty, value); }
        public bool CascadeInputTransparent { get => (bool)GetValue(CascadeInputTransparentProperty); set => SetValue(CascadeInputTransparentProperty, value); }

        public event EventHandler LayoutChanged;

        /// <summary>
        /// ForceLayout and InvalidateLayout only raise LayoutChanged here, and nothing in this stub
        /// ever calls LayoutChildren. Xamarin.Forms runs a layout pass that calls LayoutChildren to
        /// place the children.
        /// </summary>
        public void ForceLayout() => LayoutChanged?.Invoke(this, EventArgs.Empty);
        protected void InvalidateLayout() => LayoutChanged?.Invoke(this, EventArgs.Empty);
        protected virtual void LayoutChildren(double x, double y, double width, double height) { }
    }

    [ContentProperty(nameof(Children))]
    public abstract class Layout<T> : Layout where T : View
    {
        readonly ChildList children;

        protected Layout() { children = new ChildList(this); }

        public IList<T> Children => children;

        public override IEnumerable<Element> LogicalChildren => children;

        protected virtual void OnAdded(T view) { }
        protected virtual void OnRemoved(T view) { }

        sealed class ChildList : ObservableCollection<T>
        {
            readonly Layout<T> owner;
            public ChildList(Layout<T> owner) { this.owner = owner; }

            protected override void InsertItem(int index, T item)
            {
                base.InsertItem(index, item);
                owner.AddLogicalChild(item);
                owner.OnAdded(item);
            }

            protected override void RemoveItem(int index)
            {
                var item = this[index];
                base.RemoveItem(index);
                owner.RemoveLogicalChild(item);
                owner.OnRemoved(item);
            }

            protected override void SetItem(int index, T item)
            {
                RemoveItem(index);
                InsertItem(index, item);
            }

            protected override void ClearItems()
            {
                var old = this.ToList();
                base.ClearItems();
                foreach (var item in old)
                {
                    owner.RemoveLogicalChild(item);
                    owner.OnRemoved(item);
                }
            }
        }
    }

    [ContentProperty(nameof(Content))]
    public class ContentView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => ((ContentView)b).OnContentChanged((View)o, (View)n));

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        public override IEnumerable<Element> LogicalChildren => Content == null ? Enumerable.Empty<Element>() : new Element[] { Content };

        void OnContentChanged(View oldContent, View newContent)
        {
            RemoveLogicalChild(oldContent);
            AddLogicalChild(newContent);
        }
    }

    public class DataTemplate
    {
        /// <summary>
        /// The function given to a constructor is kept apart from LoadTemplate, so LoadTemplate
        /// reads null after that constructor. In Xamarin.Forms the constructor sets LoadTemplate.
        /// CreateContent here prefers this field over the property.
        /// </summary>
        readonly Func<object> loadTemplate;

        public DataTemplate() { }
        public DataTemplate(Func<object> loadTemplate) { this.loadTemplate = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate)); }
        public DataTemplate(Type type) : this(() => Activator.CreateInstance(type)) { }

        public IDictionary<BindableProperty, BindingBase> Bindings { get; } = new Dictionary<BindableProperty, BindingBase>();
        public IDictionary<BindableProperty, object> Values { get; } = new Dictionary<BindableProperty, object>();

        public Func<object> LoadTemplate { get; set; }

        public void SetBinding(BindableProperty property, BindingBase binding) => Bindings[property] = binding;
        public void SetValue(BindableProperty property, object value) => Values[property] = value;

        public object CreateContent()
        {
            var load = loadTemplate ?? LoadTemplate;
            if (load == null) throw new InvalidOperationException("LoadTemplate should not be null");
            if (this is DataTemplateSelector) throw new InvalidOperationException("Cannot call CreateContent directly on a DataTemplateSelector");
            object content = load();
            if (content is BindableObject bindable)
            {
                foreach (var v in Values) bindable.SetValue(v.Key, v.Value);
                foreach (var b in Bindings) bindable.SetBinding(b.Key, b.Value);
            }
            return content;
        }
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        public DataTemplate SelectTemplate(object item, BindableObject container)
        {
            var template = OnSelectTemplate(item, container);
            // Any selector that OnSelectTemplate returns is followed until a plain template comes
            // back. Xamarin.Forms throws NotSupportedException when OnSelectTemplate returns
            // another DataTemplateSelector.
            while (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, container);
            return template;
        }

        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }

    public static class DataTemplateExtensions
    {
        public static DataTemplate SelectDataTemplate(this DataTemplate self, object item, BindableObject container)
            => self is DataTemplateSelector selector ? selector.SelectTemplate(item, container) : self;

        public static object CreateContent(this DataTemplate self, object item, BindableObject container)
            => self.SelectDataTemplate(item, container).CreateContent();
    }
}
