/*
 * Manages the lifecycle of the session's quick manual command candidate. BeginCommand builds a
 * CadCommandDraft from the current document, targets and authoring context. OnCommandChanged keeps
 * the preview document in step with the draft. ApplyCommand commits through the draft and
 * ClearCommand resets the shared command fields. EnsureNoCommandCandidate is the gate that other
 * edits call to cancel, apply or refuse an open candidate. Static helpers keyed on the bushing and
 * cookie-cutter template ids derive frozen print poses, frozen template info, manufacturing
 * restrictions and member completeness.
 */
using System.Runtime.CompilerServices;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Cad.DesignTemplates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Fasteners;
using Brinelor.Desktop.Workspace;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.Cad;

/// <summary>桌面 CAD 会话。</summary>
public sealed partial class CadDesignSession
{
    private readonly Dictionary<Guid, CadBrepEditTicket> _brepEdits = [];
    /// <summary>
    /// Keyed by a created object's name and its shape definition id. ApplyCommand reads it only
    /// while an automatic project name is pending, and ClearCommand empties it with each command.
    /// </summary>
    private readonly Dictionary<(string Original, string Generated), string> _commandAutomaticShapeNames = [];
    private readonly CadEditor _editor = new();
    private CadTemplateInsertMode _templateInsertMode = CadTemplateInsertMode.ReplaceCurrent;
    private readonly Dictionary<Guid, string> _automaticEmptyItemNames = [];
    private readonly Dictionary<Guid, AutomaticTemplateName> _automaticPartSetNames = [];
    /// <summary>当前工作区可用的构建体积；命令预览按它判定越界。</summary>
    private double _workspaceWidth = BuildVolume.Default.Width;
    private double _workspaceDepth = BuildVolume.Default.Depth;

    /// <summary>
    /// Compared by equality against the context captured in BeginCommand, so replacing it while a
    /// draft is open stops that draft from being applied as current.
    /// </summary>
    private CadProjectAuthoringContext _authoringContext = CadProjectAuthoringContext.CreateNewProject();
            private readonly Stack<CadCoordinateFrameUndoEntry> _undoAuthoringContexts = [];
        private readonly Stack<CadCoordinateFrameUndoEntry> _redoAuthoringContexts = [];
    private bool _showNativeCandidate = true;

    /// <summary>当前项目名称。</summary>
    public string ProjectName { get; private set; } = "姓名挂牌";

    /// <summary>
    /// Filled per created object id in ApplyCommand's commit callback.
    /// </summary>
    private readonly Dictionary<Guid, (string GeneratedName, string TypeName)> _automaticShapeNames = [];
    private Guid[] _commandGestureTargets = [];
    private Dictionary<Guid, CadRigidPose> _commandGestureFrames = [];
    private readonly Stack<SuspendedDesign> _independentSources = [];
    /// <summary>
    /// A ConditionalWeakTable does not keep its key documents alive, so entries go away with the
    /// candidate documents they describe.
    /// </summary>
    private readonly ConditionalWeakTable<CadDocument, CadDocument> _templateCandidateSources = new();

    public CadDesignSession(
        DesktopTemplateGeneratorRegistry? templateGenerators = null,
        Func<CadDocumentNames>? documentNames = null,
        CadProjectResourceBudget? projectBudget = null,
        TimeProvider? nameClock = null)
    {
        _nameClock = nameClock ?? TimeProvider.System;
        _projectBudget = projectBudget ?? CadProjectResourceBudget.Default;
        // Validate runs before the budget is used, so an invalid budget makes the constructor
        // throw.
        _projectBudget.Validate();
        // The lambda reads _authoringContext when it is called, not at construction, so hashes
        // follow whatever context is current then.
        _editor.DesignHashProvider = document =>
            CadDesignArchiveContract.DesignContentHash(new CadProjectSnapshot(document, _authoringContext, 0));
        _documentNames = documentNames ?? (() => CadDocumentNames.English);
        _templateGenerators = templateGenerators ?? new DesktopTemplateGeneratorRegistry(new FastenerStandardCatalog(), null);
        _editor.DocumentChanged += (_, _) => SessionChanged?.Invoke(this, EventArgs.Empty);
        // Any model content change marks the session dirty and drops a pending template proposal
        // and its preview editor.
        _editor.ModelContentChanged += (_, _) =>
        {
            ResolveAutomaticProjectName();
            IsDirty = true;
            _templateProposal = null;
            ClearTemplatePreviewEditor();
        };
        // Runs last, after the fields are set and the editor handlers are attached.
        NewNameTag();
    }

    /// <summary>会话状态变化。</summary>
    public event EventHandler? SessionChanged;

    /// <summary>
    /// Returns null for a non-bushing template, for an item with no output in the instance, or when
    /// the output has no print pose. Otherwise it composes the output's print frame with the item's
    /// source frame and drops the translation by zeroing Origin.
    /// </summary>
    private static CadRigidPose? BushingFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "engineering-parts.bushing")
        {
            return null;
        }
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        return output?.PrintPose is null ? null : output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }

    private static CadFrozenTemplateInfo? BushingFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "engineering-parts.bushing") return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        // Without a geometry fingerprint there is nothing to freeze against, so no info is
        // produced.
        if (output?.GeometryFingerprint is not { } fingerprint) return null;
        var restrictions = BushingManufacturingRestrictions(instance);
        // An empty restriction list is stored as null rather than as an empty list.
        return new CadFrozenTemplateInfo(instance.TemplateId, output.Role, instance.GeneratorVersion, fingerprint)
        { ManufacturingRestrictions = restrictions.Count > 0 ? restrictions : null };
    }

    /// <summary>
    /// Scans bushing part sets in order. The first instance that owns any of the given items and
    /// has at least one restriction wins. Its name is the item's current name when that item
    /// exists, else the output's stored name.
    /// </summary>
    private (string Name, IReadOnlyList<string> Codes)? BushingRestrictedInstanceOwner(IReadOnlySet<Guid> itemIds)
    {
        foreach (var part in PartSets.Where(x => x.Instance.TemplateId == "engineering-parts.bushing"))
        {
            var output = part.Instance.Outputs.FirstOrDefault(o => itemIds.Contains(o.ItemId));
            if (output is null) continue;
            var restrictions = BushingManufacturingRestrictions(part.Instance);
            if (restrictions.Count > 0)
            {
                var name = Items.FirstOrDefault(i => i.Id == output.ItemId)?.Name ?? output.Name;
                return (name, restrictions);
            }
        }
        return null;
    }

    /// <summary>尺寸和参数校验是建档提示；生产安全限制是独立门禁，正常流程不复制其判断。</summary>
    public static IReadOnlyList<string> BushingManufacturingRestrictions(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "engineering-parts.bushing") return [];
        List<string> restrictions = [];
        // Re-evaluates the instance's parameters with Store disabled and keeps only the issue
        // codes from the output gate. A repeated code collapses to one entry.
        var generated = BushingEvaluator.Evaluate(BushingInputs.Of(instance.Parameters) with { Store = false }).OutputGate;
        restrictions.AddRange(generated.Select(issue => issue.Code).Distinct(StringComparer.Ordinal));
        return restrictions;
    }

    /// <summary>快速操作的当前命令候选草案，供界面只读绑定使用。</summary>
    public CadCommandDraft? CommandDraft => _commandDraft;

    /// <summary>当前命令候选是否可以应用。</summary>
    public bool CanApplyCommand
    {
        get
        {
            // Reading the field once means every check runs against the same draft. Example: a
            // draft begun at document revision 5 stops being applicable once the document reaches
            // revision 6, even if the draft is Ready.
            var draft = _commandDraft;
            return draft is not null
                   && draft.GetSnapshot().State == CadCommandDraftState.Ready
                   && draft.ProjectId == Document.ProjectId
                   && draft.BaseDocumentRevision == Document.Revision
                   && _commandAuthoringContext == _authoringContext;
        }
    }

    /// <summary>开始一个无 BREP 的快速手工命令候选。</summary>
    public CadCommandDraft BeginCommand(
        string commandId,
        IReadOnlyList<Guid>? orderedTargets = null)
    {
        EnsureWritable();
        // Only one candidate may be open at a time. That covers a command draft, a native draft
        // that forbids independent formal edits, a template proposal, or a gesture in progress.
        if (_commandDraft is not null || _nativeDraft?.AllowsIndependentFormalEdits == false || _templateProposal is not null || _gestureStartDocument is not null)
        {
            throw new InvalidOperationException("请先完成或放弃当前候选。");
        }

        var descriptor = CadCommandRegistry.Get(commandId);
        // An explicit target list is copied as given. Otherwise a command whose descriptor allows
        // zero targets ignores the selection. Every other command takes the current selection.
        var effectiveTargets = orderedTargets?.ToArray()
                                ?? (descriptor.MaximumTargets == 0
            ? []
            : Document.SelectedObjectIds.ToArray());
        _commandDraft = new(
            commandId,
            Document,
            effectiveTargets,
            Workplane,
            DesktopCadGeometryWorker.CreateExecutors(),
            itemNamePrefix: _documentNames().ItemPrefix);
        // Captured so that CanApplyCommand and ApplyCommand can tell whether the authoring context
        // changed under the draft.
        _commandAuthoringContext = _authoringContext;
        _commandPreviewDocument = _commandDraft.GetSnapshot().Document;
        // ClearCommand removes this handler again.
        _commandDraft.Changed += OnCommandChanged;
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return _commandDraft;
    }

    /// <summary>依据预览 Revision 应用当前命令候选。</summary>
    public void ApplyCommand(long expectedPreviewRevision)
    {
        var draft = _commandDraft ?? throw new InvalidOperationException("当前没有手工命令候选。");
        var snapshot = draft.GetSnapshot();
        CadTransformDelta? transformDelta = null;
        // The delta is taken before Apply, because Commit replaces Document. Only these three
        // command ids with exactly one frozen target are recorded.
        if ((draft.Descriptor.Id is "EditObject" or "SetTransform" or "SetTransforms")
            && snapshot.FrozenTargetIds.Count == 1)
        {
            var id = snapshot.FrozenTargetIds[0];
            var before = Document.GetRequiredObject(id).Transform;
            var after = snapshot.Document.GetRequiredObject(id).Transform;
            // A move that leaves the transform unchanged records no delta, so it does not
            // overwrite the last repeatable transform.
            if (before != after)
            {
                transformDelta = CadTransformDelta.Between(before, after);
            }
        }

        try
        {
            // The callback receives the resulting document. The final argument tells the draft
            // whether the authoring context is still the one it began with.
            draft.Apply(
            Document,
            expectedPreviewRevision,
            document =>
            {
                if (_automaticProjectNamePending)
                {
                    // New objects are those whose id is absent from the current document. Only
                    // they get an automatic shape name entry.
                    foreach (var created in document.Objects.Where(item => Document.Objects.All(old => old.Id != item.Id)))
                    {
                        var shapeId = created.ShapeDefinitionId;
                        if (shapeId is not null
                            && _commandAutomaticShapeNames.TryGetValue((created.Name, shapeId), out var generatedName))
                        {
                            _automaticShapeNames[created.Id] = (created.Name, generatedName);
                        }
                    }
                }

                Commit(document, null, "human");
            },
            _commandAuthoringContext == _authoringContext);
        }
        catch (Exception ex) when (IsBrepPreservationRejection(ex))
        {
            // A BREP preservation rejection is rethrown wrapped in the geometry-blocked exception.
            // Any failure leaves the draft open, because ClearCommand is only reached on success.
            throw new CadOrdinaryGeometryBlockedException(ex);
        }
        if (transformDelta is not null)
        {
            // Stored with the project id so that a repeat in a different project falls back to the
            // editor's delta.
            _lastConfirmedTransform = (Document.ProjectId, transformDelta);
        }

        ClearCommand();
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>从最近一次确认的同一项目变换派生重复变换操作。</summary>
    public CadOperation? CreateRepeatTransformOperation(bool duplicate)
    {
        // Prefers the session's last confirmed delta for this project, then the editor's last
        // delta. It returns null when neither exists.
        var delta = _lastConfirmedTransform is { } last && last.ProjectId == Document.ProjectId
            ? last.Delta
            : ActiveEditor.LastTransformDelta;
        return delta is null
            ? null
            : new()
            {
                Id = "repeat",
                Kind = duplicate ? CadOperationKind.RepeatDuplicateTransform : CadOperationKind.RepeatTransform,
                TransformDelta = delta,
            };
    }

    /// <summary>丢弃当前命令候选并释放专属会话。</summary>
    public async Task DiscardCommandAsync()
    {
        if (_commandDraft is null)
        {
            return;
        }
        // ConfigureAwait(true) resumes on the captured context, so the clear and the event run
        // there.
        await _commandDraft.CancelAsync().ConfigureAwait(true);
        ClearCommand();
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>取回模板成员输入；输入仍按归档真相存在，所属实例保持正常模板身份。</summary>
    public void RestoreArchivedInput(Guid objectId)
    {
        EnsureNoCommandCandidate();
        // A missing procedural part or presentation counts as not archived and throws.
        if (EditableDocument.Procedural?.Presentation?.Objects.Any(item => item.ObjectId == objectId && item.IsArchivedInput) != true)
        {
            throw new InvalidOperationException("该对象不是收纳输入。");
        }

        CommitActive(CadProceduralPresentation.SetObject(EditableDocument, objectId, visible: false, archived: false), "human");
    }

    private void OnCommandChanged(object? sender, EventArgs args)
    {
        // Changes from any sender other than the current draft are ignored.
        if (sender is CadCommandDraft draft && ReferenceEquals(draft, _commandDraft))
        {
            _commandPreviewDocument = draft.GetSnapshot().Document;
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ClearCommand()
    {
        // Unsubscribes before dropping the reference. The draft is not cancelled here, so callers
        // that need cancellation do it first.
        if (_commandDraft is not null)
        {
            _commandDraft.Changed -= OnCommandChanged;
        }
        _commandAutomaticShapeNames.Clear();
        _commandDraft = null;
        _commandPreviewDocument = null;
        _commandAuthoringContext = null;
    }

    /// <summary>在写入编辑器前停止编辑者。</summary>
    // Caller flags: cancelCommand/restoreSelection drop the command candidate first (the formal
    // document keeps its own selection); discardNativeDraft drops the native draft; clearIfEmpty drops
    // a command that has no input yet; commitCandidatesAtStructureBoundary applies a ready command;
    // armCanceledPreview makes a template preview still generating stale; requireNoPreview also
    // blocks on a template proposal or preview; allowReadyConfirmation lets a ready command stand.
    // allowBushing, allowProjectPreview and allowCompatibilityBooleanCandidate name states this check
    // never blocks on; includePartSetTemplate (PreviewPartSetAsync) keeps the base check, since a
    // part-set preview is re-prepared while the previous one is shown.
    private void EnsureNoCommandCandidate(bool requireWritable = true, bool cancelCommand = false,
        bool discardNativeDraft = false, bool clearIfEmpty = false, bool restoreSelection = false,
        bool commitCandidatesAtStructureBoundary = false, bool armCanceledPreview = false,
        bool requireNoPreview = false, bool includePartSetTemplate = false, bool allowReadyConfirmation = false,
        bool allowBushing = false, bool allowProjectPreview = false, bool allowCompatibilityBooleanCandidate = false)
    {
        if (requireWritable)
        {
            EnsureWritable();
        }
        // The snapshot is taken once, and the branches below use that state.
        var commandState = _commandDraft?.GetSnapshot();
        // A command driven by a gesture is never cancelled or applied here. A draft already in the
        // Cancelled state is cleared without being cancelled again.
        if (_commandDraft is not null && !_isCommandGesture && (cancelCommand || restoreSelection
            || (clearIfEmpty && commandState!.State is CadCommandDraftState.InputRequired or CadCommandDraftState.Cancelled)))
        {
            if (commandState!.State != CadCommandDraftState.Cancelled) _commandDraft.Cancel();
            ClearCommand();
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
        else if (commitCandidatesAtStructureBoundary && commandState?.State == CadCommandDraftState.Ready && !_isCommandGesture)
        {
            ApplyCommand(commandState.PreviewRevision);
        }
        if (discardNativeDraft && _nativeDraft is not null)
        {
            DiscardNativeDraft();
        }
        if (armCanceledPreview)
        {
            // Bumping the request version makes any preview result still being generated stale.
            _templatePreviewRequestVersion++;
        }
        if (requireNoPreview && (_templateProposal is not null || HasEditableTemplatePreview))
        {
            throw new InvalidOperationException("请先应用或放弃当前模板预览。");
        }
        // A ready command may stand only if the native draft is absent or allows independent
        // edits, and no gesture is running.
        if (allowReadyConfirmation && _commandDraft?.GetSnapshot().State == CadCommandDraftState.Ready
            && _nativeDraft?.AllowsIndependentFormalEdits != false && !_isCommandGesture)
        {
            return;
        }
        // The final gate. Whatever candidate the earlier branches did not clear causes a throw.
        if (_commandDraft is not null || _nativeDraft?.AllowsIndependentFormalEdits == false || _isCommandGesture)
        {
            throw new InvalidOperationException("请先应用或放弃当前命令候选。");
        }
    }

    /// <summary>饼干模身份不正常时阻止解除模板关联或复制为普通物品。</summary>
    private static string? CookieCutterFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        // Returns null for other templates and for a cookie cutter whose identity is ready.
        // Otherwise it returns the blocking message with the resolved reason.
        if (instance.TemplateId != "craft.cookie-cutter-stamp")
        {
            return null;
        }
        var identity = CookieCutterGenerator.Identity(instance, null);
        if (!identity.Ready)
        {
            return $"「{instance.SuiteName}」生成身份不正常（{CookieCutterParameterResolver.Phrase(identity.Reason, identity.Rule, CookieCutterGeometryRules.Current)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
        }
        return null;
    }

    /// <summary>检查饼干模实例的成员物品是否齐全；齐全时返回 null。</summary>
    public static string? CookieCutterMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "craft.cookie-cutter-stamp") return null;
        var roles = CookieCutterTemplateDefinition.MembersOf(CookieCutterParameterResolver.Structure(instance.Parameters));
        // A null item list counts as empty, so every role is then reported missing.
        var present = (document.Items ?? Array.Empty<CadDesignItem>()).Select(i => i.Id).ToHashSet();
        var missing = roles.Where(role =>
        {
            var output = instance.Output(role);
            // A role is missing if it has no output, if its output has an empty item id, or if its
            // item is not in the document.
            return output is null || output.ItemId == Guid.Empty || !present.Contains(output.ItemId);
        }).ToList();
        // Extra or duplicate outputs also fail the count check. Example: three roles all present
        // but four outputs, so the message lists all three roles.
        if (missing.Count == 0 && instance.Outputs.Count == roles.Count) return null;
        IReadOnlyList<string> listed = missing.Count > 0 ? missing : roles;
        return $"「{instance.SuiteName}」缺少成员物品（{string.Join("、", listed.Select(CookieCutterTemplateDefinition.RoleName))}）——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
    }

    private void EnsureCookieCutterSavable()
    {
        foreach (var part in PartSets)
        {
            var problem = CookieCutterMemberProblem(Document, part.Instance);
            if (problem is not null)
            {
                // Stops at the first instance with a problem. Non-cookie-cutter instances never
                // report one.
                throw new PartSetBlockedException("B-CKS-MEMBERS", problem);
            }
        }
    }

    private static CadPartSetTemplateInstance RegenerateCookieCutterCopy(CadPartSetTemplateInstance copy)
    {
        // Every role the parameters require must already have an output, otherwise the copy is
        // refused.
        if (CookieCutterTemplateDefinition.MembersOf(CookieCutterParameterResolver.Structure(copy.Parameters)).Any(role => copy.Output(role) is null))
        {
            throw new InvalidDataException($"「{copy.SuiteName}」成员不完整，不能复制");
        }
        // ToDictionary throws if two outputs share a role.
        var itemIds = copy.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(o => o.Role, o => o.Name, StringComparer.Ordinal);
        // Regenerates with the copy's item ids, names and sources at revision 1, so the outputs
        // stay tied to the copied items.
        var generated = CookieCutterGenerator.Generate(new CookieCutterGenerationRequest(copy.InstanceId, copy.Parameters, itemIds, names, copy.Origin, copy.SuiteName, 1)
        {
            TextOutlines = copy.TextOutlines,
            PatternSources = copy.PatternSources,
            ImageSources = copy.ImageSources,
        });
        // Restores each role's copied name over the generated one, resets the output revisions to
        // 1, and keeps the copy's pattern and image sources.
        return generated with
        {
            Outputs = [.. generated.Outputs.Select(o => o with { Name = names.GetValueOrDefault(o.Role) ?? o.Name, Revision = 1 })],
            PatternSources = copy.PatternSources,
            ImageSources = copy.ImageSources,
        };
    }

    /// <summary>
    /// Same pose derivation as the bushing variant, applied to cookie-cutter instances.
    /// </summary>
    private static CadRigidPose? CookieCutterFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "craft.cookie-cutter-stamp")
        {
            return null;
        }
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        return output?.PrintPose is null ? null : output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }

    private static CadFrozenTemplateInfo? CookieCutterFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "craft.cookie-cutter-stamp") return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        if (output?.GeometryFingerprint is not { } fingerprint) return null;
        // Unlike the bushing variant, no manufacturing restrictions are attached.
        return new CadFrozenTemplateInfo(instance.TemplateId, output.Role, instance.GeneratorVersion, fingerprint);
    }
}
