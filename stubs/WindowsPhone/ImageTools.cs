// Stand-in for the ImageTools library the app used on Windows Phone (ImageTools.ExtendedImage, ToImage and
// ImageTools.IO.Png.PngEncoder): writes a real PNG of a WriteableBitmap's pixels (encoded by SkiaSharp), with what was
// drawn on the bitmap kept in the PNG's text (iTXt "Comment" chunk), one line per drawn element.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace ImageTools
{
    public class ExtendedImage
    {
        internal WriteableBitmap Bitmap;
    }

    public static class ImageExtensions
    {
        public static ExtendedImage ToImage(this WriteableBitmap bitmap)
        {
            return new ExtendedImage { Bitmap = bitmap };
        }
    }
}

namespace ImageTools.IO.Png
{
    public class PngEncoder
    {
        public void Encode(ExtendedImage image, Stream stream)
        {
            var bm = image.Bitmap;
            byte[] png;
            var info = new SKImageInfo(bm.PixelWidth, bm.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
            var pin = GCHandle.Alloc(bm.Pixels, GCHandleType.Pinned);
            try
            {
                using (var sk = new SKBitmap())
                {
                    sk.InstallPixels(info, pin.AddrOfPinnedObject(), info.RowBytes);
                    using (var data = sk.Encode(SKEncodedImageFormat.Png, 100))
                        png = data.ToArray();
                }
            }
            finally { pin.Free(); }
            // The text chunk goes just before the closing IEND chunk (its last 12 bytes).
            var text = Encoding.UTF8.GetBytes("Comment\0\0\0\0\0" + string.Join("\n", bm.Drawn));
            stream.Write(png, 0, png.Length - 12);
            WriteChunk(stream, "iTXt", text);
            stream.Write(png, png.Length - 12, 12);
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            data.CopyTo(body, 4);
            WriteInt(s, (uint)data.Length);
            s.Write(body, 0, body.Length);
            WriteInt(s, Crc(body));
        }

        static void WriteInt(Stream s, uint v)
        {
            s.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }, 0, 4);
        }

        static uint Crc(byte[] bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                c ^= b;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFF;
        }
    }
}
