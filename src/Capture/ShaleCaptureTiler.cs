/*
 * Cuts an equirectangular RGBA capture into an 8 by 4 grid of square tiles, plus a full-size JPEG
 * and a quarter-size JPEG, and names every file after a content hash of the image. The public
 * BuildTileSet checks the KTX2 encoder and computes the hash, then hands off to the private
 * overload that crops and encodes. BuildTileSetPreferringShaleLib first tries the shale-lib path
 * in the other part of this class, and only when that returns null does it hash and tile here. EXR
 * and KTX2 tiles both go through EncodeExr; for KTX2 the EXR bytes are then passed to the supplied
 * encoder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ShalePlugin.Core;

namespace ShalePlugin.Capture
{
    /// <summary>
    /// One output file: a relative name, which may contain a '/' subdirectory, and its encoded
    /// bytes.
    /// </summary>
    public class ShaleCaptureTileFile
    {
        public string FileName { get; }
        public byte[] Bytes { get; }

        public ShaleCaptureTileFile(string fileName, byte[] bytes)
        {
            FileName = fileName;
            Bytes = bytes;
        }
    }

    public static partial class ShaleCaptureTiler
    {
        private const int TileColumns = 8;
        private const int TileRows = 4;

        public static IReadOnlyList<ShaleCaptureTileFile> BuildTileSet(
            byte[] equirectRgba,
            int width,
            int height,
            ShaleCaptureExportFormat format,
            Func<byte[], byte[]> encodeExrBytesToKtx2Bytes = null)
        {
            // Checked up front because EncodeTile invokes the delegate directly for each Ktx2
            // tile.
            if (format == ShaleCaptureExportFormat.Ktx2 && encodeExrBytesToKtx2Bytes == null)
            {
                throw new ArgumentNullException(nameof(encodeExrBytesToKtx2Bytes), "Required when format is Ktx2.");
            }

            return BuildTileSet(equirectRgba, width, height, format,
                ComputeTileHash(equirectRgba, width, height),
                encodeExrBytesToKtx2Bytes);
        }

        // tiles the equirect through shale-lib when it's available, falling
        // back to the plugin's own tiler when it isn't.
        public static IReadOnlyList<ShaleCaptureTileFile> BuildTileSetPreferringShaleLib(
            byte[] equirectRgba,
            int width,
            int height,
            ShaleCaptureExportFormat format,
            string ktxExePath,
            out string tileHash)
        {
            var fromLib = TryBuildTileSetWithShaleLib(equirectRgba, width, height, format, ktxExePath, out tileHash);
            if (fromLib != null)
            {
                return fromLib;
            }

            // Reached only when the lib returned null. The hash is then recomputed locally, and
            // for KTX2 the encoder wraps the external tool at ktxExePath.
            tileHash = ComputeTileHash(equirectRgba, width, height);
            Func<byte[], byte[]> ktxEncode = format == ShaleCaptureExportFormat.Ktx2
                ? exrBytes => ShaleKtxEncoder.EncodeKtx2Bytes(ktxExePath, exrBytes)
                : null;
            return BuildTileSet(equirectRgba, width, height, format, tileHash, ktxEncode);
        }

        // content hash of the equirect, computed over its EXR encoding
        public static string ComputeTileHash(byte[] equirectRgba, int width, int height)
        {
            // Hashes the display-referred EXR of the whole image, not the ACES-converted tile
            // data, so the same pixels give the same hash whatever tile format is chosen.
            using (var exr = new MemoryStream())
            {
                WriteEquirectExr(exr, equirectRgba, width, height);
                return ShaleHash.ContentHash(exr.ToArray());
            }
        }

        private static void WriteEquirectExr(Stream stream, byte[] equirectRgba, int width, int height)
        {
            ShaleExrWriter.WriteRgbHalf(stream, width, height,
                RgbaToDisplayReferredRgb(equirectRgba, width, height));
        }

        private static IReadOnlyList<ShaleCaptureTileFile> BuildTileSet(
            byte[] equirectRgba,
            int width,
            int height,
            ShaleCaptureExportFormat format,
            string tileHash,
            Func<byte[], byte[]> encodeExrBytesToKtx2Bytes)
        {
            // Square tiles are sized from the width alone: a 4096-wide image gives 512-pixel
            // tiles, and four rows of 512 cover 2048 rows of height.
            var tileSize = width / TileColumns;
            var tiles = new List<ShaleCaptureTileFile>();
            var equirect = new ShaleRgbaImage(width, height, equirectRgba);

            for (var ty = 0; ty < TileRows; ty++)
            {
                // Flips the row index for the file name: crop row 0, at the top of the image, is
                // written as row 3, and crop row 3 as row 0.
                var fileY = TileRows - 1 - ty;

                for (var tx = 0; tx < TileColumns; tx++)
                {
                    var crop = equirect.Crop(tx * tileSize, ty * tileSize, tileSize, tileSize);
                    var bytes = EncodeTile(crop, format, encodeExrBytesToKtx2Bytes);

                    // A tile whose encoder returns null or no bytes is left out, so the set can
                    // hold fewer than 32 tiles.
                    if (bytes == null || bytes.Length == 0)
                    {
                        continue;
                    }

                    var fileName = TileFileName(tileSize, tileHash, tx, fileY, format);

                    tiles.Add(new ShaleCaptureTileFile(fileName, bytes));
                }
            }

            tiles.Add(new ShaleCaptureTileFile($"{tileHash}_node.jpg", ShaleImageCodec.EncodeJpeg(equirect)));
            // The preview is a quarter of each side, so 4096x2048 becomes 1024x512.
            tiles.Add(new ShaleCaptureTileFile($"{tileHash}_preview.jpg", ShaleImageCodec.EncodeJpeg(equirect.Resize(width / 4, height / 4))));

            return tiles;
        }

        private static string TileFileName(int tileSize, string tileHash, int tx, int ty, ShaleCaptureExportFormat format)
        {
            // With 512-pixel tiles, column 2 and file row 3, this gives 512/{hash}_2_3 followed by
            // the extension from ToFileExtension.
            return $"{tileSize}/{tileHash}_{tx}_{ty}.{format.ToFileExtension()}";
        }

        private static byte[] EncodeTile(
            ShaleRgbaImage tile,
            ShaleCaptureExportFormat format,
            Func<byte[], byte[]> encodeExrBytesToKtx2Bytes)
        {
            switch (format)
            {
                case ShaleCaptureExportFormat.Exr:
                    return EncodeExr(tile);

                case ShaleCaptureExportFormat.Ktx2:
                    return encodeExrBytesToKtx2Bytes(EncodeExr(tile));

                default:
                    return ShaleImageCodec.EncodeJpeg(tile);
            }
        }
    }
}
