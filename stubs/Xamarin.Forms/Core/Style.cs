// Stand-in for Xamarin.Forms (not served here): styles, setters and triggers whose setters hold
// while their condition holds.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    [ContentProperty(nameof(Value))]
    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
        public string TargetName { get; set; }

        internal object ValueFor(BindableObject target)
        {
            TypeConversion.TryConvert(Value, Property.ReturnType, out var value);
            return value;
        }

        internal void Apply(BindableObject target, bool fromStyle)
        {
            if (Value is BindingBase binding)
            {
                target.SetBinding(Property, binding);
                return;
            }
            if (fromStyle)
                target.SetValueFromStyle(Property, ValueFor(target));
            else
                target.SetValueSilentOrigin(Property, ValueFor(target));
        }
    }

    [ContentProperty(nameof(Setters))]
    public sealed class Style
    {
        /// <summary>
        /// Unlike Xamarin.Forms, whose constructor throws ArgumentNullException for a null target
        /// type, this stub stores null without complaint.
        /// </summary>
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; }
        public bool ApplyToDerivedTypes { get; set; }
        public Style BasedOn { get; set; }
        public string BaseResourceKey { get; set; }
        public bool CanCascade { get; set; }
        public string Class { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public IList<TriggerBase> Triggers { get; } = new List<TriggerBase>();

        internal void Apply(BindableObject target)
        {
            BasedOn?.Apply(target);
            foreach (var setter in Setters)
                setter.Apply(target, true);
            foreach (var trigger in Triggers)
                trigger.Attach(target);
        }

        internal void Unapply(BindableObject target)
        {
            foreach (var trigger in Triggers)
                trigger.Detach(target);
        }
    }

    public abstract class TriggerBase : BindableObject
    {
        sealed class State
        {
            public bool Active;
            public readonly Dictionary<Setter, object> Saved = new Dictionary<Setter, object>();
            public readonly Dictionary<Setter, object> Applied = new Dictionary<Setter, object>();
        }

        readonly ConditionalWeakTable<BindableObject, State> states = new ConditionalWeakTable<BindableObject, State>();

        internal TriggerBase(Type targetType) { TargetType = targetType; }

        public Type TargetType { get; }
        public bool IsSealed { get; private set; }
        /// <summary>
        /// In this stub the list can still be changed after IsSealed turns true on the first
        /// Attach. In Xamarin.Forms a sealed trigger's setter list throws InvalidOperationException
        /// on any change.
        /// </summary>
        public IList<Setter> Setters { get; } = new List<Setter>();

        internal virtual void Attach(BindableObject target)
        {
            IsSealed = true;
            states.AddOrUpdate(target, new State());
            Evaluate(target);
        }

        internal virtual void Detach(BindableObject target)
        {
            if (states.TryGetValue(target, out var state) && state.Active)
                Deactivate(target, state);
            states.Remove(target);
        }

        internal abstract bool IsConditionMet(BindableObject target);

        internal void Evaluate(BindableObject target)
        {
            if (!states.TryGetValue(target, out var state)) return;
            bool met = IsConditionMet(target);
            if (met == state.Active) return;
            state.Active = met;
            if (met)
            {
                foreach (var setter in Setters)
                {
                    var owner = Owner(target, setter);
                    if (owner == null) continue;
                    state.Saved[setter] = owner.GetValue(setter.Property);
                    setter.Apply(owner, false);
                    state.Applied[setter] = owner.GetValue(setter.Property);
                }
            }
            else
                Deactivate(target, state);
        }

        void Deactivate(BindableObject target, State state)
        {
            state.Active = false;
            foreach (var setter in Setters)
            {
                var owner = Owner(target, setter);
                if (owner == null || !state.Saved.TryGetValue(setter, out var old)) continue;
                if (setter.Value is BindingBase) owner.RemoveBinding(setter.Property);
                // A value another trigger set since stays, as the property's layered values keep the active trigger's.
                else if (!Equals(owner.GetValue(setter.Property), state.Applied[setter])) continue;
                owner.SetValueSilentOrigin(setter.Property, old);
            }
            state.Saved.Clear();
            state.Applied.Clear();
        }

        static BindableObject Owner(BindableObject target, Setter setter)
            => setter.TargetName == null ? target : (target as Element)?.FindByName(setter.TargetName) as BindableObject;

        internal static bool ValueEquals(object actual, object expected)
        {
            if (Equals(actual, expected)) return true;
            if (actual == null || expected == null) return false;
            return TypeConversion.TryConvert(expected, actual.GetType(), out var converted) && Equals(actual, converted);
        }
    }

    [ContentProperty(nameof(Setters))]
    public sealed class Trigger : TriggerBase
    {
        public Trigger(Type targetType) : base(targetType) { }
        public BindableProperty Property { get; set; }
        public object Value { get; set; }

        internal override void Attach(BindableObject target)
        {
            target.PropertyChanged += OnTargetPropertyChanged;
            base.Attach(target);
        }

        internal override void Detach(BindableObject target)
        {
            target.PropertyChanged -= OnTargetPropertyChanged;
            base.Detach(target);
        }

        void OnTargetPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Property.PropertyName || string.IsNullOrEmpty(e.PropertyName))
                Evaluate((BindableObject)sender);
        }

        internal override bool IsConditionMet(BindableObject target) => ValueEquals(target.GetValue(Property), Value);
    }

    [ContentProperty(nameof(Setters))]
    public sealed class DataTrigger : TriggerBase
    {
        BindableProperty watched;

        public DataTrigger(Type targetType) : base(targetType) { }
        public BindingBase Binding { get; set; }
        public object Value { get; set; }

        internal override void Attach(BindableObject target)
        {
            watched = watched ?? BindableProperty.CreateAttached("DataTrigger" + GetHashCode(), typeof(object), typeof(DataTrigger), null,
                propertyChanged: (b, o, n) => Evaluate(b));
            base.Attach(target);
            target.SetBinding(watched, Binding);
        }

        internal override void Detach(BindableObject target)
        {
            target.RemoveBinding(watched);
            base.Detach(target);
        }

        internal override bool IsConditionMet(BindableObject target) => ValueEquals(target.GetValue(watched), Value);
    }

    public sealed class TriggerCollection : ObservableCollection<TriggerBase>
    {
        readonly BindableObject owner;
        internal TriggerCollection(BindableObject owner) { this.owner = owner; }
        protected override void InsertItem(int index, TriggerBase item) { base.InsertItem(index, item); item.Attach(owner); }
        protected override void RemoveItem(int index) { this[index].Detach(owner); base.RemoveItem(index); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}
