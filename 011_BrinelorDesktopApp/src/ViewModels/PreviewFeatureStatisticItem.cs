/*
 * Wraps one feature kind's preview statistics (name, motion time, path text and color) as a
 * read-only legend entry. It adds a visibility toggle that reports each change, together with the
 * feature kind, to an optional callback so the owner can show or hide that kind.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>预览统计图例项，同时承载该移动类型的显示开关。</summary>
public sealed class PreviewFeatureStatisticItem : ObservableObject
{
    private readonly Action<GCodeFeatureKind, bool>? _visibilityChanged;
    private bool _isVisible = true;

    public PreviewFeatureStatisticItem(
        GCodeFeatureKind feature,
        string name,
        string motionTimeText,
        string pathText,
        string colorHex,
        Action<GCodeFeatureKind, bool>? visibilityChanged = null)
    {
        Feature = feature;
        Name = name;
        MotionTimeText = motionTimeText;
        PathText = pathText;
        ColorHex = colorHex;
        _visibilityChanged = visibilityChanged;
    }

    public GCodeFeatureKind Feature { get; }
    public string Name { get; }
    public string MotionTimeText { get; }
    public string PathText { get; }
    public string ColorHex { get; }
    public string AutomationId => $"PreviewFeatureVisibility_{Feature}";

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // SetProperty returns false when the value is unchanged, so the callback fires only on
            // real toggles.
            if (SetProperty(ref _isVisible, value))
                _visibilityChanged?.Invoke(Feature, value);
        }
    }
}
