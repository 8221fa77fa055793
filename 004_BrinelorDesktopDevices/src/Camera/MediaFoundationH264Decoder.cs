/*
 * Opens and closes a Windows Media Foundation H.264 decoder transform through raw COM pointers.
 * TryOpenSession starts Media Foundation once per process, creates the transform with
 * CoCreateInstance, applies low latency, sets the input type, negotiates an output type and sends
 * the streaming-start messages. Methods are called by vtable index through Slot rather than
 * through interop interfaces, and _transform is the single owned pointer, released in
 * CloseSession.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Brinelor.Desktop.Devices.Camera;

[SupportedOSPlatform("windows")]
internal sealed partial class MediaFoundationH264Decoder : H264DecoderBase
{
    private const uint MfVersion = 0x00020070;
    private const int SOk = 0;
    /// <summary>
    /// These HRESULTs exceed int.MaxValue as unsigned values, so unchecked casts give their signed
    /// form for comparison with returned results.
    /// </summary>
    private const int MfENeedMoreInput = unchecked((int)0xC00D6D72);
    private const int MfEStreamChange = unchecked((int)0xC00D6D61);
    private const int MfENotAccepting = unchecked((int)0xC00D36B5);
    private const uint MessageCommandFlush = 0x00000000;
    private const uint MessageNotifyBeginStreaming = 0x10000000;
    private const uint MessageNotifyStartOfStream = 0x10000003;
    private const uint OutputStreamProvidesSamples = 0x00000100;
    private const uint OutputStreamCanProvideSamples = 0x00000200;
    private const int MaximumOutputLoops = 8;

    /// <summary>
    /// Vtable indexes for several interfaces. The same number means different methods on different
    /// interfaces, for example 7 is both SlotGetUInt32 and SlotGetOutputStreamInfo, so each must be
    /// used only with a pointer of its own interface.
    /// </summary>
    private const int SlotRelease = 2;
    private const int SlotGetUInt32 = 7;
    private const int SlotGetUInt64 = 8;
    private const int SlotGetGuid = 10;
    private const int SlotSetUInt32 = 21;
    private const int SlotSetGuid = 24;
    private const int SlotSetSampleTime = 36;
    private const int SlotConvertToContiguousBuffer = 41;
    private const int SlotAddBuffer = 42;
    private const int SlotLock = 3;
    private const int SlotUnlock = 4;
    private const int SlotGetCurrentLength = 5;
    private const int SlotSetCurrentLength = 6;
    private const int SlotGetOutputStreamInfo = 7;
    private const int SlotGetAttributes = 8;
    private const int SlotGetOutputAvailableType = 14;
    private const int SlotSetInputType = 15;
    private const int SlotSetOutputType = 16;
    private const int SlotProcessMessage = 23;
    private const int SlotProcessInput = 24;
    private const int SlotProcessOutput = 25;

    private static readonly Guid ClsidMsH264DecoderMft = new("62CE7E72-4C71-4d20-B15D-452831A87D9D");
    private static readonly Guid IidMfTransform = new("bf94c121-5b05-4e6f-8000-ba598961414d");
    private static readonly Guid MfMtMajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MfMtSubtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MfMtFrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MfMtDefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MfLowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid MfMediaTypeVideo = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid MfVideoFormatH264 = new("34363248-0000-0010-8000-00AA00389B71");
    private static readonly Guid MfVideoFormatNv12 = new("3231564E-0000-0010-8000-00AA00389B71");
    /// <summary>
    /// Process-wide, so MFStartup succeeds at most once. A failed start leaves _started false, and
    /// the next open tries again.
    /// </summary>
    private static readonly object StartupGate = new();
    private static bool _started;

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern unsafe int MFCreateMediaType(nint* mediaType);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern unsafe int MFCreateSample(nint* sample);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern unsafe int MFCreateMemoryBuffer(uint maxLength, nint* buffer);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoInitializeEx(nint reserved, uint coInit);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern unsafe int CoCreateInstance(
        Guid* clsid, nint outer, uint context, Guid* iid, nint* instance);

    private readonly Action<string>? _note;
    /// <summary>
    /// Zero whenever no session is open.
    /// </summary>
    private nint _transform;
    private uint _outputBufferSize;
    private bool _transformProvidesSamples;
    private int _width;
    private int _height;
    private int _stride;
    private byte[] _bgra = [];

    public MediaFoundationH264Decoder(CameraFrameSink sink, Action<string>? note) : base(sink, note)
    {
        _note = note;
    }

    public override string Name => "MediaFoundation";

    /// <summary>
    /// Returns false instead of throwing when any step fails. A transform that was created but
    /// could not be configured is released before returning.
    /// </summary>
    protected override unsafe bool TryOpenSession(byte[] sps, byte[] pps)
    {
        if (!EnsureStarted())
        {
            return false;
        }
        // A flag of 0 asks for the multithreaded apartment.
        CoInitializeEx(nint.Zero, 0);
        var clsid = ClsidMsH264DecoderMft;
        var iid = IidMfTransform;
        nint instance;
        // A context of 0x1 requests an in-process server.
        var hr = CoCreateInstance(&clsid, nint.Zero, 0x1, &iid, &instance);
        if (hr != SOk || instance == nint.Zero)
        {
            _note?.Invoke($"mediafoundation_create hr=0x{hr:X8}");
            return false;
        }
        _transform = instance;
        if (!TrySetLowLatency() || !TrySetInputType() || !TryNegotiateOutputType())
        {
            CloseSession();
            return false;
        }
        Call(_transform, SlotProcessMessage, MessageNotifyBeginStreaming, 0);
        Call(_transform, SlotProcessMessage, MessageNotifyStartOfStream, 0);
        return true;
    }

    /// <summary>
    /// Flushes before the release. Zeroing _transform makes a repeated call return early, which
    /// lets the failed-open path use this method too.
    /// </summary>
    protected override void CloseSession()
    {
        if (_transform == nint.Zero)
        {
            return;
        }
        Call(_transform, SlotProcessMessage, MessageCommandFlush, 0);
        Release(_transform);
        _transform = nint.Zero;
    }

    private static bool EnsureStarted()
    {
        lock (StartupGate)
        {
            if (!_started)
            {
                _started = MFStartup(MfVersion, 0) == SOk;
            }
            return _started;
        }
    }

    /// <summary>
    /// A COM object's first field points to its vtable, so this reads that table's entry at the
    /// given index. For example, index 2 is Release in the IUnknown order QueryInterface, AddRef,
    /// Release.
    /// </summary>
    private static unsafe nint Slot(nint instance, int slot)
    {
        return ((nint*)(*(nint*)instance))[slot];
    }

    /// <summary>
    /// Sequential layout keeps native field order, and nint gives Sample and Events pointer width
    /// on either bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct OutputDataBuffer
    {
        public uint StreamId;
        public nint Sample;
        public uint Status;
        public nint Events;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct OutputStreamInfo
    {
        public uint Flags;
        public uint Size;
        public uint Alignment;
    }
}
