/*
 * Template instances are checked, prepared, previewed and committed here, and expanded template
 * records are re-edited. PrepareTemplateInstanceAsync stores each candidate document with the
 * Document it was built from. CommitTemplateInstance accepts a candidate only while that source is
 * still the current Document and the candidate still carries the instance. For a re-edit,
 * FindItemTemplateSource resolves an item to a single record and GetTemplateReeditBlockReason
 * decides whether replacement is possible. PreviewTemplateReeditAsync then builds a merged
 * candidate, stores the preview state that TemplateReeditRecordId reads, and raises
 * SessionChanged.
 */
using Brinelor.Desktop.Content;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using PriraFen.Modeling;
using System.Runtime.CompilerServices;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Applies only to "craft.stencil" instances that have an output for the item with a PrintPose.
    /// It composes the output's PrintFrame with the item's SourceFrame and zeroes Origin, so only
    /// the orientation survives and any translation is dropped.
    /// </summary>
    private static CadRigidPose? StencilFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "craft.stencil") return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        if (output?.PrintPose is null) return null;
        return output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }
    /// <summary>
    /// Returns info only for a stencil output that carries a geometry fingerprint, combining the
    /// instance's template id and generator version with the output's role and that fingerprint.
    /// </summary>
    private static CadFrozenTemplateInfo? StencilFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "craft.stencil") return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        return output?.GeometryFingerprint is { } fp
            ? new CadFrozenTemplateInfo(instance.TemplateId, output.Role, instance.GeneratorVersion, fp)
            : null;
    }
    /// <summary>
    /// A null Procedural also fails the pattern check and returns false. SingleOrDefault throws if
    /// two nodes share the instance id.
    /// </summary>
    public bool CanEditTemplateInstance(Guid instanceId)
    {
        if (IsReadOnly || Document.Procedural is not { ReadOnlyReason: null }) return false;
        var templateNode = Document.Procedural!.Program.Nodes.SingleOrDefault(n =>
            n.Template?.InstanceId == instanceId);
        if (templateNode is null) return false;
        // The generated object's id is derived from the program id, the node id and a "template_"
        // name, so the lookup needs no stored reference.
        var id = CadProceduralGraph.ObjectId(Document.Procedural.Program.Id, templateNode.Id, "template_" + templateNode.Id);
        var obj = Document.Objects.SingleOrDefault(x => x.Id == id);
        // An instance is editable only while its generated object is unlocked, visible and not a
        // member of any group, since regenerating it would otherwise change geometry that other
        // parts depend on.
        return obj is { IsLocked: false, IsVisible: true }
            && !Document.Groups.Any(g => g.MemberObjectIds.Contains(id));
    }
    /// <summary>
    /// Hashes a snapshot of the document and falls back to the session's own authoring context when
    /// none is given.
    /// </summary>
    private string DesignFingerprint(CadDocument document, CadProjectAuthoringContext? context = null) =>
        CadDesignArchiveContract.DesignContentHash(new CadProjectSnapshot(document, context ?? _authoringContext));
    public Func<bool>? TemplateOutputEligibility { get; set; }
    public void EnsureTemplateOutputAllowed()
    {
        // An unset callback counts as allowed; only an explicit false blocks saving or output.
        if (TemplateOutputEligibility?.Invoke() == false)
            throw new InvalidOperationException("当前模板仍有未提交输入或重建错误，请完成当前编辑后再保存或输出。");
    }
    /// <summary>
    /// Places the instance and validates the result. It then records the source document against
    /// the candidate so a later commit can detect that Document has moved on.
    /// </summary>
    public async Task<CadDocument> PrepareTemplateInstanceAsync(
        CadTemplateInstance instance,
        CancellationToken token = default,
        CadVector3? newPlacement = null,
        CadTemplateInsertMode insertMode = CadTemplateInsertMode.AddToCurrent)
    {
        EnsureWritable();
        if (Document.Procedural?.ReadOnlyReason is not null)
            throw new InvalidOperationException("工程为只读，不能修改模板实例。");
        // Captured before the await so the recorded source is the document the placement started
        // from, even if Document changes meanwhile.
        var source = Document;
        var candidate = await PlaceTemplateInstanceAsync(instance, token, newPlacement, insertMode);
        CadDesignArchiveContract.Validate(candidate);
        _templateCandidateSources.AddOrUpdate(candidate, source);
        return candidate;
    }
    public void ShowTemplateInstancePreview(CadTemplateInstance instance, CadDocument candidate)
    {
        if (candidate.ProjectId != Document.ProjectId)
            throw new InvalidOperationException("模板工程身份已经改变。");
        SetTemplatePreviewEditor(candidate);
        // The proposal always uses the nameplate definition and records the instance's input
        // fingerprint with the current UTC time.
        _templateProposal = new(NameplateTemplateDefinition.Definition, candidate, instance.InputFingerprint, DateTimeOffset.UtcNow);
        _templateInsertMode = CadTemplateInsertMode.AddToCurrent;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
    public void CommitTemplateInstance(CadTemplateInstance instance, CadDocument candidate, Guid editIdentity, Func<bool> stillEligible)
    {
        EnsureWritable();
        EnsureOrdinaryGeometryAllowed();
        // Rejects the candidate in five cases: it was not prepared here, another commit replaced
        // Document since preparation, the caller's predicate now fails, the project differs, or no
        // node carries this instance by reference or by matching input fingerprint and instance
        // id.
        if (!_templateCandidateSources.TryGetValue(candidate, out var source) ||
            !ReferenceEquals(source, Document) ||
            !stillEligible() ||
            candidate.ProjectId != Document.ProjectId ||
            !candidate.Procedural.Program.Nodes.Any(n => ReferenceEquals(n.Template, instance) || (n.Template?.InputFingerprint == instance.InputFingerprint && n.Template.InstanceId == instance.InstanceId)))
            throw new InvalidOperationException("模板候选与当前输入不一致。");
        // editIdentity is passed as the continuous-edit key for the commit.
        Commit(candidate, changeSource: "template", continuousEdit: editIdentity);
    }
    /// <summary>
    /// Reports the record id only while a template proposal is shown.
    /// </summary>
    public string? TemplateReeditRecordId => _templateProposal is null ? null : _templateReeditRecordId;
    public CadDesignTemplateSource? FindItemTemplateSource(Guid itemId)
    {
        var document = Document;
        var ids = document.Objects
            .Where(x => x.ItemId == itemId)
            .Select(x => x.Id)
            .ToHashSet();
        // An item with no objects has no template source.
        if (ids.Count == 0) return null;
        var records = (document.DesignData?.DesignSemantics.Templates ?? [])
            .Where(record => record.ObjectIds.Any(ids.Contains))
            .ToArray();
        // Exactly one record must touch the item's objects. Two overlapping records, or a
        // nameplate record, give null.
        return records.Length == 1 &&
            records[0].CatalogKey != NameplateTemplateDefinition.Definition.CatalogKey
            ? records[0]
            : null;
    }
    /// <summary>
    /// Checks run in order and the first failure's message is returned. Null means the record can
    /// be regenerated in place.
    /// </summary>
    public string? GetTemplateReeditBlockReason(CadDesignTemplateSource record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var document = Document;
        if (IsReadOnly || document.Procedural?.ReadOnlyReason is not null)
            return "工程以只读方式打开，不能重新生成模板。";
        if (record.ObjectIds.Length == 0)
            return "模板记录没有关联对象，无法确定替换范围。";
        var ids = record.ObjectIds.ToHashSet();
        var objects = document.Objects.Where(x => ids.Contains(x.Id)).ToArray();
        // A count mismatch means at least one recorded object is no longer in the document.
        if (objects.Length != ids.Count) return "模板对象已被删除或合并，不能按原记录替换。";
        if ((document.DesignData?.DesignSemantics.Templates ?? [])
            .Any(other => other.Id != record.Id && other.ObjectIds.Any(ids.Contains)))
            return "模板对象同时属于多条模板记录，无法确定替换范围。";
        if (objects.Any(x => x.IsLocked) || document.Items?.Any(item => item.IsLocked && objects.Any(x => x.ItemId == item.Id)) == true ||
            document.Groups.Any(group => group.IsLocked && group.MemberObjectIds.Any(ids.Contains)))
            return "模板对象、所属物品或所在组已锁定。";
        // A group mixing template and other objects would lose its scope when the template objects
        // are replaced.
        if (document.Groups.Any(group => group.MemberObjectIds.Any(ids.Contains) &&
            group.MemberObjectIds.Any(id => !ids.Contains(id))))
            return "模板对象已与其它对象组合，重新生成会破坏组合作用域。";
        if (DesktopItemOutputEligibility.RelatedFeatureNodeIds(document, ids).Count > 0)
            return "模板对象已被参数化特征引用，请修改特征参数或先移除该特征。";
        return null;
    }
    public async ValueTask<TemplateGenerationProposal> PreviewTemplateReeditAsync(
        CadDesignTemplateSource record,
        ParametricTemplateDefinition definition,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(parameters);
        // Cancellation, writability and any pending command candidate are all checked before the
        // costly generation starts.
        cancellationToken.ThrowIfCancellationRequested();
        EnsureWritable();
        EnsureNoCommandCandidate(armCanceledPreview: true);
        var blockReason = GetTemplateReeditBlockReason(record);
        if (blockReason is not null) throw new InvalidOperationException(blockReason);
        // All four of catalog key, generator id, generator version and parameter schema version
        // must match the record exactly.
        if (definition.CatalogKey != record.CatalogKey || definition.GeneratorId != record.GeneratorId ||
            definition.GeneratorVersion != record.GeneratorVersion || definition.ParameterSchemaVersion != record.ParameterSchemaVersion)
            throw new InvalidOperationException("模板定义版本与展开记录不一致，不能按原记录重新生成。");
        if (!TemplateParameterRecordCodec.SupportsRecordedReedit(definition))
            throw new InvalidOperationException("模板包含图片、文件或轮廓参数，不支持重新生成替换。");
        var request = BeginTemplatePreviewRequest();
        var proposal = await GenerateTemplateProposalAsync(definition, parameters, request, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (proposal.Document.Objects.Count == 0) throw new InvalidDataException("模板没有生成可替换的对象。");
        CadDocumentValidator.Validate(proposal.Document);
        // The request's source document is the base, so the candidate is built on the document
        // seen when the request began.
        var source = request.Source;
        var procedural = source.Procedural;
        if (procedural is not null) CadProceduralEvaluator.EnsureEditable(procedural, source);
        // Fresh ids keep the regenerated fragment from colliding with objects already in the
        // source.
        var fragment = CustomShapeStore.RehydrateWithNewIds(proposal.Document);
        var (candidate, merged) = BuildTemplateReeditCandidate(source, record, definition, fragment, parameters);
        CadDocumentValidator.Validate(candidate);
        candidate = await ReevaluateFragmentInsertionAsync(candidate, cancellationToken);
        // After the awaits, confirms the request is still the current one before any session state
        // changes.
        ValidateTemplatePreviewRequest(request, cancellationToken);
        // The stored proposal shows the merged objects, all selected, with groups cleared.
        proposal = proposal with { Document = fragment with { Objects = merged, SelectedObjectIds = merged.Select(x => x.Id).ToHashSet(), Groups = [] } };
        SetTemplatePreviewEditor(candidate);
        _templateProposal = proposal;
        _ordinaryTemplateSource = source;
        _templateInsertMode = CadTemplateInsertMode.AddToCurrent;
        _templateReeditRecordId = record.Id;
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return proposal;
    }
}
