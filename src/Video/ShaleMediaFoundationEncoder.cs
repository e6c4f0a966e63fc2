/*
 * Encodes RGBA images into an H.264 MP4 on Windows through a Media Foundation sink writer reached
 * by COM interop. The constructor starts Media Foundation, opens the writer on the output path,
 * declares an H.264 output stream and a 32-bit RGB input type for it, then begins writing.
 * WriteFrame wraps each resized BGRA frame in a memory buffer and a sample stamped in
 * 100-nanosecond units, and Finish finalizes the file. Dispose releases the writer and shuts Media
 * Foundation down only if this instance started it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ShalePlugin.Core;

namespace ShalePlugin.Video;

/// <summary>
/// Writes an H.264 / MPEG-4 movie with the Media Foundation Sink Writer that ships with every Windows since 7.
/// Media Foundation speaks COM, so each interface declares the slots it inherits from IMFAttributes by hand, in
/// vtable order, ahead of its own.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ShaleMediaFoundationEncoder : IShaleVideoEncoder
{
    private const int MfVersion = 0x0002_0070;
    private const int MfStartupFull = 0;
    /// <summary>
    /// The MF_MT_INTERLACE_MODE value for progressive frames.
    /// </summary>
    private const int InterlaceProgressive = 2;

    /// <summary>
    /// Attribute keys and format identifiers passed to SetGUID, SetUINT32 and SetUINT64.
    /// </summary>
    private static readonly Guid MfMtMajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MfMtSubtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MfMtAvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MfMtInterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MfMtFrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MfMtFrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MfMtPixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MfMtDefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MfMediaTypeVideo = new("73646976-0000-0010-8000-00aa00389b71"); // MFMediaType_Video
    private static readonly Guid MfVideoFormatH264 = new("34363248-0000-0010-8000-00aa00389b71"); // MFVideoFormat_H264, "H264"
    private static readonly Guid MfVideoFormatRgb32 = new("00000016-0000-0010-8000-00aa00389b71"); // MFVideoFormat_RGB32, D3DFMT_X8R8G8B8

    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Frame length in 100-ns units, truncated by integer division: 30 fps gives 333,333, so frame
    /// 3 starts at 999,999.
    /// </summary>
    private readonly long _frameDuration;

    private IMFSinkWriter _writer;
    private int _streamIndex;
    private long _frameCount;
    /// <summary>
    /// _started records a successful MFStartup so that Dispose pairs it with exactly one
    /// MFShutdown.
    /// </summary>
    private bool _started;

    public ShaleMediaFoundationEncoder(string outputPath, int width, int height, int framesPerSecond, int bitrateMbps)
    {
        _width = width;
        _height = height;
        _frameDuration = 10_000_000 / framesPerSecond; // MF timestamps run in 100ns units

        // Check throws on a failing HRESULT before _started is set, so a failed startup is never
        // shut down.
        Check(MFStartup(MfVersion, MfStartupFull));
        _started = true;

        try
        {
            // No byte stream and no attributes: the sink writer opens the file at outputPath itself
            Check(MFCreateSinkWriterFromURL(outputPath, IntPtr.Zero, IntPtr.Zero, out _writer));

            // The output stream is H.264 at the requested bitrate
            var output = CreateVideoType(MfVideoFormatH264, framesPerSecond);
            // Stored in bits per second: 5 Mbps becomes 5,000,000.
            output.SetUINT32(MfMtAvgBitrate, bitrateMbps * 1_000_000);
            // AddStream reports the index that every later call uses to address this stream.
            _writer.AddStream(output, out _streamIndex);
            Marshal.ReleaseComObject(output);

            // The frames go in as 32-bit BGRA pixels, the byte order of RGB32
            var input = CreateVideoType(MfVideoFormatRgb32, framesPerSecond);
            input.SetUINT32(MfMtDefaultStride, width * 4); // a positive stride marks the frames as top-down
            // Order here: the stream is added, its input type set, then BeginWriting is called
            // below.
            _writer.SetInputMediaType(_streamIndex, input, IntPtr.Zero);
            Marshal.ReleaseComObject(input);

            _writer.BeginWriting();
        }
        catch
        {
            // Dispose releases any writer already created and undoes MFStartup before the
            // exception propagates.
            Dispose();
            throw;
        }
    }

    public void WriteFrame(ShaleRgbaImage frame)
    {
        // Resizing to the configured size makes the byte count width * height * 4, for example
        // 8,294,400 for 1920 x 1080, matching the declared stride.
        var bgra = frame.Resize(_width, _height).ToBgra();
        var byteCount = bgra.Length;

        // The buffer is allocated at exactly the frame's size, so the single copy below fills it.
        Check(MFCreateMemoryBuffer(byteCount, out var buffer));
        Check(MFCreateSample(out var sample));
        try
        {
            // Lock yields a pointer to the buffer's memory; the maximum and current lengths it
            // also returns are ignored.
            buffer.Lock(out var destination, out _, out _);
            try
            {
                Marshal.Copy(bgra, 0, destination, byteCount);
            }
            finally
            {
                buffer.Unlock();
            }
            // A new buffer holds zero valid bytes until its current length is set, so this must
            // follow the copy.
            buffer.SetCurrentLength(byteCount);

            sample.AddBuffer(buffer);
            // Sample time is frame index times frame duration, so timestamps advance by a fixed
            // step independent of wall time.
            sample.SetSampleTime(_frameCount * _frameDuration);
            sample.SetSampleDuration(_frameDuration);
            _writer.WriteSample(_streamIndex, sample);
            // Counted only after WriteSample returns; a failing call throws before this line.
            _frameCount++;
        }
        finally
        {
            // Both local COM references are released whether or not the write succeeded.
            Marshal.ReleaseComObject(sample);
            Marshal.ReleaseComObject(buffer);
        }
    }

    public void Finish()
    {
        // Does nothing when there is no writer; Dispose must still be called afterwards to release
        // the writer and shut Media Foundation down.
        _writer?.DoFinalize();
    }

    public void Dispose()
    {
        if (_writer != null)
        {
            Marshal.ReleaseComObject(_writer);
            _writer = null;
        }
        if (_started)
        {
            MFShutdown();
            _started = false;
        }
    }

    /// <summary>
    /// Output and input types share major type, interlace mode, frame size, frame rate and square
    /// pixels, so they differ only in subtype and the extras the constructor adds.
    /// </summary>
    private IMFMediaType CreateVideoType(Guid subtype, int framesPerSecond)
    {
        Check(MFCreateMediaType(out var type));
        type.SetGUID(MfMtMajorType, MfMediaTypeVideo);
        type.SetGUID(MfMtSubtype, subtype);
        type.SetUINT32(MfMtInterlaceMode, InterlaceProgressive);
        type.SetUINT64(MfMtFrameSize, Pack(_width, _height));
        // The frame rate is stored as the fraction framesPerSecond / 1.
        type.SetUINT64(MfMtFrameRate, Pack(framesPerSecond, 1));
        type.SetUINT64(MfMtPixelAspectRatio, Pack(1, 1));
        return type;
    }

    /// <summary>
    /// The MF_MT_FRAME_SIZE and MF_MT_FRAME_RATE attributes pack two 32-bit values into one 64-bit uint:
    /// the numerator or width in the high half and the denominator or height in the low one.
    /// </summary>
    private static long Pack(int high, int low) => ((long)high << 32) | (uint)low;

    /// <summary>
    /// HRESULTs with the high bit set are negative as an int and mean failure; success codes,
    /// including nonzero ones, pass through.
    /// </summary>
    private static void Check(int hresult)
    {
        if (hresult < 0)
        {
            Marshal.ThrowExceptionForHR(hresult);
        }
    }

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(int version, int flags);

    [DllImport("mfplat.dll")]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out IMFMediaType mediaType);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateSample(out IMFSample sample);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);

    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL([MarshalAs(UnmanagedType.LPWStr)] string outputUrl, IntPtr byteStream, IntPtr attributes, out IMFSinkWriter sinkWriter);

    /// <summary>
    /// Only Lock, Unlock and SetCurrentLength are called; the other members keep the vtable slots
    /// in order.
    /// </summary>
    [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        void Lock(out IntPtr buffer, out int maxLength, out int currentLength);
        void Unlock();
        void GetCurrentLength();
        void SetCurrentLength(int currentLength);
        void GetMaxLength();
    }

    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType
    {
        // IMFAttributes, which the interface's vtable starts with
        void GetItem();
        void GetItemType();
        void CompareItem();
        void Compare();
        void GetUINT32();
        void GetUINT64();
        void GetDouble();
        void GetGUID();
        void GetStringLength();
        void GetString();
        void GetAllocatedString();
        void GetBlobSize();
        void GetBlob();
        void GetAllocatedBlob();
        void GetUnknown();
        void SetItem();
        void DeleteItem();
        void DeleteAllItems();
        /// <summary>
        /// Only the members with parameters are called; the parameterless ones hold their slot
        /// positions.
        /// </summary>
        void SetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, int value);
        void SetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, long value);
        void SetDouble();
        void SetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid value);
        void SetString();
        void SetBlob();
        void SetUnknown();
        void LockStore();
        void UnlockStore();
        void GetCount();
        void GetItemByIndex();
        void CopyAllItems();
    }

    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        // IMFAttributes, which the interface's vtable starts with
        void GetItem();
        void GetItemType();
        void CompareItem();
        void Compare();
        void GetUINT32();
        void GetUINT64();
        void GetDouble();
        void GetGUID();
        void GetStringLength();
        void GetString();
        void GetAllocatedString();
        void GetBlobSize();
        void GetBlob();
        void GetAllocatedBlob();
        void GetUnknown();
        void SetItem();
        void DeleteItem();
        void DeleteAllItems();
        void SetUINT32();
        void SetUINT64();
        void SetDouble();
        void SetGUID();
        void SetString();
        void SetBlob();
        void SetUnknown();
        void LockStore();
        void UnlockStore();
        void GetCount();
        void GetItemByIndex();
        void CopyAllItems();
        /// <summary>
        /// IMFSample's own methods start here, after the 30 inherited IMFAttributes slots.
        /// </summary>
        void GetSampleFlags();
        void SetSampleFlags();
        void GetSampleTime();
        /// <summary>
        /// Times and durations here are in 100-ns units.
        /// </summary>
        void SetSampleTime(long sampleTime);
        void GetSampleDuration();
        void SetSampleDuration(long sampleDuration);
        void GetBufferCount();
        void GetBufferByIndex();
        void ConvertToContiguousBuffer();
        void AddBuffer(IMFMediaBuffer buffer);
        void RemoveBufferByIndex();
        void RemoveAllBuffers();
        void GetTotalLength();
        void CopyToBuffer();
    }

    /// <summary>
    /// These interfaces are not marked PreserveSig, so a failing HRESULT from any method surfaces
    /// as an exception rather than a return value.
    /// </summary>
    [ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSinkWriter
    {
        void AddStream(IMFMediaType targetMediaType, out int streamIndex);
        void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IntPtr encodingParameters);
        void BeginWriting();
        void WriteSample(int streamIndex, IMFSample sample);
        void SendStreamTick();
        void PlaceMarker();
        void NotifyEndOfSegment();
        void Flush();
        /// <summary>
        /// Occupies the sink writer's Finalize slot, which completes the file.
        /// </summary>
        void DoFinalize();
        void GetServiceForStream();
        void GetStatistics();
    }
}
