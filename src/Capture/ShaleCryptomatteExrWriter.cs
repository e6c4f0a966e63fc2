using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ShalePlugin.Capture;

/// <summary>
/// Writes a single-part, scanline OpenEXR 2.0 file (version flags <c>0x00000002</c>) with
/// uncompressed <c>A</c>/<c>B</c>/<c>G</c>/<c>R</c> float-32 channels and cryptomatte
/// metadata attributes.
/// </summary>
/// <remarks>
/// Channel roles: <c>R</c> = the object's hash (as raw float bits), <c>G</c> = its coverage
/// fraction (0..1); <c>A</c> and <c>B</c> are zero-filled.
/// </remarks>
public static class ShaleCryptomatteExrWriter
{
    /// <summary>
    /// The cryptomatte layer identifier: the first 4 bytes of the MD5 of <c>"CryptoObject"</c>,
    /// as lowercase hex.
    /// </summary>
    public static readonly string LayerId = ComputeLayerId();

    /// <summary>
    /// Writes the complete file. <paramref name="hashR"/> is <c>R</c> (raw 32-bit hash bits,
    /// reinterpreted as float); <paramref name="coverageG"/> is <c>G</c>.
    /// Both are row-major, top-to-bottom, <c>width * height</c> long.
    /// </summary>
    public static void Write(
        Stream stream,
        int width,
        int height,
        float[] hashR,
        float[] coverageG,
        string manifestJson)
    {
        if (hashR is null)
        {
            throw new ArgumentNullException(nameof(hashR));
        }

        if (coverageG is null)
        {
            throw new ArgumentNullException(nameof(coverageG));
        }

        // Each channel must supply exactly one float per pixel, because every scanline reads width
        // values from both arrays.
        if (hashR.Length != width * height)
        {
            throw new ArgumentException("hashR length must be width*height.", nameof(hashR));
        }

        if (coverageG.Length != width * height)
        {
            throw new ArgumentException("coverageG length must be width*height.", nameof(coverageG));
        }

        // The writer is not disposed, so the caller's stream stays open. BinaryWriter writes
        // little-endian, which matches EXR's byte order.
        var writer = new BinaryWriter(stream);

        // Magic + version flags (single-part, scanline, no long names/deep/multipart).
        writer.Write(20000630);
        writer.Write(2);

        WriteHeader(writer, width, height, manifestJson);

        // Offset table: one entry per scanline, each the absolute stream offset of that scanline.
        // With no compression every scanline has the same size, so every offset can be computed
        // up front without a seek pass.
        int scanlinePayloadSize = 8 + width * 4 * 4; // yCoordinate + pixelDataSize + four float channels * width
        // Offsets are taken from stream.Position, which needs a stream that reports its position.
        // They are file offsets only when writing began at position 0.
        long offsetTableStart = stream.Position;
        // The table holds one 8-byte entry per scanline. For example, height 3 puts the first
        // scanline 24 bytes after the table start.
        long firstScanlineStart = offsetTableStart + (long)height * sizeof(ulong);

        for (int y = 0; y < height; y++)
        {
            // Computed in long arithmetic, so large images do not overflow the offsets.
            writer.Write(firstScanlineStart + ((long)y * scanlinePayloadSize));
        }

        for (int y = 0; y < height; y++)
        {
            WriteScanline(writer, y, width, hashR, coverageG);
        }

        writer.Flush();
    }

    private static string ComputeLayerId()
    {
        // Computed once, at type initialisation, and reused by all four cryptomatte attribute
        // names.
        byte[] hash = MD5.HashData(Encoding.ASCII.GetBytes("CryptoObject"));
        return $"{hash[0]:x2}{hash[1]:x2}{hash[2]:x2}{hash[3]:x2}";
    }

    private static void WriteHeader(BinaryWriter writer, int width, int height, string manifestJson)
    {
        WriteChannelListAttribute(writer);
        // 0 means no compression. This is required because the offset table assumes every scanline
        // has the same fixed size.
        ShaleExrAttributeWriter.WriteAttribute(writer, "compression", "compression", new byte[] { 0 });
        ShaleExrAttributeWriter.WriteAttribute(writer, "dataWindow", "box2i",
            ShaleExrAttributeWriter.BuildBox2i(width, height));
        ShaleExrAttributeWriter.WriteAttribute(writer, "displayWindow", "box2i",
            ShaleExrAttributeWriter.BuildBox2i(width, height));
        // 0 means increasing Y, which matches the top-to-bottom order scanlines are written in.
        ShaleExrAttributeWriter.WriteAttribute(writer, "lineOrder", "lineOrder", new byte[] { 0 });
        ShaleExrAttributeWriter.WriteAttribute(writer, "pixelAspectRatio", "float", BitConverter.GetBytes(1f));
        ShaleExrAttributeWriter.WriteAttribute(writer, "screenWindowCenter", "v2f",
            ShaleExrAttributeWriter.Concat(BitConverter.GetBytes(0f), BitConverter.GetBytes(0f)));
        ShaleExrAttributeWriter.WriteAttribute(writer, "screenWindowWidth", "float", BitConverter.GetBytes(1f));

        // Cryptomatte metadata attributes.
        WriteStringAttribute(writer, $"cryptomatte/{LayerId}/name", "CryptoObject");
        WriteStringAttribute(writer, $"cryptomatte/{LayerId}/hash", "MurmurHash3_32");
        WriteStringAttribute(writer, $"cryptomatte/{LayerId}/conversion", "uint32_to_float32");
        WriteStringAttribute(writer, $"cryptomatte/{LayerId}/manifest", manifestJson);

        writer.Write((byte)0); // end of header
    }

    /// <summary>
    /// Alphabetical <c>A</c>/<c>B</c>/<c>G</c>/<c>R</c> channel list (EXR convention), all float-32.
    /// </summary>
    private static void WriteChannelListAttribute(BinaryWriter writer)
    {
        byte[] value;
        using (var buffer = new MemoryStream())
        {
            var chlist = new BinaryWriter(buffer);
            // Channels must be listed alphabetically, and WriteScanline must emit their data in
            // this same order.
            foreach (string channelName in new[] { "A", "B", "G", "R" })
            {
                ShaleExrAttributeWriter.WriteCString(chlist, channelName);
                // 2 is the FLOAT pixel type; every channel uses it.
                chlist.Write(2); // FLOAT32
                chlist.Write((byte)0); // pLinear
                // Three reserved bytes follow pLinear.
                chlist.Write((byte)0); chlist.Write((byte)0); chlist.Write((byte)0);
                chlist.Write(1); // xSampling
                chlist.Write(1); // ySampling
            }

            chlist.Write((byte)0); // end of channel list
            value = buffer.ToArray();
        }

        ShaleExrAttributeWriter.WriteAttribute(writer, "channels", "chlist", value);
    }

    private static void WriteStringAttribute(BinaryWriter writer, string name, string value)
    {
        byte[] valueBytes = Encoding.UTF8.GetBytes(value);

        ShaleExrAttributeWriter.WriteCString(writer, name);
        ShaleExrAttributeWriter.WriteCString(writer, "string");
        // The size is the UTF-8 byte count, with no terminating NUL, so the value need not be
        // ASCII.
        writer.Write(valueBytes.Length);
        writer.Write(valueBytes);
    }

    /// <summary>
    /// Writes one scanline's <c>yCoordinate</c>, its data size, then each channel's
    /// <c>width * 4</c> bytes in channel-list order - one full <c>A</c> channel, one full
    /// <c>B</c> channel (both zero-filled), then <c>G</c> ← <paramref name="coverageG"/>,
    /// <c>R</c> ← <paramref name="hashR"/>.
    /// </summary>
    private static void WriteScanline(BinaryWriter writer, int y, int width, float[] hashR, float[] coverageG)
    {
        // Four float-32 channels, so 16 bytes per pixel; width 4 gives 64.
        int pixelDataSize = width * 4 * 4;

        writer.Write(y);
        writer.Write(pixelDataSize);

        // The arrays are row-major, so row y starts at y * width.
        int rowStart = y * width;
        for (int x = 0; x < width; x++) // A
        {
            writer.Write(0f);
        }

        for (int x = 0; x < width; x++) // B
        {
            writer.Write(0f);
        }

        for (int x = 0; x < width; x++) // G
        {
            writer.Write(coverageG[rowStart + x]);
        }

        for (int x = 0; x < width; x++) // R
        {
            writer.Write(hashR[rowStart + x]);
        }
    }
}
