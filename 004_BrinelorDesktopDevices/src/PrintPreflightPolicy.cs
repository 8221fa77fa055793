namespace Brinelor.Desktop.Devices;

/// <summary>Whether this preflight is compatible with straight printing or requires separate review before Flash.</summary>
public enum PrintPreflightPolicy
{
    /// <summary>
    /// Strict is for straight printing. The other value needs separate review before Flash.
    /// </summary>
    Strict,
    UserSelectedExternalGCode
}
