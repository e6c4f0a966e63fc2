/*
 * Converts between encoded image bytes and ShaleRgbaImage pixel buffers, and picks a back end on
 * each call from ShalePlatform.IsWindows. The Gdi class locks System.Drawing bitmaps as 32bpp ARGB
 * and copies them row by row. EtoImages redraws into an Eto RGBA bitmap and converts one pixel at
 * a time. Decode and DecodeFile read through either back end, FromRhinoBitmap takes ownership of
 * the bitmap it is given, and EncodeJpeg writes JPEG bytes. Both back ends use a tightly packed,
 * row-major pixel buffer with four bytes per pixel.
 */
using Rhino.UI;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ShalePlugin.Core
{
    /// <summary>
    /// Decode/encode between image files and <see cref="ShaleRgbaImage"/>
    /// pixel snapshots. Windows goes through System.Drawing (GDI+); other
    /// platforms use the portable <see cref="Eto.Drawing.Bitmap"/> path.
    /// </summary>
    public static class ShaleImageCodec
    {
        /// <summary>
        /// A quality value on the GDI+ 0 to 100 scale. It is declared long because the GDI+ quality
        /// parameter takes a 64-bit value.
        /// </summary>
        private const long JpegQuality = 85L;

        public static ShaleRgbaImage Decode(byte[] fileBytes)
        {
            // The stream is declared first, so it is disposed last, after the bitmap built from
            // it. A GDI+ bitmap needs its source stream open for as long as it is used.
            using var stream = new MemoryStream(fileBytes);
            if (ShalePlatform.IsWindows)
                return Gdi.Decode(stream);
            using var bitmap = new Eto.Drawing.Bitmap(stream);
            return EtoImages.Read(bitmap);
        }

        public static ShaleRgbaImage DecodeFile(string path) => Decode(File.ReadAllBytes(path));

        /// <summary>
        /// Reads whatever <see cref="System.Drawing.Bitmap"/> a preview capture
        /// or render hands over and disposes it.
        /// </summary>
        public static ShaleRgbaImage FromRhinoBitmap(System.Drawing.Bitmap bitmap)
        {
            try
            {
                if (ShalePlatform.IsWindows)
                    return Gdi.Read(bitmap);
                // The converted Eto bitmap is disposed here. The incoming bitmap is disposed
                // separately in the finally block.
                using var etoBitmap = bitmap.ToEto();
                return EtoImages.Read(etoBitmap);
            }
            finally
            {
                // Disposal runs whether the read succeeds or throws, so the caller must not use
                // the bitmap after this call.
                bitmap?.Dispose();
            }
        }

        /// <summary>Encodes as JPEG (at <see cref="JpegQuality"/> on Windows).</summary>
        public static byte[] EncodeJpeg(ShaleRgbaImage image)
        {
            if (ShalePlatform.IsWindows)
                return Gdi.EncodeJpeg(image);
            using var bitmap = EtoImages.Create(image);
            using var stream = new MemoryStream();
            // The Eto save call takes no quality argument, so JpegQuality applies only on the
            // Windows path.
            bitmap.Save(stream, Eto.Drawing.ImageFormat.Jpeg);
            return stream.ToArray();
        }

        [SupportedOSPlatform("windows")]
        private static class Gdi
        {
            public static ShaleRgbaImage Decode(Stream stream)
            {
                using var bitmap = new System.Drawing.Bitmap(stream);
                return Read(bitmap);
            }

            public static ShaleRgbaImage Read(System.Drawing.Bitmap bitmap)
            {
                var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                // Locking as Format32bppArgb makes GDI+ convert any source format to 32-bit ARGB.
                // On little-endian machines that format is stored as B, G, R, A bytes, which is
                // why FromBgra is used.
                var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Rows are copied one at a time from Stride offsets rather than as one block,
                    // so the packed buffer is correct even when Stride is not width*4.
                    var rowBytes = data.Width * 4;
                    var pixels = new byte[rowBytes * data.Height];
                    for (var y = 0; y < data.Height; y++)
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, y * rowBytes, rowBytes);
                    return ShaleRgbaImage.FromBgra(data.Width, data.Height, pixels);
                }
                finally
                {
                    // Unlocking in finally means a failed copy still leaves the bitmap unlocked.
                    bitmap.UnlockBits(data);
                }
            }

            public static byte[] EncodeJpeg(ShaleRgbaImage image)
            {
                using var bitmap = Create(image);
                using var stream = new MemoryStream();
                using var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
                bitmap.Save(stream, GetJpegCodec(), parameters);
                return stream.ToArray();
            }

            /// <summary>
            /// The bitmap is returned undisposed, and the caller owns it; EncodeJpeg releases it
            /// through its using declaration.
            /// </summary>
            private static System.Drawing.Bitmap Create(ShaleRgbaImage image)
            {
                var bitmap = new System.Drawing.Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
                var rect = new Rectangle(0, 0, image.Width, image.Height);
                var data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var rowBytes = image.Width * 4;
                    var pixels = image.ToBgra();
                    for (var y = 0; y < image.Height; y++)
                        Marshal.Copy(pixels, y * rowBytes, IntPtr.Add(data.Scan0, y * data.Stride), rowBytes);
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }

                return bitmap;
            }

            /// <summary>
            /// The Save overload that takes encoder parameters needs an ImageCodecInfo rather than
            /// an ImageFormat, so the JPEG encoder is found by its format GUID.
            /// </summary>
            private static ImageCodecInfo GetJpegCodec()
            {
                foreach (var codec in ImageCodecInfo.GetImageEncoders())
                {
                    if (codec.FormatID == ImageFormat.Jpeg.Guid)
                        return codec;
                }

                throw new InvalidOperationException("No JPEG encoder available on this system.");
            }
        }

        private static class EtoImages
        {
            public static ShaleRgbaImage Read(Eto.Drawing.Bitmap source)
            {
                var width = source.Width;
                var height = source.Height;
                // Drawing the source into a new Format32bppRgba bitmap gives one known 32-bit
                // layout to lock, whatever format the source had.
                using var straight = new Eto.Drawing.Bitmap(width, height, Eto.Drawing.PixelFormat.Format32bppRgba);
                using (var graphics = new Eto.Drawing.Graphics(straight))
                    graphics.DrawImage(source, 0, 0, width, height);

                var pixels = new byte[width * height * 4];
                using (var data = straight.Lock())
                {
                    for (var y = 0; y < height; y++)
                    {
                        // Rows advance by ScanWidth, the locked row stride, while the output
                        // buffer uses width*4 per row.
                        var row = IntPtr.Add(data.Data, y * data.ScanWidth);
                        for (var x = 0; x < width; x++)
                        {
                            // TranslateDataToArgb turns the platform's native pixel value into
                            // 0xAARRGGBB, and the shifts below store it as R, G, B, A. For
                            // example, 0x80FF2010 becomes R=0xFF, G=0x20, B=0x10 and A=0x80.
                            var argb = data.TranslateDataToArgb(Marshal.ReadInt32(row, x * 4));
                            var index = (y * width + x) * 4;
                            pixels[index] = (byte)(argb >> 16);
                            pixels[index + 1] = (byte)(argb >> 8);
                            pixels[index + 2] = (byte)argb;
                            pixels[index + 3] = (byte)(argb >> 24);
                        }
                    }
                }

                return new ShaleRgbaImage(width, height, pixels);
            }

            public static Eto.Drawing.Bitmap Create(ShaleRgbaImage image)
            {
                var bitmap = new Eto.Drawing.Bitmap(image.Width, image.Height, Eto.Drawing.PixelFormat.Format32bppRgba);
                using (var data = bitmap.Lock())
                {
                    for (var y = 0; y < image.Height; y++)
                    {
                        var row = IntPtr.Add(data.Data, y * data.ScanWidth);
                        for (var x = 0; x < image.Width; x++)
                        {
                            var index = (y * image.Width + x) * 4;
                            // This is the inverse of Read: the R, G, B, A bytes are packed into
                            // 0xAARRGGBB and then converted to the bitmap's native layout by
                            // TranslateArgbToData.
                            var argb = (image.Pixels[index + 3] << 24) | (image.Pixels[index] << 16) |
                                       (image.Pixels[index + 1] << 8) | image.Pixels[index + 2];
                            Marshal.WriteInt32(row, x * 4, data.TranslateArgbToData(argb));
                        }
                    }
                }

                // The caller owns and disposes the returned bitmap, as EncodeJpeg does with its
                // using declaration.
                return bitmap;
            }
        }
    }
}
