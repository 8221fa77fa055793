using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Serialization;
using System.Text.Json;
using GenerationBase = TorviNia.Core.Models.ModelingScriptProposalGenerationBase;

namespace TorviNia.Core.Procedural;

/// <summary>Outcome of applying parameter edits to a generated design.</summary>
public sealed record CadDesignPatchResult(
    CadDocument Document,
    CadParameterReceipt[] Changes,
    bool GeometryChanged,
    string GeometryHashBefore,
    string GeometryHashAfter,
    string[] ChangedDependencies,
    Dictionary<string, Guid> OutputBindings);
