// Stand-in of Silverlight's XAML runtime: the loader behind Application.LoadComponent (XamlLoader), XamlReader,
// XamlParseException, {Binding} (System.Windows.Data), PropertyPath, DataTemplate and ItemsPanelTemplate.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
        public XamlParseException(string message, Exception innerException) : base(message, innerException) { }
        public int LineNumber { get; internal set; }
        public int LinePosition { get; internal set; }
    }

    public static class XamlReader
    {
        /// <summary>Builds the objects of a XAML text (no x:Class, no events).</summary>
        public static object Load(string xaml)
        {
            return new XamlLoader.Builder(null, new List<object>()).Create(XDocument.Parse(xaml, LoadOptions.SetLineInfo).Root);
        }
    }

    /// <summary>Builds a XAML view into its component, as the phone's Application.LoadComponent does.</summary>
    public static class XamlLoader
    {
        internal const string XNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly string[] DefaultNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives",
            "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Shapes" };
        static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        static readonly Dictionary<string, uint> _colors = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "Transparent", 0x00FFFFFF }, { "Black", 0xFF000000 }, { "White", 0xFFFFFFFF }, { "Red", 0xFFFF0000 },
            { "Green", 0xFF008000 }, { "Blue", 0xFF0000FF }, { "Yellow", 0xFFFFFF00 }, { "Gray", 0xFF808080 },
            { "LightGray", 0xFFD3D3D3 }, { "DarkGray", 0xFFA9A9A9 }, { "Orange", 0xFFFFA500 }
        };

        /// <summary>Reads "/Assembly;component/path.xaml" (or a path in the component's assembly) and builds it into component.</summary>
        public static void Load(object component, Uri resourceLocator)
        {
            string s = resourceLocator.OriginalString.TrimStart('/');
            var asm = component.GetType().Assembly;
            int i = s.IndexOf(";component/", StringComparison.Ordinal);
            if (i > 0)
            {
                string name = s.Substring(0, i);
                asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                s = s.Substring(i + 11);
            }
            using (var stream = asm == null ? null : asm.GetManifestResourceStream(s))
            {
                if (stream == null) throw new XamlParseException("XAML resource not found: " + resourceLocator);
                Load(component, XDocument.Load(stream, LoadOptions.SetLineInfo));
            }
        }

        internal static void Load(object component, XDocument doc)
        {
            new Builder(component, new List<object>()).Load(doc.Root);
        }

        internal static DependencyObject LoadTemplate(FrameworkTemplate t)
        {
            var root = t.Xml.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains("."));
            return root == null ? null : (DependencyObject)new Builder(t.Component, new List<object>(t.Scope)).Create(root);
        }

        /// <summary>Converts a XAML attribute text to the property's type (the phone's type converters).</summary>
        public static object ConvertValue(string text, Type t)
        {
            var u = Nullable.GetUnderlyingType(t);
            if (u != null)
            {
                if (text.Length == 0) return null;
                t = u;
            }
            if (t == typeof(string) || t == typeof(object)) return text;
            text = text.Trim();
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(double) || t == typeof(float))
                return Convert.ChangeType(text == "Auto" ? double.NaN : double.Parse(text, CultureInfo.InvariantCulture), t);
            if (t.IsPrimitive || t == typeof(decimal)) return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            if (t == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(Duration))
                return text == "Automatic" ? Duration.Automatic : text == "Forever" ? Duration.Forever : new Duration(TimeSpan.Parse(text, CultureInfo.InvariantCulture));
            if (t == typeof(PropertyPath)) return new PropertyPath(text);
            if (t == typeof(FontFamily)) return new FontFamily(text);
            if (t == typeof(Color)) return ParseColor(text);
            if (t.IsAssignableFrom(typeof(SolidColorBrush))) return new SolidColorBrush(ParseColor(text));
            if (t.IsAssignableFrom(typeof(BitmapImage))) return new BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
            if (t == typeof(GridLength))
            {
                if (text == "Auto") return GridLength.Auto;
                if (text.EndsWith("*")) return new GridLength(text == "*" ? 1 : double.Parse(text.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
                return new GridLength(double.Parse(text, CultureInfo.InvariantCulture));
            }
            var n = text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x == "Auto" ? double.NaN : double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            if (t == typeof(Thickness))
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            if (t == typeof(Point)) return new Point(n[0], n[1]);
            // named values: FontWeight "Bold" -> FontWeights.Bold, or a static property of the type itself
            foreach (var holder in new[] { t, t.Assembly.GetType(t.FullName + "s") })
            {
                var p = holder == null ? null : holder.GetProperty(text, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (p != null && p.PropertyType == t) return p.GetValue(null);
            }
            throw new FormatException("cannot convert '" + text + "' to " + t.Name);
        }

        static Color ParseColor(string text)
        {
            uint v;
            if (!text.StartsWith("#"))
            {
                if (!_colors.TryGetValue(text, out v)) throw new FormatException("unknown color " + text);
            }
            else
            {
                var h = text.Substring(1);
                if (h.Length <= 4) h = string.Concat(h.Select(c => new string(c, 2)));
                v = uint.Parse(h, NumberStyles.HexNumber);
                if (h.Length == 6) v |= 0xFF000000;
            }
            return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        /// <summary>A value (from a binding or resource) made fit for a property of type t.</summary>
        internal static object Coerce(object v, Type t)
        {
            if (v == null) return t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (v is string) return ConvertValue((string)v, t);
            if (t == typeof(string)) return v.ToString();
            if (v is Uri && t.IsAssignableFrom(typeof(BitmapImage))) return new BitmapImage((Uri)v);
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (u.IsEnum) return Enum.ToObject(u, v);
            return Convert.ChangeType(v, u, CultureInfo.InvariantCulture);
        }

        internal static Type ResolveType(XName name, XElement context)
        {
            string key = name.ToString();
            lock (_types)
            {
                Type found;
                if (_types.TryGetValue(key, out found)) return found;
            }
            string ns = name.NamespaceName;
            string[] nss = ns == "http://schemas.microsoft.com/winfx/2006/xaml/presentation" || ns == "http://schemas.microsoft.com/client/2007" ? DefaultNamespaces
                : ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] }
                : ns == XNs ? new[] { "System" } : new string[0];
            foreach (var n in nss)
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType(n + "." + name.LocalName);
                    if (t == null || !t.IsPublic) continue;
                    lock (_types) _types[key] = t;
                    return t;
                }
            }
            throw Fail(context, "unknown type " + name.LocalName + " in " + ns);
        }

        internal static XamlParseException Fail(XElement e, string message, Exception inner = null)
        {
            var li = (IXmlLineInfo)e;
            return new XamlParseException(message + " [" + e.Name.LocalName + ", line " + li.LineNumber + ", position " + li.LinePosition + "]", inner)
            {
                LineNumber = li.LineNumber,
                LinePosition = li.LinePosition
            };
        }

        /// <summary>A settable/readable member of an object: a CLR property, or an attached property's static Get/Set.</summary>
        internal sealed class Member
        {
            public string Name;
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;

            public static Member Find(Type owner, string name, object target)
            {
                if (owner.IsInstanceOfType(target))
                {
                    for (var t = target.GetType(); t != null; t = t.BaseType)
                    {
                        var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        if (p == null || p.GetIndexParameters().Length > 0) continue;
                        return new Member
                        {
                            Name = name,
                            Type = p.PropertyType,
                            Get = p.GetGetMethod() == null ? null : new Func<object, object>(p.GetValue),
                            Set = p.GetSetMethod() == null ? null : new Action<object, object>(p.SetValue)
                        };
                    }
                }
                var set = owner.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "Set" + name && m.GetParameters().Length == 2);
                var get = owner.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "Get" + name && m.GetParameters().Length == 1);
                if (set == null && get == null) return null;
                return new Member
                {
                    Name = name,
                    Type = set != null ? set.GetParameters()[1].ParameterType : get.ReturnType,
                    Get = get == null ? null : new Func<object, object>(o => get.Invoke(null, new[] { o })),
                    Set = set == null ? null : new Action<object, object>((o, v) => set.Invoke(null, new[] { o, v }))
                };
            }
        }

        /// <summary>Builds elements for one component (events go to it) and one names scope.</summary>
        internal sealed class Builder
        {
            readonly object _component;
            FrameworkElement _nameRoot;
            bool _hasRoot;
            readonly List<object> _scope;

            /// <summary>With a component, names go to it (if an element); else to the first element built (a template's root).</summary>
            public Builder(object component, List<object> scope)
            {
                _component = component;
                _scope = scope;
            }

            public void Load(XElement root)
            {
                var type = ResolveType(root.Name, root);
                if (!type.IsInstanceOfType(_component)) throw Fail(root, _component.GetType() + " is not a " + type);
                _nameRoot = _component as FrameworkElement;
                _hasRoot = true;
                Fill(_component, root);
            }

            public object Create(XElement e)
            {
                var type = ResolveType(e.Name, e);
                if (typeof(FrameworkTemplate).IsAssignableFrom(type))
                {
                    var t = (FrameworkTemplate)Activator.CreateInstance(type);
                    t.Xml = e;
                    t.Component = _component;
                    t.Scope = _scope.ToArray();
                    return t;
                }
                if (e.Name.NamespaceName == XNs) return ConvertValue(e.Value, type);
                object obj;
                try
                {
                    obj = Activator.CreateInstance(type);
                }
                catch (Exception ex)
                {
                    throw Fail(e, "cannot create " + type + ": " + (ex.InnerException ?? ex).Message, ex.InnerException ?? ex);
                }
                if (!_hasRoot) _nameRoot = obj as FrameworkElement;
                _hasRoot = true;
                Fill(obj, e);
                return obj;
            }

            /// <summary>Sets the element's attributes, property elements and content onto obj.</summary>
            public void Fill(object obj, XElement e)
            {
                _scope.Add(obj);
                try
                {
                    // x: directives first, then Style, so that local values win over the style's setters
                    foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration)
                        .OrderBy(a => a.Name.NamespaceName == XNs ? 0 : a.Name.LocalName == "Style" ? 1 : 2))
                    {
                        string ns = a.Name.NamespaceName;
                        if (ns == XNs)
                        {
                            if (a.Name.LocalName == "Name") SetName(obj, a.Value);
                            continue;
                        }
                        if (ns.Length > 0 && !ns.StartsWith("clr-namespace:") && !ns.StartsWith("http://schemas.microsoft.com/winfx/2006/xaml/presentation")) continue;
                        try
                        {
                            SetAttribute(obj, e, a);
                        }
                        catch (Exception ex) when (!(ex is XamlParseException))
                        {
                            ex = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                            throw Fail(e, a.Name.LocalName + "=\"" + a.Value + "\": " + ex.Message, ex);
                        }
                    }
                    var text = string.Concat(e.Nodes().OfType<XText>().Select(x => x.Value));
                    foreach (var c in text.Trim().Length > 0 ? new[] { e }.Concat(e.Elements()) : e.Elements())
                    {
                        try
                        {
                            if (c == e) SetContent(obj, Regex.Replace(text.Trim(), @"\s+", " "), e);
                            else if (c.Name.LocalName.Contains(".")) SetPropertyElement(obj, c);
                            else SetContent(obj, Create(c), c);
                        }
                        catch (Exception ex) when (!(ex is XamlParseException))
                        {
                            ex = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                            throw Fail(c, ex.Message, ex);
                        }
                    }
                }
                finally
                {
                    _scope.RemoveAt(_scope.Count - 1);
                }
            }

            void SetName(object obj, string name)
            {
                var p = obj.GetType().GetProperty("Name", typeof(string));
                if (p != null && p.CanWrite) p.SetValue(obj, name);
                if (_nameRoot != null) _nameRoot.RegisterName(name, obj);
            }

            void SetAttribute(object obj, XElement e, XAttribute a)
            {
                string name = a.Name.LocalName;
                int dot = name.IndexOf('.');
                if (dot > 0)
                {
                    var ns = a.Name.Namespace == XNamespace.None ? e.GetDefaultNamespace() : a.Name.Namespace;
                    var owner = ResolveType(ns + name.Substring(0, dot), e);
                    Assign(obj, Member.Find(owner, name.Substring(dot + 1), obj) ?? throw Fail(e, "unknown attached property " + name), a.Value, e);
                    return;
                }
                if (name == "Name")
                {
                    SetName(obj, a.Value);
                    return;
                }
                var ev = obj.GetType().GetEvent(name);
                if (ev != null)
                {
                    MethodInfo handler = null;
                    for (var t = _component == null ? null : _component.GetType(); t != null && handler == null; t = t.BaseType)
                        handler = t.GetMethod(a.Value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (handler == null) throw Fail(e, "no handler " + a.Value + " for event " + name);
                    ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, _component, handler));
                    return;
                }
                Assign(obj, Member.Find(obj.GetType(), name, obj) ?? throw Fail(e, "unknown property " + name), a.Value, e);
            }

            void Assign(object obj, Member m, string text, XElement e)
            {
                if (m.Set == null) throw Fail(e, "property " + m.Name + " is read-only");
                object value;
                if (text.StartsWith("{}")) value = text.Substring(2);
                else if (text.StartsWith("{"))
                {
                    value = Extension(text, e);
                    var b = value as Binding;
                    if (b != null && m.Type != typeof(Binding))
                    {
                        var fe = obj as FrameworkElement ?? _scope.OfType<FrameworkElement>().LastOrDefault();
                        if (fe == null) throw Fail(e, "a binding needs an element");
                        new BindingExpression(b, fe, m.Name, m.Type, v => m.Set(obj, v));
                        return;
                    }
                    value = Coerce(value, m.Type);
                }
                else if (m.Type == typeof(Type)) value = TypeByPrefixedName(text, e);
                else value = ConvertValue(text, m.Type);
                m.Set(obj, value);
            }

            static Type TypeByPrefixedName(string text, XElement e)
            {
                int c = text.IndexOf(':');
                var ns = c < 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(text.Substring(0, c));
                return ResolveType(ns + text.Substring(c + 1), e);
            }

            object Extension(string text, XElement e)
            {
                var inner = text.Substring(1, text.Length - 2).Trim();
                int sp = inner.IndexOf(' ');
                string kind = sp < 0 ? inner : inner.Substring(0, sp), args = sp < 0 ? "" : inner.Substring(sp + 1).Trim();
                switch (kind)
                {
                    case "StaticResource":
                        return FindResource(args, e);
                    case "x:Null":
                        return null;
                    case "Binding":
                        var b = new Binding();
                        int depth = 0, start = 0;
                        var parts = new List<string>();
                        for (int i = 0; i <= args.Length; i++)
                        {
                            if (i == args.Length || (args[i] == ',' && depth == 0))
                            {
                                if (args.Substring(start, i - start).Trim().Length > 0) parts.Add(args.Substring(start, i - start).Trim());
                                start = i + 1;
                            }
                            else if (args[i] == '{') depth++;
                            else if (args[i] == '}') depth--;
                        }
                        foreach (var p in parts)
                        {
                            int eq = p.IndexOf('=');
                            if (eq < 0 || p.IndexOf('{') >= 0 && p.IndexOf('{') < eq)
                            {
                                b.Path = new PropertyPath(p);
                                continue;
                            }
                            string k = p.Substring(0, eq).Trim(), v = p.Substring(eq + 1).Trim();
                            object val = v.StartsWith("{") ? Extension(v, e) : v;
                            if (k == "Path") b.Path = new PropertyPath(v);
                            else if (k == "Mode") b.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), v);
                            else if (k == "Converter") b.Converter = (IValueConverter)val;
                            else if (k == "ConverterParameter") b.ConverterParameter = val;
                            else if (k == "Source") b.Source = val;
                            else throw Fail(e, "unknown binding part " + k);
                        }
                        return b;
                }
                throw Fail(e, "unknown markup extension " + kind);
            }

            object FindResource(string key, XElement e)
            {
                for (int i = _scope.Count - 1; i >= 0; i--)
                {
                    var o = _scope[i];
                    var rd = o as ResourceDictionary ?? (o is FrameworkElement ? ((FrameworkElement)o).Resources : o is Application ? ((Application)o).Resources : null);
                    if (rd != null && rd.Contains(key)) return rd[key];
                }
                var app = Application.Current;
                if (app != null && app.Resources.Contains(key)) return app.Resources[key];
                throw Fail(e, "StaticResource not found: " + key);
            }

            void SetPropertyElement(object obj, XElement pe)
            {
                string n = pe.Name.LocalName;
                int dot = n.IndexOf('.');
                var owner = ResolveType(pe.Name.Namespace + n.Substring(0, dot), pe);
                var m = Member.Find(owner, n.Substring(dot + 1), obj) ?? throw Fail(pe, "unknown property " + n);
                var children = pe.Elements().ToList();
                if (children.Count == 0)
                {
                    if (pe.Value.Trim().Length > 0) Assign(obj, m, pe.Value.Trim(), pe);
                    return;
                }
                _scope.Add(obj);
                try
                {
                    foreach (var c in children)
                    {
                        var child = Create(c);
                        var current = m.Get == null ? null : m.Get(obj);
                        if (m.Set != null && (child == null || m.Type.IsInstanceOfType(child)) && children.Count == 1) m.Set(obj, child);
                        else if (current != null) AddItem(current, child, c);
                        else throw Fail(c, "cannot set " + n);
                    }
                }
                finally
                {
                    _scope.RemoveAt(_scope.Count - 1);
                }
            }

            /// <summary>Text or a child element given as the element's content ([ContentProperty]).</summary>
            void SetContent(object obj, object child, XElement c)
            {
                var attr = obj.GetType().GetCustomAttribute<ContentPropertyAttribute>(true);
                if (attr == null)
                {
                    AddItem(obj, child, c);
                    return;
                }
                var m = Member.Find(obj.GetType(), attr.Name, obj) ?? throw Fail(c, "unknown content property " + attr.Name);
                if (child is string && m.Type != typeof(object) && m.Set != null)
                {
                    m.Set(obj, ConvertValue((string)child, m.Type));
                    return;
                }
                if (m.Set != null && (child == null || m.Type.IsInstanceOfType(child)))
                {
                    m.Set(obj, child);
                    return;
                }
                var current = m.Get == null ? null : m.Get(obj);
                if (current == null) throw Fail(c, "cannot set " + attr.Name);
                AddItem(current, child, c);
            }

            static void AddItem(object collection, object item, XElement c)
            {
                var key = (string)c.Attribute(XName.Get("Key", XNs)) ?? (string)c.Attribute(XName.Get("Name", XNs));
                var adds = collection.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(x => x.Name == "Add").ToList();
                var add2 = adds.FirstOrDefault(x => x.GetParameters().Length == 2);
                var add1 = adds.FirstOrDefault(x => x.GetParameters().Length == 1 && (item == null || x.GetParameters()[0].ParameterType.IsInstanceOfType(item)));
                if (key != null && add2 != null) add2.Invoke(collection, new object[] { key, item });
                else if (collection is IList) ((IList)collection).Add(item);
                else if (add1 != null) add1.Invoke(collection, new[] { item });
                else throw Fail(c, collection.GetType().Name + " takes no " + (item == null ? "null" : item.GetType().Name) + (add2 != null ? " without x:Key" : ""));
            }
        }
    }
}

namespace System.Windows
{
    public sealed class PropertyPath : DependencyObject
    {
        public PropertyPath(string path, params object[] pathParameters) { Path = path; }
        public PropertyPath(object parameter)
        {
            Property = parameter as DependencyProperty;
            Path = Property != null ? Property.Name : Convert.ToString(parameter);
        }
        public string Path { get; private set; }
        /// <summary>The property when made from a DependencyProperty (animations use it).</summary>
        internal DependencyProperty Property { get; private set; }
    }

    /// <summary>A template kept as XAML and built anew by each LoadContent (events join the component that held it).</summary>
    public abstract class FrameworkTemplate : DependencyObject
    {
        internal XElement Xml;
        internal object Component;
        internal object[] Scope = new object[0];

        public DependencyObject LoadContent() { return Xml == null ? null : Markup.XamlLoader.LoadTemplate(this); }
    }

    public class DataTemplate : FrameworkTemplate { }
}

namespace System.Windows.Controls
{
    public sealed class ItemsPanelTemplate : FrameworkTemplate { }
}

namespace System.Windows.Data
{
    public enum BindingMode { OneWay = 1, OneTime = 2, TwoWay = 3 }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public class Binding
    {
        public Binding() { Mode = BindingMode.OneWay; }
        public Binding(string path) : this() { Path = new PropertyPath(path); }
        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    public static class BindingOperations
    {
        /// <summary>Binds a dependency property (or the CLR property of that name) of target, one way.</summary>
        public static void SetBinding(DependencyObject target, DependencyProperty dp, Binding binding)
        {
            var p = target.GetType().GetProperty(dp.Name);
            var fe = target as FrameworkElement;
            if (fe == null) throw new ArgumentException("a binding needs an element");
            if (p != null && p.CanWrite) new BindingExpression(binding, fe, dp.Name, p.PropertyType, v => p.SetValue(target, v));
            else new BindingExpression(binding, fe, dp.Name, dp.PropertyType, v => target.SetValue(dp, v));
        }
    }

    /// <summary>One way binding: source (Binding.Source or the element's DataContext) along the path, into the target.</summary>
    internal sealed class BindingExpression
    {
        readonly Binding _binding;
        readonly FrameworkElement _element;
        readonly Type _type;
        readonly Action<object> _set;
        readonly List<KeyValuePair<INotifyPropertyChanged, string>> _hooks = new List<KeyValuePair<INotifyPropertyChanged, string>>();
        bool _wasSet;

        readonly string _member;

        public BindingExpression(Binding binding, FrameworkElement element, string member, Type type, Action<object> set)
        {
            _member = member;
            _binding = binding;
            _element = element;
            _type = type;
            _set = set;
            if (binding.Source == null) element.DataContextChanged += (s, e) => Update();
            Update();
        }

        void Update()
        {
            foreach (var h in _hooks) h.Key.PropertyChanged -= OnSourceChanged;
            _hooks.Clear();
            // a binding of DataContext itself reads the parent's
            var context = _member == "DataContext" ? _element.Parent as FrameworkElement : _element;
            object v = _binding.Source ?? (context == null ? null : context.DataContext);
            var path = _binding.Path == null ? "" : _binding.Path.Path.Trim();
            bool ok = v != null;
            foreach (var part in path.Length == 0 || path == "." ? new string[0] : path.Split('.'))
            {
                if (v == null)
                {
                    ok = false;
                    break;
                }
                var npc = v as INotifyPropertyChanged;
                if (npc != null && _binding.Mode != BindingMode.OneTime)
                {
                    npc.PropertyChanged += OnSourceChanged;
                    _hooks.Add(new KeyValuePair<INotifyPropertyChanged, string>(npc, part));
                }
                var p = v.GetType().GetProperty(part);
                if (p == null)
                {
                    Diagnostics.Debug.WriteLine("Binding: no property " + part + " on " + v.GetType());
                    ok = false;
                    break;
                }
                v = p.GetValue(v);
            }
            if (!ok && !_wasSet) return;
            try
            {
                if (_binding.Converter != null) v = _binding.Converter.Convert(ok ? v : null, _type, _binding.ConverterParameter, CultureInfo.CurrentCulture);
                _set(Markup.XamlLoader.Coerce(ok || _binding.Converter != null ? v : null, _type));
                _wasSet = true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                Diagnostics.Debug.WriteLine("Binding: " + path + ": " + ex.Message);
            }
        }

        void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || _hooks.Any(h => h.Key == sender && h.Value == e.PropertyName)) Update();
        }
    }
}
