// Stand-in for Xamarin.Forms (not served here): the element tree, name scopes and resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Xamarin.Forms
{
    public class ElementEventArgs : EventArgs
    {
        public ElementEventArgs(Element element) { Element = element; }
        public Element Element { get; }
    }

    public abstract class Element : BindableObject
    {
        Element parent;
        internal Internals.NameScope NameScope { get; set; }

        public string StyleId { get; set; }

        public Element Parent
        {
            get => parent;
            set
            {
                if (parent == value) return;
                OnPropertyChanging(nameof(Parent));
                parent = value;
                if (value != null)
                    SetInheritedBindingContext(this, value.BindingContext);
                OnParentSet();
                OnPropertyChanged(nameof(Parent));
            }
        }

        public Element RealParent => parent;

        // The logical children, in order: what the device walks to show a page.
        public virtual IEnumerable<Element> LogicalChildren => Enumerable.Empty<Element>();

        public event EventHandler<ElementEventArgs> ChildAdded;
        public event EventHandler<ElementEventArgs> ChildRemoved;

        protected virtual void OnParentSet() { }

        protected virtual void OnChildAdded(Element child)
        {
            child.Parent = this;
            ChildAdded?.Invoke(this, new ElementEventArgs(child));
        }

        protected virtual void OnChildRemoved(Element child)
        {
            if (child.Parent == this) child.Parent = null;
            ChildRemoved?.Invoke(this, new ElementEventArgs(child));
        }

        internal void AddLogicalChild(Element child) { if (child != null) OnChildAdded(child); }
        internal void RemoveLogicalChild(Element child) { if (child != null) OnChildRemoved(child); }

        // A list's header, footer or empty view shown in place of old: the View given, or a Label showing the object.
        internal Element ReplaceDecoration(Element old, object value)
        {
            RemoveLogicalChild(old);
            var element = value as View ?? (value != null ? new Label { Text = value.ToString() } : null);
            AddLogicalChild(element);
            return element;
        }

        protected override void OnBindingContextChanged()
        {
            foreach (var child in LogicalChildren.ToList())
                SetInheritedBindingContext(child, BindingContext);
            base.OnBindingContextChanged();
        }

        public object FindByName(string name)
        {
            for (Element e = this; e != null; e = e.parent)
                if (e.NameScope != null)
                    return e.NameScope.FindByName(name);
            return null;
        }

        internal bool TryGetResource(string key, out object value)
        {
            for (Element e = this; e != null; e = e.parent)
            {
                if (e is IResourcesProvider p && p.IsResourcesCreated && p.Resources.TryGetValue(key, out value))
                    return true;
                if (e is Application) break;
            }
            var app = Application.Current;
            if (app != null && app.Resources.TryGetValue(key, out value))
                return true;
            value = null;
            return false;
        }

        IList<Effect> effects;
        public IList<Effect> Effects => effects ?? (effects = new EffectList(this));

        sealed class EffectList : Collection<Effect>
        {
            readonly Element owner;
            public EffectList(Element owner) { this.owner = owner; }
            /// <summary>
            /// Adding an effect here only sets its Element and removing it clears it; OnAttached
            /// and OnDetached are never called, while in Xamarin.Forms the platform calls them when
            /// it attaches or detaches the effect.
            /// </summary>
            protected override void InsertItem(int index, Effect item) { base.InsertItem(index, item); item.Element = owner; }
            protected override void RemoveItem(int index) { this[index].Element = null; base.RemoveItem(index); }
        }
    }

    public abstract class Effect
    {
        public Element Element { get; internal set; }
        public bool IsAttached => Element != null;
        public string ResolveId { get; protected set; }
        protected virtual void OnAttached() { }
        protected virtual void OnDetached() { }
    }

    public class RoutingEffect : Effect
    {
        protected RoutingEffect(string effectId) { ResolveId = effectId; }
    }

    public interface IResourcesProvider
    {
        bool IsResourcesCreated { get; }
        ResourceDictionary Resources { get; set; }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name);
    }

    public class ResourceDictionary : IDictionary<string, object>
    {
        readonly Dictionary<string, object> inner = new Dictionary<string, object>();
        readonly List<ResourceDictionary> merged = new List<ResourceDictionary>();

        public ICollection<ResourceDictionary> MergedDictionaries => merged;
        /// <summary>
        /// MergedWith and Source are only stored here, while in Xamarin.Forms setting either loads
        /// that dictionary and merges it into lookups.
        /// </summary>
        public Type MergedWith { get; set; }
        public Uri Source { get; set; }
        internal List<StyleSheets.StyleSheet> StyleSheets { get; } = new List<StyleSheets.StyleSheet>();

        public void Add(string key, object value) => inner.Add(key, value);
        /// <summary>
        /// A second implicit style for a type replaces the first here, while Xamarin.Forms throws
        /// on the duplicate key; a Class is used as the bare key, without the prefix Xamarin.Forms
        /// adds.
        /// </summary>
        public void Add(Style style) => inner[style.Class ?? style.TargetType.FullName] = style;
        public void Add(ResourceDictionary mergedResourceDictionary) => merged.Add(mergedResourceDictionary);
        public void Add(StyleSheets.StyleSheet styleSheet) => StyleSheets.Add(styleSheet);

        public bool TryGetValue(string key, out object value)
        {
            if (inner.TryGetValue(key, out value)) return true;
            for (int i = merged.Count - 1; i >= 0; i--)
                if (merged[i].TryGetValue(key, out value)) return true;
            return false;
        }

        public object this[string index]
        {
            get => TryGetValue(index, out var v) ? v : throw new KeyNotFoundException($"The resource '{index}' is not present in the dictionary.");
            set => inner[index] = value;
        }

        public ICollection<string> Keys => inner.Keys;
        public ICollection<object> Values => inner.Values;
        public int Count => inner.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(string key) => TryGetValue(key, out _);
        public bool Remove(string key) => inner.Remove(key);
        public void Clear() => inner.Clear();
        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) => inner.Add(item.Key, item.Value);
        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)inner).Contains(item);
        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)inner).CopyTo(array, arrayIndex);
        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)inner).Remove(item);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Xamarin.Forms.Internals
{
    public interface INameScope
    {
        object FindByName(string name);
        void RegisterName(string name, object scopedElement);
    }

    public sealed class NameScope : INameScope
    {
        readonly Dictionary<string, object> names = new Dictionary<string, object>();
        public object FindByName(string name) => names.TryGetValue(name, out var v) ? v : null;
        public void RegisterName(string name, object scopedElement) => names[name] = scopedElement;
        /// <summary>
        /// Only an Element keeps a scope here, and other bindables are ignored, while Xamarin.Forms
        /// stores the scope as an attached property on any bindable object.
        /// </summary>
        public static void SetNameScope(BindableObject bindable, INameScope value) { if (bindable is Element e) e.NameScope = (NameScope)value; }
        public static INameScope GetNameScope(BindableObject bindable) => (bindable as Element)?.NameScope;
    }
}

namespace Xamarin.Forms.StyleSheets
{
    // Accepted and kept; the headless stand-in does not read or apply CSS.
    public sealed class StyleSheet
    {
        StyleSheet(string text) { Text = text; }
        public string Text { get; }
        public static StyleSheet FromString(string stylesheet) => new StyleSheet(stylesheet);
    }
}
