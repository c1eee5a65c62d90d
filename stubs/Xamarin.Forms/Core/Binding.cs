// Stand-in for Xamarin.Forms (not served here): bindings that follow dotted paths and indexers,
// re-evaluate on PropertyChanged of any object on the path, and honour mode, converter and format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Xamarin.Forms
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    /// <summary>
    /// The setters here can be changed after the binding has been applied, unlike Xamarin.Forms,
    /// which throws InvalidOperationException once a binding is in use.
    /// </summary>
    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
        public object FallbackValue { get; set; }
        public object TargetNullValue { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";

        public Binding() { }

        /// <summary>
        /// A null or blank path is accepted and then read as the self path "." (PathPart.Parse
        /// returns no parts), unlike Xamarin.Forms, which throws ArgumentNullException for null and
        /// ArgumentException for an empty path.
        /// </summary>
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
            object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        /// <summary>
        /// As on BindingBase, Path, Converter, ConverterParameter and Source can be set again after
        /// the binding is applied, where Xamarin.Forms throws; an already created BindingExpression
        /// keeps the path parts it parsed when it was built.
        /// </summary>
        public string Path { get; set; } = SelfPath;
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly BindableProperty property;
        readonly List<(INotifyPropertyChanged owner, PropertyChangedEventHandler handler)> listeners = new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        readonly List<PathPart> parts;
        object context;
        bool applying;

        public Binding Binding { get; }

        public BindingExpression(Binding binding, BindableObject target, BindableProperty property)
        {
            Binding = binding;
            this.target = target;
            this.property = property;
            parts = PathPart.Parse(binding.Path);
        }

        public BindingMode RealizedMode => Binding.Mode == BindingMode.Default ? property.DefaultBindingMode : Binding.Mode;

        public void Apply(object inheritedContext)
        {
            context = Binding.Source ?? inheritedContext;
            Subscribe();
            var mode = RealizedMode;
            if (mode == BindingMode.OneWayToSource)
                TargetChanged();
            else
                SourceChanged();
        }

        public void Unapply()
        {
            foreach (var (owner, handler) in listeners)
                owner.PropertyChanged -= handler;
            listeners.Clear();
            context = null;
        }

        void Subscribe()
        {
            foreach (var (owner, handler) in listeners)
                owner.PropertyChanged -= handler;
            listeners.Clear();
            if (RealizedMode == BindingMode.OneTime) return;
            object current = context;
            for (int i = 0; i < parts.Count && current != null; i++)
            {
                var part = parts[i];
                if (current is INotifyPropertyChanged npc)
                {
                    string name = part.IsIndexer ? null : part.Name;
                    PropertyChangedEventHandler handler = (s, e) =>
                    {
                        if (string.IsNullOrEmpty(e.PropertyName) || name == null || e.PropertyName == name
                            || (part.IsIndexer && (e.PropertyName == "Item" || e.PropertyName.StartsWith("Item[", StringComparison.Ordinal))))
                        {
                            Subscribe();
                            if (RealizedMode != BindingMode.OneWayToSource) SourceChanged();
                        }
                    };
                    npc.PropertyChanged += handler;
                    listeners.Add((npc, handler));
                }
                if (!part.TryGet(current, out current)) break;
            }
        }

        bool TryGetSourceValue(out object value)
        {
            value = context;
            if (context == null && Binding.Source == null) return false;
            foreach (var part in parts)
            {
                if (value == null) return false;
                if (!part.TryGet(value, out value)) return false;
            }
            return true;
        }

        public void SourceChanged()
        {
            if (applying) return;
            object value;
            if (!TryGetSourceValue(out value))
            {
                value = Binding.FallbackValue ?? property.GetDefault(target);
            }
            else
            {
                if (Binding.Converter != null)
                    value = Binding.Converter.Convert(value, property.ReturnType, Binding.ConverterParameter, CultureInfo.CurrentUICulture);
                if (value == BindableProperty.UnsetValue) return;
                if (Binding.StringFormat != null && value != null)
                    value = string.Format(CultureInfo.CurrentUICulture, Binding.StringFormat, value);
                if (value == null && Binding.TargetNullValue != null)
                    value = Binding.TargetNullValue;
                if (!TypeConversion.TryConvert(value, property.ReturnType, out _))
                    value = Binding.FallbackValue ?? property.GetDefault(target);
            }
            applying = true;
            try { target.SetValueFromBinding(property, value); }
            finally { applying = false; }
        }

        public void TargetChanged()
        {
            var mode = RealizedMode;
            if (applying || (mode != BindingMode.TwoWay && mode != BindingMode.OneWayToSource)) return;
            if (parts.Count == 0) return;
            object owner = context;
            for (int i = 0; i < parts.Count - 1; i++)
            {
                if (owner == null || !parts[i].TryGet(owner, out owner)) return;
            }
            if (owner == null) return;
            object value = target.GetValue(property);
            var last = parts[parts.Count - 1];
            Type sourceType = last.GetMemberType(owner);
            if (Binding.Converter != null)
                value = Binding.Converter.ConvertBack(value, sourceType ?? typeof(object), Binding.ConverterParameter, CultureInfo.CurrentUICulture);
            if (value == BindableProperty.UnsetValue) return;
            if (sourceType != null && !TypeConversion.TryConvert(value, sourceType, out value)) return;
            applying = true;
            try
            {
                last.TrySet(owner, value);
            }
            finally { applying = false; }
        }

        sealed class PathPart
        {
            public string Name;
            public bool IsIndexer;
            public string Index;

            public static List<PathPart> Parse(string path)
            {
                var list = new List<PathPart>();
                path = path?.Trim();
                if (string.IsNullOrEmpty(path) || path == ".") return list;
                foreach (var raw in path.Split('.'))
                {
                    string piece = raw.Trim();
                    if (piece.Length == 0) continue;
                    int bracket = piece.IndexOf('[');
                    if (bracket < 0)
                    {
                        list.Add(new PathPart { Name = piece });
                        continue;
                    }
                    if (bracket > 0) list.Add(new PathPart { Name = piece.Substring(0, bracket) });
                    while (bracket >= 0)
                    {
                        int end = piece.IndexOf(']', bracket);
                        list.Add(new PathPart { IsIndexer = true, Index = piece.Substring(bracket + 1, end - bracket - 1).Trim() });
                        bracket = piece.IndexOf('[', end);
                    }
                }
                return list;
            }

            public Type GetMemberType(object owner)
            {
                if (IsIndexer) return FindIndexer(owner.GetType())?.PropertyType;
                return TypeConversion.PublicProperty(owner.GetType(), Name)?.PropertyType;
            }

            static PropertyInfo FindIndexer(Type type)
            {
                foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (p.GetIndexParameters().Length == 1) return p;
                return null;
            }

            object IndexArgument(PropertyInfo indexer)
            {
                var paramType = indexer.GetIndexParameters()[0].ParameterType;
                TypeConversion.TryConvert(Index, paramType, out var arg);
                return arg;
            }

            public bool TryGet(object owner, out object value)
            {
                value = null;
                try
                {
                    if (IsIndexer)
                    {
                        if (owner is Array array)
                        {
                            int i = int.Parse(Index, CultureInfo.InvariantCulture);
                            if (i < 0 || i >= array.Length) return false;
                            value = array.GetValue(i);
                            return true;
                        }
                        if (owner is IList list && int.TryParse(Index, out int index))
                        {
                            if (index < 0 || index >= list.Count) return false;
                            value = list[index];
                            return true;
                        }
                        var indexer = FindIndexer(owner.GetType());
                        if (indexer == null) return false;
                        value = indexer.GetValue(owner, new[] { IndexArgument(indexer) });
                        return true;
                    }
                    var prop = TypeConversion.PublicProperty(owner.GetType(), Name);
                    if (prop == null || !prop.CanRead || prop.GetIndexParameters().Length > 0) return false;
                    value = prop.GetValue(owner);
                    return true;
                }
                catch (TargetInvocationException)
                {
                    return false;
                }
                catch (KeyNotFoundException)
                {
                    return false;
                }
            }

            public void TrySet(object owner, object value)
            {
                if (IsIndexer)
                {
                    if (owner is IList list && int.TryParse(Index, out int index)) { list[index] = value; return; }
                    var indexer = FindIndexer(owner.GetType());
                    if (indexer != null && indexer.CanWrite) indexer.SetValue(owner, value, new[] { IndexArgument(indexer) });
                    return;
                }
                var prop = TypeConversion.PublicProperty(owner.GetType(), Name);
                if (prop != null && prop.CanWrite && prop.SetMethod.IsPublic) prop.SetValue(owner, value);
            }
        }
    }
}
