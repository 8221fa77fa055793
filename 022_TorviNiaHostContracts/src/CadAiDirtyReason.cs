namespace TorviNia.HostContracts;

/// <summary>
/// Describes why the current AI panel is neither clean nor a resumable
/// continuation of the existing durable conversation.
/// </summary>
public enum CadAiDirtyReason
{
    /// <summary>The panel can restore the durable settled continuation.</summary>
    None,

    /// <summary>
    /// A proposal has already been applied. The panel must first prepare a
    /// fresh durable conversation.
    /// </summary>
    Applied,

    /// <summary>An explicit new-project restart has superseded an interrupted continuation.</summary>
    NewProject,

    /// <summary>Parameters tracked by the existing continuation changed and require resolution.</summary>
    Parameters
}
