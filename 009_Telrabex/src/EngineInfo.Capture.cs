using System;
using Telrabex.Vulkan;

// Frame capture goes through the RenderDoc in-application API, which is not part of this program:
// the capture calls stay without effect and frame capture reads as not available.
internal partial class EngineInfo
{
    // Address of RenderDoc's GetAPIVersion; it stays zero because RenderDoc is not loaded.
    private IntPtr _getProgramVersion;

    /// <summary>
    /// Connects to RenderDoc when it is loaded in the process; it is not, so <see cref="IsInitialized"/> stays false.
    /// </summary>
    public void Initialize(bool loadLibrary)
    {
        IsInitialized = _getProgramVersion != IntPtr.Zero;
    }

    public void StartCapturingFrame(Instance instance) => EnsureNotNull();

    public void StopCapturingFrame(Instance instance) => EnsureNotNull();

    public bool IsCapturingFrame() => false;
}
