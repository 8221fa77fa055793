namespace PriraFen.Core.Layout;

/// <summary>
/// Keeps an explicit media-orientation request authoritative until the
/// sensor has reported the requested orientation and then moved away from it.
/// </summary>
public sealed class ManualRotationHandoff
{
    private bool? _targetLandscape;
    /// <summary>
    /// This flag is set once the sensor has matched the target. Only after that can moving away
    /// from it release the manual request.
    /// </summary>
    private bool _aligned;

    /// <summary>
    /// Starts ownership for the requested orientation.
    /// </summary>
    public void Begin(bool targetLandscape, bool? physicalLandscape)
    {
        _targetLandscape = targetLandscape;
        // Holding the device in the target orientation already counts as aligned, so the next
        // differing reading releases control.
        _aligned = physicalLandscape == targetLandscape;
    }

    /// <summary>
    /// Observes one sensor reading and reports whether sensor policy may resume.
    /// Unknown readings never align ownership nor allow reclamation.
    /// </summary>
    public bool Observe(bool? physicalLandscape)
    {
        var target = _targetLandscape;
        // Without an active request, or with an unknown reading, the manual orientation stays in
        // force.
        if (target is null || physicalLandscape is not { } physical)
            return false;
        if (physical == target)
        {
            _aligned = true;
            return false;
        }
        if (!_aligned) return false;
        // Clearing here means later readings return false until Begin is called again.
        Reset();
        return true;
    }

    public void Reset()
    {
        _targetLandscape = null;
        _aligned = false;
    }
}
