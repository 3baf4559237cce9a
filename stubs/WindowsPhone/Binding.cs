// Stand-in for Silverlight's data binding (System.Windows.Data): Binding with Path, Source, ElementName, Mode,
// Converter and ConverterParameter, kept up to date from INotifyPropertyChanged sources and dependency properties,
// and written back to the source when two-way.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Threading;

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public enum BindingMode
    {
        /// <summary>
        /// Only two modes exist in this stub; Silverlight also has OneTime.
        /// </summary>
        OneWay = 1,
        TwoWay = 3
    }

    public class Binding
    {
        public Binding() { Path = string.Empty; Mode = BindingMode.OneWay; }
        public Binding(string path) : this() { Path = path; }

        public string Path { get; set; }
        public BindingMode Mode { get; set; }
        public string ElementName { get; set; }
        public object Source { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
    }

    public class BindingExpression
    {
        readonly FrameworkElement target;
        readonly DependencyProperty property;
        readonly Binding binding;
        readonly List<Action> unsubscribe = new List<Action>();
        object leaf;
        string leafName;
        bool busy;
        internal bool Stale;

        internal BindingExpression(FrameworkElement target, DependencyProperty property, Binding binding)
        {
            this.target = target;
            this.property = property;
            this.binding = binding;
        }

        internal bool UsesDataContext { get { return binding.Source == null && binding.ElementName == null; } }

        internal void Detach()
        {
            foreach (var u in unsubscribe)
                u();
            unsubscribe.Clear();
            leaf = null;
        }

        /// <summary>Reads the source along the path (listening to each step) and sets the target.</summary>
        internal void Refresh()
        {
            Detach();
            Stale = false;
            object cur = binding.Source ?? (binding.ElementName != null ? target.FindName(binding.ElementName) : target.DataContext);
            // With no source, or a break in the path, the target keeps whatever value it had.
            // Silverlight gives the target its FallbackValue or the property's default instead.
            if (cur == null)
                return;
            var parts = string.IsNullOrEmpty(binding.Path) ? new string[0] : binding.Path.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                Listen(cur, parts[i]);
                if (i == parts.Length - 1)
                {
                    leaf = cur;
                    leafName = parts[i];
                }
                cur = Member(cur, parts[i])?.GetValue(cur);
                if (cur == null && i < parts.Length - 1)
                    return;
            }
            if (binding.Converter != null)
                cur = binding.Converter.Convert(cur, property.PropertyType, binding.ConverterParameter, CultureInfo.CurrentCulture);
            object v;
            if (!Coerce(cur, property.PropertyType, out v))
                return;
            busy = true;
            try { target.SetValue(property, v); }
            finally { busy = false; }
        }

        /// <summary>Two-way: the target changed, so the source is set.</summary>
        internal void TargetChanged()
        {
            // The source is written on every change of the target, including each keystroke in a
            // TextBox. Silverlight's TextBox.Text binding writes back by default only when the box
            // loses focus.
            if (busy || Stale || binding.Mode != BindingMode.TwoWay || leaf == null)
                return;
            var p = Member(leaf, leafName);
            if (p == null || !p.CanWrite)
                return;
            object v = target.GetValue(property);
            if (binding.Converter != null)
                v = binding.Converter.ConvertBack(v, p.PropertyType, binding.ConverterParameter, CultureInfo.CurrentCulture);
            if (!Coerce(v, p.PropertyType, out v))
                return;
            busy = true;
            try { p.SetValue(leaf, v); }
            finally { busy = false; }
        }

        void SourceChanged()
        {
            if (busy)
                return;
            // Changes raised off the UI thread are posted to it here, where Silverlight throws an
            // invalid cross-thread access exception.
            if (!Dispatcher.Ui.CheckAccess())
                Dispatcher.Ui.BeginInvoke(SourceChanged);
            else
                Refresh();
        }

        void Listen(object o, string name)
        {
            var npc = o as INotifyPropertyChanged;
            if (npc != null)
            {
                PropertyChangedEventHandler h = (s, e) => { if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name) SourceChanged(); };
                npc.PropertyChanged += h;
                unsubscribe.Add(() => npc.PropertyChanged -= h);
            }
            var d = o as DependencyObject;
            if (d != null)
            {
                Action<DependencyProperty> h = dp => { if (dp.Name == name) SourceChanged(); };
                d.PropertyChangedInternal += h;
                unsubscribe.Add(() => d.PropertyChangedInternal -= h);
            }
        }

        /// <summary>A property of the object's type, instance or static.</summary>
        internal static PropertyInfo Member(object o, string name)
        {
            return o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
        }

        internal static bool Coerce(object v, Type t, out object result)
        {
            result = v;
            if (v == null || t.IsInstanceOfType(v))
                return true;
            var u = Nullable.GetUnderlyingType(t) ?? t;
            try
            {
                if (u == typeof(string))
                    result = v.ToString();
                else if (u.IsEnum)
                    result = v is string ? Enum.Parse(u, (string)v) : Enum.ToObject(u, v);
                else
                    result = System.Convert.ChangeType(v, u, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
