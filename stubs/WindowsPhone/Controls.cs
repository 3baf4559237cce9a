// Stand-in for Silverlight's controls (System.Windows.Controls, .Shapes, .Input on Windows Phone 7.1): panels, text,
// buttons, check boxes, images, items controls realising an ItemTemplate per item with selection, DataTemplate,
// and the gesture and key event arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        /// <summary>
        /// Always reports success and moves no focus, while Silverlight returns whether focus
        /// actually moved.
        /// </summary>
        public bool Focus() { return true; }
    }

    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register<ContentControl>("Content", typeof(object), (c, o, n) => c.Adopt(n as FrameworkElement));
        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        internal override IEnumerable<FrameworkElement> LogicalChildren { get { if (Content is FrameworkElement) yield return (FrameworkElement)Content; } }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement owner;
        internal UIElementCollection(FrameworkElement owner) { this.owner = owner; }
        protected override void InsertItem(int index, UIElement item) { owner.Adopt(item as FrameworkElement); base.InsertItem(index, item); }
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        internal override IEnumerable<FrameworkElement> LogicalChildren { get { return Children.OfType<FrameworkElement>(); } }
    }

    public class Grid : Panel { }
    public class StackPanel : Panel { }
    public class Canvas : Panel { }
    public class ScrollViewer : ContentControl { }

    public class Border : FrameworkElement
    {
        FrameworkElement child;
        public UIElement Child { get { return child; } set { child = value as FrameworkElement; Adopt(child); } }
        internal override IEnumerable<FrameworkElement> LogicalChildren { get { if (child != null) yield return child; } }
    }

    public class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register<TextBlock>("Text", typeof(string));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register<TextBlock>("Foreground", typeof(Brush));
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        /// <summary>
        /// A plain property that starts at 0 in this stub; in Silverlight it is a dependency
        /// property with a non-zero default size.
        /// </summary>
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register<TextBox>("Text", typeof(string));
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public int MaxLength { get; set; }
    }

    public class PasswordBox : Control
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register<PasswordBox>("Password", typeof(string));
        public string Password { get { return (string)GetValue(PasswordProperty); } set { SetValue(PasswordProperty, value); } }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;
        internal void RaiseClick() { Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this }); }
    }

    public class ToggleButton : ContentControl
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register<ToggleButton>("IsChecked", typeof(bool?), (t, o, n) =>
        {
            var e = new RoutedEventArgs { OriginalSource = t };
            // Setting null raises Unchecked here, where Silverlight raises Indeterminate.
            if (n as bool? == true) t.Checked?.Invoke(t, e); else t.Unchecked?.Invoke(t, e);
        }, false);
        public bool? IsChecked { get { return (bool?)GetValue(IsCheckedProperty); } set { SetValue(IsCheckedProperty, value); } }
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;
    }

    public class CheckBox : ToggleButton { }

    public class Image : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register<Image>("Source", typeof(ImageSource));
        public ImageSource Source { get { return (ImageSource)GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
    }

    /// <summary>Holds its XAML; LoadContent builds a fresh element tree from it (handlers wired to the page that held it).</summary>
    public class DataTemplate
    {
        internal XElement Xml;
        internal object Component;

        public DependencyObject LoadContent()
        {
            return XamlLoader.LoadTemplate(this);
        }
    }

    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register<ItemsControl>("ItemsSource", typeof(IEnumerable), (c, o, n) =>
        {
            if (o is INotifyCollectionChanged) ((INotifyCollectionChanged)o).CollectionChanged -= c.OnCollectionChanged;
            if (n is INotifyCollectionChanged) ((INotifyCollectionChanged)n).CollectionChanged += c.OnCollectionChanged;
            c.Regenerate();
        });
        internal readonly List<object> Items = new List<object>();
        internal readonly List<FrameworkElement> Rows = new List<FrameworkElement>();

        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        /// <summary>
        /// A plain property in this stub, so changing it after ItemsSource leaves the existing rows
        /// as they were. In Silverlight it is a dependency property, and changing it re-templates
        /// the items.
        /// </summary>
        public DataTemplate ItemTemplate { get; set; }
        internal override IEnumerable<FrameworkElement> LogicalChildren { get { return Rows; } }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any collection change rebuilds every row, so state held in the old rows' elements is
            // lost. Silverlight keeps the containers of items that did not change.
            Regenerate();
        }

        /// <summary>One row per item: the ItemTemplate's content with the item as its DataContext.</summary>
        void Regenerate()
        {
            foreach (var r in Rows)
                r.DetachTree();
            Rows.Clear();
            Items.Clear();
            if (ItemsSource != null)
                foreach (var item in ItemsSource)
                {
                    var row = ItemTemplate != null ? (FrameworkElement)ItemTemplate.LoadContent() : new TextBlock { Text = item?.ToString() };
                    Adopt(row);
                    Items.Add(item);
                    Rows.Add(row);
                    row.DataContext = item;
                }
            OnItemsChanged();
        }

        internal virtual void OnItemsChanged() { }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>
    /// Empty in this stub: there are no AddedItems or RemovedItems, which Silverlight's
    /// SelectionChangedEventArgs carries.
    /// </summary>
    public class SelectionChangedEventArgs : RoutedEventArgs { }

    public class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register<Selector>("SelectedIndex", typeof(int), (s, o, n) => s.Select((int)n), -1);
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register<Selector>("SelectedItem", typeof(object), (s, o, n) => s.Select(s.Items.IndexOf(n)));
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register<Selector>("SelectedValue", typeof(object), (s, o, n) => s.Select(s.Items.FindIndex(i => Equals(s.ValueOf(i), n))));
        bool selecting;
        int currentIndex = -1;
        object current;

        public int SelectedIndex { get { return (int)GetValue(SelectedIndexProperty); } set { SetValue(SelectedIndexProperty, value); } }
        public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }
        public object SelectedValue { get { return GetValue(SelectedValueProperty); } set { SetValue(SelectedValueProperty, value); } }
        public string SelectedValuePath { get; set; }
        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>Pivot and ListPicker always have an item selected while they have items; a ListBox may have none.</summary>
        internal virtual bool AlwaysSelects { get { return false; } }

        object ValueOf(object item)
        {
            return item == null || string.IsNullOrEmpty(SelectedValuePath) ? item : BindingExpression.Member(item, SelectedValuePath)?.GetValue(item);
        }

        internal override void OnItemsChanged()
        {
            Select(Items.IndexOf(SelectedItem));
        }

        /// <summary>Sets index, item and value together, then raises SelectionChanged if the selection moved.</summary>
        internal void Select(int index)
        {
            if (selecting)
                return;
            if (index >= Items.Count || index < 0)
                index = AlwaysSelects && Items.Count > 0 ? 0 : -1;
            var item = index < 0 ? null : Items[index];
            var old = current;
            bool moved = index != currentIndex || !ReferenceEquals(old, item);
            currentIndex = index;
            current = item;
            selecting = true;
            try
            {
                SetValue(SelectedIndexProperty, index);
                SetValue(SelectedItemProperty, item);
                SetValue(SelectedValueProperty, ValueOf(item));
            }
            finally { selecting = false; }
            if (moved)
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs { OriginalSource = this });
        }
    }

    public class ListBox : Selector { }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement { }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs { }

    public enum Key
    {
        Enter = 3
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
}
