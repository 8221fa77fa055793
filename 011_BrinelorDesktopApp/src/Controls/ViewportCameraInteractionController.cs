/*
 * Tracks one pointer camera gesture and turns pointer and wheel input into camera values. Begin
 * records the action and the start point. Update stays silent until the pointer passes the drag
 * threshold; after that it reports the total delta from the start and the incremental delta since
 * the last report, and flags the first report. Complete or Cancel clears the state. The static
 * helpers map drag distance to rotation degrees, wheel steps to clamped zoom or camera distance,
 * and screen deltas onto the build plane, and they never touch instance state.
 */
using Avalonia;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Controls;

internal readonly record struct ViewportCameraGestureUpdate(
    OrcaViewportCameraAction Action,
    Vector TotalDelta,
    Vector IncrementalDelta,
    bool DragStarted);

internal readonly record struct ViewportCameraOrientation(
    double Heading,
    double Attitude);

internal sealed class ViewportCameraInteractionController
{
    // 保持与旧 ModelViewport 的公开相机范围一致，避免重构改变缩放语义。
    public const double MinimumZoom = 0.35d;
    public const double MaximumZoom = 5.0d;

    private Point _startPosition;
    private Point _lastPosition;

    public OrcaViewportCameraAction Action { get; private set; }

    public bool IsActive => Action != OrcaViewportCameraAction.None;

    // 在拖动阈值确认前鼠标按下仍属于候选点击，不能提前旋转或平移相机。
    public bool IsDragging { get; private set; }

    /// <summary>
    /// Begin must be called before Update. A None action is rejected, so IsActive stays true for
    /// the whole gesture. Calling Begin again discards any earlier gesture.
    /// </summary>
    public void Begin(OrcaViewportCameraAction action, Point position)
    {
        if (action == OrcaViewportCameraAction.None)
        {
            throw new ArgumentOutOfRangeException(nameof(action), action, "相机手势必须指定旋转或平移动作。");
        }
        Action = action;
        _startPosition = position;
        _lastPosition = position;
        IsDragging = false;
    }

    public ViewportCameraGestureUpdate? Update(Point position)
    {
        if (!IsActive)
        {
            return null;
        }
        // The total delta is measured from the start point even on the first report after the
        // threshold, so movement made before the threshold is not lost.
        var totalDelta = (Vector)(position - _startPosition);
        var dragStarted = false;
        if (!IsDragging)
        {
            if (!OrcaViewportInteractionPolicy.HasExceededDragThreshold(
                    _startPosition.X,
                    _startPosition.Y,
                    position.X,
                    position.Y))
            {
                return null;
            }
            IsDragging = true;
            dragStarted = true;
        }
        // Before dragging starts, _lastPosition still equals the start point, so the first
        // incremental delta equals the total delta.
        var incrementalDelta = (Vector)(position - _lastPosition);
        _lastPosition = position;
        return new ViewportCameraGestureUpdate(Action, totalDelta, incrementalDelta, dragStarted);
    }

    // 即使手势详情刷新失败也必须释放捕获，避免 Viewport 持续劫持后续输入。
    public bool Complete()
    {
        // The return value reports whether a real drag happened, which lets the caller tell a
        // click from a drag after release.
        var wasDragging = IsDragging;
        Reset();
        return wasDragging;
    }

    public void Cancel()
    {
        Reset();
    }

    // 纯方法只负责把已知状态的拖动量转换成相机命令；自动化可直接调用它们，
    // 不需要把私有状态字段或内部控制器类型暴露给测试。

    public static double CalculateRotationDegrees(double pointerDelta, double viewportLength)
    {
        const double rotationSweepDegrees = 270d;
        // A pointer move across the full viewport length turns the camera 270 degrees, so 200 px
        // on an 800 px viewport gives 67.5 degrees. Lengths below 1 are treated as 1, which avoids
        // division by zero.
        return pointerDelta * rotationSweepDegrees / Math.Max(1d, viewportLength);
    }

    public static ViewportCameraOrientation CalculateOrientation(
        double startHeading,
        double startAttitude,
        Vector totalDelta,
        double viewportWidth,
        double viewportHeight)
    {
        // Orientation is recomputed from the gesture's start values plus the total delta rather
        // than accumulated step by step, and the heading is wrapped into (-180, 180].
        var heading = NormalizeHeading(startHeading + CalculateRotationDegrees(totalDelta.X, viewportWidth));
        var attitude = PreviewViewCubeMath.ClampInteractiveAttitude(
            (float)(startAttitude + CalculateRotationDegrees(totalDelta.Y, viewportHeight)));
        return new ViewportCameraOrientation(heading, attitude);
    }

    public static double CalculateZoomMultiplier(double wheelDelta) =>
        Math.Pow(1.05d, wheelDelta);

    public static double CalculateDistanceMultiplier(double wheelDelta) =>
        1d / CalculateZoomMultiplier(wheelDelta);

    public static double CalculateZoom(double currentZoom, double wheelDelta) =>
        Math.Clamp(currentZoom * CalculateZoomMultiplier(wheelDelta), MinimumZoom, MaximumZoom);

    public static double CalculateZoomFromCameraDistance(double fitDistance, double cameraDistance) =>
        Math.Clamp(Math.Max(0.0001d, fitDistance) / Math.Max(0.0001d, cameraDistance), MinimumZoom, MaximumZoom);

    public static double CalculateCameraDistance(double fitDistance, double zoom) =>
        Math.Max(0.0001d, fitDistance) / Math.Clamp(zoom, MinimumZoom, MaximumZoom);

    public static double CalculateVerticalWorldUnitsPerPixel(
        double buildHeight,
        double viewportHeight,
        double zoom) =>
        Math.Max(0.0001d, buildHeight) / Math.Max(1d, viewportHeight) / Math.Clamp(zoom, MinimumZoom, MaximumZoom);

    public static (double U, double V) ScreenDeltaToBuildPlane(
        Vector screenDelta,
        Vector xAxisScreen,
        Vector yAxisScreen)
    {
        // Solves screenDelta = U·xAxisScreen + V·yAxisScreen with Cramer's rule. A near-zero
        // determinant means the projected axes are almost parallel, so (0, 0) is returned instead
        // of a huge value.
        var determinant = xAxisScreen.X * yAxisScreen.Y - yAxisScreen.X * xAxisScreen.Y;
        if (Math.Abs(determinant) < 0.0001d)
        {
            return (0d, 0d);
        }
        return (
            (screenDelta.X * yAxisScreen.Y - yAxisScreen.X * screenDelta.Y) / determinant,
            (xAxisScreen.X * screenDelta.Y - screenDelta.X * xAxisScreen.Y) / determinant);
    }

    public static double NormalizeHeading(double heading)
    {
        // C# % keeps the dividend's sign, so the remainder lies in (-360, 360) and one adjustment
        // brings it into (-180, 180]. For example, 540 gives 180, -190 gives 170, and -180 gives
        // 180.
        var normalized = heading % 360d;
        if (normalized <= -180d)
        {
            normalized += 360d;
        }
        else if (normalized > 180d)
        {
            normalized -= 360d;
        }
        return normalized;
    }
    private void Reset()
    {
        Action = OrcaViewportCameraAction.None;
        IsDragging = false;
        _startPosition = default;
        _lastPosition = default;
    }
}
