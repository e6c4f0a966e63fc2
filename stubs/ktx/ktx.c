/* Stand-in for the KTX-Software `ktx` tool. Only `ktx create [--format F] [options] in.exr out.ktx2`
   is supported: it reads an uncompressed single-part scanline OpenEXR with HALF R, G and B
   channels and writes the same pixels as an uncompressed KTX2 texture in VK_FORMAT_R16G16B16_SFLOAT.
   Other options (such as --assign-tf linear) are accepted and ignored. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static unsigned char *in;
static size_t inLen;

static int fail(const char *message)
{
    fprintf(stderr, "ktx: %s\n", message);
    return 1;
}

static uint32_t get32(size_t p) { return in[p] | in[p + 1] << 8 | in[p + 2] << 16 | (uint32_t)in[p + 3] << 24; }
static uint64_t get64(size_t p) { return get32(p) | (uint64_t)get32(p + 4) << 32; }

static void put32(unsigned char *b, size_t p, uint32_t v)
{
    for (int i = 0; i < 4; i++)
        b[p + i] = (unsigned char)(v >> (8 * i));
}

static void put64(unsigned char *b, size_t p, uint64_t v)
{
    put32(b, p, (uint32_t)v);
    put32(b, p + 4, (uint32_t)(v >> 32));
}

int main(int argc, char **argv)
{
    if (argc < 4 || strcmp(argv[1], "create") != 0)
        return fail("usage: ktx create [--format R16G16B16_SFLOAT] [options] <input.exr> <output.ktx2>");
    /* The last two arguments are the files; every option before them is ignored but --format. */
    for (int i = 2; i < argc - 2; i++)
    {
        const char *format = strncmp(argv[i], "--format=", 9) == 0 ? argv[i] + 9
            : strcmp(argv[i], "--format") == 0 && i + 1 < argc - 2 ? argv[++i] : NULL;
        if (format && strcmp(format, "R16G16B16_SFLOAT") != 0)
            return fail("only --format R16G16B16_SFLOAT is supported");
    }

    FILE *f = fopen(argv[argc - 2], "rb");
    if (!f)
        return fail("cannot open the input file");
    fseek(f, 0, SEEK_END);
    inLen = (size_t)ftell(f);
    rewind(f);
    in = calloc(1, inLen + 2); /* two zero bytes: every name read below ends inside the buffer */
    if (fread(in, 1, inLen, f) != inLen)
        return fail("cannot read the input file");
    fclose(f);

    /* 0x1a00: tiled, deep or multi-part files. */
    if (inLen < 8 || get32(0) != 20000630 || (get32(4) & 0xff) != 2 || (get32(4) & 0x1a00))
        return fail("input is not a single-part scanline OpenEXR file");
    int channel[3] = { -1, -1, -1 }, channelCount = 0, compression = -1;
    int32_t xMin = 0, yMin = 0, xMax = -1, yMax = -1;
    size_t p = 8;
    while (p < inLen && in[p])
    {
        const char *name = (const char *)in + p;
        p += strlen(name) + 1;
        p += strlen((const char *)in + p) + 1;
        if (p + 4 > inLen || get32(p) > inLen - p - 4)
            return fail("truncated OpenEXR header");
        size_t size = get32(p), value = p + 4;
        p = value + size;
        if (strcmp(name, "channels") == 0)
            for (size_t q = value; q < p && in[q]; q += 16, channelCount++)
            {
                const char *channelName = (const char *)in + q;
                q += strlen(channelName) + 1;
                if (q + 16 > p || get32(q) != 1)
                    return fail("every OpenEXR channel must be HALF");
                const char *rgb = strchr("RGB", channelName[0]);
                if (rgb && channelName[0] && !channelName[1])
                    channel[rgb - "RGB"] = channelCount;
            }
        else if (strcmp(name, "compression") == 0 && size == 1)
            compression = in[value];
        else if (strcmp(name, "dataWindow") == 0 && size == 16)
        {
            xMin = (int32_t)get32(value);
            yMin = (int32_t)get32(value + 4);
            xMax = (int32_t)get32(value + 8);
            yMax = (int32_t)get32(value + 12);
        }
    }
    if (compression != 0)
        return fail("only uncompressed OpenEXR files are supported");
    if (channel[0] < 0 || channel[1] < 0 || channel[2] < 0)
        return fail("the OpenEXR file needs R, G and B channels");
    if (xMax < xMin || yMax < yMin)
        return fail("empty OpenEXR data window");
    uint32_t width = (uint32_t)(xMax - xMin + 1), height = (uint32_t)(yMax - yMin + 1);
    size_t lineSize = (size_t)channelCount * width * 2, table = p + 1;
    if (table + 8 * (size_t)height > inLen || lineSize > inLen / height)
        return fail("truncated OpenEXR file");

    /* KTX2 layout: header (80), level index (24), data format descriptor, key/value data, then
       the level data aligned to lcm(6-byte texel, 4) = 12. */
    static const char key[] = "KTXwriter", writer[] = "ktx stand-in";
    const size_t dfdOffset = 104, dfdLength = 76, kvdOffset = dfdOffset + dfdLength;
    const size_t kvLength = sizeof key + sizeof writer, kvdLength = (4 + kvLength + 3) & ~(size_t)3;
    const size_t dataOffset = (kvdOffset + kvdLength + 11) / 12 * 12, dataLength = (size_t)width * height * 6;
    unsigned char *out = calloc(1, dataOffset + dataLength);
    memcpy(out, "\xabKTX 20\xbb\r\n\x1a\n", 12);
    put32(out, 12, 90); /* VK_FORMAT_R16G16B16_SFLOAT */
    put32(out, 16, 2);  /* typeSize */
    put32(out, 20, width);
    put32(out, 24, height);
    put32(out, 36, 1); /* faceCount; pixelDepth, layerCount and supercompressionScheme stay 0 */
    put32(out, 40, 1); /* levelCount */
    put32(out, 48, (uint32_t)dfdOffset);
    put32(out, 52, (uint32_t)dfdLength);
    put32(out, 56, (uint32_t)kvdOffset);
    put32(out, 60, (uint32_t)kvdLength);
    put64(out, 80, dataOffset);
    put64(out, 88, dataLength);
    put64(out, 96, dataLength);
    /* Basic descriptor block: RGBSDA model, BT.709 primaries, linear transfer, 6 bytes per texel,
       then one signed float sample of 16 bits per channel (R, G, B) with bounds -1.0 and 1.0. */
    put32(out, dfdOffset, (uint32_t)dfdLength);
    put32(out, dfdOffset + 8, 2 | 72 << 16);
    put32(out, dfdOffset + 12, 1 | 1 << 8 | 1 << 16);
    put32(out, dfdOffset + 20, 6);
    for (uint32_t c = 0; c < 3; c++)
    {
        size_t sample = dfdOffset + 28 + 16 * c;
        put32(out, sample, 16 * c | 15 << 16 | (0xc0 | c) << 24);
        put32(out, sample + 8, 0xbf800000);
        put32(out, sample + 12, 0x3f800000);
    }
    put32(out, kvdOffset, (uint32_t)kvLength);
    memcpy(out + kvdOffset + 4, key, sizeof key);
    memcpy(out + kvdOffset + 4 + sizeof key, writer, sizeof writer);

    /* One scanline per block: int32 y, int32 size, then each channel's width halfs in channel order. */
    for (uint32_t i = 0; i < height; i++)
    {
        uint64_t block = get64(table + 8 * (size_t)i);
        if (block > inLen - 8 || get32((size_t)block + 4) != lineSize || lineSize > inLen - 8 - block)
            return fail("bad OpenEXR scanline block");
        int64_t row = (int64_t)(int32_t)get32((size_t)block) - yMin;
        if (row < 0 || row >= height)
            return fail("OpenEXR scanline outside the data window");
        for (uint32_t x = 0; x < width; x++)
            for (int c = 0; c < 3; c++)
                memcpy(out + dataOffset + ((size_t)row * width + x) * 6 + 2 * c,
                    in + block + 8 + ((size_t)channel[c] * width + x) * 2, 2);
    }

    f = fopen(argv[argc - 1], "wb");
    if (!f || fwrite(out, 1, dataOffset + dataLength, f) != dataOffset + dataLength || fclose(f) != 0)
        return fail("cannot write the output file");
    return 0;
}
