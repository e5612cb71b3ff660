// Stand-in of System.Windows.Media's drawing values: Color, brushes (SolidColorBrush, ImageBrush),
// FontFamily, Stretch and the render transforms (TranslateTransform).
using System.Globalization;

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }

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

        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
        public override string ToString() { return Source; }
    }

    public abstract class Brush : DependencyObject { }

    public sealed class SolidColorBrush : Brush
    {
        public static readonly DependencyProperty ColorProperty = DP.R("Color", typeof(Color), typeof(SolidColorBrush));
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get { return (Color)GetValue(ColorProperty); } set { SetValue(ColorProperty, value); } }
        public override string ToString() { return Color.ToString(); }
    }

    public sealed class ImageBrush : Brush
    {
        public static readonly DependencyProperty ImageSourceProperty = DP.R("ImageSource", typeof(ImageSource), typeof(ImageBrush));
        public static readonly DependencyProperty StretchProperty = DP.R("Stretch", typeof(Stretch), typeof(ImageBrush), Stretch.Fill);
        public ImageSource ImageSource { get { return (ImageSource)GetValue(ImageSourceProperty); } set { SetValue(ImageSourceProperty, value); } }
        public Stretch Stretch { get { return (Stretch)GetValue(StretchProperty); } set { SetValue(StretchProperty, value); } }
    }

    public abstract class Transform : DependencyObject { }

    public sealed class TranslateTransform : Transform
    {
        public static readonly DependencyProperty XProperty = DP.R("X", typeof(double), typeof(TranslateTransform));
        public static readonly DependencyProperty YProperty = DP.R("Y", typeof(double), typeof(TranslateTransform));
        public double X { get { return (double)GetValue(XProperty); } set { SetValue(XProperty, value); } }
        public double Y { get { return (double)GetValue(YProperty); } set { SetValue(YProperty, value); } }
    }
}
