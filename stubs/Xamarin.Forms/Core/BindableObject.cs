// Stand-in for Xamarin.Forms (not served here): the bindable object, its values and bindings.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object),
            typeof(BindableObject), null, propertyChanged: (b, o, n) => b.BindingContextChanged?.Invoke(b, EventArgs.Empty));

        sealed class Slot
        {
            public object Value;
            public bool IsSet;
            public bool IsManuallySet;
            public bool IsFromStyle;
            public BindingExpression Binding;
        }

        readonly Dictionary<BindableProperty, Slot> slots = new Dictionary<BindableProperty, Slot>();
        object inheritedContext;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get => inheritedContext != null && !IsManuallySet(BindingContextProperty) ? inheritedContext : GetValue(BindingContextProperty);
            set => SetValue(BindingContextProperty, value);
        }

        Slot GetSlot(BindableProperty property, bool create)
        {
            if (!slots.TryGetValue(property, out var slot) && create)
            {
                slot = new Slot();
                slots[property] = slot;
            }
            return slot;
        }

        bool IsManuallySet(BindableProperty property) => GetSlot(property, false) is Slot s && (s.IsManuallySet || s.Binding != null);

        public object GetValue(BindableProperty property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            var slot = GetSlot(property, false);
            if (slot != null && slot.IsSet) return slot.Value;
            if (property.DefaultValueCreator != null)
            {
                slot = GetSlot(property, true);
                slot.Value = property.DefaultValueCreator(this);
                slot.IsSet = true;
                return slot.Value;
            }
            return property.DefaultValue;
        }

        public bool IsSet(BindableProperty property) => GetSlot(property, false)?.IsSet == true;

        /// <summary>
        /// A null property fails here with a NullReferenceException from the read of IsReadOnly,
        /// unlike Xamarin.Forms, which throws ArgumentNullException first.
        /// </summary>
        public void SetValue(BindableProperty property, object value)
        {
            if (property.IsReadOnly) throw new InvalidOperationException($"The BindableProperty \"{property.PropertyName}\" is readonly.");
            SetValueCore(property, value, true, false);
        }

        /// <summary>
        /// A null key gives a NullReferenceException in this stub, unlike Xamarin.Forms, which
        /// throws ArgumentNullException.
        /// </summary>
        public void SetValue(BindablePropertyKey propertyKey, object value) => SetValueCore(propertyKey.BindableProperty, value, true, false);

        internal void SetValueFromStyle(BindableProperty property, object value)
        {
            var slot = GetSlot(property, false);
            if (slot != null && (slot.IsManuallySet || slot.Binding != null)) return;
            SetValueCore(property, value, false, true);
        }

        internal void SetValueFromBinding(BindableProperty property, object value) => SetValueCore(property, value, false, false, fromBinding: true);

        // Sets without changing where the value came from (triggers, controls updating their own state).
        internal void SetValueSilentOrigin(BindableProperty property, object value) => SetValueCore(property, value, false, false, fromBinding: true);

        // Xamarin.Forms' SetValueFromRenderer: a change the user made on the platform (a pull to refresh, a row
        // tapped): keeps a OneWay binding and writes a TwoWay/OneWayToSource binding back to its source.
        internal void SetValueFromRenderer(BindableProperty property, object value) => SetValueCore(property, value, false, false);

        void SetValueCore(BindableProperty property, object value, bool manual, bool fromStyle, bool fromBinding = false)
        {
            if (!TypeConversion.TryConvert(value, property.ReturnType, out value))
                return;
            if (property.ValidateValue != null && !property.ValidateValue(this, value))
                throw new ArgumentException("Value was an invalid value for " + property.PropertyName, nameof(value));
            if (property.CoerceValue != null)
                value = property.CoerceValue(this, value);

            var slot = GetSlot(property, true);
            if (manual)
            {
                slot.IsManuallySet = true;
                slot.IsFromStyle = false;
                var mode = slot.Binding?.RealizedMode;
                if (mode == BindingMode.OneWay || mode == BindingMode.OneTime)
                    RemoveBinding(property);
            }
            else if (fromStyle)
                slot.IsFromStyle = true;

            object old = GetValue(property);
            // As Xamarin.Forms: setting the value a property already has (its default included) changes nothing
            // and raises nothing; it only records that the property is set.
            bool same = Equals(old, value);
            if (property == BindingContextProperty)
                same = Equals(BindingContext, value) && slot.IsSet;
            if (same)
            {
                slot.Value = value;
                slot.IsSet = true;
                return;
            }

            property.PropertyChanging?.Invoke(this, old, value);
            OnPropertyChanging(property.PropertyName);
            slot.Value = value;
            slot.IsSet = true;

            if (property == BindingContextProperty)
            {
                OnPropertyChanged(property.PropertyName);
                ApplyBindings(true);
                OnBindingContextChanged();
                property.PropertyChanged?.Invoke(this, old, value);
                return;
            }

            // As Xamarin.Forms: the write-back to a TwoWay/OneWayToSource source first, then PropertyChanged,
            // then the property's callback (a control's event).
            if (!fromBinding && slot.Binding != null)
                slot.Binding.TargetChanged();
            OnPropertyChanged(property.PropertyName);
            property.PropertyChanged?.Invoke(this, old, value);
        }

        /// <summary>
        /// Unlike Xamarin.Forms, this stub clears a read-only property without throwing
        /// InvalidOperationException, and when the value changes it raises only PropertyChanged and
        /// the property's changed callback, never PropertyChanging or the property's changing
        /// callback.
        /// </summary>
        public void ClearValue(BindableProperty property)
        {
            var slot = GetSlot(property, false);
            if (slot == null || !slot.IsSet) return;
            object old = slot.Value;
            slot.IsSet = false;
            slot.IsManuallySet = false;
            slot.IsFromStyle = false;
            slot.Value = null;
            object now = GetValue(property);
            if (!Equals(old, now))
            {
                OnPropertyChanged(property.PropertyName);
                property.PropertyChanged?.Invoke(this, old, now);
            }
        }

        public void ClearValue(BindablePropertyKey propertyKey) => ClearValue(propertyKey.BindableProperty);

        internal bool IsSetFromStyle(BindableProperty property) => GetSlot(property, false)?.IsFromStyle == true;

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (targetProperty == null) throw new ArgumentNullException(nameof(targetProperty));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            var slot = GetSlot(targetProperty, true);
            slot.Binding?.Unapply();
            slot.IsManuallySet = false;
            slot.Binding = new BindingExpression((Binding)binding, this, targetProperty);
            slot.Binding.Apply(ContextFor(targetProperty));
        }

        public void RemoveBinding(BindableProperty property)
        {
            var slot = GetSlot(property, false);
            if (slot?.Binding == null) return;
            slot.Binding.Unapply();
            slot.Binding = null;
        }

        internal BindingBase GetBinding(BindableProperty property) => GetSlot(property, false)?.Binding?.Binding;

        object ContextFor(BindableProperty property) => property == BindingContextProperty ? inheritedContext : BindingContext;

        protected void ApplyBindings() => ApplyBindings(false);

        void ApplyBindings(bool skipBindingContext)
        {
            foreach (var pair in new List<KeyValuePair<BindableProperty, Slot>>(slots))
            {
                if (pair.Value.Binding == null) continue;
                if (skipBindingContext && pair.Key == BindingContextProperty) continue;
                pair.Value.Binding.Apply(ContextFor(pair.Key));
            }
        }

        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            var slot = bindable.GetSlot(BindingContextProperty, false);
            if (slot?.Binding != null)
            {
                bindable.inheritedContext = value;
                slot.Binding.Apply(value);
                return;
            }
            if (slot != null && slot.IsManuallySet) return;
            if (ReferenceEquals(bindable.inheritedContext, value) && value != null) return;
            bindable.inheritedContext = value;
            bindable.OnPropertyChanged(nameof(BindingContext));
            bindable.ApplyBindings(true);
            bindable.OnBindingContextChanged();
            bindable.BindingContextChanged?.Invoke(bindable, EventArgs.Empty);
        }

        protected virtual void OnBindingContextChanged() { }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null)
            => PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));

        public void UnapplyBindings()
        {
            foreach (var slot in slots.Values)
                slot.Binding?.Unapply();
        }
    }
}

namespace Xamarin.Forms
{
    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
            IValueConverter converter = null, string stringFormat = null)
            => self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
    }
}
