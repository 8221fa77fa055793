// Written from its caller (ModelWorkspacePreviewControl.SoftwareFrame.cs: the published frame takes the current
// version into _softwareErrorAppearanceVersion, which keys the frame and its error shading).
using System.Threading;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// App-wide version of how workspace errors (out-of-volume and overlap highlights) are drawn. Each
/// change of that look advances it; a preview keys its error shading on the version, so a change
/// redraws the errors, and a preview that takes the current version after a frame stays in step with
/// changes made elsewhere. The version only grows, so a key never meets an older look's version again.
/// </summary>
internal static class AppErrorAppearanceService
{
    private static long s_version;

    public static long CurrentVersion => Interlocked.Read(ref s_version);

    /// <summary>Advances the version for a change of the error look and returns the new version.</summary>
    public static long Advance() => Interlocked.Increment(ref s_version);
}
