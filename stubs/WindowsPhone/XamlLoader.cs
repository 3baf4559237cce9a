// Stand-in for Silverlight's XAML parser behind Application.LoadComponent and DataTemplate.LoadContent: reads the .xaml
// the app embeds and builds the element tree (elements, attribute values, event handlers of the x:Class, x:Name,
// resources and {StaticResource}, {Binding}, property elements, item templates, storyboards and their attached targets).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows
{
    /// <summary>
    /// Parse problems throw InvalidOperationException in this stub, where Silverlight's parser
    /// throws XamlParseException.
    /// </summary>
    internal static class XamlLoader
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly string[] PresentationNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Shapes", "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Media.Imaging" };
        /// <summary>An unknown theme resource (the platform's styles and fonts): the attribute is left unset.</summary>
        static readonly object Skip = new object();

        class Context
        {
            public object Component;
            public readonly Dictionary<string, object> Names = new Dictionary<string, object>();
            public readonly List<object> Open = new List<object>();
            public readonly List<Tuple<FrameworkElement, DependencyProperty, Binding>> Bindings = new List<Tuple<FrameworkElement, DependencyProperty, Binding>>();
        }

        /// <summary>The manifest resource name of "/assembly;component/path" or of a plain relative path.</summary>
        internal static string ResourcePath(Uri uri)
        {
            var path = uri.OriginalString;
            int c = path.IndexOf(";component/");
            return c >= 0 ? path.Substring(c + 11) : path.TrimStart('/');
        }

        internal static void LoadComponent(object component, Uri uri)
        {
            var path = ResourcePath(uri);
            XElement root;
            using (var s = component.GetType().Assembly.GetManifestResourceStream(path))
            {
                if (s == null)
                    throw new InvalidOperationException("No XAML resource " + path);
                root = XDocument.Load(s).Root;
            }
            var ctx = new Context { Component = component };
            if (component is FrameworkElement)
                ((FrameworkElement)component).names = ctx.Names;
            Build(root, ctx, component);
            Activate(ctx);
        }

        internal static DependencyObject LoadTemplate(DataTemplate template)
        {
            var ctx = new Context { Component = template.Component };
            var root = (FrameworkElement)Build(template.Xml, ctx, null);
            root.names = ctx.Names;
            Activate(ctx);
            return root;
        }

        /// <summary>Bindings start once the tree is whole (so ElementName finds its element).</summary>
        static void Activate(Context ctx)
        {
            var all = new List<BindingExpression>();
            foreach (var b in ctx.Bindings)
            {
                var x = new BindingExpression(b.Item1, b.Item2, b.Item3) { Stale = true };
                b.Item1.Bindings[b.Item2] = x;
                all.Add(x);
            }
            foreach (var x in all)
                x.Refresh();
        }

        static object Build(XElement x, Context ctx, object obj)
        {
            var type = obj != null ? obj.GetType() : Resolve(x.Name, ctx);
            if (type == typeof(DataTemplate))
                return new DataTemplate { Xml = x.Elements().First(), Component = ctx.Component };
            obj = obj ?? Activator.CreateInstance(type);
            if (obj is Storyboard)
                ((Storyboard)obj).names = ctx.Names;
            ctx.Open.Add(obj);
            foreach (var a in x.Attributes())
            {
                if (a.IsNamespaceDeclaration)
                    continue;
                if (a.Name == X + "Name")
                {
                    ctx.Names[a.Value] = obj;
                    if (obj is FrameworkElement)
                        ((FrameworkElement)obj).Name = a.Value;
                }
                // x:Key, x:Class, design-time attributes and attached properties without a Set method (Grid.Row, SystemTray.IsVisible) set nothing here.
                else if (a.Name.NamespaceName == string.Empty && !a.Name.LocalName.Contains("."))
                    SetMember(obj, a.Name.LocalName, a.Value, ctx);
                else if (a.Name.NamespaceName == string.Empty)
                    SetAttached(obj, a.Name.LocalName, a.Value);
            }
            foreach (var child in x.Elements())
            {
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot >= 0)
                    PropertyElement(obj, child.Name.LocalName.Substring(dot + 1), child, ctx);
                else
                    AddContent(obj, Build(child, ctx, null));
            }
            // Inner text goes to a property named Text, else Content, else nowhere; Silverlight
            // instead uses the type's ContentProperty attribute to choose the property.
            if (!x.HasElements && !string.IsNullOrWhiteSpace(x.Value))
                (type.GetProperty("Text") ?? type.GetProperty("Content"))?.SetValue(obj, x.Value.Trim());
            ctx.Open.RemoveAt(ctx.Open.Count - 1);
            return obj;
        }

        static Type Resolve(XName name, Context ctx)
        {
            var ns = name.NamespaceName;
            var stub = typeof(XamlLoader).Assembly;
            Type t = null;
            if (ns == Presentation)
                t = PresentationType(name.LocalName);
            else if (ns.StartsWith("clr-namespace:"))
            {
                var parts = ns.Substring(14).Split(';');
                var asm = parts.Length > 1 ? parts[1].Substring(parts[1].IndexOf('=') + 1) : null;
                // Assemblies whose names start with Microsoft.Phone are looked up in this stub
                // assembly, not loaded by name as Silverlight does.
                var a = asm == null ? ctx.Component.GetType().Assembly : asm.StartsWith("Microsoft.Phone") ? stub : Assembly.Load(asm);
                t = a.GetType(parts[0] + "." + name.LocalName);
            }
            if (t == null)
                throw new InvalidOperationException("XAML: unknown element " + name);
            return t;
        }

        /// <summary>The stand-in's type of that name in the presentation namespaces, or null.</summary>
        static Type PresentationType(string name)
        {
            return PresentationNamespaces.Select(n => typeof(XamlLoader).Assembly.GetType(n + "." + name)).FirstOrDefault(t => t != null);
        }

        static void PropertyElement(object obj, string property, XElement x, Context ctx)
        {
            var p = obj.GetType().GetProperty(property);
            if (p == null)
                return; // layout only (Grid.RowDefinitions)
            var current = p.GetValue(obj);
            foreach (var c in x.Elements())
            {
                var v = Build(c, ctx, null);
                if (current is ResourceDictionary)
                    ((ResourceDictionary)current)[(string)c.Attribute(X + "Key") ?? (string)c.Attribute(X + "Name")] = v;
                else if (current is IList)
                    ((IList)current).Add(v);
                else
                    p.SetValue(obj, v);
            }
        }

        /// <summary>
        /// Only these containers take child elements. An ItemsControl child, which Silverlight adds
        /// to Items, throws here. A Storyboard child other than DoubleAnimation fails its cast.
        /// </summary>
        static void AddContent(object obj, object child)
        {
            if (obj is ApplicationBar)
                (child is ApplicationBarIconButton ? ((ApplicationBar)obj).Buttons : ((ApplicationBar)obj).MenuItems).Add(child);
            else if (obj is Panel)
                ((Panel)obj).Children.Add((UIElement)child);
            else if (obj is ContentControl)
                ((ContentControl)obj).Content = child;
            else if (obj is Storyboard)
                ((Storyboard)obj).Children.Add((DoubleAnimation)child);
            else if (obj is Border)
                ((Border)obj).Child = (UIElement)child;
            else
                throw new InvalidOperationException("XAML: " + obj.GetType().Name + " cannot hold " + child.GetType().Name);
        }

        static void SetMember(object obj, string name, string value, Context ctx)
        {
            var type = obj.GetType();
            var ev = type.GetEvent(name);
            if (ev != null)
            {
                ev.AddEventHandler(obj, Handler(ev.EventHandlerType, ctx.Component, value));
                return;
            }
            var p = type.GetProperty(name);
            if (p == null || p.GetSetMethod() == null)
                return; // not modelled by the stand-in (layout, styling)
            object v;
            if (value.StartsWith("{") && !value.StartsWith("{}"))
            {
                var m = Markup(value, ctx);
                if (m is Binding)
                {
                    var dp = type.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as DependencyProperty;
                    if (dp == null)
                        throw new InvalidOperationException("XAML: " + type.Name + "." + name + " cannot be bound");
                    ctx.Bindings.Add(Tuple.Create((FrameworkElement)obj, dp, (Binding)m));
                }
                else if (m != Skip && BindingExpression.Coerce(m, p.PropertyType, out v))
                    p.SetValue(obj, v);
            }
            else if (FromString(value, p.PropertyType, out v))
                p.SetValue(obj, v);
        }

        /// <summary>Owner.Property="value": the owner's static SetProperty(element, value), where the stand-in has one.</summary>
        static void SetAttached(object obj, string name, string value)
        {
            int dot = name.IndexOf('.');
            var owner = PresentationType(name.Substring(0, dot));
            var set = owner?.GetMethod("Set" + name.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static);
            object v;
            if (set != null && FromString(value, set.GetParameters()[1].ParameterType, out v))
                set.Invoke(null, new[] { obj, v });
        }

        /// <summary>
        /// Types without a case here, such as Brush or Thickness, give false and the attribute is
        /// left unset. Silverlight converts text such as Red or 10,5 to them.
        /// </summary>
        static bool FromString(string s, Type t, out object v)
        {
            var u = Nullable.GetUnderlyingType(t) ?? t;
            v = s;
            double d;
            int i;
            if (u == typeof(string) || u == typeof(object))
                return true;
            if (u == typeof(bool))
                v = bool.Parse(s);
            else if (u == typeof(int) && int.TryParse(s, out i))
                v = i;
            else if (u == typeof(double) && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                v = d;
            else if (u.IsEnum)
                v = Enum.Parse(u, s, true);
            else if (u == typeof(Duration))
                v = new Duration(TimeSpan.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
            else if (u == typeof(Uri))
                v = new Uri(s, UriKind.RelativeOrAbsolute);
            else if (u.IsAssignableFrom(typeof(BitmapImage)))
                v = new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            else
                return false;
            return true;
        }

        /// <summary>The component's method of that name, as the event's delegate type (any compatible signature).</summary>
        static Delegate Handler(Type delegateType, object component, string method)
        {
            foreach (var m in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == method))
            {
                var d = Delegate.CreateDelegate(delegateType, component, m, false);
                if (d != null)
                    return d;
            }
            throw new InvalidOperationException("XAML: no handler " + method + " on " + component.GetType().Name);
        }

        /// <summary>{StaticResource key} or {Binding path, Key=Value, ...} (values may be markup themselves).</summary>
        static object Markup(string text, Context ctx)
        {
            var body = text.Trim();
            body = body.Substring(1, body.Length - 2).Trim();
            int sp = body.IndexOf(' ');
            var kind = sp < 0 ? body : body.Substring(0, sp);
            var rest = sp < 0 ? string.Empty : body.Substring(sp + 1).Trim();
            if (kind == "StaticResource")
                return Resource(rest, ctx);
            // Markup other than StaticResource and Binding, such as {x:Null} or {TemplateBinding},
            // throws here; Silverlight accepts both.
            if (kind != "Binding")
                throw new InvalidOperationException("XAML: unknown markup " + text);
            var b = new Binding();
            foreach (var part in SplitTop(rest))
            {
                int eq = part.IndexOf('=');
                if (eq < 0)
                {
                    b.Path = part;
                    continue;
                }
                var key = part.Substring(0, eq).Trim();
                var val = part.Substring(eq + 1).Trim();
                object v = val.StartsWith("{") ? Markup(val, ctx) : val.Trim('\'');
                switch (key)
                {
                    case "Path": b.Path = (string)v; break;
                    case "Mode": b.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), (string)v); break;
                    case "ElementName": b.ElementName = (string)v; break;
                    case "Source": b.Source = v; break;
                    case "Converter": b.Converter = (IValueConverter)v; break;
                    case "ConverterParameter": b.ConverterParameter = v; break;
                    // Binding settings beyond these six, such as RelativeSource or
                    // NotifyOnValidationError, throw here, though Silverlight's Binding supports
                    // them.
                    default: throw new InvalidOperationException("XAML: unknown binding property " + key);
                }
            }
            return b;
        }

        static IEnumerable<string> SplitTop(string s)
        {
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i <= s.Length; i++)
            {
                if (i == s.Length || (s[i] == ',' && depth == 0 && !quoted))
                {
                    var part = s.Substring(start, i - start).Trim();
                    if (part.Length > 0)
                        yield return part;
                    start = i + 1;
                }
                else if (s[i] == '{') depth++;
                else if (s[i] == '}') depth--;
                else if (s[i] == '\'') quoted = !quoted;
            }
        }

        /// <summary>From the enclosing elements' resources, then the page's, then the application's.</summary>
        static object Resource(string key, Context ctx)
        {
            foreach (var o in Enumerable.Reverse(ctx.Open).Concat(new[] { ctx.Component, Application.Current }))
            {
                var rd = o is FrameworkElement ? ((FrameworkElement)o).Resources : (o as Application)?.Resources;
                if (rd != null && rd.ContainsKey(key))
                    return rd[key];
            }
            if (key.StartsWith("Phone"))
                return Skip;
            throw new InvalidOperationException("XAML: no resource " + key);
        }
    }
}
