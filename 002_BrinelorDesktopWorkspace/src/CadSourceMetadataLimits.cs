/*
 * Shared constants: a metadata property key plus caps on item count and character length.
 */
namespace Brinelor.Desktop.Workspace;

public static class CadSourceMetadataLimits
{
    public const string PropertyKey = "cad.source.v1";
    public const int MaximumItems = 1000;
    public const int MaximumCharacters = 65_536;
}
