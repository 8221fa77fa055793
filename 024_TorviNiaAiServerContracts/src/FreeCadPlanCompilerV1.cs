/*
 * Stores a CAD feature plan with stamps (compiler version, implementation hash, hash of the
 * compiled graph, recompile parameter list) so that every later use recompiles the plan and proves
 * it still yields the same projection. Create stamps a fresh source, and Compile checks the stamps
 * before returning the compilation. Validate, BindGraph and ChangeValues all start from Compile.
 * The registry hashes the embedded compiler resources once into ImplementationHash, so a source
 * stamped by a build with different resources stops compiling.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.AiServer.Contracts;

namespace TorviNia.AiServer.Contracts;

// JSON estricto: se rechazan miembros desconocidos.
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record CadFeaturePlanSource(JsonElement Plan, string CompilerVersion, string ImplementationHash, string ProjectionHash, long DesignRevision, string[] RecompileParameters)
{
    public static CadFeaturePlanSource Create(JsonElement plan, long revision = 0)
    {
        // Revision 0 is the default; only negative revisions are rejected, before any compiling.
        if (revision < 0) throw new InvalidDataException("PLAN_REVISION_INVALID");
        var compiled = CadFeaturePlanCompilerV1.Compile(plan);
        // The stored plan is the compiler's returned Plan, not the argument as passed.
        return new(compiled.Plan, "feature-compiler-v1", CadFeatureCompilerRegistry.ImplementationHash, CadOperationsCanonicalJson.Hash(compiled.Graph), revision, compiled.RecompileParameters);
    }
    public CadFeaturePlanCompilation Compile()
    {
        if (CompilerVersion != "feature-compiler-v1" || ImplementationHash != CadFeatureCompilerRegistry.ImplementationHash) throw new InvalidDataException("PLAN_COMPILER_UNAVAILABLE");
        if (DesignRevision < 0 || RecompileParameters is null) throw new InvalidDataException("PLAN_SOURCE_INVALID");
        var compiled = CadFeaturePlanCompilerV1.Compile(Plan);
        // SequenceEqual is order-sensitive, so the same parameters in another order also count as
        // a mismatch.
        if (ProjectionHash != CadOperationsCanonicalJson.Hash(compiled.Graph) || !RecompileParameters.SequenceEqual(compiled.RecompileParameters)) throw new InvalidDataException("PLAN_PROJECTION_MISMATCH");
        return compiled;
    }
    public void Validate(JsonElement graph)
    {
        var compiled = Compile();
        // A mutable copy, so the draft edits below never touch the caller's graph.
        var projection = JsonNode.Parse(graph.GetRawText())!.AsObject();
        if (CadDraftPolicy.IsDraft(graph))
        {
            CadDraftPolicy.ValidateMetadata(graph);
            // For a draft, the checks and constraints are swapped back to the originals kept under
            // draft, so only those count in the comparison.
            projection["checks"] = JsonNode.Parse(graph.GetProperty("draft").GetProperty("original_checks").GetRawText());
            projection["constraints"] = JsonNode.Parse(graph.GetProperty("draft").GetProperty("original_constraints").GetRawText());
        }
        // Runs for non-drafts too; a graph without draft is left unchanged.
        projection.Remove("draft");
        if (CadOperationsCanonicalJson.Hash(JsonSerializer.SerializeToElement(projection)) != CadOperationsCanonicalJson.Hash(compiled.Graph)) throw new InvalidDataException("PLAN_PROJECTION_MISMATCH");
    }
    public JsonElement BindGraph(JsonElement previous)
    {
        var graph = Compile().Graph;
        // A draft previous graph keeps its original intent and issue list on the freshly compiled
        // graph.
        if (!CadDraftPolicy.IsDraft(previous)) return graph;
        var draft = previous.GetProperty("draft");
        return CadDraftPolicy.Prepare(
            graph,
            draft.GetProperty("original_intent"),
            draft.GetProperty("issues").EnumerateArray().Select(x => x.GetString()));
    }

    /// <summary>
    /// A value edit of the plan: the given primary parameters set, recompiled into a new source.
    /// Path is "recompile" when a changed parameter is one the compiler inlines or tracks (its
    /// RecompileParameters); otherwise "values", and the compiled graph may differ only in values.
    /// </summary>
    public CadFeatureParameterChange ChangeValues(IReadOnlyDictionary<string, double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var before = Compile();
        // Edits go to a copy; this source's Plan is never changed, and a throw below leaves
        // nothing half-applied.
        var plan = JsonNode.Parse(Plan.GetRawText())!.AsObject();
        var parameters = plan["parameters"]!.AsObject();
        foreach (var (id, value) in values)
        {
            // An id absent from the plan's parameters, or not an object there, aborts the whole
            // change.
            if (parameters[id] is not JsonObject parameter) throw new InvalidDataException("PLAN_PARAMETER_MISSING");
            parameter["value"] = value;
        }
        var compiled = CadFeaturePlanCompilerV1.Compile(JsonSerializer.SerializeToElement(plan));
        // If any edited key is in the old RecompileParameters, the structure check is skipped;
        // e.g. editing only a parameter not listed takes the "values" path.
        var recompile = values.Keys.Any(before.RecompileParameters.Contains);
        // On the "values" path, the graphs must match once every parameter value is stripped.
        if (!recompile && StructureHash(compiled.Graph) != StructureHash(before.Graph)) throw new InvalidDataException("PLAN_PROJECTION_MISMATCH");
        // DesignRevision is carried over unchanged; the new hash and recompile list come from the
        // new compilation.
        var source = new CadFeaturePlanSource(compiled.Plan, CompilerVersion, ImplementationHash,
            CadOperationsCanonicalJson.Hash(compiled.Graph), DesignRevision, compiled.RecompileParameters);
        return new CadFeatureParameterChange(source, compiled.Graph, recompile ? "recompile" : "values");
    }

    private static string StructureHash(JsonElement graph)
    {
        var node = JsonNode.Parse(graph.GetRawText())!.AsObject();
        // Drops each parameter's value so that only structure feeds the hash.
        foreach (var parameter in node["parameters"]!.AsObject()) parameter.Value!.AsObject().Remove("value");
        return CadOperationsCanonicalJson.Hash(JsonSerializer.SerializeToElement(node));
    }
}

public sealed record CadFeatureParameterChange(CadFeaturePlanSource Source, JsonElement Graph, string Path);

public static class CadFeatureCompilerRegistry
{
    // El manifiesto de recursos queda amarrado al assembly registrado.
    private static string ComputeHash()
    {
        var assembly = typeof(CadFeaturePlanCompilerV1).Assembly;
        using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var names = assembly.GetManifestResourceNames()
            .Where(x => x.StartsWith("FrozenCompilerV1.", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .ToArray();
        // Thrown from the static initializer, this surfaces as a TypeInitializationException on
        // first use of ImplementationHash.
        if (names.Length < 6) throw new InvalidOperationException("PLAN_COMPILER_RESOURCES_MISSING");
        foreach (var name in names)
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            // CRLF is normalized so checkout line endings do not change the hash, and the resource
            // name is hashed too, so a rename changes it.
            sha.AppendData(Encoding.UTF8.GetBytes(name + "\n" + reader.ReadToEnd().Replace("\r\n", "\n", StringComparison.Ordinal) + "\n"));
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }
    /// <summary>
    /// Computed once per process, on first access.
    /// </summary>
    public static string ImplementationHash { get; } = ComputeHash();
}
