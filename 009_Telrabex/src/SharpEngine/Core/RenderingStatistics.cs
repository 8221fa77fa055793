using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// RenderingStatistics collects the times and counts of one rendered frame of a SceneView (when SceneView.IsCollectingStatistics is true).
/// </summary>
public class RenderingStatistics
{
    private readonly Stopwatch _stopwatch = new Stopwatch();

    public long FrameNumber { get; private set; }

    public bool IsFrameActive { get; private set; }

    /// <summary>Milliseconds elapsed since StartNewFrame.</summary>
    public double ElapsedTimeInMs => _stopwatch.Elapsed.TotalMilliseconds;

    public double UpdateTimeMs { get; set; }
    public double PrepareRenderTimeMs { get; set; }
    public double CommandBuffersRecordingTimeMs { get; set; }
    public double CompleteRenderTimeMs { get; set; }
    public double WaitUntilRenderedTimeMs { get; set; }
    public double StagingUsageTimeMs { get; set; }
    public double FrameCopyTimeMs { get; set; }
    public double TotalRenderTimeMs { get; private set; }

    public int DrawCallsCount { get; private set; }
    public int DrawnIndicesCount { get; private set; }
    public int DrawnVerticesCount { get; private set; }
    public int VertexBuffersChangesCount { get; private set; }
    public int IndexBuffersChangesCount { get; private set; }
    public int DescriptorSetChangesCount { get; private set; }
    public int PushConstantsChangesCount { get; private set; }
    public int PipelineChangesCount { get; private set; }
    public int CommandBuffersRecordedCount { get; private set; }
    public int RenderingLayersRecreateCount { get; set; }
    public long UpdatedBuffersCount { get; private set; }
    public long UpdatedBuffersBytes { get; private set; }

    /// <summary>Other named values (for example "ApproxMemoryUsage").</summary>
    public Dictionary<string, double> Other { get; } = new Dictionary<string, double>();

    public void StartNewFrame(long frameNumber)
    {
        FrameNumber = frameNumber;

        UpdateTimeMs = PrepareRenderTimeMs = CommandBuffersRecordingTimeMs = CompleteRenderTimeMs = 0;
        WaitUntilRenderedTimeMs = StagingUsageTimeMs = FrameCopyTimeMs = TotalRenderTimeMs = 0;
        DrawCallsCount = DrawnIndicesCount = DrawnVerticesCount = VertexBuffersChangesCount = IndexBuffersChangesCount = 0;
        DescriptorSetChangesCount = PushConstantsChangesCount = PipelineChangesCount = CommandBuffersRecordedCount = RenderingLayersRecreateCount = 0;
        UpdatedBuffersCount = UpdatedBuffersBytes = 0;
        Other.Clear();

        IsFrameActive = true;
        _stopwatch.Restart();
    }

    public void EndFrame(RenderingContext? renderingContext)
    {
        _stopwatch.Stop();
        TotalRenderTimeMs = _stopwatch.Elapsed.TotalMilliseconds;
        IsFrameActive = false;
    }

    public void ReportDrawCalls(int drawCallsCount, int drawnIndicesCount, int drawnVerticesCount, int vertexBuffersChangesCount,
                                int indexBuffersChangesCount, int descriptorSetChangesCount, int pushConstantsChangesCount)
    {
        DrawCallsCount += drawCallsCount;
        DrawnIndicesCount += drawnIndicesCount;
        DrawnVerticesCount += drawnVerticesCount;
        VertexBuffersChangesCount += vertexBuffersChangesCount;
        IndexBuffersChangesCount += indexBuffersChangesCount;
        DescriptorSetChangesCount += descriptorSetChangesCount;
        PushConstantsChangesCount += pushConstantsChangesCount;
    }

    public void ReportPipelineChanges(int pipelineChangesCount) => PipelineChangesCount += pipelineChangesCount;

    public void ReportCommandBuffersRecorded() => CommandBuffersRecordedCount++;

    public void ReportUpdatedBuffers(long buffersCount, long buffersBytes)
    {
        UpdatedBuffersCount += buffersCount;
        UpdatedBuffersBytes += buffersBytes;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append($"Frame {FrameNumber}: total {TotalRenderTimeMs:0.00} ms (update {UpdateTimeMs:0.00}, prepare {PrepareRenderTimeMs:0.00}, record {CommandBuffersRecordingTimeMs:0.00}, complete {CompleteRenderTimeMs:0.00}, wait {WaitUntilRenderedTimeMs:0.00}, staging {StagingUsageTimeMs:0.00}, copy {FrameCopyTimeMs:0.00} ms)");
        sb.Append($"; draw calls {DrawCallsCount}, indices {DrawnIndicesCount}, vertices {DrawnVerticesCount}, pipeline changes {PipelineChangesCount}, descriptor set changes {DescriptorSetChangesCount}, layers recreated {RenderingLayersRecreateCount}");
        foreach (var item in Other)
            sb.Append($"; {item.Key}: {item.Value}");
        return sb.ToString();
    }
}
