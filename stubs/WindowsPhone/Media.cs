// Stand-in for Silverlight's media types (System.Windows.Media, .Media.Imaging, .Media.Animation on Windows Phone 7.1):
// brushes, colours, fonts, transforms, bitmaps and storyboards. WriteableBitmap keeps its pixels and records what
// Render drew where (text, icon, position); no renderer is rebuilt here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Controls;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public class Brush : DependencyObject { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
        public override string ToString() { return Color.ToString(); }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
    }

    public class ImageSource : DependencyObject { }

    /// <summary>A transform moves a point and scales what is drawn there.</summary>
    public abstract class Transform : DependencyObject
    {
        internal abstract void Apply(ref double x, ref double y, ref double scale);
    }

    public class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }
        internal override void Apply(ref double x, ref double y, ref double scale) { x += X; y += Y; }
    }

    public class ScaleTransform : Transform
    {
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        /// <summary>
        /// ScaleX and ScaleY start at 0 here, unlike Silverlight, where both default to 1. Only
        /// ScaleX scales what is drawn.
        /// </summary>
        internal override void Apply(ref double x, ref double y, ref double scale) { x *= ScaleX; y *= ScaleY; scale *= ScaleX; }
    }

    public class TransformCollection : Collection<Transform> { }

    public class TransformGroup : Transform
    {
        public TransformCollection Children { get; } = new TransformCollection();

        internal override void Apply(ref double x, ref double y, ref double scale)
        {
            foreach (var t in Children)
                t.Apply(ref x, ref y, ref scale);
        }
    }

    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            return (reference as FrameworkElement)?.Parent;
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource { }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
        public override string ToString() { return UriSource?.OriginalString; }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        /// <summary>Premultiplied ARGB, one int per pixel.</summary>
        public int[] Pixels { get; private set; }
        /// <summary>What Render drew, in order: one line per element.</summary>
        internal readonly List<string> Drawn = new List<string>();

        /// <summary>
        /// Unlike Silverlight, which draws the element into Pixels, this stub leaves Pixels
        /// untouched. It only appends a line to Drawn for a TextBlock or an Image, and sets the
        /// TextBlock's ActualWidth to an estimate.
        /// </summary>
        public void Render(UIElement element, Transform transform)
        {
            double x = 0, y = 0, scale = 1;
            transform?.Apply(ref x, ref y, ref scale);
            var at = string.Format(CultureInfo.InvariantCulture, "at {0},{1}", x, y);
            var text = element as TextBlock;
            if (text != null)
            {
                // No font engine: a plain estimate of the text's width, half the font size per character.
                text.ActualWidth = Math.Ceiling((text.Text ?? string.Empty).Length * text.FontSize * 0.5);
                Drawn.Add(string.Format(CultureInfo.InvariantCulture, "text \"{0}\" {1} size {2}{3}", text.Text, at, text.FontSize, text.FontWeight.Weight == FontWeights.SemiBold.Weight ? " semibold" : string.Empty));
            }
            var image = element as Image;
            if (image != null)
                Drawn.Add(string.Format(CultureInfo.InvariantCulture, "icon {0} {1} scale {2}", image.Source, at, scale));
        }

        /// <summary>
        /// Empty here. In Silverlight, Invalidate makes rendered content show in the bitmap.
        /// </summary>
        public void Invalidate() { }
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>Beginning one sets each animation's target property (found by name in the storyboard's page) to its To
    /// value at once: no timing, the renderer is not rebuilt.</summary>
    public class Storyboard : DependencyObject
    {
        internal static readonly DependencyProperty TargetNameProperty = DependencyProperty.Register<Storyboard>("TargetName", typeof(string));
        internal static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.Register<Storyboard>("TargetProperty", typeof(string));
        internal Dictionary<string, object> names;

        public Storyboard() { Children = new List<DoubleAnimation>(); }
        public List<DoubleAnimation> Children { get; private set; }

        public static void SetTargetName(DependencyObject element, string name) { element.SetValue(TargetNameProperty, name); }
        public static void SetTargetProperty(DependencyObject element, string path) { element.SetValue(TargetPropertyProperty, path); }

        public void Begin()
        {
            foreach (var animation in Children)
            {
                var target = names[(string)animation.GetValue(TargetNameProperty)];
                // Unlike Silverlight, which accepts property paths, the target property must be a
                // plain CLR property name read by reflection. A path such as "(UIElement.Opacity)"
                // finds no property and throws.
                target.GetType().GetProperty((string)animation.GetValue(TargetPropertyProperty)).SetValue(target, animation.To);
            }
        }
    }

    public class DoubleAnimation : DependencyObject
    {
        public double? To { get; set; }
        public Duration Duration { get; set; }
    }
}
