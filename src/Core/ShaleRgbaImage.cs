/*
 * Holds an RGBA image as a flat row-major byte array with four bytes per pixel, checked when it is
 * constructed. It converts to and from BGRA by swapping bytes 0 and 2 of each pixel, crops by
 * copying rows, and resizes by bilinear sampling when either dimension grows, or by box averaging
 * otherwise. Every operation returns a new image, except Resize to the same size, which returns
 * this. The pixel array passed to the constructor is stored as given, so later writes to it change
 * the image.
 */
using System;

namespace ShalePlugin.Core
{
    public sealed class ShaleRgbaImage
    {
        public int Width { get; }
        public int Height { get; }
        public byte[] Pixels { get; }

        public ShaleRgbaImage(int width, int height, byte[] pixels)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "An image needs a positive size.");
            }
            if (pixels == null || pixels.Length != width * height * 4)
            {
                throw new ArgumentException($"Expected {width * height * 4} bytes for a {width}x{height} image.", nameof(pixels));
            }
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        public static ShaleRgbaImage FromBgra(int width, int height, byte[] bgra)
        {
            return new ShaleRgbaImage(width, height, SwapRedBlue(bgra));
        }

        public byte[] ToBgra() => SwapRedBlue(Pixels);

        /// <summary>
        /// Bytes are swapped per pixel, so B,G,R,A = 10,20,30,255 becomes 30,20,10,255. The same
        /// swap converts in either direction.
        /// </summary>
        private static byte[] SwapRedBlue(byte[] source)
        {
            byte[] swapped = new byte[source.Length];
            for (int i = 0; i < source.Length; i += 4)
            {
                swapped[i] = source[i + 2];
                swapped[i + 1] = source[i + 1];
                swapped[i + 2] = source[i];
                swapped[i + 3] = source[i + 3];
            }
            return swapped;
        }

        public ShaleRgbaImage Crop(int x, int y, int width, int height)
        {
            // The bounds check covers position and extent; a zero width or height passes here but
            // is rejected by the constructor.
            if (x < 0 || y < 0 || x + width > Width || y + height > Height)
            {
                throw new ArgumentOutOfRangeException(nameof(x), "The crop must lie inside the image.");
            }
            byte[] cropped = new byte[width * height * 4];
            for (int row = 0; row < height; row++)
            {
                // Each row is one contiguous copy. For example, a crop at x=2, y=1 from a 10-wide
                // image starts its first row at byte ((1+0)*10+2)*4 = 48.
                Buffer.BlockCopy(Pixels, ((y + row) * Width + x) * 4, cropped, row * width * 4, width * 4);
            }
            return new ShaleRgbaImage(width, height, cropped);
        }

        public ShaleRgbaImage Resize(int width, int height)
        {
            if (width == Width && height == Height)
            {
                return this;
            }
            // If either dimension grows, both are sampled bilinearly, even when the other one
            // shrinks.
            if (width > Width || height > Height)
            {
                return Bilinear(width, height);
            }
            return AreaAverage(width, height);
        }

        /// <summary>
        /// Each target pixel averages the source block from floor(x*scale) up to
        /// floor((x+1)*scale), with every channel including alpha averaged separately. Going from
        /// 10 to 4 columns (scale 2.5) gives blocks of columns 0-1, 2-4, 5-6 and 7-9.
        /// </summary>
        private ShaleRgbaImage AreaAverage(int width, int height)
        {
            byte[] result = new byte[width * height * 4];
            double scaleX = (double)Width / width;
            double scaleY = (double)Height / height;
            double[] sums = new double[4];
            for (int y = 0; y < height; y++)
            {
                int sourceTop = (int)(y * scaleY);
                // Math.Max keeps every block at least one source row tall.
                int sourceBottom = Math.Max(sourceTop + 1, (int)((y + 1) * scaleY));
                for (int x = 0; x < width; x++)
                {
                    int sourceLeft = (int)(x * scaleX);
                    int sourceRight = Math.Max(sourceLeft + 1, (int)((x + 1) * scaleX));
                    Array.Clear(sums, 0, 4);
                    for (int sy = sourceTop; sy < sourceBottom; sy++)
                    {
                        for (int sx = sourceLeft; sx < sourceRight; sx++)
                        {
                            int sourceIndex = (sy * Width + sx) * 4;
                            for (int channel = 0; channel < 4; channel++)
                            {
                                sums[channel] += Pixels[sourceIndex + channel];
                            }
                        }
                    }
                    int count = (sourceBottom - sourceTop) * (sourceRight - sourceLeft);
                    int targetIndex = (y * width + x) * 4;
                    for (int channel = 0; channel < 4; channel++)
                    {
                        // Math.Round uses round-half-to-even, so an average of 2.5 becomes 2.
                        result[targetIndex + channel] = (byte)Math.Round(sums[channel] / count);
                    }
                }
            }
            return new ShaleRgbaImage(width, height, result);
        }

        private ShaleRgbaImage Bilinear(int width, int height)
        {
            byte[] result = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                // Maps pixel centres and clamps to the source edges. Going from 2 to 4 rows, y=0
                // maps to -0.25, which is clamped to 0, and y=1 maps to 0.25, which is row 0 with
                // weight 0.25 toward row 1.
                double sourceY = Math.Max(0d, Math.Min(Height - 1, (y + 0.5) * Height / height - 0.5));
                int top = (int)sourceY;
                // Clamping the neighbour row keeps the last row from reading past the image; the
                // same applies to the right column below.
                int bottom = Math.Min(top + 1, Height - 1);
                double weightY = sourceY - top;
                for (int x = 0; x < width; x++)
                {
                    double sourceX = Math.Max(0d, Math.Min(Width - 1, (x + 0.5) * Width / width - 0.5));
                    int left = (int)sourceX;
                    int right = Math.Min(left + 1, Width - 1);
                    double weightX = sourceX - left;
                    int targetIndex = (y * width + x) * 4;
                    for (int channel = 0; channel < 4; channel++)
                    {
                        double upper = Pixels[(top * Width + left) * 4 + channel] * (1d - weightX) + Pixels[(top * Width + right) * 4 + channel] * weightX;
                        double lower = Pixels[(bottom * Width + left) * 4 + channel] * (1d - weightX) + Pixels[(bottom * Width + right) * 4 + channel] * weightX;
                        // Blends the two rows horizontally first, then mixes the results
                        // vertically by weightY.
                        result[targetIndex + channel] = (byte)Math.Round(upper * (1d - weightY) + lower * weightY);
                    }
                }
            }
            return new ShaleRgbaImage(width, height, result);
        }
    }
}
