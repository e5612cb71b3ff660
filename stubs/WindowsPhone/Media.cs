// Stand-in of System.Windows.Media's drawing values: Color, brushes (SolidColorBrush, ImageBrush),
// FontFamily, Stretch and the render transforms (TranslateTransform).
namespace System.Windows.Media
{
    /// <summary>
    /// Silverlight's Stretch also has None, numbered 0 ahead of Fill; this stub has no None and
    /// starts at Fill = 0, so every value is one lower.
    /// </summary>
    public enum Stretch { Fill, Uniform, UniformToFill }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
    }

    public abstract class Brush : DependencyObject { }

    public sealed class SolidColorBrush : Brush
    {
        public static readonly DependencyProperty ColorProperty = DP.R("Color", typeof(Color), typeof(SolidColorBrush));
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get { return (Color)GetValue(ColorProperty); } set { SetValue(ColorProperty, value); } }
    }

    public sealed class ImageBrush : Brush
    {
        public static readonly DependencyProperty ImageSourceProperty = DP.R("ImageSource", typeof(ImageSource), typeof(ImageBrush));
        public ImageSource ImageSource { get { return (ImageSource)GetValue(ImageSourceProperty); } set { SetValue(ImageSourceProperty, value); } }
    }

    public abstract class Transform : DependencyObject { }

    /// <summary>
    /// Silverlight's TranslateTransform also has a Y offset; this stub has only X.
    /// </summary>
    public sealed class TranslateTransform : Transform
    {
        public static readonly DependencyProperty XProperty = DP.R("X", typeof(double), typeof(TranslateTransform));
        public double X { get { return (double)GetValue(XProperty); } set { SetValue(XProperty, value); } }
    }
}
