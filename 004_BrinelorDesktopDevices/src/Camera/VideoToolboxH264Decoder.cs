/*
 * Decodes H.264 on macOS through VideoToolbox, calling CoreMedia, CoreVideo and CoreFoundation by
 * P/Invoke. TryOpenSession turns an SPS and PPS into a format description and a decompression
 * session, held in _format and _session. TryDecode converts each access unit to four-byte
 * length-prefixed form, wraps it in a block buffer and a sample buffer, and submits it to that
 * session. Pictures come back in the static unmanaged OnDecompressed callback, which finds this
 * instance through the GCHandle passed as the callback's refcon. CopyPicture then locks the pixel
 * buffer and hands its BGRA rows to ReportPictureOutput. CloseSession releases the session and
 * format, and ReleaseResources frees the handle.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Brinelor.Desktop.Devices.Camera;

[SupportedOSPlatform("macos")]
internal sealed class VideoToolboxH264Decoder : H264DecoderBase
{
    /// <summary>
    /// Absolute framework binary paths, used both by the DllImport declarations and by
    /// NativeLibrary.Load.
    /// </summary>
    private const string CoreFoundationPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string CoreMediaPath = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    private const string CoreVideoPath = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    private const string VideoToolboxPath = "/System/Library/Frameworks/VideoToolbox.framework/VideoToolbox";
    private const uint PixelFormat32Bgra = 0x42475241; // kCVPixelFormatType_32BGRA.
    /// <summary>
    /// CFNumber type code passed to CFNumberCreate for the 32-bit int holding the pixel format.
    /// </summary>
    private const int CFNumberSInt32Type = 3;
    /// <summary>
    /// Makes CoreMedia allocate the block's memory when the block is created, so
    /// CMBlockBufferReplaceDataBytes in TryDecode has storage to copy into.
    /// </summary>
    private const uint BlockBufferAssureMemoryNow = 1;
    /// <summary>
    /// Read-only lock flag; CopyPicture passes the same value to both lock and unlock.
    /// </summary>
    private const ulong PixelBufferLockReadOnly = 1;
    /// <summary>
    /// Loaded once per process so CreateBgraAttributes can look up exported constants with
    /// NativeLibrary.GetExport.
    /// </summary>
    private static readonly IntPtr CoreFoundationHandle = NativeLibrary.Load(CoreFoundationPath);
    private static readonly IntPtr CoreVideoHandle = NativeLibrary.Load(CoreVideoPath);
    /// <summary>
    /// Kept on the instance because the static callback reaches the note sink only through the
    /// owner it resolves.
    /// </summary>
    private readonly Action<string>? _note;
    /// <summary>
    /// Keeps this instance reachable and supplies the pointer passed as the callback refcon; it is
    /// freed in ReleaseResources.
    /// </summary>
    private GCHandle _self;
    /// <summary>
    /// Zero means not open; TryOpenSession sets both handles and CloseSession releases and zeroes
    /// them.
    /// </summary>
    private IntPtr _format;
    private IntPtr _session;

    public VideoToolboxH264Decoder(CameraFrameSink sink, Action<string>? note)
        : base(sink, note)
    {
        _note = note;
        // Allocated in the constructor, so the refcon exists before any session is created.
        _self = GCHandle.Alloc(this);
    }

    public override string Name => "VideoToolbox";

    /// <summary>
    /// Builds the format description from the SPS and PPS and opens a decompression session that
    /// delivers BGRA pictures to OnDecompressed; false leaves nothing open.
    /// </summary>
    protected override unsafe bool TryOpenSession(byte[] sps, byte[] pps)
    {
        IntPtr format;
        int status;
        fixed (byte* spsBytes = sps)
        fixed (byte* ppsBytes = pps)
        {
            // SPS first, then PPS, matching the count of 2 passed to CoreMedia; both arrays stay
            // pinned only inside the fixed block.
            byte** sets = stackalloc byte*[] { spsBytes, ppsBytes };
            nuint* sizes = stackalloc nuint[] { (nuint)sps.Length, (nuint)pps.Length };
            // AVCC length prefixes are four bytes, matching H264AnnexB.ToAvcc.
            status = CMVideoFormatDescriptionCreateFromH264ParameterSets(IntPtr.Zero, 2, sets, sizes, 4, &format);
        }
        // On failure nothing has been stored yet, so the method returns without any cleanup.
        if (status != 0 || format == IntPtr.Zero)
        {
            _note?.Invoke($"videotoolbox_format status={status}");
            return false;
        }
        // Stored before the session is created, so CloseSession can release it if session creation
        // fails.
        _format = format;
        // The attributes dictionary ask for 32-bit BGRA output; the finally block releases it on
        // both the success and the failure path.
        var attributes = CreateBgraAttributes();
        try
        {
            // Native code gets an unmanaged function pointer to OnDecompressed together with the
            // GCHandle pointer it hands back as refCon.
            var callback = new VTDecompressionOutputCallbackRecord
            {
                Callback = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, int, uint, IntPtr, CMTime, CMTime, void>)&OnDecompressed,
                RefCon = GCHandle.ToIntPtr(_self),
            };
            IntPtr session;
            status = VTDecompressionSessionCreate(IntPtr.Zero, _format, IntPtr.Zero, attributes, &callback, &session);
            if (status != 0 || session == IntPtr.Zero)
            {
                _note?.Invoke($"videotoolbox_session status={status}");
                // _session is still zero here, so this call releases only the format description.
                CloseSession();
                return false;
            }
            _session = session;
            return true;
        }
        finally
        {
            CFRelease(attributes);
        }
    }

    protected override unsafe bool TryDecode(IReadOnlyList<ReadOnlyMemory<byte>> nals, uint rtpTimestamp)
    {
        // An access unit that yields no AVCC bytes counts as success, with nothing submitted.
        var avcc = H264AnnexB.ToAvcc(nals);
        if (avcc.Length == 0) return true;
        IntPtr block = IntPtr.Zero;
        // A null memory block makes CoreMedia allocate avcc.Length bytes itself; the data is
        // copied into it on the next step.
        var status = CMBlockBufferCreateWithMemoryBlock(
            IntPtr.Zero, IntPtr.Zero, (nuint)avcc.Length, IntPtr.Zero,
            IntPtr.Zero, (nuint)0, (nuint)avcc.Length, BlockBufferAssureMemoryNow, &block);
        if (status != 0 || block == IntPtr.Zero) return false;
        try
        {
            fixed (byte* data = avcc)
            {
                status = CMBlockBufferReplaceDataBytes(data, block, (nuint)0, (nuint)avcc.Length);
            }
            if (status != 0) return false;
            // Presentation time is on the 90 kHz RTP clock, so an rtpTimestamp of 180000 becomes 2
            // seconds. The 32-bit value restarts after 2^32 ticks, about 13.3 hours. Flags = 1
            // marks a CMTime as valid, and the default DecodeTimeStamp leaves its flags zero.
            var timing = new CMSampleTimingInfo
            {
                // WebRTC's H.264 RTP sender uses the nominal 15 fps cadence for the RTP timestamp advance.
                Duration = new CMTime { Value = 1, Timescale = 15, Flags = 1 },
                PresentationTimeStamp = new CMTime { Value = rtpTimestamp, Timescale = 90000, Flags = 1 },
                DecodeTimeStamp = default
            };
            // One sample whose single size entry covers the whole AVCC buffer.
            nuint size = (nuint)avcc.Length;
            IntPtr sample = IntPtr.Zero;
            status = CMSampleBufferCreateReady(
                IntPtr.Zero, block, _format, 1, 1, &timing, 1, &size, &sample);
            if (status != 0 || sample == IntPtr.Zero) return false;
            try
            {
                uint infoFlags;
                // Decode flags are zero and infoFlags is ignored. The return value only reports
                // whether submission succeeded; picture errors arrive through OnDecompressed.
                status = VTDecompressionSessionDecodeFrame(_session, sample, 0, IntPtr.Zero, &infoFlags);
                return status == 0;
            }
            finally { CFRelease(sample); }
        }
        finally
        {
            // Runs after the inner finally has released the sample, so release order is the
            // reverse of creation.
            CFRelease(block);
        }
    }

    /// <summary>
    /// Waits for pending frames before invalidating the session, so no callbacks are still running
    /// when the session is released. Zeroing the fields lets repeated calls do nothing.
    /// </summary>
    protected override void CloseSession()
    {
        if (_session != IntPtr.Zero)
        {
            VTDecompressionSessionWaitForAsynchronousFrames(_session);
            VTDecompressionSessionInvalidate(_session);
            CFRelease(_session);
            _session = IntPtr.Zero;
        }
        if (_format != IntPtr.Zero)
        {
            CFRelease(_format);
            _format = IntPtr.Zero;
        }
    }

    protected override void ReleaseResources()
    {
        // The IsAllocated check makes a second call harmless.
        if (_self.IsAllocated) _self.Free();
    }

    /// <summary>
    /// Runs on a native thread. Exceptions must not leave an UnmanagedCallersOnly method, so every
    /// failure is caught and turned into ReportAsynchronousFailure.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnDecompressed(
        IntPtr refCon, IntPtr sourceFrameRefCon, int status, uint infoFlags,
        IntPtr imageBuffer, CMTime presentationTimeStamp, CMTime presentationDuration)
    {
        // The refcon is the GCHandle created in the constructor; if it does not resolve to a
        // decoder, the frame is dropped.
        if (GCHandle.FromIntPtr(refCon).Target is not VideoToolboxH264Decoder owner) return;
        try
        {
            if (status != 0 || imageBuffer == IntPtr.Zero)
            {
                owner.ReportAsynchronousFailure();
                return;
            }
            owner.CopyPicture(imageBuffer);
        }
        catch (Exception ex)
        {
            owner._note?.Invoke("videotoolbox_output " + ex.GetType().Name);
            owner.ReportAsynchronousFailure();
        }
    }

    /// <summary>
    /// The span passed on points straight into the locked pixel buffer and is unlocked afterwards,
    /// so the sink must copy what it keeps before returning.
    /// </summary>
    private unsafe void CopyPicture(IntPtr pixelBuffer)
    {
        if (CVPixelBufferLockBaseAddress(pixelBuffer, PixelBufferLockReadOnly) != 0)
        {
            ReportAsynchronousFailure();
            return;
        }
        try
        {
            // Checked casts throw OverflowException on sizes beyond int; OnDecompressed catches it
            // and reports a failure.
            int width = checked((int)CVPixelBufferGetWidth(pixelBuffer));
            int height = checked((int)CVPixelBufferGetHeight(pixelBuffer));
            int stride = checked((int)CVPixelBufferGetBytesPerRow(pixelBuffer));
            var baseAddress = CVPixelBufferGetBaseAddress(pixelBuffer);
            // Each BGRA pixel takes 4 bytes, so a width of 640 needs a stride of at least 2560. A
            // height of 480 then gives a span of 2560 × 480 = 1,228,800 bytes, padding included.
            if (width <= 0 || height <= 0 || stride < width * 4 || baseAddress == IntPtr.Zero)
            {
                ReportAsynchronousFailure();
                return;
            }
            ReportPictureOutput(width, height, stride, new ReadOnlySpan<byte>((void*)baseAddress, checked(stride * height)));
        }
        finally
        {
            // Unlocks with the same read-only flag, even when the size checks fail or the sink
            // throws.
            CVPixelBufferUnlockBaseAddress(pixelBuffer, PixelBufferLockReadOnly);
        }
    }

    /// <summary>
    /// Returns a mutable dictionary mapping the pixel-format key to the BGRA number; the caller
    /// owns it and must release it.
    /// </summary>
    private static unsafe IntPtr CreateBgraAttributes()
    {
        // The export is the address of the CFString key variable, so the key itself is read
        // through that pointer.
        var key = Marshal.ReadIntPtr(NativeLibrary.GetExport(CoreVideoHandle, "kCVPixelBufferPixelFormatTypeKey"));
        int pixelFormat = unchecked((int)PixelFormat32Bgra);
        var value = CFNumberCreate(IntPtr.Zero, CFNumberSInt32Type, &pixelFormat);
        try
        {
            var dictionary = CFDictionaryCreateMutable(
                IntPtr.Zero, 0,
                NativeLibrary.GetExport(CoreFoundationHandle, "kCFTypeDictionaryKeyCallBacks"),
                NativeLibrary.GetExport(CoreFoundationHandle, "kCFTypeDictionaryValueCallBacks"));
            CFDictionarySetValue(dictionary, key, value);
            return dictionary;
        }
        finally { CFRelease(value); }
    }

    /// <summary>
    /// Mirrors CoreMedia's CMTime field order: 8 + 4 + 4 + 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CMTime
    {
        public long Value;
        public int Timescale;
        public uint Flags;
        public long Epoch;
    }

    /// <summary>
    /// Three CMTimes in the order CoreMedia expects: duration, presentation, decode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CMSampleTimingInfo
    {
        public CMTime Duration;
        public CMTime PresentationTimeStamp;
        public CMTime DecodeTimeStamp;
    }

    [DllImport(CoreMediaPath)]
    private static extern unsafe int CMVideoFormatDescriptionCreateFromH264ParameterSets(
        IntPtr allocator, nuint parameterSetCount, byte** parameterSetPointers, nuint* parameterSetSizes,
        int nalUnitHeaderLength, IntPtr* formatDescriptionOut);

    [DllImport(CoreMediaPath)]
    private static extern unsafe int CMBlockBufferCreateWithMemoryBlock(
        IntPtr structureAllocator, IntPtr memoryBlock, nuint blockLength, IntPtr blockAllocator,
        IntPtr customBlockSource, nuint offsetToData, nuint dataLength, uint flags, IntPtr* blockBufferOut);

    [DllImport(CoreMediaPath)]
    private static extern unsafe int CMBlockBufferReplaceDataBytes(
        byte* sourceBytes, IntPtr destinationBuffer, nuint offsetIntoDestination, nuint dataLength);

    [DllImport(CoreMediaPath)]
    private static extern unsafe int CMSampleBufferCreateReady(
        IntPtr allocator, IntPtr dataBuffer, IntPtr formatDescription, nint numSamples,
        nint numSampleTimingEntries, CMSampleTimingInfo* sampleTimingArray, nint numSampleSizeEntries,
        nuint* sampleSizeArray, IntPtr* sampleBufferOut);

    /// <summary>
    /// Function pointer and refcon pair passed by pointer to VTDecompressionSessionCreate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct VTDecompressionOutputCallbackRecord
    {
        public IntPtr Callback;
        public IntPtr RefCon;
    }

    [DllImport(VideoToolboxPath)]
    private static extern unsafe int VTDecompressionSessionCreate(
        IntPtr allocator, IntPtr videoFormatDescription, IntPtr videoDecoderSpecification,
        IntPtr destinationImageBufferAttributes, VTDecompressionOutputCallbackRecord* outputCallback, IntPtr* decompressionSessionOut);

    [DllImport(VideoToolboxPath)]
    private static extern unsafe int VTDecompressionSessionDecodeFrame(
        IntPtr session, IntPtr sampleBuffer, uint decodeFlags, IntPtr sourceFrameRefCon, uint* infoFlagsOut);

    [DllImport(VideoToolboxPath)]
    private static extern int VTDecompressionSessionWaitForAsynchronousFrames(IntPtr session);

    [DllImport(VideoToolboxPath)]
    private static extern void VTDecompressionSessionInvalidate(IntPtr session);

    [DllImport(CoreVideoPath)]
    private static extern int CVPixelBufferLockBaseAddress(IntPtr pixelBuffer, ulong lockFlags);

    [DllImport(CoreVideoPath)]
    private static extern int CVPixelBufferUnlockBaseAddress(IntPtr pixelBuffer, ulong unlockFlags);

    [DllImport(CoreVideoPath)]
    private static extern IntPtr CVPixelBufferGetBaseAddress(IntPtr pixelBuffer);

    [DllImport(CoreVideoPath)]
    private static extern nuint CVPixelBufferGetBytesPerRow(IntPtr pixelBuffer);

    [DllImport(CoreVideoPath)]
    private static extern nuint CVPixelBufferGetWidth(IntPtr pixelBuffer);

    [DllImport(CoreVideoPath)]
    private static extern nuint CVPixelBufferGetHeight(IntPtr pixelBuffer);

    [DllImport(CoreFoundationPath)]
    private static extern unsafe IntPtr CFNumberCreate(IntPtr allocator, int theType, void* valuePtr);

    [DllImport(CoreFoundationPath)]
    private static extern IntPtr CFDictionaryCreateMutable(
        IntPtr allocator, IntPtr capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);

    [DllImport(CoreFoundationPath)]
    private static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);

    [DllImport(CoreFoundationPath)]
    private static extern void CFRelease(IntPtr value);
}
