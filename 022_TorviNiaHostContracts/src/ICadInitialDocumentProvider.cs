namespace TorviNia.HostContracts;

/// <summary>
/// Supplies the host-selected document model before the private mode starts.
/// </summary>
public interface ICadInitialDocumentProvider
{
    /// <summary>
    /// Returns the initial document once. Null means no startup content.
    /// </summary>
    CadInitialDocument? TakeInitialDocument();
}
