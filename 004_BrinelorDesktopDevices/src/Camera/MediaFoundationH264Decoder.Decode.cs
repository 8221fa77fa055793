namespace Brinelor.Desktop.Devices.Camera;

/// <summary>
/// The Media Foundation transform calls: stream setup, feeding Annex-B access units and draining
/// NV12 pictures, converted to BGRA for the sink. COM methods are reached through the vtable
/// slots declared in the other part of this class.
/// </summary>
internal sealed partial class MediaFoundationH264Decoder
{
    protected override unsafe bool TryDecode(IReadOnlyList<ReadOnlyMemory<byte>> nals, uint rtpTimestamp)
    {
        var annexB = H264AnnexB.ToAnnexB(nals);
        if (annexB.Length == 0) return true;
        if (!TryCreateSample((uint)annexB.Length, annexB, out var sample)) return false;
        try
        {
            // RTP video time runs at 90 kHz; Media Foundation counts 100-nanosecond units.
            ((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(sample, SlotSetSampleTime))(sample, rtpTimestamp * 10_000_000L / 90_000);
            var hr = ProcessInput(sample);
            if (hr == MfENotAccepting)
            {
                // The transform is full: take its pictures first, then offer the unit again.
                if (!Drain()) return false;
                hr = ProcessInput(sample);
            }
            if (hr != SOk)
            {
                _note?.Invoke($"mediafoundation_input hr=0x{hr:X8}");
                return false;
            }
        }
        finally
        {
            Release(sample);
        }
        return Drain();
    }

    private unsafe int ProcessInput(nint sample)
        => ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Slot(_transform, SlotProcessInput))(_transform, 0, sample, 0);

    /// <summary>Takes every picture the transform has ready; false on a failure.</summary>
    private unsafe bool Drain()
    {
        for (var loop = 0; loop < MaximumOutputLoops; loop++)
        {
            nint ownSample = nint.Zero;
            if (!_transformProvidesSamples && !TryCreateSample(Math.Max(_outputBufferSize, 1u), null, out ownSample)) return false;
            var output = new OutputDataBuffer { StreamId = 0, Sample = ownSample };
            uint status;
            var hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, OutputDataBuffer*, uint*, int>)Slot(_transform, SlotProcessOutput))(
                _transform, 0, 1, &output, &status);
            if (output.Events != nint.Zero) Release(output.Events);
            try
            {
                if (hr == MfENeedMoreInput) return true;
                if (hr == MfEStreamChange)
                {
                    if (!TryNegotiateOutputType()) return false;
                    continue;
                }
                if (hr != SOk || output.Sample == nint.Zero)
                {
                    _note?.Invoke($"mediafoundation_output hr=0x{hr:X8}");
                    return false;
                }
                if (!TryCopyPicture(output.Sample)) return false;
            }
            finally
            {
                if (output.Sample != nint.Zero) Release(output.Sample);
                else if (ownSample != nint.Zero) Release(ownSample);
            }
        }
        return true;
    }

    private unsafe bool TryCopyPicture(nint sample)
    {
        nint buffer;
        if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(sample, SlotConvertToContiguousBuffer))(sample, &buffer) != SOk || buffer == nint.Zero) return false;
        try
        {
            byte* data;
            uint maximum, current;
            if (((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Slot(buffer, SlotLock))(buffer, &data, &maximum, &current) != SOk) return false;
            try
            {
                var stride = _stride > 0 ? _stride : _width;
                var chromaRows = (_height + 1) / 2;
                // Decoders may pad the luma plane to an aligned height; the chroma plane then sits
                // at the end of the buffer.
                var chromaOffset = Math.Max(stride * _height, (int)current - stride * chromaRows);
                var size = _width * _height * 4;
                if (_bgra.Length != size) _bgra = new byte[size];
                Nv12ToBgra.Convert(new ReadOnlySpan<byte>(data, (int)current), _width, _height, stride, chromaOffset, _bgra);
            }
            finally
            {
                ((delegate* unmanaged[Stdcall]<nint, int>)Slot(buffer, SlotUnlock))(buffer);
            }
        }
        finally
        {
            Release(buffer);
        }
        ReportPictureOutput(_width, _height, _width * 4, _bgra);
        return true;
    }

    /// <summary>Creates a sample holding one memory buffer, filled from data when given.</summary>
    private unsafe bool TryCreateSample(uint capacity, byte[]? data, out nint sample)
    {
        sample = nint.Zero;
        nint created, buffer;
        if (MFCreateSample(&created) != SOk) return false;
        if (MFCreateMemoryBuffer(capacity, &buffer) != SOk)
        {
            Release(created);
            return false;
        }
        try
        {
            if (data is not null)
            {
                byte* target;
                uint maximum, current;
                if (((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Slot(buffer, SlotLock))(buffer, &target, &maximum, &current) != SOk)
                {
                    Release(created);
                    return false;
                }
                data.AsSpan().CopyTo(new Span<byte>(target, (int)maximum));
                ((delegate* unmanaged[Stdcall]<nint, int>)Slot(buffer, SlotUnlock))(buffer);
                ((delegate* unmanaged[Stdcall]<nint, uint, int>)Slot(buffer, SlotSetCurrentLength))(buffer, (uint)data.Length);
            }
            if (((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(created, SlotAddBuffer))(created, buffer) != SOk)
            {
                Release(created);
                return false;
            }
        }
        finally
        {
            Release(buffer);
        }
        sample = created;
        return true;
    }

    /// <summary>Low latency is a hint: a transform without attributes still decodes.</summary>
    private unsafe bool TrySetLowLatency()
    {
        nint attributes;
        if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(_transform, SlotGetAttributes))(_transform, &attributes) != SOk || attributes == nint.Zero)
        {
            _note?.Invoke("mediafoundation_no_attributes");
            return true;
        }
        try
        {
            var key = MfLowLatency;
            return ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Slot(attributes, SlotSetUInt32))(attributes, &key, 1) == SOk;
        }
        finally
        {
            Release(attributes);
        }
    }

    private unsafe bool TrySetInputType()
    {
        nint type;
        if (MFCreateMediaType(&type) != SOk) return false;
        try
        {
            var major = MfMtMajorType;
            var video = MfMediaTypeVideo;
            var subtype = MfMtSubtype;
            var h264 = MfVideoFormatH264;
            var setGuid = (delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(type, SlotSetGuid);
            if (setGuid(type, &major, &video) != SOk || setGuid(type, &subtype, &h264) != SOk) return false;
            var hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Slot(_transform, SlotSetInputType))(_transform, 0, type, 0);
            if (hr != SOk) _note?.Invoke($"mediafoundation_input_type hr=0x{hr:X8}");
            return hr == SOk;
        }
        finally
        {
            Release(type);
        }
    }

    /// <summary>Picks the transform's NV12 output and reads the picture size, stride and buffer size.</summary>
    private unsafe bool TryNegotiateOutputType()
    {
        for (uint index = 0; ; index++)
        {
            nint type;
            if (((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)Slot(_transform, SlotGetOutputAvailableType))(_transform, 0, index, &type) != SOk) break;
            try
            {
                var subtypeKey = MfMtSubtype;
                Guid subtype;
                if (((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(type, SlotGetGuid))(type, &subtypeKey, &subtype) != SOk || subtype != MfVideoFormatNv12) continue;
                if (((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Slot(_transform, SlotSetOutputType))(_transform, 0, type, 0) != SOk) return false;
                var sizeKey = MfMtFrameSize;
                ulong frameSize;
                if (((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)Slot(type, SlotGetUInt64))(type, &sizeKey, &frameSize) != SOk) return false;
                _width = (int)(frameSize >> 32);
                _height = (int)(frameSize & 0xFFFFFFFF);
                var strideKey = MfMtDefaultStride;
                uint stride;
                _stride = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Slot(type, SlotGetUInt32))(type, &strideKey, &stride) == SOk
                    ? Math.Abs(unchecked((int)stride))
                    : _width;
                OutputStreamInfo info;
                if (((delegate* unmanaged[Stdcall]<nint, uint, OutputStreamInfo*, int>)Slot(_transform, SlotGetOutputStreamInfo))(_transform, 0, &info) != SOk) return false;
                _outputBufferSize = info.Size;
                _transformProvidesSamples = (info.Flags & (OutputStreamProvidesSamples | OutputStreamCanProvideSamples)) != 0;
                return _width > 0 && _height > 0;
            }
            finally
            {
                Release(type);
            }
        }
        _note?.Invoke("mediafoundation_no_nv12_output");
        return false;
    }

    private static unsafe int Call(nint instance, int slot, uint value, nint parameter)
        => ((delegate* unmanaged[Stdcall]<nint, uint, nint, int>)Slot(instance, slot))(instance, value, parameter);

    private static unsafe void Release(nint instance)
    {
        if (instance != nint.Zero)
            ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(instance, SlotRelease))(instance);
    }
}
