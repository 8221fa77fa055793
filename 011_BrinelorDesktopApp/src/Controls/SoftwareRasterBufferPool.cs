/*
 * Hands render workers a set of depth buffers for one frame size and worker count, reallocating
 * workers + 1 of them whenever any of those changes. Buffers 0 and 1 alternate as the frame worker
 * 0 fills, and every other worker gets a buffer of its own. MarkPublished records which of the
 * pair is shown, so the next call to Next returns the other; both calls hold the same lock.
 */
using System.Collections.Concurrent;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Owns two frames; workers fill the unpublished one.</summary>
internal sealed class SoftwareRasterBufferPool
{
    private readonly object _gate = new();
    private int _width;
    private int _height;
    private int _workers;
    private SoftwareTriangleDepthBuffer[] _buffers = [];
    private SoftwareTriangleDepthBuffer? _published;

    internal SoftwareTriangleDepthBuffer[] Next(int workers, int width, int height)
    {
        if (workers < 1 || width < 1 || height < 1) throw new ArgumentOutOfRangeException(nameof(workers));
        lock (_gate)
        {
            if (workers != _workers || width != _width || height != _height)
            {
                new ModelLoadPolicy(null).EnsureAvailable(
                    checked((long)(workers + 1) * width * height * 12L), 0L);
                _buffers = Enumerable.Range(0, workers + 1)
                    .Select(_ => new SoftwareTriangleDepthBuffer()).ToArray();
                (_workers, _width, _height) = (workers, width, height);
            }
            var result = new SoftwareTriangleDepthBuffer[workers];
            // Example: with _published being _buffers[0] and three workers, the result is
            // _buffers[1], _buffers[2], _buffers[3].
            result[0] = ReferenceEquals(_published, _buffers[0]) ? _buffers[1] : _buffers[0];
            for (var worker = 1; worker < workers; worker++) result[worker] = _buffers[worker + 1];
            return result;
        }
    }

    internal void MarkPublished(SoftwareTriangleDepthBuffer buffer)
    {
        lock (_gate)
        {
            if (_buffers.Length < 2 || (!ReferenceEquals(buffer, _buffers[0]) &&
                                        !ReferenceEquals(buffer, _buffers[1])))
                throw new ArgumentException("Frame does not belong to this buffer pool.", nameof(buffer));
            _published = buffer;
        }
    }
}
