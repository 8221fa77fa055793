namespace Brinelor.Desktop.Devices.Camera;

/// <summary>
/// Drives a platform's native H.264 session from successive RTP access units:
/// it tracks parameter sets, reopens the session when they change, and asks the
/// caller to resynchronise at a key frame when decoding collapses. Platform
/// backends supply session creation, per-access-unit decoding, and teardown.
/// </summary>
public abstract class H264DecoderBase : IH264VideoDecoder, IDisposable
{
    // A session that has produced no picture for this many submitted frames
    // is restarted at the next key frame.
    protected const int StallFrames = 45;

    private readonly Action<string>? _note;
    private byte[]? _sps;
    private byte[]? _pps;
    private bool _sessionOpen;
    /// <summary>
    /// Volatile because ReportAsynchronousFailure sets it from platform callback threads outside
    /// the lock.
    /// </summary>
    private volatile bool _resync;
    private bool _disposed;
    /// <summary>
    /// Accessed with Volatile and Interlocked because ReportPictureOutput resets it from outside
    /// the lock.
    /// </summary>
    private int _framesWithoutOutput;
    private int _resyncCount;
    private readonly object _gate = new();

    protected H264DecoderBase(CameraFrameSink sink, Action<string>? note)
    {
        Sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _note = note;
    }

    /// <summary>The caller's 32-bit BGRA picture callback.</summary>
    protected CameraFrameSink Sink { get; }

    public abstract string Name { get; }

    public void Decode(byte[] annexB, uint rtpTimestamp)
    {
        ArgumentNullException.ThrowIfNull(annexB);

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Units view annexB, so SPS and PPS are copied with ToArray before being stored past
            // this call.
            var units = H264AnnexB.SplitNalUnits(annexB);
            bool hasIdr = false;

            bool parameterSetsChanged = false;
            foreach (var nal in units)
            {
                switch (H264AnnexB.NalType(nal.Span))
                {
                    case H264AnnexB.NalSps:
                        // An unchanged SPS means the encoder is re-stating its
                        // parameter sets, not that it started renegotiating;
                        // only a change counts.
                        parameterSetsChanged |= _sps is null || !nal.Span.SequenceEqual(_sps);
                        _sps = nal.ToArray();
                        break;
                    case H264AnnexB.NalPps:
                        parameterSetsChanged |= _pps is null || !nal.Span.SequenceEqual(_pps);
                        _pps = nal.ToArray();
                        break;
                    case H264AnnexB.NalIdr:
                        hasIdr = true;
                        break;
                }
            }

            // Strictly greater than: the resync is armed on the 46th picture-bearing frame with no
            // output since the session opened.
            if (Volatile.Read(ref _framesWithoutOutput) > StallFrames)
            {
                // Too many frames without a picture: resynchronise at the
                // next key frame.
                _resync = true;
            }

            // A mid-stream parameter set invalidates the live format and forces
            // a controlled restart at the next key frame rather than letting the
            // decoder fault opaquely on a picture it can no longer size.
            if (_resync || (parameterSetsChanged && _sessionOpen))
            {
                // Both the stall path and the parameter-change path wait here, so a resync request
                // persists across non-key frames until an IDR arrives.
                if (!hasIdr || _sps is null || _pps is null)
                {
                    // Nothing decodable in this unit: keep the broken session
                    // so late pictures from the stall may still complete,
                    // rather than tearing it down now and wedging the stream.
                    // It is torn down together with its successor, at the
                    // next key frame that can actually open one.
                    _resync = true;
                    return;
                }

                if (_resync)
                {
                    _resyncCount++;
                    _note?.Invoke($"decoder_resync count={_resyncCount} framesWithoutPicture={Volatile.Read(ref _framesWithoutOutput)}");
                }

                CloseSessionCore();
                // Cleared only after the old session closes; if the reopen below fails, it is set
                // again so the next key frame retries.
                _resync = false;
            }

            if (!_sessionOpen)
            {
                if (!hasIdr || _sps is null || _pps is null)
                {
                    return;
                }

                if (!TryOpenSession(_sps, _pps))
                {
                    _resync = true;
                    return;
                }

                _sessionOpen = true;
                // A fresh session starts its stall count from zero, so the previous session's
                // count cannot trigger an immediate resync.
                Volatile.Write(ref _framesWithoutOutput, 0);
            }

            // Only units that are not parameter sets or delimiters count as pictures, so a lone
            // SPS and PPS do not advance the stall counter.
            bool hasPicture = units.Any(nal =>
            {
                int type = H264AnnexB.NalType(nal.Span);
                return type is not (H264AnnexB.NalSps or H264AnnexB.NalPps or H264AnnexB.NalAud);
            });

            if (!hasPicture)
            {
                return;
            }

            // Counted before submission, because an asynchronous decoder may report the picture,
            // and reset the counter, before TryDecode returns.
            Interlocked.Increment(ref _framesWithoutOutput);
            if (!TryDecode(units, rtpTimestamp))
            {
                _resync = true;
            }
        }
    }

    /// <summary>
    /// Opens a native session from the supplied SPS and PPS, returning false
    /// when the platform rejects them; the next key frame then retries.
    /// </summary>
    protected abstract bool TryOpenSession(byte[] sps, byte[] pps);

    /// <summary>
    /// Submits one access unit for decoding, returning false when the platform
    /// rejects it, which requests a controlled resync at the next key frame.
    /// </summary>
    protected abstract bool TryDecode(IReadOnlyList<ReadOnlyMemory<byte>> nals, uint rtpTimestamp);

    /// <summary>Releases the native session without disposing the decoder.</summary>
    protected abstract void CloseSession();

    /// <summary>
    /// Records that the platform delivered a decoded picture, clearing the
    /// stall counter and forwarding the BGRA frame.
    /// </summary>
    protected void ReportPictureOutput(int width, int height, int stride, ReadOnlySpan<byte> bgra)
    {
        // Runs on the platform's output thread without the lock, so the sink must tolerate being
        // called while Decode is still running.
        Volatile.Write(ref _framesWithoutOutput, 0);
        Sink(width, height, stride, bgra);
    }

    /// <summary>
    /// Asks the next access unit to resynchronise, used when the platform
    /// reports an asynchronous decode failure.
    /// </summary>
    protected void ReportAsynchronousFailure() => _resync = true;

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Set first so any later Decode call returns at once and never reopens a session after
            // resources are released.
            _disposed = true;
            CloseSessionCore();
            ReleaseResources();
        }
    }

    /// <summary>Releases resources owned beyond the decoding session itself.</summary>
    protected virtual void ReleaseResources()
    {
    }

    private void CloseSessionCore()
    {
        // Guarded so CloseSession is called only for a session that opened, and never twice for
        // the same session.
        if (_sessionOpen)
        {
            CloseSession();
        }

        _sessionOpen = false;
    }
}
