// Stand-in of Silverlight's bitmaps: System.Windows.Media.ImageSource and System.Windows.Media.Imaging
// (BitmapSource, BitmapImage, WriteableBitmap, the SaveJpeg extension). Pictures are decoded and
// encoded for real with SkiaSharp; the decoded bitmap stays inside BitmapSource for WriteableBitmap,
// SaveJpeg and the ImageTools stand-in.
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SkiaSharp;

[assembly: InternalsVisibleTo("ImageTools")]

namespace System.Windows
{
    public class ExceptionRoutedEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Media
{
    public abstract class ImageSource : DependencyObject
    {
        internal ImageSource() { }
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        DelayCreation = 2,
        BackgroundCreation = 16
    }

    public abstract class BitmapSource : ImageSource
    {
        /// <summary>The decoded picture (stand-in), or null before a picture is loaded.</summary>
        internal SKBitmap Bitmap;

        internal BitmapSource() { }

        public int PixelWidth { get { return Bitmap == null ? 0 : Bitmap.Width; } }
        public int PixelHeight { get { return Bitmap == null ? 0 : Bitmap.Height; } }

        /// <summary>Decodes the stream's picture (read from where the stream stands, as the phone does) at once; an
        /// undecodable stream throws.</summary>
        public virtual void SetSource(Stream streamSource)
        {
            var bitmap = Decode(ReadAll(streamSource));
            if (bitmap == null) throw new Exception("The image cannot be decoded.");
            Bitmap = bitmap;
        }

        internal static byte[] ReadAll(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("streamSource");
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        internal static SKBitmap Decode(byte[] data)
        {
            try
            {
                var bitmap = SKBitmap.Decode(data);
                if (bitmap == null) return null;
                if (bitmap.ColorType == SKColorType.Bgra8888) return bitmap;
                var copy = bitmap.Copy(SKColorType.Bgra8888);
                bitmap.Dispose();
                return copy;
            }
            catch
            {
                return null;
            }
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        Uri _uriSource;
        int _generation;

        public BitmapImage() { CreateOptions = BitmapCreateOptions.DelayCreation; }
        public BitmapImage(Uri uriSource) : this() { UriSource = uriSource; }

        public BitmapCreateOptions CreateOptions { get; set; }
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        /// <summary>
        /// A relative address ("/image/x.jpg") loads from the app's resources, an absolute one is
        /// downloaded (through the phone's network routing); ImageOpened or ImageFailed follows.
        /// </summary>
        public Uri UriSource
        {
            get { return _uriSource; }
            set
            {
                _uriSource = value;
                int generation = ++_generation;
                Bitmap = null;
                if (value == null) return;
                if (!value.IsAbsoluteUri)
                {
                    var info = Application.GetResourceStream(value);
                    byte[] data = null;
                    if (info != null && info.Stream != null)
                    {
                        using (info.Stream) data = ReadAll(info.Stream);
                    }
                    Finish(generation, data == null ? null : Decode(data));
                    return;
                }
                Task.Run(() =>
                {
                    SKBitmap bitmap = null;
                    try
                    {
                        using (var response = WebRequest.Create(value).GetResponse())
                        using (var s = response.GetResponseStream()) bitmap = Decode(ReadAll(s));
                    }
                    catch (WebException) { }
                    Finish(generation, bitmap);
                });
            }
        }

        /// <summary>
        /// Decodes the stream's picture; with BackgroundCreation off the thread, else at once. ImageOpened or
        /// ImageFailed is raised on the UI thread afterwards, as the phone does.
        /// </summary>
        public override void SetSource(Stream streamSource)
        {
            _uriSource = null;
            int generation = ++_generation;
            var data = ReadAll(streamSource);
            if ((CreateOptions & BitmapCreateOptions.BackgroundCreation) != 0)
            {
                Bitmap = null;
                Task.Run(() => Finish(generation, Decode(data)));
            }
            else
            {
                var bitmap = Decode(data);
                if (bitmap != null) Bitmap = bitmap;
                Finish(generation, bitmap);
            }
        }

        void Finish(int generation, SKBitmap bitmap)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (generation != _generation) return;
                if (bitmap == null)
                {
                    if (ImageFailed != null) ImageFailed(this, new ExceptionRoutedEventArgs());
                    return;
                }
                Bitmap = bitmap;
                if (ImageOpened != null) ImageOpened(this, new RoutedEventArgs());
            });
        }
    }

    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            Bitmap = new SKBitmap(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
        }

        public WriteableBitmap(BitmapSource source)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (source.Bitmap == null) throw new InvalidOperationException("The source holds no picture.");
            Bitmap = source.Bitmap.Copy();
        }
    }

    public static class Extensions
    {
        /// <summary>Encodes the bitmap, scaled to width x height, as JPEG into the stream.</summary>
        public static void SaveJpeg(this WriteableBitmap wb, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            SKBitmap source = wb.Bitmap;
            SKBitmap scaled = null;
            if (source.Width != targetWidth || source.Height != targetHeight)
            {
                scaled = source.Resize(new SKImageInfo(targetWidth, targetHeight, SKColorType.Bgra8888, SKAlphaType.Premul), new SKSamplingOptions(SKFilterMode.Linear));
                source = scaled;
            }
            using (var image = SKImage.FromBitmap(source))
            using (var data = image.Encode(SKEncodedImageFormat.Jpeg, quality))
            {
                data.SaveTo(targetStream);
            }
            if (scaled != null) scaled.Dispose();
        }
    }
}
