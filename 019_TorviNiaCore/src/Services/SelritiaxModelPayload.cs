using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

/// <summary>
/// Metadata, DesignData and Assembly default to null, so callers can construct the record without
/// them.
/// </summary>
internal sealed record SelritiaxModelV1(int Version, SelritiaxDocumentV1 Document, CadProjectAuthoringContext AuthoringContext,
    CadProceduralState? Procedural, CadProjectBusinessMetadata? Metadata = null, CadDesignArchiveData? DesignData = null, CadAssembly? Assembly = null)
{
    /// <summary>
    /// Redeclaring the positional Assembly property replaces the generated one, so this attribute
    /// applies: System.Text.Json leaves Assembly out of the written JSON when it is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public CadAssembly? Assembly { get; init; } = Assembly;
}

/// <summary>
/// OutputBindings maps string keys to Guid values.
/// </summary>
internal sealed record SelritiaxProceduralV1(CadProceduralProgram Program, CadDocument BaseDocument, CadFeatureCache[] Caches,
    Dictionary<string, System.Guid> OutputBindings, string ResultFingerprint, int CacheFingerprintVersion, string EnvironmentFingerprint,
    CadProceduralPresentationState Presentation, CadDirectObjectEdit[] DirectEdits);

/// <summary>
/// ParentGroupId is nullable, so a group need not reference a parent group.
/// </summary>
internal sealed record SelritiaxGroupV1(System.Guid Id, string Name, System.Guid[] MemberObjectIds, bool IsLocked, System.Guid? ParentGroupId, bool IsBooleanDisabled);
