// Stand-in of System.Windows.Media's drawing values: Color/Colors, brushes (SolidColorBrush, ImageBrush),
// FontFamily, Stretch and the render transforms (TranslateTransform, ScaleTransform, CompositeTransform).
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

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color Blue { get { return Color.FromArgb(255, 0, 0, 255); } }
        public static Color Brown { get { return Color.FromArgb(255, 165, 42, 42); } }
        public static Color Cyan { get { return Color.FromArgb(255, 0, 255, 255); } }
        public static Color DarkGray { get { return Color.FromArgb(255, 169, 169, 169); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color LightGray { get { return Color.FromArgb(255, 211, 211, 211); } }
        public static Color Magenta { get { return Color.FromArgb(255, 255, 0, 255); } }
        public static Color Orange { get { return Color.FromArgb(255, 255, 165, 0); } }
        public static Color Purple { get { return Color.FromArgb(255, 128, 0, 128); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Yellow { get { return Color.FromArgb(255, 255, 255, 0); } }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
        public override string ToString() { return Source; }
    }

    public abstract class Brush : DependencyObject
    {
        public static readonly DependencyProperty OpacityProperty = DP.R("Opacity", typeof(double), typeof(Brush), 1.0);
        public double Opacity { get { return (double)GetValue(OpacityProperty); } set { SetValue(OpacityProperty, value); } }
    }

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

    public sealed class ScaleTransform : Transform
    {
        public static readonly DependencyProperty ScaleXProperty = DP.R("ScaleX", typeof(double), typeof(ScaleTransform), 1.0);
        public static readonly DependencyProperty ScaleYProperty = DP.R("ScaleY", typeof(double), typeof(ScaleTransform), 1.0);
        public static readonly DependencyProperty CenterXProperty = DP.R("CenterX", typeof(double), typeof(ScaleTransform));
        public static readonly DependencyProperty CenterYProperty = DP.R("CenterY", typeof(double), typeof(ScaleTransform));
        public double ScaleX { get { return (double)GetValue(ScaleXProperty); } set { SetValue(ScaleXProperty, value); } }
        public double ScaleY { get { return (double)GetValue(ScaleYProperty); } set { SetValue(ScaleYProperty, value); } }
        public double CenterX { get { return (double)GetValue(CenterXProperty); } set { SetValue(CenterXProperty, value); } }
        public double CenterY { get { return (double)GetValue(CenterYProperty); } set { SetValue(CenterYProperty, value); } }
    }

    public sealed class CompositeTransform : Transform
    {
        public static readonly DependencyProperty TranslateXProperty = DP.R("TranslateX", typeof(double), typeof(CompositeTransform));
        public static readonly DependencyProperty TranslateYProperty = DP.R("TranslateY", typeof(double), typeof(CompositeTransform));
        public static readonly DependencyProperty ScaleXProperty = DP.R("ScaleX", typeof(double), typeof(CompositeTransform), 1.0);
        public static readonly DependencyProperty ScaleYProperty = DP.R("ScaleY", typeof(double), typeof(CompositeTransform), 1.0);
        public static readonly DependencyProperty RotationProperty = DP.R("Rotation", typeof(double), typeof(CompositeTransform));
        public double TranslateX { get { return (double)GetValue(TranslateXProperty); } set { SetValue(TranslateXProperty, value); } }
        public double TranslateY { get { return (double)GetValue(TranslateYProperty); } set { SetValue(TranslateYProperty, value); } }
        public double ScaleX { get { return (double)GetValue(ScaleXProperty); } set { SetValue(ScaleXProperty, value); } }
        public double ScaleY { get { return (double)GetValue(ScaleYProperty); } set { SetValue(ScaleYProperty, value); } }
        public double Rotation { get { return (double)GetValue(RotationProperty); } set { SetValue(RotationProperty, value); } }
    }
}
