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

namespace ImageTools.IO.Gif
{
    public class GifDecoder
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
            image.Bitmap = BitmapSource.Decode(BitmapSource.ReadAll(stream)) ?? throw new FormatException("The stream is not a GIF picture.");
        }
    }
}

namespace ImageTools.Utils
{
    /// <summary>Checks of arguments, as the library's own helpers do (the app uses none: only its namespace).</summary>
    public static class Guard { }
}
