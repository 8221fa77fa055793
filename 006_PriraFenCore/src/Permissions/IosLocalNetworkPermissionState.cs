/*
 * Stores whether the local network permission was explicitly requested, through caller-supplied
 * read and write delegates under one fixed key, and uses that flag to gate startup probing.
 */
namespace PriraFen.Core.Permissions;

public sealed class IosLocalNetworkPermissionState
{
    private const string ExplicitRequestKey = "ios:local-network:explicitly-requested";
    private readonly Func<string, bool> readFlag;
    private readonly Action<string, bool> writeFlag;

    public IosLocalNetworkPermissionState(Func<string, bool> readFlag, Action<string, bool> writeFlag)
    {
        this.readFlag = readFlag;
        this.writeFlag = writeFlag;
    }

    public bool HasExplicitRequest => readFlag(ExplicitRequestKey);

    public void RecordExplicitRequest()
    {
        writeFlag(ExplicitRequestKey, true);
    }

    public bool CanProbeOnStartup(bool privacyConsentGranted, bool isVisitor)
    {
        // Probing requires consent, a non-visitor user and a recorded explicit request.
        return privacyConsentGranted && !isVisitor && HasExplicitRequest;
    }
}
