// Stand-in for Xamarin.Forms (not served here): the runtime XAML loader. It builds the element tree
// of an embedded .xaml onto the code-behind object: types from the xmlns mappings, attributes converted
// to the property types, property elements, attached properties, content properties, markup
// extensions, events wired to code-behind methods, resources, styles, triggers and deferred templates.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            XamlLoader.Load(view, XamlLoader.FindXaml(callingType));
            return view;
        }

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            XamlLoader.Load(view, xaml);
            return view;
        }
    }

    static class XamlLoader
    {
        internal const string X2009 = "http://schemas.microsoft.com/winfx/2009/xaml";
        internal const string X2006 = "http://schemas.microsoft.com/winfx/2006/xaml";
        internal const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        const string DesignNs = "http://xamarin.com/schemas/2014/forms/design";
        const string CompatibilityNs = "http://schemas.openxmlformats.org/markup-compatibility/2006";

        static readonly ConcurrentDictionary<Assembly, Dictionary<string, string>> xamlByClass = new ConcurrentDictionary<Assembly, Dictionary<string, string>>();
        static readonly ConcurrentDictionary<string, Type> typeCache = new ConcurrentDictionary<string, Type>();
        static readonly Regex ClassAttribute = new Regex("x:Class\\s*=\\s*\"([^\"]+)\"");

        internal static string FindXaml(Type type)
        {
            var map = xamlByClass.GetOrAdd(type.Assembly, assembly =>
            {
                var found = new Dictionary<string, string>();
                foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
                {
                    using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                    {
                        string text = reader.ReadToEnd();
                        var match = ClassAttribute.Match(text);
                        if (match.Success) found[match.Groups[1].Value] = text;
                    }
                }
                return found;
            });
            return map.TryGetValue(type.FullName, out var xaml) ? xaml : throw new XamlParseException($"No embedded XAML found for {type.FullName}");
        }

        internal static void Load(object root, string xaml)
        {
            LoadReferencedAssemblies(root.GetType().Assembly);
            var doc = XDocument.Parse(xaml, LoadOptions.SetLineInfo);
            var scope = new Scope(new NameScope(), null);
            if (root is Element element) element.NameScope = scope.Names;
            var loader = new Loader(root, scope);
            loader.Create(doc.Root, root);
            loader.Apply(doc.Root, root, new List<object>());
        }

        static readonly HashSet<Assembly> loadedReferences = new HashSet<Assembly>();

        static void LoadReferencedAssemblies(Assembly assembly)
        {
            lock (loadedReferences)
            {
                if (!loadedReferences.Add(assembly)) return;
                foreach (var name in assembly.GetReferencedAssemblies())
                {
                    try { LoadReferencedAssemblies(Assembly.Load(name)); }
                    catch (IOException) { }
                }
            }
        }

        internal sealed class Scope
        {
            public Scope(NameScope names, Scope outer) { Names = names; Outer = outer; }
            public NameScope Names { get; }
            public Scope Outer { get; }
            public object FindByName(string name) => Names.FindByName(name) ?? Outer?.FindByName(name);
        }

        internal static Type FindType(string clrNamespaces, string name)
        {
            return typeCache.GetOrAdd(clrNamespaces + "|" + name, key =>
            {
                foreach (var ns in clrNamespaces.Split(';'))
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (assembly.IsDynamic) continue;
                        var type = assembly.GetType(ns + "." + name, false);
                        if (type != null) return type;
                    }
                return null;
            });
        }

        sealed class Loader
        {
            readonly object root;
            readonly Scope scope;
            readonly Dictionary<XElement, object> created = new Dictionary<XElement, object>();

            public Loader(object root, Scope scope)
            {
                this.root = root;
                this.scope = scope;
            }

            static IXmlLineInfo Info(XObject node) => node as IXmlLineInfo;

            static bool IsPropertyElement(XElement e) => e.Name.LocalName.Contains('.');

            /// <summary>
            /// The skipped namespaces are a fixed set here: the design, markup-compatibility and
            /// Blend URIs. Prefixes that an mc:Ignorable attribute names for any other namespace
            /// are still parsed in this stub, unlike Xamarin.Forms, which skips every namespace
            /// that mc:Ignorable lists.
            /// </summary>
            static bool IsIgnorable(string ns) => ns == DesignNs || ns == CompatibilityNs || ns.StartsWith("http://schemas.microsoft.com/expression/blend", StringComparison.Ordinal);

            // Phase 1: create every object of this name scope (templates stay deferred) and register the names.
            public void Create(XElement e, object existing = null)
            {
                if (IsIgnorable(e.Name.NamespaceName)) return;
                if (IsPropertyElement(e))
                {
                    foreach (var child in e.Elements()) Create(child);
                    return;
                }
                object obj = existing ?? Instantiate(e);
                created[e] = obj;
                string name = (string)e.Attribute(XName.Get("Name", X2009)) ?? (string)e.Attribute(XName.Get("Name", X2006));
                if (name != null)
                {
                    scope.Names.RegisterName(name, obj);
                    if (obj is Element named) named.StyleId = name;
                }
                if (obj is DataTemplate && !(obj is DataTemplateSelector))
                {
                    foreach (var child in e.Elements().Where(IsPropertyElement)) Create(child);
                    return;
                }
                foreach (var child in e.Elements()) Create(child);
            }

            Type ResolveElementType(XElement e)
            {
                var type = ResolveType(e.Name.NamespaceName, e.Name.LocalName, e, (string)e.Attribute(XName.Get("TypeArguments", X2009)));
                if (type == null) throw new XamlParseException($"Type {e.Name.LocalName} not found in xmlns {e.Name.NamespaceName}", Info(e));
                return type;
            }

            object Instantiate(XElement e)
            {
                var type = ResolveElementType(e);
                bool hasElements = e.Elements().Any();
                string text = hasElements ? null : e.Value;
                if (!hasElements && !string.IsNullOrEmpty(text) && !typeof(IMarkupExtension).IsAssignableFrom(type)
                    && (TypeConversion.ConverterFor(type) != null || type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type.IsEnum || type == typeof(TimeSpan) || type == typeof(DateTime) || type == typeof(Uri)))
                {
                    return ConvertString(text, type, null, e);
                }
                if (type == typeof(string)) return text ?? "";
                if (type.IsValueType && type.GetConstructor(Type.EmptyTypes) == null)
                    return Activator.CreateInstance(type);
                var ctor = type.GetConstructor(Type.EmptyTypes);
                if (ctor != null) return ctor.Invoke(null);
                foreach (var candidate in type.GetConstructors())
                {
                    var parameters = candidate.GetParameters();
                    var args = new object[parameters.Length];
                    bool ok = true;
                    for (int i = 0; i < parameters.Length && ok; i++)
                    {
                        var attr = e.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, parameters[i].Name, StringComparison.OrdinalIgnoreCase) && a.Name.NamespaceName == "");
                        if (attr == null) { ok = false; break; }
                        args[i] = ValueOf(attr.Value, parameters[i].ParameterType, null, null, e, new List<object>());
                    }
                    if (ok) return candidate.Invoke(args);
                }
                throw new XamlParseException($"No parameterless constructor for {type.FullName}", Info(e));
            }

            // Phase 2: apply attributes and child elements, in document order. Returns the value for the parent.
            public object Apply(XElement e, object obj, List<object> parents)
            {
                var innerParents = new List<object> { obj };
                innerParents.AddRange(parents);

                var attributes = e.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList();
                if (obj is Setter || obj is Trigger)
                    attributes = attributes.OrderBy(a => a.Name.LocalName == "Property" ? 0 : 1).ToList();
                foreach (var attr in attributes)
                    SetAttribute(obj, attr, e, parents);

                if (obj is DataTemplate template && !(obj is DataTemplateSelector))
                {
                    var content = e.Elements().FirstOrDefault(c => !IsPropertyElement(c));
                    foreach (var prop in e.Elements().Where(IsPropertyElement)) ApplyPropertyElement(obj, prop, innerParents);
                    if (content != null)
                    {
                        var captured = innerParents.ToList();
                        var outer = scope;
                        var owner = root;
                        template.LoadTemplate = () => LoadTemplateContent(content, owner, outer, captured);
                    }
                    return obj;
                }

                foreach (var node in e.Nodes())
                {
                    if (node is XElement child)
                    {
                        if (IsIgnorable(child.Name.NamespaceName)) continue;
                        if (IsPropertyElement(child))
                        {
                            ApplyPropertyElement(obj, child, innerParents);
                            continue;
                        }
                        var value = Build(child, innerParents, obj, null);
                        AddContent(obj, value, child, e);
                    }
                    else if (node is XText text && !string.IsNullOrWhiteSpace(text.Value) && e.HasElements)
                    {
                        var cp = ContentPropertyName(obj.GetType());
                        if (cp != null) SetMember(obj, obj.GetType(), cp, text.Value.Trim(), e, parents, false);
                    }
                }
                if (!e.HasElements && !string.IsNullOrWhiteSpace(e.Value) && ContentPropertyName(obj.GetType()) is string contentProperty
                    && TypeConversion.ConverterFor(obj.GetType()) == null && !(obj is string) && !obj.GetType().IsPrimitive)
                {
                    SetMember(obj, obj.GetType(), contentProperty, e.Value.Trim(), e, parents, false);
                }
                return obj;
            }

            static object LoadTemplateContent(XElement content, object owner, Scope outer, List<object> parents)
            {
                var templateScope = new Scope(new NameScope(), outer);
                var loader = new Loader(owner, templateScope);
                loader.Create(content);
                var obj = loader.created[content];
                var value = loader.Apply(content, obj, parents);
                if (value is Element element && element.NameScope == null) element.NameScope = templateScope.Names;
                return ProvideIfExtension(value, loader, content, parents, null, null);
            }

            // Builds a child element's value (its markup extension's value where it is one).
            object Build(XElement child, List<object> parents, object target, object targetProperty)
            {
                var obj = created[child];
                obj = Apply(child, obj, parents);
                return ProvideIfExtension(obj, this, child, parents, target, targetProperty);
            }

            static object ProvideIfExtension(object obj, Loader loader, XElement e, List<object> parents, object target, object targetProperty)
                => obj is IMarkupExtension ext ? ext.ProvideValue(new ServiceProvider(loader, e, parents, target, targetProperty)) : obj;

            void ApplyPropertyElement(object obj, XElement prop, List<object> parents)
            {
                string local = prop.Name.LocalName;
                int dot = local.LastIndexOf('.');
                var ownerType = ResolveType(prop.Name.NamespaceName, local.Substring(0, dot), prop, null)
                    ?? throw new XamlParseException($"Type {local.Substring(0, dot)} not found", Info(prop));
                string member = local.Substring(dot + 1);
                var children = prop.Elements().Where(c => !IsIgnorable(c.Name.NamespaceName)).ToList();
                if (children.Count == 0)
                {
                    if (!string.IsNullOrWhiteSpace(prop.Value))
                        SetMember(obj, ownerType, member, prop.Value.Trim(), prop, parents.Skip(1).ToList(), true);
                    return;
                }
                foreach (var child in children)
                {
                    var value = Build(child, parents, obj, member);
                    AssignChild(obj, ownerType, member, value, child, children.Count == 1);
                }
            }

            void AddContent(object obj, object value, XElement child, XElement parentElement)
            {
                var cp = ContentPropertyName(obj.GetType());
                if (cp != null)
                {
                    AssignChild(obj, obj.GetType(), cp, value, child, parentElement.Elements().Count(c => !IsPropertyElement(c)) == 1);
                    return;
                }
                if (obj is ResourceDictionary dictionary) { AddToDictionary(dictionary, value, child); return; }
                if (obj is IList list) { list.Add(value); return; }
                var add = obj.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
                if (add != null) { add.Invoke(obj, new[] { value }); return; }
                throw new XamlParseException($"Can not set the content of {parentElement.Name.LocalName} as it doesn't have a ContentPropertyAttribute", Info(child));
            }

            static void AddToDictionary(ResourceDictionary dictionary, object value, XElement child)
            {
                string key = (string)child.Attribute(XName.Get("Key", X2009)) ?? (string)child.Attribute(XName.Get("Key", X2006));
                if (key != null) { dictionary[key] = value; return; }
                switch (value)
                {
                    case Style style: dictionary.Add(style); break;
                    case StyleSheets.StyleSheet sheet: dictionary.Add(sheet); break;
                    case ResourceDictionary merged: dictionary.Add(merged); break;
                    default: throw new XamlParseException("Resources in ResourceDictionary require a x:Key attribute", Info(child));
                }
            }

            void AssignChild(object obj, Type ownerType, string member, object value, XElement child, bool single)
            {
                var bp = FindBindableProperty(ownerType, member);
                var clr = ownerType.IsInstanceOfType(obj) ? TypeConversion.PublicProperty(obj.GetType(), member) : null;
                Type memberType = bp?.ReturnType ?? clr?.PropertyType;
                object current = bp != null && obj is BindableObject b ? b.GetValue(bp) : clr != null && clr.CanRead ? clr.GetValue(obj) : null;

                if (current is ResourceDictionary dictionary && !(value is ResourceDictionary))
                {
                    AddToDictionary(dictionary, value, child);
                    return;
                }
                if (memberType == typeof(ResourceDictionary) && value is ResourceDictionary && clr != null && clr.CanWrite)
                {
                    clr.SetValue(obj, value);
                    return;
                }
                bool writable = (bp != null && !bp.IsReadOnly && obj is BindableObject) || (clr != null && clr.CanWrite && clr.SetMethod.IsPublic)
                    || (bp != null && ownerType.GetMethod("Set" + member, BindingFlags.Public | BindingFlags.Static) != null);
                bool assignable = memberType == null || value == null || memberType.IsInstanceOfType(value)
                    || (Nullable.GetUnderlyingType(memberType) ?? memberType).IsInstanceOfType(value)
                    || (!(current is IList) && TypeConversion.TryConvert(value, memberType, out _));
                if (current != null && !(current is string) && (!writable || !assignable) && TryAdd(current, value))
                    return;
                SetMember(obj, ownerType, member, value, child, null, false);
            }

            static bool TryAdd(object collection, object value)
            {
                if (collection is IList list) { list.Add(value); return true; }
                var add = collection.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1
                    && (value == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(value)));
                if (add == null) return false;
                add.Invoke(collection, new[] { value });
                return true;
            }

            void SetAttribute(object obj, XAttribute attr, XElement e, List<object> parents)
            {
                string ns = attr.Name.NamespaceName;
                string local = attr.Name.LocalName;
                if (ns == X2009 || ns == X2006 || IsIgnorable(ns)) return;
                if (ns == "http://www.w3.org/XML/1998/namespace") return;
                if (local.Contains('.'))
                {
                    int dot = local.LastIndexOf('.');
                    string typeNs = ns == "" ? e.GetDefaultNamespace().NamespaceName : ns;
                    var ownerType = ResolveType(typeNs, local.Substring(0, dot), e, null)
                        ?? throw new XamlParseException($"Type {local.Substring(0, dot)} not found", Info(attr));
                    SetMember(obj, ownerType, local.Substring(dot + 1), attr.Value, e, parents, true, attr);
                    return;
                }
                if (IsConstructorParameter(obj, local)) return;
                SetMember(obj, obj.GetType(), local, attr.Value, e, parents, false, attr);
            }

            static bool IsConstructorParameter(object obj, string name)
            {
                var type = obj.GetType();
                if (type.GetConstructor(Type.EmptyTypes) != null) return false;
                var prop = TypeConversion.PublicProperty(type, name);
                return (prop == null || !prop.CanWrite || !prop.SetMethod.IsPublic)
                    && type.GetConstructors().Any(c => c.GetParameters().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)));
            }

            void SetMember(object obj, Type ownerType, string member, object raw, XElement e, List<object> parents, bool attachedSyntax, XAttribute attr = null)
            {
                var line = Info((XObject)attr ?? e);
                var type = obj.GetType();
                bool attached = !ownerType.IsAssignableFrom(type);

                if (!attached)
                {
                    var ev = type.GetEvent(member, BindingFlags.Public | BindingFlags.Instance);
                    if (ev != null && raw is string handlerName)
                    {
                        WireEvent(obj, ev, handlerName, line);
                        return;
                    }
                }

                var bp = FindBindableProperty(attached ? ownerType : type, member);
                var clr = attached ? null : TypeConversion.PublicProperty(type, member);
                var setter = attached || clr == null ? ownerType.GetMethod("Set" + member, BindingFlags.Public | BindingFlags.Static) : null;

                if (obj is Setter && member == "Value" && raw is string && ((Setter)obj).Property is BindableProperty setterProperty)
                {
                    ((Setter)obj).Value = ValueOf((string)raw, setterProperty.ReturnType, PropertyConverter(setterProperty), null, e, parents, obj, clr);
                    return;
                }
                if (obj is Trigger trigger && member == "Value" && raw is string && trigger.Property != null)
                {
                    trigger.Value = ValueOf((string)raw, trigger.Property.ReturnType, PropertyConverter(trigger.Property), null, e, parents, obj, clr);
                    return;
                }
                if ((obj is Setter || obj is Trigger) && member == "Property" && raw is string propertyName)
                {
                    var targetType = TargetTypeOf(obj, parents) ?? throw new XamlParseException("Can not find a TargetType for the Setter's Property", line);
                    var resolved = ResolveBindableProperty(propertyName, targetType, e) ?? throw new XamlParseException($"No property {propertyName} found on {targetType.Name}", line);
                    if (obj is Setter s) s.Property = resolved; else ((Trigger)obj).Property = resolved;
                    return;
                }

                Type memberType = bp?.ReturnType ?? clr?.PropertyType ?? setter?.GetParameters().ElementAtOrDefault(1)?.ParameterType;
                if (memberType == null)
                    throw new XamlParseException($"No property, bindable property, or event found for '{member}'", line);

                object value = raw is string text
                    ? ValueOf(text, memberType, bp != null ? PropertyConverter(bp) : clr != null ? ConverterOf(clr) : null, null, e, parents, obj, (object)bp ?? clr)
                    : raw;

                if (value is BindingBase binding && !typeof(BindingBase).IsAssignableFrom(memberType))
                {
                    if (bp != null && obj is BindableObject bindable)
                    {
                        bindable.SetBinding(bp, binding);
                        return;
                    }
                    throw new XamlParseException($"Can not bind to '{member}': it is not a bindable property", line);
                }

                if (bp != null && obj is BindableObject target && (!attached || setter == null || bp.IsAttached))
                {
                    if (!TypeConversion.TryConvert(value, bp.ReturnType, out var converted))
                        throw new XamlParseException($"Cannot assign property \"{member}\": Property does not exist, or is not assignable, or mismatching type between value and property", line);
                    if (bp.IsReadOnly)
                        throw new XamlParseException($"Cannot assign property \"{member}\": the property is read-only", line);
                    target.SetValue(bp, converted);
                    return;
                }
                if (clr != null && clr.CanWrite && clr.SetMethod.IsPublic)
                {
                    if (!TypeConversion.TryConvert(value, clr.PropertyType, out var converted))
                        throw new XamlParseException($"Cannot assign property \"{member}\": mismatching type between value and property", line);
                    clr.SetValue(obj, converted);
                    return;
                }
                if (setter != null)
                {
                    var p = setter.GetParameters()[1].ParameterType;
                    TypeConversion.TryConvert(value, p, out var converted);
                    setter.Invoke(null, new[] { obj, converted });
                    return;
                }
                if (clr != null && clr.CanRead && clr.GetValue(obj) is object current && value is IEnumerable items && !(value is string))
                {
                    foreach (var item in items) TryAdd(current, item);
                    return;
                }
                throw new XamlParseException($"Cannot assign property \"{member}\": Property does not exist, or is not assignable", line);
            }

            void WireEvent(object obj, EventInfo ev, string handlerName, IXmlLineInfo line)
            {
                MethodInfo method = null;
                for (var t = root.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(handlerName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (method == null)
                    throw new XamlParseException($"No method {handlerName} found on type {root.GetType()}", line);
                Delegate handler;
                try { handler = Delegate.CreateDelegate(ev.EventHandlerType, root, method); }
                catch (ArgumentException ex) { throw new XamlParseException($"Signature (return type) of EventHandler \"{root.GetType()}.{handlerName}\" doesn't match the event type", line, ex); }
                ev.AddEventHandler(obj, handler);
            }

            static Type TargetTypeOf(object obj, List<object> parents)
            {
                if (obj is TriggerBase t) return t.TargetType;
                foreach (var parent in parents)
                {
                    if (parent is Style style) return style.TargetType;
                    if (parent is TriggerBase trigger) return trigger.TargetType;
                }
                return null;
            }

            BindableProperty ResolveBindableProperty(string name, Type targetType, XElement e)
            {
                int dot = name.LastIndexOf('.');
                if (dot < 0) return FindBindableProperty(targetType, name);
                string typeName = name.Substring(0, dot);
                var owner = ResolveQualifiedType(typeName, e);
                return owner == null ? null : FindBindableProperty(owner, name.Substring(dot + 1));
            }

            static TypeConverter PropertyConverter(BindableProperty bp)
            {
                var clr = TypeConversion.PublicProperty(bp.DeclaringType, bp.PropertyName);
                if (clr != null) return ConverterOf(clr);
                var getter = bp.DeclaringType.GetMethod("Get" + bp.PropertyName, BindingFlags.Public | BindingFlags.Static);
                var attr = getter?.GetCustomAttribute<TypeConverterAttribute>();
                return attr?.ConverterType != null ? (TypeConverter)Activator.CreateInstance(attr.ConverterType) : null;
            }

            static TypeConverter ConverterOf(PropertyInfo clr)
            {
                var attr = clr.GetCustomAttribute<TypeConverterAttribute>();
                return attr?.ConverterType != null ? (TypeConverter)Activator.CreateInstance(attr.ConverterType) : null;
            }

            // Turns an attribute string into a value: markup extensions, or conversion to the member's type.
            object ValueOf(string text, Type type, TypeConverter converter, object unused, XElement e, List<object> parents, object target = null, object targetProperty = null)
            {
                string trimmed = text.Trim();
                if (trimmed.StartsWith("{}", StringComparison.Ordinal))
                    return ConvertString(text.Substring(text.IndexOf("{}", StringComparison.Ordinal) + 2), type, converter, e);
                if (trimmed.StartsWith("{", StringComparison.Ordinal) && trimmed.EndsWith("}", StringComparison.Ordinal))
                    return ParseMarkup(trimmed, e, parents, target, targetProperty);
                return ConvertString(text, type, converter, e);
            }

            object ConvertString(string text, Type type, TypeConverter converter, XElement e)
            {
                try
                {
                    if (converter != null) return converter.ConvertFromInvariantString(text);
                    if (type == typeof(Type)) return ResolveQualifiedType(text.Trim(), e) ?? throw new XamlParseException($"Type {text} not found", Info(e));
                    if (type == typeof(object) || type == typeof(string)) return text;
                    var under = Nullable.GetUnderlyingType(type) ?? type;
                    if (TypeConversion.TryFromString(text, under, out var value)) return value;
                }
                catch (XamlParseException) { throw; }
                catch (Exception ex)
                {
                    throw new XamlParseException($"Cannot convert \"{text}\" into {type}", Info(e), ex);
                }
                throw new XamlParseException($"Cannot convert \"{text}\" into {type}", Info(e));
            }

            object ParseMarkup(string text, XElement e, List<object> parents, object target, object targetProperty)
            {
                string body = text.Substring(1, text.Length - 2).Trim();
                int split = 0;
                while (split < body.Length && !char.IsWhiteSpace(body[split]) && body[split] != ',') split++;
                string name = body.Substring(0, split);
                string rest = body.Substring(split).Trim();

                var type = ResolveMarkupType(name, e) ?? throw new XamlParseException($"MarkupExtension {name} not found", Info(e));
                var ext = Activator.CreateInstance(type);
                foreach (var arg in SplitArguments(rest))
                {
                    int eq = IndexOfTopLevel(arg, '=');
                    string prop = eq < 0 ? ContentPropertyName(type) : arg.Substring(0, eq).Trim();
                    string raw = eq < 0 ? arg : arg.Substring(eq + 1);
                    var pi = type.GetProperty(prop) ?? throw new XamlParseException($"No property {prop} on {type.Name}", Info(e));
                    string valueText = Unquote(raw.Trim());
                    // A quoted value is a literal (StringFormat='{0:C}'), as in Xamarin.Forms' markup parser.
                    bool quoted = raw.Trim().StartsWith("'", StringComparison.Ordinal) || raw.Trim().StartsWith("\"", StringComparison.Ordinal);
                    object value = !quoted && valueText.StartsWith("{", StringComparison.Ordinal) && !valueText.StartsWith("{}", StringComparison.Ordinal)
                        ? ParseMarkup(valueText, e, parents, ext, pi)
                        : ConvertString(valueText.StartsWith("{}", StringComparison.Ordinal) ? valueText.Substring(2) : valueText, pi.PropertyType, ConverterOf(pi), e);
                    if (!TypeConversion.TryConvert(value, pi.PropertyType, out var converted))
                        throw new XamlParseException($"Cannot assign {prop} of {name}", Info(e));
                    pi.SetValue(ext, converted);
                }
                return ext is IMarkupExtension markup ? markup.ProvideValue(new ServiceProvider(this, e, parents, target, targetProperty)) : ext;
            }

            static string Unquote(string s)
            {
                if (s.Length >= 2 && (s[0] == '\'' && s[s.Length - 1] == '\'' || s[0] == '"' && s[s.Length - 1] == '"'))
                    s = s.Substring(1, s.Length - 2);
                return s.Replace("\\,", ",").Replace("\\{", "{").Replace("\\}", "}");
            }

            static int IndexOfTopLevel(string s, char c)
            {
                int depth = 0;
                bool quoted = false;
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] == '\'') quoted = !quoted;
                    else if (quoted) continue;
                    else if (s[i] == '{') depth++;
                    else if (s[i] == '}') depth--;
                    else if (s[i] == c && depth == 0) return i;
                }
                return -1;
            }

            static IEnumerable<string> SplitArguments(string s)
            {
                var current = new StringBuilder();
                int depth = 0;
                bool quoted = false;
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '\\' && i + 1 < s.Length) { current.Append(c).Append(s[++i]); continue; }
                    if (c == '\'') quoted = !quoted;
                    if (!quoted && c == '{') depth++;
                    if (!quoted && c == '}') depth--;
                    if (c == ',' && depth == 0 && !quoted)
                    {
                        if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
                        current.Clear();
                        continue;
                    }
                    current.Append(c);
                }
                if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
            }

            Type ResolveMarkupType(string name, XElement e)
            {
                string prefix = "", local = name;
                int colon = name.IndexOf(':');
                if (colon >= 0) { prefix = name.Substring(0, colon); local = name.Substring(colon + 1); }
                string ns = prefix == "" ? e.GetDefaultNamespace().NamespaceName : e.GetNamespaceOfPrefix(prefix)?.NamespaceName;
                if (ns == null) return null;
                return ResolveType(ns, local + "Extension", e, null, exact: true) ?? ResolveType(ns, local, e, null, exact: true);
            }

            internal Type ResolveQualifiedType(string qualified, XElement e)
            {
                string prefix = "", local = qualified;
                int colon = qualified.IndexOf(':');
                if (colon >= 0) { prefix = qualified.Substring(0, colon); local = qualified.Substring(colon + 1); }
                string ns = prefix == "" ? e.GetDefaultNamespace().NamespaceName : e.GetNamespaceOfPrefix(prefix)?.NamespaceName;
                return ns == null ? null : ResolveType(ns, local, e, null);
            }

            internal Type ResolveType(string ns, string local, XElement e, string typeArguments, bool exact = false)
            {
                if (local.Contains('.'))
                {
                    // A nested type (Outer.Inner) as markup names it.
                    int dot = local.IndexOf('.');
                    var outer = ResolveType(ns, local.Substring(0, dot), e, null, exact);
                    return outer?.GetNestedType(local.Substring(dot + 1));
                }
                if (ns == X2009 || ns == X2006)
                {
                    switch (local)
                    {
                        case "String": return typeof(string);
                        case "Object": return typeof(object);
                        case "Boolean": return typeof(bool);
                        case "Byte": return typeof(byte);
                        case "Int16": return typeof(short);
                        case "Int32": return typeof(int);
                        case "Int64": return typeof(long);
                        case "Single": return typeof(float);
                        case "Double": return typeof(double);
                        case "Decimal": return typeof(decimal);
                        case "Char": return typeof(char);
                        case "TimeSpan": return typeof(TimeSpan);
                        case "DateTime": return typeof(DateTime);
                        case "Uri": return typeof(Uri);
                        case "Array": case "ArrayExtension": return typeof(ArrayExtension);
                        case "Null": case "NullExtension": return typeof(NullExtension);
                        case "Type": case "TypeExtension": return typeof(TypeExtension);
                        case "Static": case "StaticExtension": return typeof(StaticExtension);
                        case "Reference": case "ReferenceExtension": return typeof(ReferenceExtension);
                        default: return null;
                    }
                }
                string clrNamespaces;
                // Only the namespace part of a clr-namespace mapping is kept. Any assembly= part
                // is dropped, and FindType searches every loaded non-dynamic assembly and takes
                // the first match, whereas Xamarin.Forms looks in the named assembly. Any other
                // xmlns, whatever its URI, falls back to the Xamarin.Forms and Xamarin.Forms.Xaml
                // namespaces here instead of being resolved through Xamarin.Forms' xmlns
                // definitions.
                if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal))
                    clrNamespaces = ns.Substring(14).Split(';')[0].Trim();
                else if (ns.StartsWith("using:", StringComparison.Ordinal))
                    clrNamespaces = ns.Substring(6).Trim();
                else
                    clrNamespaces = "Xamarin.Forms;Xamarin.Forms.Xaml";

                string name = local;
                Type[] args = null;
                if (!string.IsNullOrEmpty(typeArguments))
                {
                    args = typeArguments.Split(',').Select(a => ResolveQualifiedType(a.Trim(), e)).ToArray();
                    if (args.Any(a => a == null)) return null;
                    name += "`" + args.Length;
                }
                var type = FindType(clrNamespaces, name);
                if (type == null && !exact && args == null) type = FindType(clrNamespaces, name + "Extension");
                if (type != null && args != null) type = type.MakeGenericType(args);
                return type;
            }

            internal object FindByName(string name) => scope.FindByName(name);
            internal object Root => root;
        }

        internal static BindableProperty FindBindableProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var field = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field != null && field.GetValue(null) is BindableProperty bp) return bp;
                var prop = t.GetProperty(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (prop != null && prop.GetValue(null) is BindableProperty bp2) return bp2;
            }
            return null;
        }

        internal static string ContentPropertyName(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var attr = t.GetCustomAttribute<ContentPropertyAttribute>(false);
                if (attr != null) return attr.Name;
            }
            return null;
        }

        sealed class ServiceProvider : IServiceProvider, IProvideParentValues, IRootObjectProvider, IXamlTypeResolver, IReferenceProvider, IXmlLineInfoProvider
        {
            readonly Loader loader;
            readonly XElement element;
            readonly List<object> parents;

            public ServiceProvider(Loader loader, XElement element, List<object> parents, object target, object targetProperty)
            {
                this.loader = loader;
                this.element = element;
                this.parents = parents;
                TargetObject = target;
                TargetProperty = targetProperty;
            }

            public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
            public object TargetObject { get; }
            public object TargetProperty { get; }
            public IEnumerable<object> ParentObjects => TargetObject == null ? parents : new[] { TargetObject }.Concat(parents);
            public object RootObject => loader.Root;
            public IXmlLineInfo XmlLineInfo => element;
            public object FindByName(string name) => loader.FindByName(name);

            public Type Resolve(string qualifiedTypeName, IServiceProvider serviceProvider = null)
                => loader.ResolveQualifiedType(qualifiedTypeName, element) ?? throw new XamlParseException($"Type {qualifiedTypeName} not found", element);

            public bool TryResolve(string qualifiedTypeName, out Type type)
            {
                type = loader.ResolveQualifiedType(qualifiedTypeName, element);
                return type != null;
            }
        }
    }
}

namespace Xamarin.Forms
{
    [ContentProperty(nameof(Platforms))]
    public class OnPlatform<T>
    {
        public OnPlatform() { Platforms = new List<On>(); }

        bool hasDefault, hasAndroid, hasiOS;
        T defaultValue, android, ios;
        public T Default { get => defaultValue; set { hasDefault = true; defaultValue = value; } }
        public T Android { get => android; set { hasAndroid = true; android = value; } }
        public T iOS { get => ios; set { hasiOS = true; ios = value; } }
        public IList<On> Platforms { get; private set; }

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            foreach (var on in onPlatform.Platforms)
            {
                if (on.Platform == null || !on.Platform.Contains(Device.RuntimePlatform)) continue;
                if (on.Value is T t) return t;
                if (TypeConversion.TryConvert(on.Value, typeof(T), out var converted)) return (T)converted;
            }
            if (Device.RuntimePlatform == Device.Android && onPlatform.hasAndroid) return onPlatform.android;
            if (Device.RuntimePlatform == Device.iOS && onPlatform.hasiOS) return onPlatform.ios;
            return onPlatform.hasDefault ? onPlatform.defaultValue : default;
        }
    }

    [ContentProperty(nameof(Value))]
    public sealed class On
    {
        [TypeConverter(typeof(ListStringTypeConverter))]
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }

    public sealed class ListStringTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
            => value?.Split(',').Select(v => v.Trim()).ToList();
    }
}
