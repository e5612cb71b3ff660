// Stand-in of the ImageTools library as the app uses it: GifDecoder (first frame of a GIF, decoded with
// SkiaSharp), ExtendedImage and ImageExtensions.ToBitmap.
using System;
using System.IO;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace ImageTools
{
    public class ExtendedImage
    {
        internal SKBitmap Bitmap;

        public int PixelWidth { get { return Bitmap == null ? 0 : Bitmap.Width; } }
        public int PixelHeight { get { return Bitmap == null ? 0 : Bitmap.Height; } }
    }

    public static class ImageExtensions
    {
        public static WriteableBitmap ToBitmap(this ExtendedImage image)
        {
            if (image == null) throw new ArgumentNullException("image");
            if (image.Bitmap == null) throw new InvalidOperationException("The image holds no picture.");
            var wb = new WriteableBitmap(image.PixelWidth, image.PixelHeight);
            using (var canvas = new SKCanvas(wb.Bitmap)) canvas.DrawBitmap(image.Bitmap, 0, 0);
            return wb;
        }
    }
}

namespace ImageTools.IO
{
    public interface IImageDecoder
    {
        int HeaderSize { get; }
        bool IsSupportedFileFormat(byte[] header);
        void Decode(ExtendedImage image, Stream stream);
    }
}

namespace ImageTools.IO.Gif
{
    public class GifDecoder : IImageDecoder
    {
        public int HeaderSize { get { return 6; } }

        public bool IsSupportedFileFormat(byte[] header)
        {
            if (header == null || header.Length < 6) return false;
            string s = System.Text.Encoding.ASCII.GetString(header, 0, 6);
            return s == "GIF87a" || s == "GIF89a";
        }

        /// <summary>Decodes the first frame of the GIF into the image.</summary>
        public void Decode(ExtendedImage image, Stream stream)
        {
            if (image == null) throw new ArgumentNullException("image");
            if (stream == null) throw new ArgumentNullException("stream");
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bitmap = SKBitmap.Decode(ms.ToArray());
            if (bitmap == null) throw new FormatException("The stream is not a GIF picture.");
            image.Bitmap = bitmap;
        }
    }
}

namespace ImageTools.Utils
{
    /// <summary>Checks of arguments, as the library's own helpers do.</summary>
    public static class Guard
    {
        public static void NotNull(object target, string parameterName)
        {
            if (target == null) throw new ArgumentNullException(parameterName);
        }
    }
}
