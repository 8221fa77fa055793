/*
 * Turns a validated project snapshot and a prepared procedural state into canonical design-DSL
 * bytes. Checks run first: the prepared base document must match one rebuilt from the baseline,
 * the program and presentation may not replace the baseline's, and node, parameter and operation
 * counts must stay within limits. A fresh procedural state with empty caches is then put into the
 * contract snapshot, serialized as the DSL body, and parsed back with ReadDraft before the bytes
 * are returned. BaseIdentity gives the hash used to compare base documents.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Ai;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Services;

namespace TorviNia.Core.Procedural;

public static class CadEnhancedDslCompiler
{
    public static byte[] WriteDraft(CadProjectSnapshot validatedBaseline, CadProceduralState preparedState)
    {
        ArgumentNullException.ThrowIfNull(validatedBaseline);
        ArgumentNullException.ThrowIfNull(preparedState);
        var snapshot = CadProjectV6Contract.FromDomain(validatedBaseline, false);
        var old = validatedBaseline.Document.Procedural;
        var preparedBase = CadEnhancedExecution.PrepareItemBase(validatedBaseline.Document, preparedState.Program);
        // The prepared base must carry no procedural state and hash the same as the base rebuilt
        // here from the baseline, so a state prepared against another document is rejected.
        if (preparedState.BaseDocument is null || preparedState.BaseDocument.Procedural is not null ||
            BaseIdentity(preparedState.BaseDocument) != BaseIdentity(preparedBase))
            throw new InvalidDataException("BASELINE_MISMATCH: prepared procedural base");
        // A read-only or program-less state is refused, and when the baseline already has
        // procedural state the program id must stay the same, so existing source cannot be swapped
        // out.
        if (preparedState.ReadOnlyReason is not null || preparedState.Program is null ||
            old is not null && old.Program.Id != preparedState.Program.Id)
            throw new InvalidDataException("SOURCE_REPLACEMENT_FORBIDDEN");
        if (string.IsNullOrWhiteSpace(preparedState.EnvironmentFingerprint) || preparedState.EnvironmentFingerprint.Length > 256)
            throw new InvalidDataException("CONTRACT_INVALID: execution environment");
        // Presentations are compared by canonical hash, so any change from the baseline's
        // presentation fails, including adding one where the baseline had none.
        if (CadCanonicalJson.Hash("enhanced-presentation", preparedState.Presentation) !=
            CadCanonicalJson.Hash("enhanced-presentation", old?.Presentation))
            throw new InvalidDataException("SOURCE_REPLACEMENT_FORBIDDEN: presentation");
        var nodes = CadProceduralGraph.Order(preparedState.Program);
        if (nodes.Count > 128 || preparedState.Program.Parameters.Count > 128)
            throw new InvalidDataException("RESOURCE_LIMIT");
        var parameters = CadProceduralGraph.ResolveParameters(preparedState.Program);
        int operationCount = 0;
        // The operation total is cumulative across nodes, so three nodes compiling to 200
        // operations each fail on the third node, at 600.
        foreach (var node in nodes)
            if ((operationCount += CadProceduralGraph.Compile(node, preparedState.Program, parameters).Operations.Count) > 512)
                throw new InvalidDataException("RESOURCE_LIMIT");
        CadProceduralDirectEditing.Validate(preparedState.Program, preparedState.DirectEdits);

        // The stored state starts with no caches, keeps the baseline's output bindings or a new
        // ordinal map, and takes its presentation from the baseline, which the hash check above
        // has made equal.
        CadProceduralState state = new(preparedState.Program, preparedBase, [], old?.OutputBindings ?? new Dictionary<string, Guid>(StringComparer.Ordinal), "")
        {
            CacheFingerprintVersion = 2,
            EnvironmentFingerprint = preparedState.EnvironmentFingerprint,
            Presentation = old?.Presentation,
            DirectEdits = preparedState.DirectEdits
        };
        snapshot = snapshot with
        {
            Procedural = state,
            RequiredCapabilities = CadProjectV6Contract.RequiredCapabilities(validatedBaseline.Document with { Procedural = state }),
            BaseObjectOwners = preparedBase.Items is null ? null :
                preparedBase.Objects.ToDictionary(item => item.Id, item => item.ItemId ?? throw new InvalidDataException("BASELINE_MISMATCH: missing base owner"))
        };
        var ast = JsonSerializer.SerializeToElement(snapshot, CadProjectSerializer.CreateContainerOptions());
        var bytes = CadCanonicalJson.Write(new CadDesignDslDocument("cad-design-dsl", 1, ast));
        // Parsing the bytes back means an error ReadDraft raises on them surfaces here and no
        // bytes are returned.
        CadDesignDsl.ReadDraft(bytes);
        return bytes;
    }
    private static string BaseIdentity(CadDocument document) => CadCanonicalJson.Hash("enhanced-dsl-base", new
    {
        document,
        document.Items,
        document.ActiveItemId,
        document.Assembly,
        document.DesignData
    });
}
