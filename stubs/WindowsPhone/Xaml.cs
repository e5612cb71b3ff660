// Stand-in of Silverlight's XAML runtime: the loader behind Application.LoadComponent (XamlLoader),
// XamlParseException, {Binding} (System.Windows.Data), PropertyPath, DataTemplate and ItemsPanelTemplate.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
        public XamlParseException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>Builds a XAML view into its component, as the phone's Application.LoadComponent does.</summary>
    public static class XamlLoader
    {
        internal const string XNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        /// <summary>
        /// The presentation namespace resolves only to these three CLR namespaces, so elements from
        /// System.Windows.Media or System.Windows.Shapes, such as a SolidColorBrush or Rectangle
        /// written as an element, fail as unknown types here, while Silverlight maps those
        /// namespaces too.
        /// </summary>
        static readonly string[] DefaultNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Media.Animation" };
        static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

        /// <summary>Reads "/Assembly;component/path.xaml" and builds it into component.</summary>
        public static void Load(object component, Uri resourceLocator)
        {
            var info = Application.GetResourceStream(resourceLocator);
            if (info == null) throw new XamlParseException("XAML resource not found: " + resourceLocator);
            using (info.Stream) new Builder(component).Load(XDocument.Load(info.Stream, LoadOptions.SetLineInfo).Root);
        }

        internal static DependencyObject LoadTemplate(FrameworkTemplate t)
        {
            var root = t.Xml.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains("."));
            return root == null ? null : (DependencyObject)new Builder(t.Component).Create(root);
        }

        /// <summary>Converts a XAML attribute text to the property's type (the phone's type converters).</summary>
        public static object ConvertValue(string text, Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(string) || t == typeof(object)) return text;
            text = text.Trim();
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t.IsPrimitive) return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            if (t == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
            // Only a TimeSpan text becomes a Duration here, so "Automatic" and "Forever" fail with
            // a FormatException from TimeSpan.Parse, while Silverlight accepts both.
            if (t == typeof(Duration)) return new Duration(TimeSpan.Parse(text, CultureInfo.InvariantCulture));
            if (t == typeof(PropertyPath)) return new PropertyPath(text);
            // Of all brush texts, only "Transparent" is converted; colour names such as "Red" and
            // hex forms such as "#FF0000" end in the FormatException below, while Silverlight
            // converts both.
            if (t.IsAssignableFrom(typeof(SolidColorBrush)) && text == "Transparent") return new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
            if (t == typeof(GridLength))
            {
                if (text == "Auto") return GridLength.Auto;
                if (text.EndsWith("*")) return new GridLength(text == "*" ? 1 : double.Parse(text.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
                return new GridLength(double.Parse(text, CultureInfo.InvariantCulture), GridUnitType.Pixel);
            }
            if (t == typeof(Thickness))
            {
                var n = text.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return n.Length == 1 ? new Thickness(n[0]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            throw new FormatException("cannot convert '" + text + "' to " + t.Name);
        }

        /// <summary>A value (from a binding or resource) made fit for a property of type t.</summary>
        internal static object Coerce(object v, Type t)
        {
            if (v == null) return t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (v is string) return ConvertValue((string)v, t);
            if (t == typeof(string)) return v.ToString();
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
            string[] nss = ns == "http://schemas.microsoft.com/winfx/2006/xaml/presentation" ? DefaultNamespaces
                : ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : new string[0];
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
            return new XamlParseException(message + " [" + e.Name.LocalName + ", line " + li.LineNumber + ", position " + li.LinePosition + "]", inner);
        }

        /// <summary>A settable/readable member of an object: a CLR property, or an attached property's static Set.</summary>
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
                if (set == null) return null;
                return new Member { Name = name, Type = set.GetParameters()[1].ParameterType, Set = (o, v) => set.Invoke(null, new[] { o, v }) };
            }
        }

        /// <summary>Builds elements for one component (events go to it) and one names scope.</summary>
        internal sealed class Builder
        {
            readonly object _component;
            FrameworkElement _nameRoot;
            bool _hasRoot;

            /// <summary>With a component, names go to it (if an element); else to the first element built (a template's root).</summary>
            public Builder(object component) { _component = component; }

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
                    return t;
                }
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
                // x: directives first, then Style, so that local values win over the style's setters
                foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration)
                    .OrderBy(a => a.Name.NamespaceName == XNs ? 0 : a.Name.LocalName == "Style" ? 1 : 2))
                {
                    if (a.Name.NamespaceName == XNs)
                    {
                        if (a.Name.LocalName == "Name") SetName(obj, a.Value);
                        continue;
                    }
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
                foreach (var c in e.Elements())
                {
                    try
                    {
                        if (c.Name.LocalName.Contains(".")) SetPropertyElement(obj, c);
                        else SetContent(obj, Create(c), c);
                    }
                    catch (Exception ex) when (!(ex is XamlParseException))
                    {
                        ex = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                        throw Fail(c, ex.Message, ex);
                    }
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
                var ev = obj.GetType().GetEvent(name);
                if (ev != null)
                {
                    MethodInfo handler = null;
                    for (var t = _component.GetType(); t != null && handler == null; t = t.BaseType)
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
                if (text.StartsWith("{"))
                {
                    value = Extension(text, e);
                    var b = value as Binding;
                    if (b != null)
                    {
                        new BindingExpression(b, (FrameworkElement)obj, m.Type, v => m.Set(obj, v));
                        return;
                    }
                    value = Coerce(value, m.Type);
                }
                else value = ConvertValue(text, m.Type);
                m.Set(obj, value);
            }

            /// <summary>{StaticResource Key} (the app's theme resources) or {Binding Path}.</summary>
            static object Extension(string text, XElement e)
            {
                var inner = text.Substring(1, text.Length - 2).Trim();
                int sp = inner.IndexOf(' ');
                string kind = sp < 0 ? inner : inner.Substring(0, sp), args = sp < 0 ? "" : inner.Substring(sp + 1).Trim();
                // The text after Binding is taken whole as the path, so "{Binding Path=Title}"
                // gets the path "Path=Title", and settings such as Mode or Converter are not read,
                // unlike Silverlight.
                if (kind == "Binding") return new Binding(args);
                if (kind != "StaticResource") throw Fail(e, "unknown markup extension " + kind);
                var app = Application.Current;
                // Only the application's resources are searched, while Silverlight first looks in
                // the resources of the element and its ancestors.
                if (app != null && app.Resources.Contains(args)) return app.Resources[args];
                throw Fail(e, "StaticResource not found: " + args);
            }

            void SetPropertyElement(object obj, XElement pe)
            {
                string n = pe.Name.LocalName;
                int dot = n.IndexOf('.');
                var owner = ResolveType(pe.Name.Namespace + n.Substring(0, dot), pe);
                var m = Member.Find(owner, n.Substring(dot + 1), obj) ?? throw Fail(pe, "unknown property " + n);
                var children = pe.Elements().ToList();
                foreach (var c in children)
                {
                    var child = Create(c);
                    var current = m.Get == null ? null : m.Get(obj);
                    if (m.Set != null && (child == null || m.Type.IsInstanceOfType(child)) && children.Count == 1) m.Set(obj, child);
                    else if (current != null) AddItem(current, child, c);
                    else throw Fail(c, "cannot set " + n);
                }
            }

            /// <summary>A child element given as the element's content ([ContentProperty]).</summary>
            void SetContent(object obj, object child, XElement c)
            {
                var attr = obj.GetType().GetCustomAttribute<ContentPropertyAttribute>(true);
                if (attr == null) throw Fail(c, obj.GetType().Name + " takes no content");
                var m = Member.Find(obj.GetType(), attr.Name, obj) ?? throw Fail(c, "unknown content property " + attr.Name);
                if (m.Set != null && (child == null || m.Type.IsInstanceOfType(child)))
                {
                    m.Set(obj, child);
                    return;
                }
                var current = m.Get == null ? null : m.Get(obj);
                if (current == null) throw Fail(c, "cannot set " + attr.Name);
                AddItem(current, child, c);
            }

            /// <summary>Adds to a list, or to a dictionary under the child's x:Key or x:Name.</summary>
            static void AddItem(object collection, object item, XElement c)
            {
                if (collection is IList) ((IList)collection).Add(item);
                else ((IDictionary)collection).Add((string)c.Attribute(XName.Get("Key", XNs)) ?? (string)c.Attribute(XName.Get("Name", XNs)), item);
            }
        }
    }
}

namespace System.Windows
{
    public sealed class PropertyPath : DependencyObject
    {
        /// <summary>
        /// pathParameters is ignored, so an indexed path such as "(0)" stays plain text instead of
        /// being resolved to the given property, as Silverlight does.
        /// </summary>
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
    /// <summary>
    /// Only Path is modelled, while Silverlight's Binding also has Mode, Source, ElementName,
    /// Converter and more; the BindingExpression below only carries values from the source to the
    /// target.
    /// </summary>
    public class Binding
    {
        public Binding(string path) { Path = new PropertyPath(path); }
        public PropertyPath Path { get; set; }
    }

    /// <summary>One way binding: the element's DataContext along the path, into the target.</summary>
    internal sealed class BindingExpression
    {
        readonly Binding _binding;
        readonly FrameworkElement _element;
        readonly Type _type;
        readonly Action<object> _set;
        readonly List<KeyValuePair<INotifyPropertyChanged, string>> _hooks = new List<KeyValuePair<INotifyPropertyChanged, string>>();
        bool _wasSet;

        public BindingExpression(Binding binding, FrameworkElement element, Type type, Action<object> set)
        {
            _binding = binding;
            _element = element;
            _type = type;
            _set = set;
            element.DataContextChanged += (s, e) => Update();
            Update();
        }

        void Update()
        {
            foreach (var h in _hooks) h.Key.PropertyChanged -= OnSourceChanged;
            _hooks.Clear();
            object v = _element.DataContext;
            var path = _binding.Path.Path.Trim();
            bool ok = v != null;
            foreach (var part in path.Length == 0 || path == "." ? new string[0] : path.Split('.'))
            {
                if (v == null)
                {
                    ok = false;
                    break;
                }
                var npc = v as INotifyPropertyChanged;
                if (npc != null)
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
                _set(Markup.XamlLoader.Coerce(ok ? v : null, _type));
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
