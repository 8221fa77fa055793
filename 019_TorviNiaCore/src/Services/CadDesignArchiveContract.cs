/*
 * Enforces the save contract for a document's optional design data, then computes the design
 * content hashes that checkpoints, history and validation records bind to. ValidateCore checks the
 * pieces in a fixed order: the record shapes and ids, then the asset budgets, then checkpoints,
 * which need the asset list, then the references and sizes. ComputeDesignContentHash builds one
 * JSON element from a normalized copy of the document and streams it in canonical form into
 * SHA-256. The hash gets an "m3:" prefix when mesh hashing is used. Applicability compares a
 * stored validation record against the current snapshot and returns "stale", "evidence_missing" or
 * "current".
 */
using System.Security.Cryptography;
using System.Text;
using System.Buffers;
using System.IO;
using System.Text.Json;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>项目 v4 设计资料的强制保存合同；损坏或超预算必须拒绝保存。</summary>
public static class CadDesignArchiveContract
{
    /// <summary>
    /// In this class this constant is the mobile cap on the total bytes of non-checkpoint assets.
    /// Desktop saves allow 256 MiB instead.
    /// </summary>
    public const int MaximumAssetBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Uses camelCase naming, so the size budgets in CheckSize are measured on camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The full check, which also runs CadDesignCommitGuard against the user's long-term
    /// constraints.
    /// </summary>
    public static void Validate(CadDocument document, bool mobile = false) => ValidateCore(document, mobile, validateConstraints: true);

    /// <summary>
    /// Runs the same checks as Validate but skips the constraint-state step, so a document that
    /// breaks an active constraint can still pass this structural check.
    /// </summary>
    internal static void ValidateStructure(CadDocument document, bool mobile) => ValidateCore(document, mobile, validateConstraints: false);

    /// <summary>
    /// A document with no design data passes at once. Otherwise the first failing rule throws
    /// InvalidDataException and the later rules do not run.
    /// </summary>
    private static void ValidateCore(CadDocument document, bool mobile, bool validateConstraints)
    {
        var data = document.DesignData;
        if (data is null) return;
        // Only schema versions 1 and 2 are accepted, together with at most 16 checkpoints and one
        // of three history coverage values. Any null top-level collection is rejected here, before
        // any later loop can dereference it.
        if (data.SchemaVersion is not (1 or 2) || data.DesignSemantics is null || data.SourceInputs is null || data.Assets is null || data.History is null || data.Validation is null || data.Checkpoints is null ||
            data.Checkpoints.Length > 16 || data.HistoryCoverage is not ("summary" or "patches" or "checkpointed"))
            throw new InvalidDataException("不支持的设计资料或历史保留合同。");
        var semantics = data.DesignSemantics;
        if (semantics.Requirements is null || semantics.Constraints is null || semantics.Assumptions is null || semantics.ParameterInterfaces is null || semantics.Templates is null || semantics.Imports is null || semantics.EntitySemantics is null || semantics.RequirementRevision < 0)
            throw new InvalidDataException("设计语义缺少必要集合。");
        // Each collection gets its own id set, so the same id may appear in two different
        // collections but not twice in one.
        CheckIds(data.SourceInputs.Select(x => x?.Id));
        CheckIds(data.History.Select(x => x?.Id));
        CheckIds(data.Validation.Select(x => x?.Id));
        CheckIds(data.Checkpoints.Select(x => x?.Id));
        CheckIds(semantics.Requirements.Select(x => x?.Id));
        CheckIds(semantics.Constraints.Select(x => x?.Id));
        CheckIds(semantics.Assumptions.Select(x => x?.Id));
        CheckIds(semantics.ParameterInterfaces.Select(x => x?.Id));
        CheckIds(semantics.Imports.Select(x => x?.Id));
        CheckIds(semantics.EntitySemantics.Select(x => x?.Id));
        foreach (var component in semantics.EntitySemantics)
        {
            // A component must be tied to a target by a non-empty ObjectId or a non-blank
            // FeatureId. An ObjectId equal to Guid.Empty is rejected even when a FeatureId is
            // present.
            if (component.Version is < 1 || string.IsNullOrWhiteSpace(component.Label) || component.Label.Length > 256 || component.Purpose is null || component.Purpose.Length > 4096 || component.ObjectId == Guid.Empty || (component.ObjectId is null && string.IsNullOrWhiteSpace(component.FeatureId)) || component.FeatureId?.Length > 128)
                throw new InvalidDataException("部件语义缺少稳定目标或用途字段无效。");
        }
        // Rejects duplicates by comparing the distinct ordinal count with the array length. For
        // example, three interfaces naming parameters a, b and a give 2 distinct against a length
        // of 3, so the save fails.
        if (semantics.ParameterInterfaces.Select(x => x.ParameterId).Distinct(StringComparer.Ordinal).Count() != semantics.ParameterInterfaces.Length)
            throw new InvalidDataException("一个源参数不能声明多个冲突的公开接口。");
        // An import must carry a 64-character lowercase SHA-256, one of the five listed formats,
        // the "retained_geometry" capability, and at most 10000 non-empty object ids.
        foreach (var source in semantics.Imports)
            if (string.IsNullOrWhiteSpace(source.FileName) || source.FileName.Length > 512 || !IsHash(source.Sha256) || source.Format is not ("stl" or "obj" or "svg" or "3mf" or "glb") || source.RebuildCapability != "retained_geometry" || source.ObjectIds is null || source.ObjectIds.Length > 10000 || source.ObjectIds.Any(id => id == Guid.Empty))
                throw new InvalidDataException("导入来源或重建能力无效。");
        CheckIds(semantics.Templates.Select(x => x?.Id));
        foreach (var template in semantics.Templates)
            if (string.IsNullOrWhiteSpace(template.CatalogKey) || template.CatalogKey.Length > 256 || string.IsNullOrWhiteSpace(template.GeneratorId) || template.GeneratorVersion < 1 || template.ParameterSchemaVersion < 1 || template.Parameters is null || template.Parameters.Count > 128 || template.Parameters.Any(x => x.Key.Length > 128 || x.Value is null || x.Value.Length > 64 * 1024) || template.ObjectIds is null || template.ObjectIds.Length > 10000 || template.ObjectIds.Any(x => x == Guid.Empty))
                throw new InvalidDataException("模板来源版本、参数或映射无效。");
        // Holds the asset hashes accepted so far. It rejects duplicate hashes and is used later to
        // resolve source input references.
        var assets = new HashSet<string>(StringComparer.Ordinal);
        long assetBytes = 0, checkpointBytes = 0;
        foreach (var asset in data.Assets)
        {
            // Recomputes each asset's digest from its content and requires it to equal the stored
            // hash. This also ensures that every accepted hash is lowercase hex.
            if (asset is null || asset.Content is null || !IsHash(asset.Hash) || !assets.Add(asset.Hash) || asset.MediaType is not ("image/png" or "image/jpeg" or "image/webp" or "application/vnd.brinelor.checkpoint+json" or "application/vnd.brinelor.checkpoint+zip") || Hash(asset.Content) != asset.Hash) throw new InvalidDataException("参考资产重复、摘要无效、媒体类型不支持或超过预算。");
            // Checkpoint assets and other assets count against separate budgets.
            if (CadDesignCheckpointService.IsCheckpointMedia(asset.MediaType)) checkpointBytes += asset.Content.Length;
            else assetBytes += asset.Content.Length;
            // Totals are checked after each asset is added, so the save fails on the first asset
            // that crosses a budget. Mobile allows 8 MiB of other assets and 50 MiB of
            // checkpoints; desktop allows 256 MiB for each.
            if (assetBytes > (mobile ? MaximumAssetBytes : 256L * 1024 * 1024) || checkpointBytes > (mobile ? 50L * 1024 * 1024 : 256L * 1024 * 1024)) throw new InvalidDataException("参考资产或检查点累计超过独立预算。");
        }
        foreach (var checkpoint in data.Checkpoints)
        {
            var asset = data.Assets.SingleOrDefault(item => item.Hash == checkpoint.AssetHash && CadDesignCheckpointService.IsCheckpointMedia(item.MediaType));
            if (asset is null || string.IsNullOrWhiteSpace(checkpoint.Label) || checkpoint.Label.Length > 256 || !IsDesignHash(checkpoint.DesignHash)) throw new InvalidDataException("检查点资源、标签或摘要无效。");
            try
            {
                // Resource containers are validated directly and skip the JSON recursion check.
                if (CadDesignSourceStorage.IsResourceContainer(asset.Content))
                {
                    CadDesignCheckpointService.ReadAndValidate(checkpoint, asset, mobile);
                    continue;
                }
                using var json = JsonDocument.Parse(asset.Content);
                if (json.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("检查点源结构无效。");
                // A JSON checkpoint may embed design data, but that data's "checkpoints" property
                // must be missing or an empty array. This stops checkpoints from nesting inside
                // one another.
                if (json.RootElement.TryGetProperty("designData", out var nested) && nested.ValueKind == JsonValueKind.Object)
                    if (nested.TryGetProperty("checkpoints", out var nestedCheckpoints) && (nestedCheckpoints.ValueKind != JsonValueKind.Array || nestedCheckpoints.GetArrayLength() != 0)) throw new InvalidDataException("检查点不能递归包含其他检查点。");
            }
            catch (JsonException ex) { throw new InvalidDataException("检查点源 JSON 损坏。", ex); }
            // Runs only for JSON checkpoints, after the nesting check has passed.
            CadDesignCheckpointService.ReadAndValidate(checkpoint, asset, mobile);
        }
        foreach (var input in data.SourceInputs)
            if (input.Text is null || input.Text.Length > 128 * 1024 || input.Actor is not ("human" or "import") || input.AssetHashes?.Any(hash => !assets.Contains(hash)) is not false) throw new InvalidDataException("原始输入或必要参考引用无效。");
        var inputIds = data.SourceInputs.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var requirement in semantics.Requirements)
            if (string.IsNullOrWhiteSpace(requirement.Text) || requirement.Text.Length > 16 * 1024 || requirement.Version < 1 || !inputIds.Contains(requirement.SourceInputId) || requirement.Supersedes == requirement.Id || (requirement.Supersedes is { } supersedes && !semantics.Requirements.Any(x => x.Id == supersedes))) throw new InvalidDataException("要求来源或替代关系无效。");
        foreach (var constraint in semantics.Constraints)
            if (constraint.Source != "user" || constraint.Scope != "design" || constraint.AppliesTo != "all_editors" || !double.IsFinite(constraint.Value) || (constraint.Active != false && !HasParameter(document, constraint.ParameterId))) throw new InvalidDataException("长期限制必须是用户明确的正式参数约束。");
        if (validateConstraints)
        {
            // The guard's InvalidOperationException is rethrown as InvalidDataException, keeping
            // the original as its inner exception, so callers handle a single failure type.
            try { CadDesignCommitGuard.ValidateState(document); }
            catch (InvalidOperationException ex) { throw new InvalidDataException("设计违反用户长期约束。", ex); }
        }
        foreach (var assumption in semantics.Assumptions)
            if (string.IsNullOrWhiteSpace(assumption.Text) || assumption.Text.Length > 16 * 1024 || string.IsNullOrWhiteSpace(assumption.Source) || assumption.Source.Length > 128 || assumption.Version < 1) throw new InvalidDataException("设计假设缺少来源或版本。");
        foreach (var parameter in semantics.ParameterInterfaces)
            if (parameter.Version is < 1 || string.IsNullOrWhiteSpace(parameter.Label) || parameter.Label.Length > 256 || parameter.Unit is not ("mm" or "deg" or "count" or "ratio") || !double.IsFinite(parameter.Minimum) || !double.IsFinite(parameter.Maximum) || parameter.Minimum > parameter.Maximum || string.IsNullOrWhiteSpace(parameter.ParameterId) || parameter.ParameterId.Length > 128) throw new InvalidDataException("参数接口的目标、单位或范围无效。");
        foreach (var record in data.History)
            if (!IsDesignHash(record.BeforeHash) || !IsDesignHash(record.AfterHash) || record.Source is not ("human" or "ai" or "template" or "import" or "undo" or "redo") || record.Summary is null || record.Summary.Length > 4096) throw new InvalidDataException("变更记录不符合可追溯合同。");
        foreach (var validation in data.Validation)
            if (!IsDesignHash(validation.DesignHash) || validation.Status is not ("pass" or "fail" or "unknown" or "not_applicable") || string.IsNullOrWhiteSpace(validation.Method) || string.IsNullOrWhiteSpace(validation.MethodVersion) || validation.RequirementRevision < 0 || validation.Actor is not ("human" or "program" or "model") || validation.EvidenceHashes?.Any(hash => !IsHash(hash)) is not false) throw new InvalidDataException("验证记录的绑定或状态无效。");
        // Checks the lineage fields here and then hands the record to CadDesignLineageService for
        // its own rules.
        if (data.Lineage is { } lineage && (lineage.ExchangeId == Guid.Empty || lineage.OriginProjectId == Guid.Empty || lineage.OriginRevision < 0 || !IsDesignHash(lineage.OriginDesignHash) || lineage.ConversionMode is not ("source" or "compatibility") || lineage.LossReport is null))
            throw new InvalidDataException("交换来源记录无效。");
        if (data.Lineage is { } recordedLineage) CadDesignLineageService.Validate(recordedLineage);
        // Each group is serialized and checked against its own budget. History and validation get
        // smaller budgets on mobile: 2 MiB and 1 MiB instead of 8 MiB and 2 MiB.
        CheckSize(semantics, 1024 * 1024); CheckSize(data.SourceInputs, 1024 * 1024);
        CheckSize(data.History, (mobile ? 2 : 8) * 1024 * 1024); CheckSize(data.Validation, (mobile ? 1 : 2) * 1024 * 1024);
        CadDesignRecordValidator.Validate(document, mobile);
    }

    /// <summary>
    /// The hash for new saves. It first removes the implicit legacy container, then sorts the
    /// collections and keeps only active semantics. The mesh mode is left unset, so the hash
    /// context decides whether to use mesh hashing.
    /// </summary>
    public static string DesignContentHash(CadProjectSnapshot snapshot) => ComputeDesignContentHash(snapshot with { Document = CadDesignItemService.WithoutImplicitLegacyContainer(snapshot.Document) }, normalizeCollections: true, activeOnly: true);
    /// <summary>用于读取旧归档中按精确旧 JSON 串计算的校验，绝不能用于新保存。</summary>
    internal static string LegacyDesignContentHash(CadProjectSnapshot snapshot) => ComputeDesignContentHash(snapshot, normalizeCollections: false, activeOnly: false, meshHashes: false);
    /// <summary>保存脱敏实体中间格式之前使用的旧集合顺序，仅用于兼容读取旧校验。</summary>
    internal static string PreviousDesignContentHash(CadProjectSnapshot snapshot) => ComputeDesignContentHash(snapshot, normalizeCollections: true, activeOnly: false, meshHashes: false);
    /// <summary>
    /// The mesh mode is taken from the expected value's "m3:" prefix, so hashes with and without
    /// the prefix can both be reproduced. This always uses the active-only, normalized form and
    /// never the legacy forms.
    /// </summary>
    public static bool MatchesDesignHash(CadProjectSnapshot snapshot, string expected) { if (!IsDesignHash(expected)) return false; var visible = snapshot with { Document = CadDesignItemService.WithoutImplicitLegacyContainer(snapshot.Document) }; return expected == ComputeDesignContentHash(visible, normalizeCollections: true, activeOnly: true, meshHashes: expected.StartsWith("m3:", StringComparison.Ordinal)); }

    /// <summary>
    /// Accepts either 64 lowercase hex digits or the same digits after "m3:", which is 67
    /// characters in total.
    /// </summary>
    internal static bool IsDesignHash(string? value) => IsHash(value) || (value?.StartsWith("m3:", StringComparison.Ordinal) == true && IsHash(value[3..]));

    /// <summary>
    /// The hash does not depend on the real project id, the revision, the selection, or the
    /// procedural, design and brep sections of the base document. It adds back only the parts that
    /// belong to the design.
    /// </summary>
    private static string ComputeDesignContentHash(CadProjectSnapshot snapshot, bool normalizeCollections, bool activeOnly = false, bool? meshHashes = null)
    {
        var meshHashContext = new CadDesignMeshHashContext(false);
        var document = Normalize(snapshot.Document, normalizeCollections);
        // Each snapshot gets the same fixed project id and revision 0, with an empty selection.
        // Two copies of one design in different projects therefore hash the same.
        var designFree = CadProjectV4Contract.FromDomain(snapshot with { Document = document with { ProjectId = Guid.Parse("11111111-1111-1111-1111-111111111111"), Revision = 0, SelectedObjectIds = new HashSet<Guid>(), Procedural = null, DesignData = null, Brep = null } });
        // The procedural section is reduced to its program fields, a normalized base document
        // using the same fixed id, and its bindings, direct edits and presentation.
        var proceduralFree = document.Procedural is { } procedural ? new
        {
            procedural.Program.Version, procedural.Program.Seed, procedural.Program.Parameters, procedural.Program.Values, procedural.Program.Nodes, procedural.Program.Inputs,
            Base = CadProjectV4Contract.FromDomain(snapshot with { Document = Normalize(procedural.BaseDocument, normalizeCollections) with { ProjectId = designFree.ProjectId, Revision = 0, SelectedObjectIds = new HashSet<Guid>(), DesignData = null, Brep = null } }).Document,
            Bindings = procedural.OutputBindings, Direct = procedural.DirectEdits, procedural.Presentation
        } : null;
        var semantics = document.DesignData?.DesignSemantics ?? new CadDesignSemantics();
        // Requirements count only when Active is true. Constraints and assumptions count unless
        // Active is false, so an unset flag counts as active.
        if (activeOnly) semantics = semantics with { Requirements = [.. semantics.Requirements.Where(x => x.Active)], Constraints = [.. semantics.Constraints.Where(x => x.Active != false)], Assumptions = [.. semantics.Assumptions.Where(x => x.Active != false)] };
        // Sorting by ordinal id, and sorting the inner object id lists, makes the hash independent
        // of the order in which items were stored.
        if (normalizeCollections) semantics = semantics with { Imports = [.. semantics.Imports.OrderBy(x => x.Id, StringComparer.Ordinal).Select(x => x with { ObjectIds = [.. x.ObjectIds.Order()] })], EntitySemantics = [.. semantics.EntitySemantics.OrderBy(x => x.Id, StringComparer.Ordinal)], Requirements = [.. semantics.Requirements.OrderBy(x => x.Id, StringComparer.Ordinal)], Constraints = [.. semantics.Constraints.OrderBy(x => x.Id, StringComparer.Ordinal)], Assumptions = [.. semantics.Assumptions.OrderBy(x => x.Id, StringComparer.Ordinal)], ParameterInterfaces = [.. semantics.ParameterInterfaces.OrderBy(x => x.Id, StringComparer.Ordinal)], Templates = [.. semantics.Templates.OrderBy(x => x.Id, StringComparer.Ordinal).Select(x => x with { ObjectIds = [.. x.ObjectIds.Order()] })] };
        JsonElement element = JsonSerializer.SerializeToElement(new { designFree.Document, designFree.AuthoringContext, Procedural = proceduralFree, DesignSemantics = semantics }, meshHashContext.Options);
        // When the document has any of these optional parts, the element is turned into a mutable
        // node and each part is added under its own key.
        if (snapshot.Document.Assembly is not null || snapshot.Document.Items is not null || document.CadQuery is not null || document.OperationsSource is not null || document.Brep is not null)
        {
            var root = System.Text.Json.Nodes.JsonNode.Parse(element.GetRawText())!.AsObject();
            if (document.OperationsSource is not null) root["operationsSource"] = JsonSerializer.SerializeToNode(document.OperationsSource, meshHashContext.Options);
            if (document.CadQuery is not null) root["cadquery"] = JsonSerializer.SerializeToNode(document.CadQuery, meshHashContext.Options);
            if (document.Brep is not null) root["brep"] = JsonSerializer.SerializeToNode(document.Brep, meshHashContext.Options);
            if (snapshot.Document.Assembly is { } assembly) root["assembly"] = JsonSerializer.SerializeToNode(assembly, CadProjectSerializer.CreateContainerOptions());
            if (snapshot.Document.Items is { } items)
            {
                // Items are sorted by id, and each object's item owner is recorded, so that moving
                // an object to another item changes the hash.
                root["items"] = JsonSerializer.SerializeToNode(items.OrderBy(x => x.Id).ToArray(), CadProjectSerializer.CreateContainerOptions());
                root["itemOwners"] = JsonSerializer.SerializeToNode(document.Objects.OrderBy(x => x.Id).Select(x => new { x.Id, x.ItemId }).ToArray(), CadProjectSerializer.CreateContainerOptions());
            }
            element = JsonSerializer.SerializeToElement(root);
        }
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var hashStream = new CadHashWriteStream(digest);
        // An explicit meshHashes argument takes priority. Otherwise mesh hashing is used when the
        // context reports a large mesh.
        bool useMeshHashes = meshHashes ?? meshHashContext.HasLargeMesh;
        using (var writer = new Utf8JsonWriter(hashStream, default))
            meshHashContext.WriteCanonical(writer, element, useMeshHashes);
        // Returns lowercase hex, which is the form IsHash requires, with "m3:" in front when mesh
        // hashing was used.
        return (useMeshHashes ? "m3:" : "") + Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
    }

    public static string Applicability(CadProjectSnapshot snapshot, CadDesignValidation validation)
    {
        // A record is stale when the design hash no longer matches, when its requirement revision
        // differs from the current one, or when it has an assumption set hash that differs. A
        // document without design data counts as revision 0.
        if (!MatchesDesignHash(snapshot, validation.DesignHash) || validation.RequirementRevision != (snapshot.Document.DesignData?.DesignSemantics.RequirementRevision ?? 0) || (validation.AssumptionSetHash is not null && validation.AssumptionSetHash != CadDesignRecordService.AssumptionsHash(snapshot.Document))) return "stale";
        // Because && binds tighter than ||, evidence is missing in two cases. One is a pass or
        // fail record with no evidence hashes. The other is any evidence hash that matches neither
        // a stored asset nor the SHA-256 of the UTF-8 EvidenceJson.
        return (validation.Status is "pass" or "fail" && validation.EvidenceHashes.Length == 0 || validation.EvidenceHashes.Any(hash =>
        {
            var data = snapshot.Document.DesignData;
            return (data is null || !data.Assets.Any(x => x.Hash == hash)) && (validation.EvidenceJson is null || Hash(Encoding.UTF8.GetBytes(validation.EvidenceJson)) != hash);
        }))
            ? "evidence_missing" : "current";
    }

    /// <summary>
    /// The goal set hash and the configuration are compared first. Only when both are equal does
    /// this fall through to the snapshot checks.
    /// </summary>
    public static string Applicability(CadProjectSnapshot snapshot, CadDesignValidation validation, TorviNia.AiServer.Contracts.CadGoalSet goals, CadValidationConfiguration configuration)
        => validation.GoalSetHash != CadDesignHashes.GoalSet(goals) || validation.Configuration != configuration ? "stale" : Applicability(snapshot, validation);

    public static string Hash(ReadOnlySpan<byte> bytes)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Feeds the span to SHA-256 in chunks of at most 64 KiB. For example, 150000 bytes go in
        // as 65536, 65536 and 18928.
        while (!bytes.IsEmpty) { var length = Math.Min(bytes.Length, 65536); digest.AppendData(bytes[..length]); bytes = bytes[length..]; }
        return Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
    }
    /// <summary>
    /// Uppercase hex is rejected, so callers must keep hashes in the lowercase form that Hash
    /// produces.
    /// </summary>
    private static bool IsHash(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Returns false when the document has no procedural program.
    /// </summary>
    private static bool HasParameter(CadDocument document, string id) => document.Procedural?.Program.Parameters.Any(x => x.Id == id) == true;
    private static void CheckIds(IEnumerable<string?> values)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Rejects blank ids, ids longer than 128 characters, and ordinal duplicates. Once 10000
        // ids are stored, the next value throws, so 10000 is the largest count accepted.
        foreach (var value in values) if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || ids.Count >= 10000 || !ids.Add(value)) throw new InvalidDataException("设计记录身份缺失、重复或超限。");
    }
    private static void CheckSize<T>(T value, int maximum)
    {
        if (JsonSerializer.SerializeToUtf8Bytes(value, Options).Length > maximum) throw new InvalidDataException("设计资料超过独立预算，不允许静默精简。");
    }
    /// <summary>
    /// With normalization on, objects are ordered by id and each group's member ids are sorted.
    /// With it off, the document is returned unchanged, as the legacy hashes require.
    /// </summary>
    private static CadDocument Normalize(CadDocument value, bool normalizeCollections) => !normalizeCollections ? value : value with
    {
        Objects = [.. value.Objects.OrderBy(x => x.Id)],
        Groups = [.. value.Groups.OrderBy(x => x.Id).Select(x => x with { MemberObjectIds = [.. x.MemberObjectIds.Order()] })]
    };
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element)
    {
        // Flushes to the output stream once 64 KiB are buffered, so large documents are not held
        // in the writer's buffer.
        if (writer.BytesPending >= 64 * 1024) writer.Flush();
        // Object properties are written in ordinal name order and array elements in their original
        // order. The same content therefore always produces the same bytes.
        if (element.ValueKind == JsonValueKind.Object) { writer.WriteStartObject(); foreach (var property in element.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal)) { writer.WritePropertyName(property.Name); WriteCanonical(writer, property.Value); } writer.WriteEndObject(); }
        else if (element.ValueKind == JsonValueKind.Array) { writer.WriteStartArray(); foreach (var value in element.EnumerateArray()) WriteCanonical(writer, value); writer.WriteEndArray(); }
        else element.WriteTo(writer);
    }
}
