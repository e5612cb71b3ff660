// Stand-in of the news pictures host (img.newslive.example): the pictures that news.xml names,
// drawn on first request. The name gives the size: tile-* 173x173, banner-* 358x173, small-*
// 120x90, any other 640x400; the extension gives the format (JPEG and PNG by SkiaSharp, GIF
// written here).
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace NewsLive.StubServer
{
    public class Pictures
    {
        private readonly HashSet<string> names;
        private readonly Dictionary<string, byte[]> drawn = new Dictionary<string, byte[]>();

        public Pictures(IEnumerable<string> names)
        {
            this.names = new HashSet<string>(names);
        }

        /// <summary>The picture's bytes, or null for a name the news does not use.</summary>
        public byte[] Get(string name)
        {
            if (!names.Contains(name)) return null;
            if (!drawn.TryGetValue(name, out byte[] data))
            {
                drawn[name] = data = Draw(name);
            }
            return data;
        }

        public static string TypeOf(string name)
        {
            string ext = Path.GetExtension(name);
            return ext == ".png" ? "image/png" : ext == ".gif" ? "image/gif" : "image/jpeg";
        }

        public static SKSizeI SizeOf(string name)
        {
            if (name.StartsWith("tile-")) return new SKSizeI(173, 173);
            if (name.StartsWith("banner-")) return new SKSizeI(358, 173);
            if (name.StartsWith("small-")) return new SKSizeI(120, 90);
            return new SKSizeI(640, 400);
        }

        private static byte[] Draw(string name)
        {
            SKSizeI size = SizeOf(name);
            int hash = 0;
            foreach (char c in name) hash = hash * 31 + c;
            if (name.EndsWith(".gif")) return Gif(size.Width, size.Height, hash & 0x7f);

            var color = new SKColor((byte)(hash & 0xff), (byte)((hash >> 8) & 0xff), (byte)((hash >> 16) & 0xff));
            using (var bitmap = new SKBitmap(size.Width, size.Height))
            using (var canvas = new SKCanvas(bitmap))
            using (var paint = new SKPaint() { Color = SKColors.White, IsAntialias = true })
            {
                canvas.Clear(color);
                canvas.DrawRect(size.Width / 8, size.Height / 8, size.Width / 2, size.Height / 4, paint);
                canvas.DrawCircle(size.Width * 3 / 4, size.Height * 2 / 3, size.Height / 5, paint);
                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(name.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 85))
                {
                    return data.ToArray();
                }
            }
        }

        /// <summary>
        /// A one-frame GIF with a 128-colour palette. LZW with 7-bit colours uses 8-bit codes; a
        /// clear code every 126 pixels keeps the code width at 8, so each code is one byte.
        /// </summary>
        private static byte[] Gif(int w, int h, int shift)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(new byte[] { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a' });
            bw.Write((ushort)w);
            bw.Write((ushort)h);
            bw.Write(new byte[] { 0xF6, 0, 0 });          // global table of 2^(6+1) colours
            for (int i = 0; i < 128; i++)
            {
                bw.Write(new byte[] { (byte)(i * 2), (byte)(255 - i * 2), (byte)((i * 5) & 0xff) });
            }
            bw.Write((byte)0x2C);
            bw.Write(new byte[8] { 0, 0, 0, 0, (byte)w, (byte)(w >> 8), (byte)h, (byte)(h >> 8) });
            bw.Write((byte)0);                          // no local table, not interlaced
            bw.Write((byte)7);                          // LZW minimum code size

            var codes = new List<byte>();
            int run = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (run == 0) codes.Add(128);       // clear
                    codes.Add((byte)(((x / 16 + y / 16) * 9 + shift) & 0x7f));
                    run = (run + 1) % 126;
                }
            }
            codes.Add(129);                             // end of information
            for (int i = 0; i < codes.Count; i += 255)
            {
                int n = Math.Min(255, codes.Count - i);
                bw.Write((byte)n);
                bw.Write(codes.GetRange(i, n).ToArray());
            }
            bw.Write((byte)0);
            bw.Write((byte)0x3B);
            bw.Flush();
            return ms.ToArray();
        }
    }
}
