/*
 * Holds one suppression flag: Activate sets it once, End may clear it, and Prepare or Release
 * clear it unconditionally.
 */
namespace Brinelor.Desktop.App.ViewModels;

internal sealed class TransientWorkspaceErrorSuppressionState
{
    public bool IsSuppressed { get; private set; }

    public void Prepare()
    {
        IsSuppressed = false;
    }

    public bool Activate()
    {
        if (IsSuppressed)
            return false;

        IsSuppressed = true;
        return true;
    }

    public bool End(bool waitForFormalSnapshot)
    {
        // Forces a rebuild only if suppression was on and no snapshot is awaited.
        bool shouldForceRebuild = IsSuppressed && !waitForFormalSnapshot;
        if (!waitForFormalSnapshot)
            IsSuppressed = false;
        return shouldForceRebuild;
    }

    public void Release()
    {
        IsSuppressed = false;
    }
}
