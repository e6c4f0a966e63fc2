/*
 * Adds the shale-lib tiling path and the color conversions used by the tiler.
 * TryBuildTileSetWithShaleLib writes the equirect as a display-referred EXR to a temp file, asks
 * the lib to tile it into a scratch directory, and reads the expected files back into memory
 * before both are deleted. RgbaToDisplayReferredRgb feeds that EXR and the content hash. EncodeExr
 * converts the built-in tiles through the sRGB lookup table and the AP1 matrix before writing
 * half-float EXR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ShalePlugin.Core;
using ShalePlugin.Dashboard;

namespace ShalePlugin.Capture
{
    public static partial class ShaleCaptureTiler
    {
        // Builds the tile set through shale-lib: the lib writes the tiles and
        // thumbnails into a scratch directory which is then read back. Returns null
        // (with the reason in the log) when the lib is absent or the lib call fails —
        // the caller then tiles with the plugin's own path.
        public static IReadOnlyList<ShaleCaptureTileFile> TryBuildTileSetWithShaleLib(
            byte[] equirectRgba,
            int width,
            int height,
            ShaleCaptureExportFormat format,
            string ktxExePath,
            out string tileHash)
        {
            // Set first so that every null return leaves the out value null; it receives the lib's
            // hash only on success.
            tileHash = null;

            if (!ShaleLib.IsAvailable())
            {
                return null;
            }

            // KTX2 needs the external tool path; without it the lib is not tried and the caller
            // tiles the image itself.
            if (format == ShaleCaptureExportFormat.Ktx2 && string.IsNullOrEmpty(ktxExePath))
            {
                return null; // no ktx tool configured
            }

            // A new GUID gives each call its own directory name. The input EXR sits beside that
            // directory, not inside it, so it is deleted separately.
            var scratch = Path.Combine(Path.GetTempPath(), $"shale-tiles-{Guid.NewGuid()}");
            var inputPath = scratch + ".exr";

            try
            {
                Directory.CreateDirectory(scratch);
                using (var input = File.Create(inputPath))
                {
                    WriteEquirectExr(input, equirectRgba, width, height);
                }

                // The lib is told the EXR is sRGB display-referred, which matches how
                // WriteEquirectExr produced it. It reports back its own hash and a diagnostic
                // string.
                if (!ShaleLib.TileAndEncode(inputPath, ShaleLibColorSource.SrgbDisplayReferred,
                        scratch, ToShaleLibFormat(format), ktxExePath, out var hash, out var diag))
                {
                    // the lib's tiling failed: the caller tiles with the plugin's own path
                    ShaleLogSession.Instance.Log($"shale-lib tiling failed ({diag}), using the built-in tiler.");
                    return null;
                }

                // Tile size is derived the same way as in the built-in tiler, so the expected
                // paths follow the same naming.
                var files = ReadShaleLibOutput(scratch, hash, width / TileColumns, format);
                if (files == null)
                {
                    ShaleLogSession.Instance.Log("shale-lib tiling wrote incomplete output, using the built-in tiler.");
                    return null;
                }

                tileHash = hash;
                return files;
            }
            catch (Exception ex)
            {
                ShaleLogSession.Instance.Log($"shale-lib tiling failed ({ex.Message}), using the built-in tiler.");
                return null;
            }
            finally
            {
                // Runs on success too, because the output was already read into memory and the
                // scratch files are no longer needed.
                if (File.Exists(inputPath))
                {
                    File.Delete(inputPath);
                }

                if (Directory.Exists(scratch))
                {
                    Directory.Delete(scratch, true);
                }
            }
        }

        private static ShaleLibTileFormat ToShaleLibFormat(ShaleCaptureExportFormat format)
        {
            switch (format)
            {
                case ShaleCaptureExportFormat.Exr:
                    return ShaleLibTileFormat.Exr;
                case ShaleCaptureExportFormat.Ktx2:
                    return ShaleLibTileFormat.Ktx2;
                default:
                    // Any other format maps to Jpg, matching the JPEG default in EncodeTile.
                    return ShaleLibTileFormat.Jpg;
            }
        }

        // drops alpha and normalizes the display-referred sRGB bytes to 0..1 floats
        private static float[] RgbaToDisplayReferredRgb(byte[] rgba, int width, int height)
        {
            // The input has 4 bytes per pixel and the output 3 floats per pixel; byte 128 becomes
            // 128/255, about 0.502. rgba must hold at least width*height*4 bytes.
            var rgb = new float[width * height * 3];
            for (var p = 0; p < width * height; p++)
            {
                rgb[p * 3 + 0] = rgba[p * 4 + 0] / 255f;
                rgb[p * 3 + 1] = rgba[p * 4 + 1] / 255f;
                rgb[p * 3 + 2] = rgba[p * 4 + 2] / 255f;
            }

            return rgb;
        }

        // Reads the lib's output directory into tile files, keyed by the plugin's
        // own tile-name convention (tileSize/hash_tx_ty.ext, thumbnails hash_node/
        // preview.jpg). Returns null when the set is incomplete so the caller can
        // fall back instead of sending a partial set.
        private static List<ShaleCaptureTileFile> ReadShaleLibOutput(
            string workDir,
            string hash,
            int tileSize,
            ShaleCaptureExportFormat format)
        {
            var names = new List<string>();
            for (var row = 0; row < TileRows; row++)
            {
                for (var col = 0; col < TileColumns; col++)
                {
                    // Names are listed by file row 0 to 3 without the flip used in the built-in
                    // loop. The set of names is the same, but the returned order differs.
                    names.Add(TileFileName(tileSize, hash, col, row, format));
                }
            }

            names.Add($"{hash}_node.jpg");
            names.Add($"{hash}_preview.jpg");

            var tiles = new List<ShaleCaptureTileFile>();
            foreach (var name in names)
            {
                // Stored names keep '/', while the lookup path uses the platform separator to
                // reach the tile-size subdirectory.
                var path = Path.Combine(workDir, name.Replace('/', Path.DirectorySeparatorChar));

                if (!File.Exists(path))
                {
                    return null;
                }

                tiles.Add(new ShaleCaptureTileFile(name, File.ReadAllBytes(path)));
            }

            return tiles;
        }

        // linear Rec.709 -> ACES AP1 (ACEScg)
        private static readonly float[,] SrgbToAcesMatrix =
        {
            { 0.6130974f, 0.33952314f, 0.047379453f },
            { 0.07019372f, 0.9163539f, 0.013452399f },
            { 0.020615593f, 0.10956977f, 0.86981463f },
        };

        /// <summary>
        /// Indexed by byte value 0 to 255 and built once when the class is initialized.
        /// </summary>
        private static readonly float[] SrgbToLinear = BuildSrgbToLinearTable();

        private static float[] BuildSrgbToLinearTable()
        {
            var table = new float[256];
            for (var i = 0; i < 256; i++)
            {
                var v = i / 255f;
                // A straight-line segment below the threshold and a 2.4 power curve above it.
                // Entry 0 is 0, and entry 255 is (0.9478673 + 0.0521327)^2.4 = 1.
                table[i] = v <= 0.039285716f ? v * 0.07738016f : (float)Math.Pow(Math.Max(0.0, 0.9478673f * v + 0.0521327f), 2.4f);
            }
            return table;
        }

        private static float[] RgbaToAcesFloats(ShaleRgbaImage image)
        {
            var pixels = image.Pixels;
            var count = image.Width * image.Height;
            var rgb = new float[count * 3];

            for (var p = 0; p < count; p++)
            {
                var r = SrgbToLinear[pixels[p * 4]];
                var g = SrgbToLinear[pixels[p * 4 + 1]];
                var b = SrgbToLinear[pixels[p * 4 + 2]];

                // Each matrix row gives one output channel. Every row sums to about 1, so white
                // (1,1,1) stays near (1,1,1); alpha is dropped.
                rgb[p * 3] = SrgbToAcesMatrix[0, 0] * r + SrgbToAcesMatrix[0, 1] * g + SrgbToAcesMatrix[0, 2] * b;
                rgb[p * 3 + 1] = SrgbToAcesMatrix[1, 0] * r + SrgbToAcesMatrix[1, 1] * g + SrgbToAcesMatrix[1, 2] * b;
                rgb[p * 3 + 2] = SrgbToAcesMatrix[2, 0] * r + SrgbToAcesMatrix[2, 1] * g + SrgbToAcesMatrix[2, 2] * b;
            }

            return rgb;
        }

        private static byte[] EncodeExr(ShaleRgbaImage image)
        {
            // Tiles are written as linear AP1 values, unlike the display-referred floats used for
            // the hash and the shale-lib input.
            var rgb = RgbaToAcesFloats(image);

            using (var stream = new MemoryStream())
            {
                ShaleExrWriter.WriteRgbHalf(stream, image.Width, image.Height, rgb);
                return stream.ToArray();
            }
        }
    }
}
