// Stand-in for Silverlight's System.Windows core (System.Windows.dll on Windows Phone 7.1): dependency objects and
// properties with change notification, UIElement/FrameworkElement (DataContext, names, bindings, Tap/KeyUp/Loaded),
// RoutedEventArgs, Visibility, Size, Duration, FontWeights and ResourceDictionary.
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace System.Windows
{
    public class PropertyMetadata
    {
    }

    public class DependencyProperty
    {
        internal string Name;
        internal Type PropertyType;
        internal object Default;
        internal Action<DependencyObject, object, object> Changed;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            // ownerType and typeMetadata are ignored, so the default is always the type's zero
            // value or null, and no change callback is set. In Silverlight the default value and
            // the PropertyChangedCallback come from the metadata.
            return new DependencyProperty { Name = name, PropertyType = propertyType, Default = propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null };
        }

        internal static DependencyProperty Register<T>(string name, Type type, Action<T, object, object> changed = null, object def = null) where T : DependencyObject
        {
            var dp = Register(name, type, typeof(T), null);
            if (def != null)
                dp.Default = def;
            if (changed != null)
                dp.Changed = (d, o, n) => changed((T)d, o, n);
            return dp;
        }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        internal Dictionary<DependencyProperty, BindingExpression> Bindings = new Dictionary<DependencyProperty, BindingExpression>();
        internal event Action<DependencyProperty> PropertyChangedInternal;

        public Dispatcher Dispatcher { get { return Dispatcher.Ui; } }

        internal bool HasLocal(DependencyProperty dp) { return values.ContainsKey(dp); }

        public object GetValue(DependencyProperty dp)
        {
            object v;
            return values.TryGetValue(dp, out v) ? v : dp.Default;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            var old = GetValue(dp);
            // No type check is made here, where Silverlight throws when the value does not fit the
            // property's type.
            values[dp] = value;
            if (Equals(old, value))
                return;
            dp.Changed?.Invoke(this, old, value);
            PropertyChangedInternal?.Invoke(dp);
            BindingExpression b;
            // The binding stays attached after a local SetValue, and a two-way binding then writes
            // the value back to its source. In Silverlight, a local value replaces a one-way
            // binding.
            if (Bindings.TryGetValue(dp, out b))
                b.TargetChanged();
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register<UIElement>("Visibility", typeof(Visibility));
        public Visibility Visibility { get { return (Visibility)GetValue(VisibilityProperty); } set { SetValue(VisibilityProperty, value); } }

        public event EventHandler<GestureEventArgs> Tap;
        public event KeyEventHandler KeyUp;

        internal void RaiseTap() { Tap?.Invoke(this, new GestureEventArgs { OriginalSource = this }); }
        internal void RaiseKeyUp(Key key) { KeyUp?.Invoke(this, new KeyEventArgs { OriginalSource = this, Key = key }); }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register<FrameworkElement>("DataContext", typeof(object), (e, o, n) => e.RefreshBindings());
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register<FrameworkElement>("Height", typeof(double), null, double.NaN);
        internal FrameworkElement parent;
        internal Dictionary<string, object> names;
        ResourceDictionary resources;

        public string Name { get; set; }
        public DependencyObject Parent { get { return parent; } }
        public double Height { get { return (double)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
        public double ActualWidth { get; internal set; }
        public ResourceDictionary Resources { get { return resources ?? (resources = new ResourceDictionary()); } }

        /// <summary>Inherited from the parent unless set on the element itself.</summary>
        public object DataContext
        {
            get { return HasLocal(DataContextProperty) ? GetValue(DataContextProperty) : parent?.DataContext; }
            set { SetValue(DataContextProperty, value); }
        }

        public event RoutedEventHandler Loaded;
        internal void RaiseLoaded() { Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this }); }

        internal virtual IEnumerable<FrameworkElement> LogicalChildren { get { yield break; } }

        public object FindName(string name)
        {
            for (var e = this; e != null; e = e.parent)
                if (e.names != null)
                {
                    object o;
                    return e.names.TryGetValue(name, out o) ? o : null;
                }
            return null;
        }

        public BindingExpression SetBinding(DependencyProperty dp, Binding binding)
        {
            var x = new BindingExpression(this, dp, binding);
            BindingExpression old;
            if (Bindings.TryGetValue(dp, out old))
                old.Detach();
            Bindings[dp] = x;
            x.Refresh();
            return x;
        }

        internal void Adopt(FrameworkElement child)
        {
            if (child != null)
                child.parent = this;
        }

        /// <summary>Re-reads the DataContext bindings of this element and of the children that inherit its DataContext;
        /// all are marked stale first so that no two-way binding writes back a value its source never gave.</summary>
        internal void RefreshBindings()
        {
            var all = new List<BindingExpression>();
            Collect(this, all, true);
            foreach (var x in all)
                x.Stale = true;
            foreach (var x in all)
                x.Refresh();
        }

        static void Collect(FrameworkElement e, List<BindingExpression> all, bool root)
        {
            if (!root && e.HasLocal(DataContextProperty))
                return;
            foreach (var x in e.Bindings.Values)
                if (x.UsesDataContext)
                    all.Add(x);
            foreach (var c in e.LogicalChildren)
                Collect(c, all, false);
        }

        internal void DetachTree()
        {
            foreach (var x in Bindings.Values)
                x.Detach();
            foreach (var c in LogicalChildren)
                c.DetachTree();
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { object v; return TryGetValue(key, out v) ? v : null; }
            set { base[key] = value; }
        }
    }

    public struct Size
    {
        public Size(double width, double height) : this() { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; private set; }
    }

    public struct FontWeight
    {
        internal int Weight;
    }

    public static class FontWeights
    {
        public static FontWeight SemiBold { get { return new FontWeight { Weight = 600 }; } }
    }
}
