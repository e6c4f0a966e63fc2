/*
 * Encodes a sequence of RGBA images into an H.264 MP4 on macOS by driving AVAssetWriter through
 * raw objc_msgSend calls. The constructor builds and starts the writer, its single video input and
 * a pixel-buffer adaptor. WriteFrame resizes each image, copies it into a fresh CVPixelBuffer and
 * appends it at a timestamp counted in frames. Finish marks the input done and blocks on a
 * hand-built completion block until the writer reports a result. Each native call sequence runs
 * inside its own autorelease pool, so only the three objects held in fields outlive a call, and
 * Dispose cancels an unfinished writer and releases them.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using ShalePlugin.Core;

namespace ShalePlugin.Video;

/// <summary>
/// Writes an H.264 / MPEG-4 file with AVFoundation's <c>AVAssetWriter</c>, called straight through the Objective-C
/// runtime.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class ShaleAVFoundationEncoder : IShaleVideoEncoder
{
    private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";
    private const string AVFoundationLibrary = "/System/Library/Frameworks/AVFoundation.framework/AVFoundation";
    private const string CoreVideoLibrary = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    /// <summary>
    /// libSystem exports _NSConcreteGlobalBlock, the class pointer that FinishBlock writes into its
    /// block.
    /// </summary>
    private const string SystemLibrary = "/usr/lib/libSystem.dylib";

    /// <summary><c>kCVPixelFormatType_32BGRA</c>: pixels in memory ordered B, G, R, A.</summary>
    private const uint PixelFormatBgra = 0x42475241;

    /// <summary>AVAssetWriterStatusCompleted</summary>
    private const long AVAssetWriterStatusCompleted = 2;

    /// <summary>
    /// One limit shared by both waits: the per-frame readiness poll in WriteFrame and the
    /// completion wait in Finish.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>CMTime, laid out as CoreMedia declares it.</summary>
    private readonly struct CMTime
    {
        /// <summary>
        /// Field order and types give a 24-byte struct: an 8-byte value, a 4-byte timescale, 4-byte
        /// flags and an 8-byte epoch, matching the native layout so it can be passed by value to
        /// objc_msgSend.
        /// </summary>
        public readonly long Value;
        public readonly int Timescale;
        public readonly uint Flags;
        public readonly long Epoch;

        /// <summary>
        /// A time is value / timescale seconds; with the timescale set to the frame rate, frame 45
        /// at 30 fps is CMTime(45, 30), which is 1.5 s.
        /// </summary>
        public CMTime(long value, int timescale)
        {
            Value = value;
            Timescale = timescale;
            Flags = 1; // kCMTimeFlags_Valid
            Epoch = 0;
        }
    }

    private readonly int _width;
    private readonly int _height;
    private readonly int _framesPerSecond;

    /// <summary>
    /// Handles owned by this encoder: _writer comes from alloc/init and so is already retained,
    /// while _input and _adaptor are retained explicitly; Dispose releases all three and zeroes
    /// them.
    /// </summary>
    private IntPtr _writer;
    private IntPtr _input;
    private IntPtr _adaptor;
    /// <summary>
    /// _frameCount is both the next frame's index and its presentation time; _finished tells
    /// Dispose not to cancel a completed file.
    /// </summary>
    private long _frameCount;
    private bool _finished;

    public ShaleAVFoundationEncoder(string outputPath, int width, int height, int framesPerSecond, int bitrateMbps)
    {
        _width = width;
        _height = height;
        _framesPerSecond = framesPerSecond;

        // AVFoundation is loaded to read its exported string constants through NativeLibrary.GetExport
        var avFoundation = NativeLibrary.Load(AVFoundationLibrary);

        // Popping this pool at the end of the constructor frees the autoreleased URL, strings,
        // numbers and dictionaries, so anything kept past the constructor has to be retained
        // first.
        var pool = objc_autoreleasePoolPush();
        try
        {
            var url = Send(Class("NSURL"), Sel("fileURLWithPath:"), NSString(outputPath));
            var nsError = IntPtr.Zero;
            // The ref overload lets init fill nsError through its error: out-parameter when it
            // fails and returns nil.
            _writer = Send(Send(Class("AVAssetWriter"), Sel("alloc")),
                Sel("initWithURL:fileType:error:"), url, Constant(avFoundation, "AVFileTypeMPEG4"), ref nsError);
            if (_writer == IntPtr.Zero)
            {
                throw new InvalidOperationException("Could not create the MP4 file: " + Describe(nsError));
            }

            // AVVideoAverageBitRateKey goes within AVVideoCompressionPropertiesKey
            var compression = NewDictionary();
            // The bitrate arrives in megabits per second and is stored in bits per second, so 8
            // becomes 8,000,000.
            SetValue(compression, Constant(avFoundation, "AVVideoAverageBitRateKey"), Number(bitrateMbps * 1_000_000));

            var settings = NewDictionary();
            SetValue(settings, Constant(avFoundation, "AVVideoCodecKey"), Constant(avFoundation, "AVVideoCodecTypeH264"));
            SetValue(settings, Constant(avFoundation, "AVVideoWidthKey"), Number(width));
            SetValue(settings, Constant(avFoundation, "AVVideoHeightKey"), Number(height));
            SetValue(settings, Constant(avFoundation, "AVVideoCompressionPropertiesKey"), compression);

            // The convenience constructors return autoreleased objects that the pool pop below
            // would free, hence the Retain.
            _input = Retain(Send(Class("AVAssetWriterInput"), Sel("assetWriterInputWithMediaType:outputSettings:"),
                Constant(avFoundation, "AVMediaTypeVideo"), settings));
            // The adaptor gets nil source attributes; WriteFrame supplies its own CVPixelBuffers.
            _adaptor = Retain(Send(Class("AVAssetWriterInputPixelBufferAdaptor"), Sel("assetWriterInputPixelBufferAdaptorWithAssetWriterInput:sourcePixelBufferAttributes:"),
                _input, IntPtr.Zero));

            // Order matters here: the input is checked and added, then writing starts, then the
            // session starts at time zero.
            if (!SendBool(_writer, Sel("canAddInput:"), _input))
            {
                throw new InvalidOperationException("The H.264 encoder rejected these video settings.");
            }
            SendVoid(_writer, Sel("addInput:"), _input);

            if (!SendBool(_writer, Sel("startWriting")))
            {
                throw new InvalidOperationException("Could not start writing the MP4: " + WriterError());
            }
            // The session starts at source time 0 with the same timescale as the frame timestamps,
            // so frame 0 lands at the start of the movie.
            SendVoid(_writer, Sel("startSessionAtSourceTime:"), new CMTime(0, framesPerSecond));
        }
        catch
        {
            // Dispose cancels a writer that was already created and releases whatever handles were
            // set, then the original exception propagates.
            Dispose();
            throw;
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    public void WriteFrame(ShaleRgbaImage frame)
    {
        // The image is scaled to the configured size first, so the row copy below can count on
        // exactly _width * 4 bytes per row and _height rows.
        var pixels = frame.Resize(_width, _height).ToBgra();

        var pool = objc_autoreleasePoolPush();
        try
        {
            // Wait until the writer input can take another frame
            WaitUntil(() => SendBool(_input, Sel("isReadyForMoreMediaData")), "The video encoder stopped accepting frames.");

            // Each frame gets a new BGRA buffer at the configured size; a nonzero CVReturn means
            // the allocation failed.
            if (CVPixelBufferCreate(IntPtr.Zero, _width, _height, PixelFormatBgra, IntPtr.Zero, out var buffer) != 0)
            {
                throw new InvalidOperationException("Could not allocate a video frame buffer.");
            }

            try
            {
                // The buffer's rows may be padded past the frame's width, so they go in a row at a time
                CVPixelBufferLockBaseAddress(buffer, 0);
                try
                {
                    var baseAddress = CVPixelBufferGetBaseAddress(buffer);
                    // Example: width 1000 gives rowBytes 4000; if CoreVideo pads rows to a stride
                    // of 4032, row 3 is read from offset 12000 in pixels and written at offset
                    // 12096 in the buffer.
                    var stride = (int)CVPixelBufferGetBytesPerRow(buffer);
                    var rowBytes = _width * 4;
                    for (var row = 0; row < _height; row++)
                    {
                        Marshal.Copy(pixels, row * rowBytes, IntPtr.Add(baseAddress, row * stride), rowBytes);
                    }
                }
                finally
                {
                    // Unlocking sits in finally so the buffer is not left locked if a copy throws.
                    CVPixelBufferUnlockBaseAddress(buffer, 0);
                }

                // Timestamps count frames rather than wall time, so frame n is shown at n /
                // _framesPerSecond seconds however long encoding takes.
                var time = new CMTime(_frameCount, _framesPerSecond);
                if (!SendBool(_adaptor, Sel("appendPixelBuffer:withPresentationTime:"), buffer, time))
                {
                    throw new InvalidOperationException("Could not encode a video frame: " + WriterError());
                }
                // Incremented only after a successful append, so a rejected frame leaves no gap in
                // the timeline.
                _frameCount++;
            }
            finally
            {
                // Releases the reference CVPixelBufferCreate returned, whether the append
                // succeeded or threw.
                CVPixelBufferRelease(buffer);
            }
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    public void Finish()
    {
        var pool = objc_autoreleasePoolPush();
        try
        {
            // markAsFinished comes before finishWriting so the writer knows no more frames will
            // arrive on this input.
            SendVoid(_input, Sel("markAsFinished"));

            // Begin holds a process-wide lock until the using block ends, and the using statement
            // guarantees Dispose runs on the thread that took it.
            using (var completion = FinishBlock.Begin())
            {
                SendVoid(_writer, Sel("finishWritingWithCompletionHandler:"), completion.Block);
                // Wait returns false once Timeout passes without the callback having fired.
                if (!completion.Wait(Timeout))
                {
                    throw new InvalidOperationException("The video encoder didn't finish writing the MP4 in time.");
                }
            }

            // The callback only signals that writing ended; the status separates a completed file
            // from a failed one, whose error is reported.
            if (SendLong(_writer, Sel("status")) != AVAssetWriterStatusCompleted)
            {
                throw new InvalidOperationException("Could not finish the MP4: " + WriterError());
            }
            // Set last and only after a completed status, so Dispose still cancels a writer that
            // failed to finish.
            _finished = true;
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// Polls the condition until it holds, or throws once the timeout has passed
    /// </summary>
    private static void WaitUntil(Func<bool> condition, string timeoutMessage)
    {
        // The condition is tested before the deadline, so one that already holds returns at once;
        // otherwise a 60-second Timeout polled every 2 ms allows roughly 30,000 checks before
        // throwing.
        var deadline = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new InvalidOperationException(timeoutMessage);
            }
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// The block AVAssetWriter calls when the MP4 is on disk. The block and its descriptor are freed only once the
    /// callback has run, so a late callback never finds them gone.
    /// </summary>
    private sealed class FinishBlock : IDisposable
    {
        /// <summary>
        /// BLOCK_IS_GLOBAL in the block's flags word; together with the global-block class as isa,
        /// the Blocks runtime treats this memory as static and neither copies nor frees it.
        /// </summary>
        private const int BlockIsGlobal = 1 << 28;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void BlockInvoke(IntPtr block);

        /// <summary>
        /// One static delegate and its function pointer serve every block; static fields keep the
        /// delegate from being garbage-collected while native code may still call it. The callback
        /// only sets whichever event Begin created last.
        /// </summary>
        private static readonly BlockInvoke Invoke = _ => Completed?.Set();
        private static readonly IntPtr InvokePointer = Marshal.GetFunctionPointerForDelegate(Invoke);
        /// <summary>
        /// Gate serialises Begin and Dispose pairs, because Completed is a single static slot
        /// shared by all instances.
        /// </summary>
        private static readonly object Gate = new();
        private static ManualResetEventSlim Completed;

        private readonly IntPtr _descriptor;

        public IntPtr Block { get; }

        private FinishBlock()
        {
            // Descriptor contents: reserved is 0 and size is 32, the byte size of the block
            // literal built next.
            _descriptor = Marshal.AllocHGlobal(16); // { unsigned long reserved; unsigned long size; }
            Marshal.WriteInt64(_descriptor, 0, 0);
            Marshal.WriteInt64(_descriptor, 8, 32);

            var isa = NativeLibrary.GetExport(NativeLibrary.Load(SystemLibrary), "_NSConcreteGlobalBlock");
            // Block literal layout: isa at 0, flags at 8, reserved at 12, the invoke function at
            // 16 and the descriptor at 24, 32 bytes in all.
            Block = Marshal.AllocHGlobal(32);
            Marshal.WriteIntPtr(Block, 0, isa);
            Marshal.WriteInt32(Block, 8, BlockIsGlobal);
            Marshal.WriteInt32(Block, 12, 0);
            Marshal.WriteIntPtr(Block, 16, InvokePointer);
            Marshal.WriteIntPtr(Block, 24, _descriptor);
        }

        /// <summary>Takes the one process-wide completion slot, so only one finish runs at a time</summary>
        public static FinishBlock Begin()
        {
            // The lock taken here is released only by Monitor.Exit in Dispose, so both must run on
            // the same thread.
            Monitor.Enter(Gate);
            Completed = new ManualResetEventSlim(false);
            return new FinishBlock();
        }

        public bool Wait(TimeSpan timeout) => Completed.Wait(timeout);

        public void Dispose()
        {
            // Memory is freed only when the callback has fired; otherwise the 48 bytes of block
            // and descriptor stay allocated.
            if (Completed.IsSet)
            {
                Marshal.FreeHGlobal(Block);
                Marshal.FreeHGlobal(_descriptor);
            }
            Monitor.Exit(Gate);
        }
    }

    private string WriterError() => Describe(Send(_writer, Sel("error")));

    public void Dispose()
    {
        // A writer that didn't finish is cancelled
        if (_writer != IntPtr.Zero && !_finished)
        {
            // cancelWriting is sent whenever a writer exists and Finish did not complete,
            // including when the constructor fails partway.
            SendVoid(_writer, Sel("cancelWriting"));
        }
        // Release zeroes each field, so a second Dispose sends nothing further to these objects.
        Release(ref _adaptor);
        Release(ref _input);
        Release(ref _writer);
    }

    // --- Objective-C runtime plumbing ---

    [DllImport(ObjCLibrary, EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(ObjCLibrary, EntryPoint = "objc_autoreleasePoolPush")]
    private static extern IntPtr objc_autoreleasePoolPush();

    [DllImport(ObjCLibrary, EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void objc_autoreleasePoolPop(IntPtr pool);

    /// <summary>
    /// Every Send overload binds to the same objc_msgSend entry point; the C# signature decides how
    /// arguments and the return value are marshalled, so each argument or return shape needs its
    /// own declaration.
    /// </summary>
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr arg1);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

    /// <summary>
    /// The ref IntPtr carries an NSError** out-parameter.
    /// </summary>
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, ref IntPtr error);

    /// <summary>
    /// The string goes out as a NUL-terminated UTF-8 char*, as stringWithUTF8String: expects.
    /// </summary>
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendString(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg1);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendInt(IntPtr receiver, IntPtr selector, int arg1);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern long SendLong(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// The Objective-C BOOL result is read as a single byte.
    /// </summary>
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SendBool(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SendBool(IntPtr receiver, IntPtr selector, IntPtr arg1);

    /// <summary>
    /// CMTime is passed by value using the struct declared above.
    /// </summary>
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SendBool(IntPtr receiver, IntPtr selector, IntPtr arg1, CMTime arg2);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(IntPtr receiver, IntPtr selector, IntPtr arg1);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(IntPtr receiver, IntPtr selector, CMTime arg1);

    /// <summary>
    /// Width and height are IntPtr for the native size_t parameters; WriteFrame's int fields
    /// convert implicitly.
    /// </summary>
    [DllImport(CoreVideoLibrary, EntryPoint = "CVPixelBufferCreate")]
    private static extern int CVPixelBufferCreate(IntPtr allocator, IntPtr width, IntPtr height, uint pixelFormat, IntPtr attributes, out IntPtr buffer);

    [DllImport(CoreVideoLibrary, EntryPoint = "CVPixelBufferLockBaseAddress")]
    private static extern int CVPixelBufferLockBaseAddress(IntPtr buffer, ulong flags);

    [DllImport(CoreVideoLibrary, EntryPoint = "CVPixelBufferUnlockBaseAddress")]
    private static extern int CVPixelBufferUnlockBaseAddress(IntPtr buffer, ulong flags);

    [DllImport(CoreVideoLibrary, EntryPoint = "CVPixelBufferGetBaseAddress")]
    private static extern IntPtr CVPixelBufferGetBaseAddress(IntPtr buffer);

    /// <summary>
    /// The size_t byte count is cast to int by WriteFrame.
    /// </summary>
    [DllImport(CoreVideoLibrary, EntryPoint = "CVPixelBufferGetBytesPerRow")]
    private static extern IntPtr CVPixelBufferGetBytesPerRow(IntPtr buffer);

    [DllImport(CoreVideoLibrary, EntryPoint = "CVPixelBufferRelease")]
    private static extern void CVPixelBufferRelease(IntPtr buffer);

    private static IntPtr Class(string name) => objc_getClass(name);

    private static IntPtr Sel(string name) => sel_registerName(name);

    /// <summary>
    /// Autoreleased: the string lives until the enclosing pool is popped.
    /// </summary>
    private static IntPtr NSString(string value) => SendString(Class("NSString"), Sel("stringWithUTF8String:"), value);

    private static IntPtr Number(int value) => SendInt(Class("NSNumber"), Sel("numberWithInt:"), value);

    private static IntPtr NewDictionary() => Send(Class("NSMutableDictionary"), Sel("dictionary"));

    /// <summary>
    /// setObject:forKey: takes the value first, so the arguments are swapped relative to this
    /// helper's parameters.
    /// </summary>
    private static void SetValue(IntPtr dictionary, IntPtr key, IntPtr value) =>
        SendVoid(dictionary, Sel("setObject:forKey:"), value, key);

    /// <summary>
    /// Nil passes through untouched, so a failed constructor call is never messaged.
    /// </summary>
    private static IntPtr Retain(IntPtr obj) => obj == IntPtr.Zero ? obj : Send(obj, Sel("retain"));

    private static void Release(ref IntPtr obj)
    {
        if (obj == IntPtr.Zero)
        {
            return;
        }
        SendVoid(obj, Sel("release"));
        obj = IntPtr.Zero;
    }

    /// <summary>Reads the <c>NSString *</c> that an exported constant holds</summary>
    private static IntPtr Constant(IntPtr library, string name) =>
        Marshal.ReadIntPtr(NativeLibrary.GetExport(library, name));

    /// <summary>
    /// The NSError's localizedDescription, or "unknown error" when there is no error or no text.
    /// </summary>
    private static string Describe(IntPtr nsError)
    {
        // A nil error, as when a call fails without filling it, yields the fallback text.
        if (nsError == IntPtr.Zero)
        {
            return "unknown error";
        }
        var description = Send(nsError, Sel("localizedDescription"));
        // UTF8String returns a C string owned by the description object, so it is copied into a
        // managed string immediately; a null pointer becomes null and falls back to the default
        // text.
        return Marshal.PtrToStringUTF8(Send(description, Sel("UTF8String"))) ?? "unknown error";
    }
}
