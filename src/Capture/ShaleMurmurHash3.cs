using System;
using System.Text;

namespace ShalePlugin.Capture;

/// <summary>
/// MurmurHash3 x86 32-bit and the Cryptomatte mapping of a hash to a float id. An object is
/// hashed by its id's string form, so the cryptomatte pixels, the scene graph and the embed tags
/// all name it by the same number.
/// </summary>
public static class ShaleMurmurHash3
{
    public static uint Hash(byte[] data, uint seed)
    {
        const uint c1 = 0xcc9e2d51;
        const uint c2 = 0x1b873593;
        uint h = seed;
        int blocks = data.Length / 4;
        for (int i = 0; i < blocks; i++)
        {
            uint k = BitConverter.ToUInt32(data, i * 4);
            k *= c1;
            k = (k << 15) | (k >> 17);
            k *= c2;
            h ^= k;
            h = (h << 13) | (h >> 19);
            h = h * 5 + 0xe6546b64;
        }

        uint tail = 0;
        int rest = data.Length & 3;
        for (int i = rest - 1; i >= 0; i--)
        {
            tail = (tail << 8) | data[blocks * 4 + i];
        }
        if (rest > 0)
        {
            tail *= c1;
            tail = (tail << 15) | (tail >> 17);
            tail *= c2;
            h ^= tail;
        }

        h ^= (uint)data.Length;
        h ^= h >> 16;
        h *= 0x85ebca6b;
        h ^= h >> 13;
        h *= 0xc2b2ae35;
        h ^= h >> 16;
        return h;
    }

    /// <summary>
    /// Cryptomatte's uint32_to_float32: an exponent of all zeros or all ones would make a
    /// denormal, infinity or NaN, so one exponent bit is flipped before the bits are read as a float.
    /// </summary>
    public static float HashToCryptomatteFloat(uint hash)
    {
        uint exponent = (hash >> 23) & 0xFF;
        if (exponent == 0 || exponent == 255)
        {
            hash ^= 1u << 23;
        }
        return BitConverter.UInt32BitsToSingle(hash);
    }

    public static uint HashFloatBits(float value) => BitConverter.SingleToUInt32Bits(value);

    public static float ObjectHashFloat(Guid objectId) =>
        HashToCryptomatteFloat(Hash(Encoding.UTF8.GetBytes(objectId.ToString()), 0));

    /// <summary>The manifest key: the float's bits as eight lowercase hex digits.</summary>
    public static string HashFloatToHexKey(float hashFloat) => HashFloatBits(hashFloat).ToString("x8");

    public static uint ObjectNode(Guid objectId) => HashFloatBits(ObjectHashFloat(objectId));
}
