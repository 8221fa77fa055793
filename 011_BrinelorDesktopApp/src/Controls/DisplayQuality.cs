namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Display quality tier of a preview. The file is added: the preview controls compare their
/// quality state with these values (Normal is the full tier; Reduced caps the model display budget
/// at 100,000 triangles; Interactive drops super- and multisampling; Professional renders without
/// supersampling and multisampling; Fast builds software geometry at 100,000 triangles; Draft
/// rasterizes the software frame at draft resolution).
/// </summary>
internal enum DisplayQualityTier
{
    Normal,
    Reduced,
    Interactive,
    Professional,
    Fast,
    Draft
}

/// <summary>
/// Adaptive display quality of the GPU previews. The class is added: the model and G-code controls
/// feed it each frame's render time and ask for an idle trial; a changed tier makes them rebuild
/// the scene. A frame slower than 50 ms (under 20 fps) or memory pressure lowers the tier: during
/// interaction to Interactive (no super- or multisampling), else Normal/Interactive to Professional
/// (no sampling) and then to Reduced (triangle cap). Interactive returns to Normal once the
/// interaction ends; after 3 s without pressure or interaction an idle trial restores Normal.
/// </summary>
internal sealed class AdaptiveDisplayQuality
{
    private const double SlowFrameMilliseconds = 50d;
    private static readonly TimeSpan IdleTrialDelay = TimeSpan.FromSeconds(3);
    private TimeSpan _changedAt;

    public DisplayQualityTier Tier { get; private set; } = DisplayQualityTier.Normal;

    /// <summary>Returns true when the tier changed. A frame marked by pointerPressed is not measured.</summary>
    public bool Observe(double renderMilliseconds, bool memoryPressure, TimeSpan now, bool interactionActive, bool pointerPressed)
    {
        if (pointerPressed)
            return false;
        if (!memoryPressure && renderMilliseconds < SlowFrameMilliseconds)
            return Tier == DisplayQualityTier.Interactive && !interactionActive && SetTier(DisplayQualityTier.Normal, now);
        return SetTier(Tier switch
        {
            DisplayQualityTier.Normal when interactionActive && !memoryPressure => DisplayQualityTier.Interactive,
            DisplayQualityTier.Normal or DisplayQualityTier.Interactive => DisplayQualityTier.Professional,
            _ => DisplayQualityTier.Reduced
        }, now);
    }

    /// <summary>Returns true when an idle trial put the tier back to Normal.</summary>
    public bool EvaluateIdle(bool memoryPressure, bool interactionActive, TimeSpan now) =>
        Tier != DisplayQualityTier.Normal && !memoryPressure && !interactionActive &&
        now - _changedAt >= IdleTrialDelay && SetTier(DisplayQualityTier.Normal, now);

    private bool SetTier(DisplayQualityTier tier, TimeSpan now)
    {
        if (Tier == tier)
            return false;
        Tier = tier;
        _changedAt = now;
        return true;
    }
}

/// <summary>Triangle budget of a software geometry build.</summary>
internal readonly record struct SoftwareQualityBudget(int MaximumTriangles);

/// <summary>
/// Display quality of the software preview. The class is added: the software control builds its
/// geometry with Budget and compares the built tier with Tier. A retryable geometry failure lowers
/// Normal to Fast (100,000 instead of 300,000 triangles, as BuildSoftwareGeometry's fallback uses);
/// a raster frame taking 100 ms or more switches to Draft resolution, and a Draft frame under 25 ms
/// returns to Normal.
/// </summary>
internal sealed class SoftwareDisplayQuality
{
    private const double SlowFrameMilliseconds = 100d;
    private const double FastFrameMilliseconds = 25d;

    public DisplayQualityTier Tier { get; private set; } = DisplayQualityTier.Normal;

    public SoftwareQualityBudget Budget => new(Tier == DisplayQualityTier.Fast ? 100_000 : 300_000);

    /// <summary>A successful build keeps the tier: the budget that worked stays in use.</summary>
    public void ReportSucceeded()
    {
    }

    public void ReportFailure(bool retryable)
    {
        if (retryable && Tier == DisplayQualityTier.Normal)
            Tier = DisplayQualityTier.Fast;
    }

    public void RecordWork(double milliseconds)
    {
        if (Tier == DisplayQualityTier.Normal && milliseconds >= SlowFrameMilliseconds)
            Tier = DisplayQualityTier.Draft;
        else if (Tier == DisplayQualityTier.Draft && milliseconds < FastFrameMilliseconds)
            Tier = DisplayQualityTier.Normal;
    }
}
