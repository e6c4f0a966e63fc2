using System;
using System.IO;

namespace ShalePlugin.Capture;

/// <summary>
/// Writes a single-part, scanline OpenEXR file with uncompressed half-float <c>B</c>/<c>G</c>/<c>R</c>
/// channels. The same pixels always give the same bytes, because tiles are named by their hash.
/// </summary>
public static class ShaleExrWriter
{
    /// <summary>
    /// <paramref name="rgb"/> is interleaved R, G, B, row-major from the top row, width * height * 3 long.
    /// </summary>
    public static void WriteRgbHalf(Stream stream, int width, int height, float[] rgb)
    {
        var writer = new BinaryWriter(stream);
        writer.Write(20000630);
        writer.Write(2);

        byte[] channels;
        using (var buffer = new MemoryStream())
        {
            var chlist = new BinaryWriter(buffer);
            foreach (string channelName in new[] { "B", "G", "R" })
            {
                ShaleExrAttributeWriter.WriteCString(chlist, channelName);
                chlist.Write(1); // HALF
                chlist.Write(0); // pLinear and three reserved bytes
                chlist.Write(1); // xSampling
                chlist.Write(1); // ySampling
            }
            chlist.Write((byte)0);
            channels = buffer.ToArray();
        }

        ShaleExrAttributeWriter.WriteAttribute(writer, "channels", "chlist", channels);
        ShaleExrAttributeWriter.WriteAttribute(writer, "compression", "compression", new byte[] { 0 });
        ShaleExrAttributeWriter.WriteAttribute(writer, "dataWindow", "box2i", ShaleExrAttributeWriter.BuildBox2i(width, height));
        ShaleExrAttributeWriter.WriteAttribute(writer, "displayWindow", "box2i", ShaleExrAttributeWriter.BuildBox2i(width, height));
        ShaleExrAttributeWriter.WriteAttribute(writer, "lineOrder", "lineOrder", new byte[] { 0 });
        ShaleExrAttributeWriter.WriteAttribute(writer, "pixelAspectRatio", "float", BitConverter.GetBytes(1f));
        ShaleExrAttributeWriter.WriteAttribute(writer, "screenWindowCenter", "v2f",
            ShaleExrAttributeWriter.Concat(BitConverter.GetBytes(0f), BitConverter.GetBytes(0f)));
        ShaleExrAttributeWriter.WriteAttribute(writer, "screenWindowWidth", "float", BitConverter.GetBytes(1f));
        writer.Write((byte)0);

        // Every uncompressed scanline has the same size, so the offset table is computed up front.
        int scanlineSize = 8 + width * 3 * 2;
        long firstScanline = stream.Position + (long)height * sizeof(ulong);
        for (int y = 0; y < height; y++)
        {
            writer.Write(firstScanline + (long)y * scanlineSize);
        }

        for (int y = 0; y < height; y++)
        {
            writer.Write(y);
            writer.Write(width * 3 * 2);
            // Channel data in channel-list order: B, then G, then R.
            for (int channel = 2; channel >= 0; channel--)
            {
                for (int x = 0; x < width; x++)
                {
                    writer.Write((Half)rgb[(y * width + x) * 3 + channel]);
                }
            }
        }

        writer.Flush();
    }
}

/// <summary>
/// The pieces of an OpenEXR header shared by the EXR writers.
/// </summary>
public static class ShaleExrAttributeWriter
{
    /// <summary>Name and type as NUL-terminated strings, then the value's size and the value.</summary>
    public static void WriteAttribute(BinaryWriter writer, string name, string type, byte[] value)
    {
        WriteCString(writer, name);
        WriteCString(writer, type);
        writer.Write(value.Length);
        writer.Write(value);
    }

    /// <summary>xMin, yMin, xMax, yMax of a window starting at the origin.</summary>
    public static byte[] BuildBox2i(int width, int height) =>
        Concat(BitConverter.GetBytes(0), BitConverter.GetBytes(0),
            BitConverter.GetBytes(width - 1), BitConverter.GetBytes(height - 1));

    public static byte[] Concat(params byte[][] parts)
    {
        using var buffer = new MemoryStream();
        foreach (byte[] part in parts)
        {
            buffer.Write(part, 0, part.Length);
        }
        return buffer.ToArray();
    }

    /// <summary>The string's bytes and a NUL, with no length prefix.</summary>
    public static void WriteCString(BinaryWriter writer, string value)
    {
        writer.Write(System.Text.Encoding.ASCII.GetBytes(value));
        writer.Write((byte)0);
    }
}
