/*
 * Holds a procedural program's serialized form; OutputOwnership defaults to null and, when null,
 * is omitted from written JSON rather than written as null.
 */
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.Cad;

internal sealed record DesktopProgramV1(
    Guid Id,
    int Version,
    int Seed,
    CadParameterDefinition[] Parameters,
    Dictionary<string,double> Values,
    CadFeatureNode[] Nodes,
    CadProceduralInputAsset[] Inputs,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    CadNativeOutputOwner[]? OutputOwnership=null);
