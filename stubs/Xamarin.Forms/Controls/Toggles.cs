// Stand-in for Xamarin.Forms (not served here): Switch, CheckBox, RadioButton and RadioButtonGroup.
// The platform (the device) toggles them by setting IsToggled/IsChecked; the events follow the property.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms
{
    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value) { Value = value; }
        public bool Value { get; }
    }

    public class CheckedChangedEventArgs : EventArgs
    {
        public CheckedChangedEventArgs(bool value) { Value = value; }
        public bool Value { get; }
    }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(Switch), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));

        public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }

        public event EventHandler<ToggledEventArgs> Toggled;
    }

    public class CheckBox : View
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((CheckBox)b).CheckedChanged?.Invoke(b, new CheckedChangedEventArgs((bool)n)));
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(CheckBox), Color.Default);

        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

        public event EventHandler<CheckedChangedEventArgs> CheckedChanged;
    }

    public class RadioButton : View
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(object), typeof(RadioButton), null);
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(object), typeof(RadioButton), null);
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(RadioButton), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((RadioButton)b).OnIsCheckedChanged((bool)n));
        public static readonly BindableProperty GroupNameProperty = BindableProperty.Create(nameof(GroupName), typeof(string), typeof(RadioButton), null);

        public object Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public string GroupName { get => (string)GetValue(GroupNameProperty); set => SetValue(GroupNameProperty, value); }

        public event EventHandler<CheckedChangedEventArgs> CheckedChanged;

        // As in Xamarin.Forms: the others of the group are unchecked first, then this one reports.
        void OnIsCheckedChanged(bool isChecked)
        {
            if (isChecked)
                foreach (var other in GroupMembers().Where(r => r != this && r.IsChecked))
                    other.IsChecked = false;
            CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(isChecked));
        }

        // The group: its GroupName (or the RadioButtonGroup.GroupName of a layout holding it) within the
        // page it is on; without a name, the radio buttons that share its parent.
        IEnumerable<RadioButton> GroupMembers()
        {
            string group = EffectiveGroupName;
            if (string.IsNullOrEmpty(group))
                return Parent == null ? Enumerable.Empty<RadioButton>()
                    : Parent.LogicalChildren.OfType<RadioButton>().Where(r => string.IsNullOrEmpty(r.EffectiveGroupName));
            Element root = this;
            while (root.Parent != null && !(root is Page)) root = root.Parent;
            return Descendants(root).OfType<RadioButton>().Where(r => r.EffectiveGroupName == group);
        }

        string EffectiveGroupName
        {
            get
            {
                if (!string.IsNullOrEmpty(GroupName)) return GroupName;
                for (var e = Parent; e != null; e = e.Parent)
                    if (RadioButtonGroup.GetGroupName(e) is string name && name.Length > 0) return name;
                return null;
            }
        }

        static IEnumerable<Element> Descendants(Element element)
        {
            foreach (var child in element.LogicalChildren)
            {
                yield return child;
                foreach (var descendant in Descendants(child)) yield return descendant;
            }
        }
    }

    /// <summary>
    /// Only GroupName is kept here. Xamarin.Forms also has a SelectedValue attached property, which
    /// follows the Value of the checked button; this stub lacks it.
    /// </summary>
    public static class RadioButtonGroup
    {
        public static readonly BindableProperty GroupNameProperty = BindableProperty.CreateAttached("GroupName", typeof(string), typeof(RadioButtonGroup), null);

        public static string GetGroupName(BindableObject bindable) => (string)bindable.GetValue(GroupNameProperty);
        public static void SetGroupName(BindableObject bindable, string groupName) => bindable.SetValue(GroupNameProperty, groupName);
    }
}
