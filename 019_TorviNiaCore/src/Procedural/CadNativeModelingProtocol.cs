namespace TorviNia.Core.Procedural;

/// <summary>
/// Wire/contract identifiers for native CAD modeling (cad-sidecar-contract-v1 config + CapabilityVersion "native-modeling-v1").
/// </summary>
public static class CadNativeModelingProtocol
{
    /// <summary>
    /// Feature and timeline compatibility is governed by this value; the operation and B-rep
    /// capability strings are separate identifiers, so changing one does not change the others.
    /// </summary>
    public const string Version = "native-modeling-v1";
    /// <summary>
    /// Named CapabilityVersion but holds the operations string, not the summary's
    /// "native-modeling-v1"; the values here are the wire contract.
    /// </summary>
    public const string CapabilityVersion = "cad-operations-v1";
    /// <summary>
    /// Additive B-rep execution capability. Feature/timeline compatibility remains governed by Version.
    /// </summary>
    public const string BrepCapabilityVersion = "cad-brep-v1";
}

/// <summary>Mirror of the sidecar SessionScope* wire strings. Identity here is the wire string.</summary>
public enum CadNativeScope
{
    /// <summary>
    /// Identity is the wire string, so renaming a member changes what is sent; member order carries
    /// no meaning.
    /// </summary>
    Create,
    Selection,
    Document,
}

/// <summary>Mirror of the sidecar SessionTimingMode* wire strings.</summary>
public enum CadNativeTimingMode
{
    /// <summary>
    /// Explicit values start at 1, so a default zero value matches no named mode.
    /// </summary>
    Continuous = 1,
    Active = 2,
}

/// <summary>Mirror of the sidecar CadParameterUnit* wire strings.</summary>
public enum CadParameterUnit
{
    Scalar,
    Length,
    Angle,
    Count,
}
