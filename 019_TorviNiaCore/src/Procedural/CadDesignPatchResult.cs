using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using System.Text.Json;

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
