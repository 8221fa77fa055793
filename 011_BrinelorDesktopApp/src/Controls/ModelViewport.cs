/*
 * Carries viewport event payloads: a frame event holding a required workspace snapshot and an
 * optional displayed triangle count, and a rotation guide event holding an axis and a localization
 * key. The tracker turns each rotation update into a guide key through the rotation snap mode
 * policy. It returns new event args only when the axis or key differs from what it last returned,
 * and otherwise returns null, so callers raise the event only on non-null results.
 */
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

public sealed class WorkspaceFrameEventArgs : EventArgs
{
    public WorkspaceFrameEventArgs(ModelWorkspaceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Snapshot = snapshot;
    }

    public ModelWorkspaceSnapshot Snapshot { get; }

    /// <summary>
    /// Null when no displayed triangle count is supplied; it can be set only through an object
    /// initializer.
    /// </summary>
    public long? DisplayTriangles { get; init; }
}

/// <summary>
/// 旋转指引的对外语义：当前旋转轴与描述吸附精度的本地化资源键。
/// </summary>
public sealed class WorkspaceRotationGuideEventArgs : EventArgs
{
    internal WorkspaceRotationGuideEventArgs(WorkspaceTransformAxis? axis, string? precisionResourceKey)
    {
        Axis = axis;
        PrecisionResourceKey = precisionResourceKey;
    }

    public WorkspaceTransformAxis? Axis { get; }
    // 本地化资源键；无指引时为 null。
    public string? PrecisionResourceKey { get; }
}

/// <summary>
/// 旋转指引事件去重：轴或精度资源键变化时才触发新事件，
/// 使"无变化不发事件"这条契约无需启动 ModelViewport 控件即可自动化验收。
/// </summary>
internal sealed class WorkspaceRotationGuideTracker
{
    private WorkspaceTransformAxis? _axis;
    private string? _precisionKey;

    /// <summary>
    /// Example: calling Update(X, 0.3) twice returns args on the first call and null on the second;
    /// a later Update(null) then returns args with both fields null, because the stored state was
    /// non-null.
    /// </summary>
    public WorkspaceRotationGuideEventArgs? Update(WorkspaceTransformAxis? axis, double? normalizedRadius = null)
    {
        string? precisionKey = null;
        if (axis is WorkspaceTransformAxis.X or WorkspaceTransformAxis.Y or WorkspaceTransformAxis.Z
            && normalizedRadius is { } raw && double.IsFinite(raw) && raw >= 0d)
        {
            var radius = raw;
            precisionKey = OrcaViewportInteractionPolicy.ResolveRotationSnapMode(radius) switch
            {
                OrcaRotationSnapMode.Coarse45Degrees => "Workspace.Guide.Rotate.Coarse",
                OrcaRotationSnapMode.Fine5Degrees => "Workspace.Guide.Rotate.Fine",
                _ => "Workspace.Guide.Rotate.Free"
            };
        }
        else
        {
            // 弃旋转/未知轴/无有效半径:一律折叠为「无指引」，保证取消/越界不会残留指引。
            axis = null;
        }

        // The tracker starts with both fields null, so a first call that collapses to no guide
        // produces no event at all.
        if (_axis == axis && _precisionKey == precisionKey)
        {
            return null;
        }

        _axis = axis;
        _precisionKey = precisionKey;
        return new WorkspaceRotationGuideEventArgs(axis, precisionKey);
    }
}
