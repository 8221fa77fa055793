/*
 * Pairs a role's mesh with its signature and transform; ItemId and MemberVersion default to null.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

public sealed record SplitCollarOutputSource(
    string Role,
    CadMeshData Mesh,
    string Signature,
    SplitCollarOutputTransform Transform,
    Guid? ItemId = null,
    int? MemberVersion = null);
