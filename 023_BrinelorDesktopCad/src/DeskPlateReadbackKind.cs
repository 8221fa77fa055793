namespace Brinelor.Desktop.Cad;

/// <summary>The outcome of reading a desk plate's QR code back from its data or its mesh.</summary>
public enum DeskPlateReadbackKind
{
    Unknown,
    Passed,
    DecodeFailed,
    ContentMismatch,
    NoCode,
    MissingMember,
    ModuleMismatch,
    MeshMismatch,
    MeshPassed,
}
