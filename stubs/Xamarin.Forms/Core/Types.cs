// Stand-in for Xamarin.Forms (not served here): value types kept as values (nothing is drawn or laid out).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
    [TypeConverter(typeof(ColorTypeConverter))]
    public readonly struct Color : IEquatable<Color>
    {
        readonly bool isDefault;
        /// <summary>
        /// This stub stores only the four RGBA channels, each clamped to 0..1. Xamarin.Forms' Color
        /// also exposes Hue, Saturation and Luminosity and has HSL factories such as FromHsla.
        /// </summary>
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        Color(double r, double g, double b, double a, bool isDefault)
        {
            R = Clamp(r); G = Clamp(g); B = Clamp(b); A = Clamp(a);
            this.isDefault = isDefault;
        }

        public Color(double r, double g, double b, double a) : this(r, g, b, a, false) { }
        public Color(double r, double g, double b) : this(r, g, b, 1, false) { }
        public Color(double value) : this(value, value, value, 1, false) { }

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public bool IsDefault => isDefault;
        /// <summary>
        /// The private constructor clamps Default's -1 channels as well, so R, G, B and A all read
        /// 0 here. In Xamarin.Forms the default color reports -1 for each channel, and only
        /// IsDefault tells the two apart.
        /// </summary>
        public static Color Default => new Color(-1, -1, -1, -1, true);
        public static Color Accent { get; internal set; } = FromHex("#034490");

        public static Color FromRgb(int r, int g, int b) => new Color(r / 255.0, g / 255.0, b / 255.0);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);

        public static Color FromHex(string hex)
        {
            string h = (hex ?? "").Trim().TrimStart('#');
            int v(int i, int n) => int.Parse(h.Substring(i, n), NumberStyles.HexNumber);
            switch (h.Length)
            {
                case 3: return FromRgb(v(0, 1) * 17, v(1, 1) * 17, v(2, 1) * 17);
                case 4: return FromRgba(v(1, 1) * 17, v(2, 1) * 17, v(3, 1) * 17, v(0, 1) * 17);
                case 6: return FromRgb(v(0, 2), v(2, 2), v(4, 2));
                case 8: return FromRgba(v(2, 2), v(4, 2), v(6, 2), v(0, 2));
                default: return Default;
            }
        }

        public string ToHex()
        {
            int c(double x) => (int)Math.Round(x * 255);
            return $"#{c(A):X2}{c(R):X2}{c(G):X2}{c(B):X2}";
        }

        public bool Equals(Color other) => isDefault == other.isDefault && R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A, isDefault);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);

        /// <summary>
        /// This stub gives "Default", a matching color name, or #AARRGGBB hex, so opaque pure red
        /// prints as "Red". Xamarin.Forms instead returns a bracketed list of A, R, G, B, hue,
        /// saturation and luminosity.
        /// </summary>
        public override string ToString()
        {
            if (isDefault) return "Default";
            foreach (var pair in Named)
                if (pair.Value.Equals(this)) return pair.Key;
            return ToHex();
        }

        static readonly Dictionary<string, Color> Named = BuildNamed();

        static Dictionary<string, Color> BuildNamed()
        {
            const string table = "AliceBlue=F0F8FF,AntiqueWhite=FAEBD7,Aqua=00FFFF,Aquamarine=7FFFD4,Azure=F0FFFF,Beige=F5F5DC,Bisque=FFE4C4,Black=000000,"
                + "BlanchedAlmond=FFEBCD,Blue=0000FF,BlueViolet=8A2BE2,Brown=A52A2A,BurlyWood=DEB887,CadetBlue=5F9EA0,Chartreuse=7FFF00,Chocolate=D2691E,"
                + "Coral=FF7F50,CornflowerBlue=6495ED,Cornsilk=FFF8DC,Crimson=DC143C,Cyan=00FFFF,DarkBlue=00008B,DarkCyan=008B8B,DarkGoldenrod=B8860B,"
                + "DarkGray=A9A9A9,DarkGreen=006400,DarkKhaki=BDB76B,DarkMagenta=8B008B,DarkOliveGreen=556B2F,DarkOrange=FF8C00,DarkOrchid=9932CC,"
                + "DarkRed=8B0000,DarkSalmon=E9967A,DarkSeaGreen=8FBC8F,DarkSlateBlue=483D8B,DarkSlateGray=2F4F4F,DarkTurquoise=00CED1,DarkViolet=9400D3,"
                + "DeepPink=FF1493,DeepSkyBlue=00BFFF,DimGray=696969,DodgerBlue=1E90FF,Firebrick=B22222,FloralWhite=FFFAF0,ForestGreen=228B22,Fuchsia=FF00FF,"
                + "Gainsboro=DCDCDC,GhostWhite=F8F8FF,Gold=FFD700,Goldenrod=DAA520,Gray=808080,Green=008000,GreenYellow=ADFF2F,Honeydew=F0FFF0,HotPink=FF69B4,"
                + "IndianRed=CD5C5C,Indigo=4B0082,Ivory=FFFFF0,Khaki=F0E68C,Lavender=E6E6FA,LavenderBlush=FFF0F5,LawnGreen=7CFC00,LemonChiffon=FFFACD,"
                + "LightBlue=ADD8E6,LightCoral=F08080,LightCyan=E0FFFF,LightGoldenrodYellow=FAFAD2,LightGray=D3D3D3,LightGreen=90EE90,LightPink=FFB6C1,"
                + "LightSalmon=FFA07A,LightSeaGreen=20B2AA,LightSkyBlue=87CEFA,LightSlateGray=778899,LightSteelBlue=B0C4DE,LightYellow=FFFFE0,Lime=00FF00,"
                + "LimeGreen=32CD32,Linen=FAF0E6,Magenta=FF00FF,Maroon=800000,MediumAquamarine=66CDAA,MediumBlue=0000CD,MediumOrchid=BA55D3,"
                + "MediumPurple=9370DB,MediumSeaGreen=3CB371,MediumSlateBlue=7B68EE,MediumSpringGreen=00FA9A,MediumTurquoise=48D1CC,MediumVioletRed=C71585,"
                + "MidnightBlue=191970,MintCream=F5FFFA,MistyRose=FFE4E1,Moccasin=FFE4B5,NavajoWhite=FFDEAD,Navy=000080,OldLace=FDF5E6,Olive=808000,"
                + "OliveDrab=6B8E23,Orange=FFA500,OrangeRed=FF4500,Orchid=DA70D6,PaleGoldenrod=EEE8AA,PaleGreen=98FB98,PaleTurquoise=AFEEEE,"
                + "PaleVioletRed=DB7093,PapayaWhip=FFEFD5,PeachPuff=FFDAB9,Peru=CD853F,Pink=FFC0CB,Plum=DDA0DD,PowderBlue=B0E0E6,Purple=800080,Red=FF0000,"
                + "RosyBrown=BC8F8F,RoyalBlue=4169E1,SaddleBrown=8B4513,Salmon=FA8072,SandyBrown=F4A460,SeaGreen=2E8B57,SeaShell=FFF5EE,Sienna=A0522D,"
                + "Silver=C0C0C0,SkyBlue=87CEEB,SlateBlue=6A5ACD,SlateGray=708090,Snow=FFFAFA,SpringGreen=00FF7F,SteelBlue=4682B4,Tan=D2B48C,Teal=008080,"
                + "Thistle=D8BFD8,Tomato=FF6347,Turquoise=40E0D0,Violet=EE82EE,Wheat=F5DEB3,White=FFFFFF,WhiteSmoke=F5F5F5,Yellow=FFFF00,YellowGreen=9ACD32";
            var named = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in table.Split(','))
            {
                var kv = entry.Split('=');
                named[kv[0]] = FromHex(kv[1]);
            }
            named["Transparent"] = new Color(1, 1, 1, 0);
            return named;
        }

        internal static bool TryParse(string text, out Color color)
        {
            text = text?.Trim() ?? "";
            if (text.StartsWith("Color.", StringComparison.Ordinal)) text = text.Substring(6);
            if (text.StartsWith("#", StringComparison.Ordinal)) { color = FromHex(text); return !color.IsDefault; }
            if (text.Equals("Default", StringComparison.OrdinalIgnoreCase)) { color = Default; return true; }
            if (text.Equals("Accent", StringComparison.OrdinalIgnoreCase)) { color = Accent; return true; }
            return Named.TryGetValue(text, out color);
        }

        /// <summary>
        /// This stub exposes only these eleven colors as static members; other names in the table
        /// are reachable only through TryParse. Xamarin.Forms declares a static field for every
        /// named color.
        /// </summary>
        public static Color Transparent => Named["Transparent"];
        public static Color Black => Named["Black"];
        public static Color White => Named["White"];
        public static Color Red => Named["Red"];
        public static Color Green => Named["Green"];
        public static Color Blue => Named["Blue"];
        public static Color Orange => Named["Orange"];
        public static Color Gray => Named["Gray"];
        public static Color DarkGray => Named["DarkGray"];
        public static Color LightGray => Named["LightGray"];
        public static Color Yellow => Named["Yellow"];
    }

    public sealed class ColorTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
            => Color.TryParse(value, out var color) ? color : throw new InvalidOperationException($"Cannot convert \"{value}\" into Color");
    }

    [TypeConverter(typeof(ThicknessTypeConverter))]
    public struct Thickness : IEquatable<Thickness>
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double HorizontalThickness => Left + Right;
        public double VerticalThickness => Top + Bottom;
        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);
        public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
        public override bool Equals(object obj) => obj is Thickness t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
        public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);
        public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);
    }

    public sealed class ThicknessTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var n = TypeConversion.Numbers(value);
            switch (n.Length)
            {
                case 1: return new Thickness(n[0]);
                case 2: return new Thickness(n[0], n[1]);
                case 4: return new Thickness(n[0], n[1], n[2], n[3]);
                default: throw new InvalidOperationException($"Cannot convert \"{value}\" into Thickness");
            }
        }
    }

    [TypeConverter(typeof(CornerRadiusTypeConverter))]
    public struct CornerRadius
    {
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
        public CornerRadius(double topLeft, double topRight, double bottomLeft, double bottomRight)
        { TopLeft = topLeft; TopRight = topRight; BottomLeft = bottomLeft; BottomRight = bottomRight; }
        public double TopLeft { get; }
        public double TopRight { get; }
        public double BottomLeft { get; }
        public double BottomRight { get; }
        public static implicit operator CornerRadius(double uniformRadius) => new CornerRadius(uniformRadius);
    }

    public sealed class CornerRadiusTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var n = TypeConversion.Numbers(value);
            // Any count other than four, including two or three, falls back to a uniform radius
            // from the first number, and an empty string throws IndexOutOfRangeException.
            // Xamarin.Forms accepts only one or four values and throws InvalidOperationException
            // otherwise.
            return n.Length == 4 ? new CornerRadius(n[0], n[1], n[2], n[3]) : new CornerRadius(n[0]);
        }
    }

    public enum GridUnitType { Absolute, Star, Auto }

    [TypeConverter(typeof(GridLengthTypeConverter))]
    public struct GridLength : IEquatable<GridLength>
    {
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        /// <summary>
        /// This stub accepts any value, so a negative or NaN length passes through. Xamarin.Forms
        /// throws ArgumentException for either.
        /// </summary>
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;
        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);
        public bool Equals(GridLength o) => Value == o.Value && GridUnitType == o.GridUnitType;
        public override bool Equals(object obj) => obj is GridLength g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Value, GridUnitType);
        public override string ToString() => IsAuto ? "Auto" : IsStar ? Value + "*" : Value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class GridLengthTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string v = value.Trim();
            if (v.Equals("auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
            if (v.EndsWith("*", StringComparison.Ordinal))
            {
                string n = v.TrimEnd('*');
                return new GridLength(n.Length == 0 ? 1 : double.Parse(n, CultureInfo.InvariantCulture), GridUnitType.Star);
            }
            return new GridLength(double.Parse(v, CultureInfo.InvariantCulture));
        }
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    [TypeConverter(typeof(LayoutOptionsConverter))]
    public struct LayoutOptions : IEquatable<LayoutOptions>
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
        public bool Equals(LayoutOptions o) => Alignment == o.Alignment && Expands == o.Expands;
        public override bool Equals(object obj) => obj is LayoutOptions l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(Alignment, Expands);
    }

    public sealed class LayoutOptionsConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string v = value.Trim();
            if (v.StartsWith("LayoutOptions.", StringComparison.Ordinal)) v = v.Substring(14);
            var field = typeof(LayoutOptions).GetField(v);
            if (field == null) throw new InvalidOperationException($"Cannot convert \"{value}\" into LayoutOptions");
            return field.GetValue(null);
        }
    }

    [TypeConverter(typeof(RectangleTypeConverter))]
    public struct Rectangle : IEquatable<Rectangle>
    {
        public Rectangle(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public Rectangle(Point loc, Size sz) : this(loc.X, loc.Y, sz.Width, sz.Height) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left => X;
        public double Top => Y;
        public double Right => X + Width;
        public double Bottom => Y + Height;
        public Point Location => new Point(X, Y);
        public Size Size => new Size(Width, Height);
        public Point Center => new Point(X + Width / 2, Y + Height / 2);
        public bool Contains(Point p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;
        public bool Equals(Rectangle o) => X == o.X && Y == o.Y && Width == o.Width && Height == o.Height;
        public override bool Equals(object obj) => obj is Rectangle r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
    }

    public sealed class RectangleTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var n = TypeConversion.Numbers(value);
            if (n.Length != 4) throw new InvalidOperationException($"Cannot convert \"{value}\" into Rectangle");
            return new Rectangle(n[0], n[1], n[2], n[3]);
        }
    }

    [TypeConverter(typeof(PointTypeConverter))]
    public struct Point : IEquatable<Point>
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static Point Zero => new Point();
        public double Distance(Point other) => Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2));
        public bool Equals(Point o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is Point p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0} Y={1}}}", X, Y);
    }

    public sealed class PointTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var n = TypeConversion.Numbers(value);
            // This stub reads only the first two numbers and ignores the rest, and a single number
            // or none throws IndexOutOfRangeException. Xamarin.Forms requires exactly two values
            // and throws InvalidOperationException otherwise.
            return new Point(n[0], n[1]);
        }
    }

    public struct Size : IEquatable<Size>
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
        public static readonly Size Zero = new Size();
        public bool IsZero => Width == 0 && Height == 0;
        public bool Equals(Size o) => Width == o.Width && Height == o.Height;
        public override bool Equals(object obj) => obj is Size s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(Width, Height);
    }

    public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }

    [Flags]
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }

    public enum TextAlignment { Start, Center, End }

    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }

    /// <summary>
    /// This enum lacks the [Flags] attribute it has in Xamarin.Forms. As a result, Underline |
    /// Strikethrough prints as "3" instead of both names, though Enum.Parse still combines
    /// comma-separated names.
    /// </summary>
    public enum TextDecorations { None = 0, Underline = 1, Strikethrough = 2 }

    public sealed class FontSizeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string v = value.Trim();
            if (double.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out double size)) return size;
            if (v.StartsWith("NamedSize.", StringComparison.Ordinal)) v = v.Substring(10);
            if (Enum.TryParse(v, true, out NamedSize named)) return Device.GetNamedSize(named, (Type)null);
            throw new InvalidOperationException($"Cannot convert \"{value}\" into font size");
        }
    }

    public abstract class TypeConverter
    {
        public virtual bool CanConvertFrom(Type sourceType) => sourceType == typeof(string);
        public virtual object ConvertFromInvariantString(string value) => throw new NotSupportedException();
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class TypeConverterAttribute : Attribute
    {
        public TypeConverterAttribute(Type type) { ConverterTypeName = type.AssemblyQualifiedName; ConverterType = type; }
        public TypeConverterAttribute(string typeName) { ConverterTypeName = typeName; }
        public string ConverterTypeName { get; }
        internal Type ConverterType { get; }
    }

    // Conversion of values between types, as the XAML loader and bindings need it.
    static class TypeConversion
    {
        internal static double[] Numbers(string value)
            => value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.Parse(s.Trim(), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture)).ToArray();

        // A public instance property by name, the most derived one where a derived class hides a base one
        // with `new` (Type.GetProperty would throw AmbiguousMatchException).
        internal static System.Reflection.PropertyInfo PublicProperty(Type type, string name)
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly;
            for (var t = type; t != null; t = t.BaseType)
            {
                var found = t.GetProperties(flags).FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
                if (found != null) return found;
            }
            if (type.IsInterface)
                foreach (var inherited in type.GetInterfaces())
                    if (PublicProperty(inherited, name) is System.Reflection.PropertyInfo found) return found;
            return null;
        }

        internal static TypeConverter ConverterFor(Type type)
        {
            var attr = (TypeConverterAttribute)Attribute.GetCustomAttribute(type, typeof(TypeConverterAttribute), true);
            var converterType = attr?.ConverterType ?? (attr != null ? Type.GetType(attr.ConverterTypeName) : null);
            return converterType != null ? (TypeConverter)Activator.CreateInstance(converterType) : null;
        }

        public static bool TryConvert(object value, Type targetType, out object result)
        {
            result = value;
            if (targetType == null || targetType == typeof(object)) return true;
            if (value == null) return !targetType.IsValueType || Nullable.GetUnderlyingType(targetType) != null;
            if (targetType.IsInstanceOfType(value)) return true;
            var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (type.IsInstanceOfType(value)) return true;
            try
            {
                if (value is string s)
                    return TryFromString(s, type, out result);
                var cast = FindImplicit(type, value.GetType());
                if (cast != null)
                {
                    result = cast.Invoke(null, new[] { value });
                    return true;
                }
                if (type == typeof(string))
                {
                    result = value is IFormattable f ? f.ToString(null, CultureInfo.CurrentCulture) : value.ToString();
                    return true;
                }
                if (type.IsEnum)
                {
                    if (value is Enum || value is IConvertible)
                    {
                        result = Enum.ToObject(type, System.Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
                        return true;
                    }
                    return false;
                }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    result = System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is InvalidOperationException || e is ArgumentException)
            {
            }
            result = value;
            return false;
        }

        static System.Reflection.MethodInfo FindImplicit(Type target, Type source)
        {
            foreach (var owner in new[] { target, source })
                foreach (var m in owner.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                    if ((m.Name == "op_Implicit" || m.Name == "op_Explicit") && m.ReturnType == target)
                    {
                        var p = m.GetParameters();
                        if (p.Length == 1 && p[0].ParameterType.IsAssignableFrom(source)) return m;
                    }
            return null;
        }

        public static bool TryFromString(string s, Type type, out object result)
        {
            result = s;
            if (type == typeof(string) || type == typeof(object)) return true;
            var converter = ConverterFor(type);
            if (converter != null)
            {
                result = converter.ConvertFromInvariantString(s);
                return true;
            }
            string t = s.Trim();
            if (type == typeof(bool)) { result = bool.Parse(t); return true; }
            if (type.IsEnum)
            {
                string[] names = t.Split(',').Select(n => n.Trim()).Select(n => n.StartsWith(type.Name + ".", StringComparison.Ordinal) ? n.Substring(type.Name.Length + 1) : n).ToArray();
                result = Enum.Parse(type, string.Join(",", names), true);
                return true;
            }
            if (type == typeof(TimeSpan)) { result = TimeSpan.Parse(t, CultureInfo.InvariantCulture); return true; }
            if (type == typeof(DateTime)) { result = DateTime.Parse(t, CultureInfo.InvariantCulture); return true; }
            if (type == typeof(Uri)) { result = new Uri(t, UriKind.RelativeOrAbsolute); return true; }
            if (type == typeof(Type)) { result = Type.GetType(t); return result != null; }
            if (typeof(IConvertible).IsAssignableFrom(type))
            {
                if (t.Length == 0) return false;
                result = System.Convert.ChangeType(t, type, CultureInfo.InvariantCulture);
                return true;
            }
            var cast = FindImplicit(type, typeof(string));
            if (cast != null) { result = cast.Invoke(null, new object[] { s }); return true; }
            return false;
        }
    }
}
