// Stand-in for Xamarin.Forms (not served here): XAML attributes, services and the markup extensions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Xamarin.Forms.Xaml
{
    [Flags]
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { XamlCompilationOptions = xamlCompilationOptions; }
        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class XamlFilePathAttribute : Attribute
    {
        public XamlFilePathAttribute(string filePath) { FilePath = filePath; }
        public string FilePath { get; }
    }

    public interface IMarkupExtension
    {
        object ProvideValue(IServiceProvider serviceProvider);
    }

    public interface IMarkupExtension<out T> : IMarkupExtension
    {
        new T ProvideValue(IServiceProvider serviceProvider);
    }

    public interface IProvideValueTarget
    {
        object TargetObject { get; }
        object TargetProperty { get; }
    }

    public interface IProvideParentValues : IProvideValueTarget
    {
        IEnumerable<object> ParentObjects { get; }
    }

    public interface IRootObjectProvider
    {
        object RootObject { get; }
    }

    public interface IXamlTypeResolver
    {
        Type Resolve(string qualifiedTypeName, IServiceProvider serviceProvider = null);
        bool TryResolve(string qualifiedTypeName, out Type type);
    }

    public interface IReferenceProvider
    {
        object FindByName(string name);
    }

    public interface IXmlLineInfoProvider
    {
        IXmlLineInfo XmlLineInfo { get; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message, IXmlLineInfo xmlInfo = null, Exception innerException = null)
            : base(xmlInfo != null && xmlInfo.HasLineInfo() ? $"Position {xmlInfo.LineNumber}:{xmlInfo.LinePosition}. {message}" : message, innerException)
        {
            XmlInfo = xmlInfo;
        }

        public IXmlLineInfo XmlInfo { get; }
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider provider) where T : class => provider?.GetService(typeof(T)) as T;
    }

    [ContentProperty(nameof(Key))]
    public sealed class StaticResourceExtension : IMarkupExtension
    {
        public string Key { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Key == null) throw new XamlParseException("you must specify a key in {StaticResource}", serviceProvider.GetService<IXmlLineInfoProvider>()?.XmlLineInfo);
            var parents = serviceProvider.GetService<IProvideParentValues>()?.ParentObjects ?? Enumerable.Empty<object>();
            foreach (var parent in parents)
            {
                ResourceDictionary resources = parent as ResourceDictionary
                    ?? ((parent as IResourcesProvider)?.IsResourcesCreated == true ? ((IResourcesProvider)parent).Resources : null);
                if (resources != null && resources.TryGetValue(Key, out var value)) return value;
            }
            foreach (var parent in parents.OfType<Element>())
                if (parent.TryGetResource(Key, out var value)) return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(Key, out var appValue)) return appValue;
            throw new XamlParseException($"StaticResource not found for key {Key}", serviceProvider.GetService<IXmlLineInfoProvider>()?.XmlLineInfo);
        }
    }

    [ContentProperty(nameof(Key))]
    public sealed class DynamicResourceExtension : IMarkupExtension
    {
        public string Key { get; set; }

        // Resolved once where it is set (the stand-in does not track later changes of the resource).
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // A null or missing key yields null here, and the lookup happens at once.
            // Xamarin.Forms does no lookup at this point: it returns a DynamicResource that
            // resolves the key later, and it throws when the key is null.
            try { return new StaticResourceExtension { Key = Key }.ProvideValue(serviceProvider); }
            catch (XamlParseException) { return null; }
        }
    }

    [ContentProperty(nameof(Path))]
    public sealed class BindingExtension : IMarkupExtension<BindingBase>
    {
        public string Path { get; set; } = Binding.SelfPath;
        public BindingMode Mode { get; set; } = BindingMode.Default;
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public string StringFormat { get; set; }
        public object Source { get; set; }
        public object TargetNullValue { get; set; }
        public object FallbackValue { get; set; }

        public BindingBase ProvideValue(IServiceProvider serviceProvider)
            => new Binding(Path, Mode, Converter, ConverterParameter, StringFormat, Source) { TargetNullValue = TargetNullValue, FallbackValue = FallbackValue };

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }

    [ContentProperty(nameof(Name))]
    public sealed class ReferenceExtension : IMarkupExtension
    {
        public string Name { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            var value = serviceProvider.GetService<IReferenceProvider>()?.FindByName(Name);
            if (value == null) throw new XamlParseException($"Can not find the object referenced by `{Name}`", serviceProvider.GetService<IXmlLineInfoProvider>()?.XmlLineInfo);
            return value;
        }
    }

    [ContentProperty(nameof(Member))]
    public sealed class StaticExtension : IMarkupExtension
    {
        public string Member { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            int dot = Member.LastIndexOf('.');
            if (dot < 0) throw new XamlParseException("Syntax for x:Static is [Member=][prefix:]typeName.staticMemberName");
            var type = serviceProvider.GetService<IXamlTypeResolver>().Resolve(Member.Substring(0, dot));
            string name = Member.Substring(dot + 1);
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            var field = type.GetField(name, flags);
            if (field != null) return field.GetValue(null);
            var prop = type.GetProperty(name, flags);
            if (prop != null) return prop.GetValue(null);
            throw new XamlParseException($"No static member found for {Member}", serviceProvider.GetService<IXmlLineInfoProvider>()?.XmlLineInfo);
        }
    }

    [ContentProperty(nameof(TypeName))]
    public sealed class TypeExtension : IMarkupExtension<Type>
    {
        public string TypeName { get; set; }
        public Type ProvideValue(IServiceProvider serviceProvider) => serviceProvider.GetService<IXamlTypeResolver>().Resolve(TypeName);
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }

    public sealed class NullExtension : IMarkupExtension
    {
        public object ProvideValue(IServiceProvider serviceProvider) => null;
    }

    [ContentProperty(nameof(Items))]
    public sealed class ArrayExtension : IMarkupExtension<Array>
    {
        public Type Type { get; set; }
        public IList Items { get; } = new ArrayList();

        public Array ProvideValue(IServiceProvider serviceProvider)
        {
            // With no Type set, this stub builds an array of object. Xamarin.Forms throws instead,
            // because x:Array requires a Type.
            var array = Array.CreateInstance(Type ?? typeof(object), Items.Count);
            for (int i = 0; i < Items.Count; i++)
            {
                TypeConversion.TryConvert(Items[i], Type ?? typeof(object), out var item);
                array.SetValue(item, i);
            }
            return array;
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }

    public sealed class OnPlatformExtension : IMarkupExtension
    {
        public object Default { get; set; }
        public object Android { get; set; }
        public object iOS { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            object value;
            // Only Android and iOS have their own values here, so every other platform gets
            // Default. Xamarin.Forms also offers properties for other platforms, such as UWP,
            // macOS and Tizen.
            switch (Device.RuntimePlatform)
            {
                case Device.Android: value = Android ?? Default; break;
                case Device.iOS: value = iOS ?? Default; break;
                default: value = Default; break;
            }
            var target = serviceProvider.GetService<IProvideValueTarget>()?.TargetProperty;
            Type type = (target as BindableProperty)?.ReturnType ?? (target as PropertyInfo)?.PropertyType;
            if (Converter != null) value = Converter.Convert(value, type, ConverterParameter, System.Globalization.CultureInfo.CurrentUICulture);
            if (value == null && type != null && type.IsValueType) return Activator.CreateInstance(type);
            if (type != null && value is string s && TypeConversion.TryFromString(s, Nullable.GetUnderlyingType(type) ?? type, out var converted)) return converted;
            return value;
        }
    }
}

namespace Xamarin.Forms.Xaml
{
    // <StyleSheet Source="..."/> or <StyleSheet>css</StyleSheet> in a ResourceDictionary: accepted and kept, not read or applied.
    [ContentProperty(nameof(Style))]
    public sealed class StyleSheetExtension : IMarkupExtension
    {
        public string Style { get; set; }
        public Uri Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider) => StyleSheets.StyleSheet.FromString(Style ?? "");
    }
}
