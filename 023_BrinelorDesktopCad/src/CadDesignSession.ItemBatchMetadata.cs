/*
 * Checks holiday-pendant part sets before they are saved or copied, switches between a design and
 * the independent results opened from it, and applies batch edits to items. Batch edits and new
 * shapes run on a scratch session that CreateItemBatchSession builds over the current Document,
 * and that session's Document is then passed to Commit once. OpenIndependentResultAsync captures
 * the whole session state in a SuspendedDesign and pushes it on _independentSources.
 * ReturnToIndependentSourceAsync restores that state field by field, pops it and can commit a
 * merge. Both save a recovery snapshot of the design being left before switching, and every public
 * method that changes the session first calls EnsureDslEditable, directly or through a helper.
 */
using System.Linq;

using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using Brinelor.Desktop.Cad.DesignTemplates;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    // 保存/输出前校验必要本地 SVG 资源是否齐全；resolver 在 Core，提示文案只留这里（桌面文案）。
    public static string? HolidayPendantResourceProblem(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // Only holiday-pendant instances whose pattern source is "svg" need a local resource, so
        // any other instance has no problem to report.
        if (instance.TemplateId != "decor.holiday-pendant"
            || HolidayPendantParameterResolver.PatternSource(instance.Parameters) != "svg")
        {
            return null;
        }
        var res = HolidayPendantParameterResolver.SvgResource(instance.Parameters);
        if (res is null)
        {
            return $"「{instance.SuiteName}」已选“本地 SVG”但没有导入资源——不能保存或输出该实例（请导入 SVG 或换图案）";
        }
        // A missing PatternSources map counts as missing, as does a missing or empty entry under
        // the resource Id; the message shows the resource name, or its Id when the name is empty.
        if (instance.PatternSources?.TryGetValue(res.Id, out var svg) != true || svg.Length <= 0)
        {
            return $"「{instance.SuiteName}」必需 SVG 资源 {(res.Name.Length > 0 ? res.Name : res.Id)} 缺失——不能重新生成或输出该实例（不拿旧模型贴新名字）；重新导入同一文件（内容相同即恢复同一身份）或换图案";
        }
        return null;
    }

    private void EnsureHolidayPendantSavable()
    {
        // Part sets are checked in order and the first problem throws. Within a set the member
        // check runs before the resource check, so a set that fails both reports B-HPD-MEMBERS.
        foreach (var set in PartSets)
        {
            var member = HolidayPendantMemberProblem(Document, set.Instance);
            if (member != null)
            {
                throw new PartSetBlockedException("B-HPD-MEMBERS", member);
            }
            if (HolidayPendantResourceProblem(set.Instance) is { } p)
            {
                throw new PartSetBlockedException("B-HPD-RESOURCE", p);
            }
        }
    }

    // 复制身份原则：用副本参数与资源以同一生成函数重建（沿用成员名字，Revision 1），
    // 不复制来源本体。
    private static CadPartSetTemplateInstance RegenerateHolidayPendantCopy(CadPartSetTemplateInstance copy)
    {
        // The body member and a usable SVG resource are checked first, so an unusable copy fails
        // with InvalidDataException before anything is generated.
        if (copy.Output("body") is null)
        {
            throw new InvalidDataException($"「{copy.SuiteName}」没有挂件本体成员，不能复制");
        }
        if (HolidayPendantResourceProblem(copy) is { } problem)
        {
            throw new InvalidDataException(problem);   // 缺少必需 SVG 资源：不重建、不拿旧模型贴新名字
        }
        // Old ids and names are keyed by role so that regenerated outputs keep them per role;
        // ToDictionary throws if two outputs share a role.
        var oldIds = copy.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var oldNames = copy.Outputs.ToDictionary(o => o.Role, o => o.Name, StringComparer.Ordinal);
        var inputs = HolidayPendantGenerator.InputsFromInstance(copy);
        var clone = HolidayPendantGenerator.Generate(
            new HolidayPendantGenerationRequest(
                copy.InstanceId, copy.Parameters, oldIds, oldNames,
                copy.Origin, copy.SuiteName, ResultVersion: 1)
            {
                SvgSource = inputs.SvgSource,
                Text = inputs.Text,
            });
        // After generation, names are restored by role, with the generated name kept for a role
        // that had no old name, and every output's Revision is reset to 1.
        return clone with
        {
            Outputs = clone.Outputs.Select(o => o with
            {
                Name = oldNames.GetValueOrDefault(o.Role) ?? o.Name,
                Revision = 1,
            }).ToList(),
        };
    }

    // 冻结收据保留成员的打印位置（原点归零）。
    private static CadRigidPose? HolidayPendantFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        // Returns null for other templates, or when the item is not an output of this instance, or
        // when that output has no PrintPose.
        if (instance.TemplateId != "decor.holiday-pendant"
            || instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is not { PrintPose: not null } member)
        {
            return null;
        }
        // The member's print frame is composed with the item's source frame, and zeroing Origin
        // drops only the translation.
        return member.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }

    // 冻结收据保留成员的几何指纹。
    private static CadFrozenTemplateInfo? HolidayPendantFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        // Returns null for other templates, or when the item's output has no geometry fingerprint.
        if (instance.TemplateId != "decor.holiday-pendant"
            || instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is not { GeometryFingerprint: { } } member)
        {
            return null;
        }
        return new CadFrozenTemplateInfo(instance.TemplateId, member.Role, instance.GeneratorVersion, member.GeometryFingerprint);
    }

    public bool HasIndependentSource => _independentSources.Count > 0;

    public void EnsureAssistedSubmissionReady() => EnsureDslEditable();

    public void RecordAssistedActivity(CadDesignTaskRecord activity)
    {
        EnsureAssistedSubmissionReady();
        // Append may return the same instance; the reference check then skips Commit, so an
        // unchanged document commits nothing.
        var document = CadDesignTaskActivity.Append(Document, activity);
        if (!ReferenceEquals(document, Document))
        {
            Commit(document);
        }
    }

    public bool CanMergeIndependentResult
    {
        get
        {
            // Mergeability is judged only against the most recently suspended source.
            return _independentSources.TryPeek(out var source)
                && CadAssistedResultMerge.CanMerge(source.Snapshot, CreateProjectSnapshot());
        }
    }

    public async Task OpenIndependentResultAsync(
        string path,
        CancellationToken cancellationToken = default,
        DesktopProjectRecoveryStore? recovery = null)
    {
        EnsureDslEditable();
        var result = await DesktopProjectFileService.LoadAsync(path, _projectBudget, cancellationToken);
        // 同一反馈链可反复重新导出；保留最早父方向，不把结果再压成栈。
        var sameFeedbackRoot = _independentSources.TryPeek(out var topSource)
            && CadAssistedResultMerge.CanMerge(topSource.Snapshot, result);
        // A file with the current ProjectId is ignored and leaves the session untouched, even
        // though it was already loaded once.
        if (result.Document.ProjectId == Document.ProjectId)
        {
            return;
        }
        // The limit of 16 suspended designs is checked before any state is captured, whether or
        // not a bookmark would be pushed.
        if (_independentSources.Count >= 16)
        {
            throw new InvalidOperationException("请先返回并保存先前设计。");
        }
        var previous = CreateProjectSnapshot();
        // The bookmark copies both name dictionaries and turns the undo and redo context stacks
        // into arrays, so edits in the opened result do not change what is restored later.
        var bookmark = new SuspendedDesign(
            _editor.Suspend(),
            previous,
            ProjectPath,
            ProjectName,
            IsDirty,
            IsReadOnly,
            FormatReadOnlyReason,
            RequiresDesktopMigration,
            _automaticProjectNamePending,
            _savedProjectName,
            new Dictionary<Guid, string>(_automaticEmptyItemNames),
            new Dictionary<Guid, AutomaticTemplateName>(_automaticPartSetNames),
            _undoDepth,
            _redoDepth,
            _undoAuthoringContexts.ToArray(),
            _redoAuthoringContexts.ToArray());
        // The design being left is saved to recovery and set as the DSL baseline before LoadAsync
        // replaces it.
        await (recovery ?? new DesktopProjectRecoveryStore()).SaveAsync(previous, cancellationToken);
        EnsureDslBaseline(previous);
        await LoadAsync(path, cancellationToken);
        // When the result belongs to the top source's feedback chain, no bookmark is pushed, so
        // returning still leads to the earliest parent.
        if (!sameFeedbackRoot)
        {
            _independentSources.Push(bookmark);
        }
        // The opened result is detached from its file path and counted as changed and needing
        // desktop migration.
        ProjectPath = null;
        IsDirty = true;
        RequiresDesktopMigration = true;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task ReturnToIndependentSourceAsync(
        bool merge,
        CancellationToken cancellationToken = default,
        DesktopProjectRecoveryStore? recovery = null)
    {
        EnsureDslEditable();
        if (!_independentSources.TryPeek(out var source))
        {
            throw new InvalidOperationException("SOURCE_MISSING");
        }
        var current = CreateProjectSnapshot();
        // The merge is prepared from the current snapshot before any state is restored, because
        // restoring replaces what CreateProjectSnapshot would return.
        var merged = merge ? CadAssistedResultMerge.Prepare(source.Snapshot, current) : null;
        await (recovery ?? new DesktopProjectRecoveryStore()).SaveAsync(current, cancellationToken);
        EnsureDslBaseline(current);
        _authoringContext = source.Snapshot.AuthoringContext;
        _projectBusinessMetadata = source.Snapshot.BusinessMetadata;
        _editor.Resume(source.Editor);
        ProjectLoadGeneration++;
        ProjectPath = source.Path;
        ProjectName = source.Name;
        IsDirty = source.Dirty;
        IsReadOnly = source.ReadOnly;
        FormatReadOnlyReason = source.Reason;
        RequiresDesktopMigration = source.Migration;
        _automaticProjectNamePending = source.AutomaticNamePending;
        // Both dictionaries are refilled in place from the bookmark instead of being replaced.
        _automaticEmptyItemNames.Clear();
        foreach (var pair in source.AutomaticItemNames)
        {
            _automaticEmptyItemNames.Add(pair.Key, pair.Value);
        }
        _automaticPartSetNames.Clear();
        foreach (var pair in source.AutomaticPartSetNames)
        {
            _automaticPartSetNames.Add(pair.Key, pair.Value);
        }
        _savedProjectName = source.SavedName;
        _projectNameVersion++;
        _undoDepth = source.UndoDepth;
        _redoDepth = source.RedoDepth;
        _undoAuthoringContexts.Clear();
        _redoAuthoringContexts.Clear();
        // The saved arrays list each stack from the top down, so pushing them reversed puts the
        // former top entry back on top.
        foreach (var entry in source.UndoContexts.Reverse())
        {
            _undoAuthoringContexts.Push(entry);
        }
        foreach (var entry in source.RedoContexts.Reverse())
        {
            _redoAuthoringContexts.Push(entry);
        }
        SynchronizeAuthoringWorkspace();
        // The bookmark is popped only after all its state has been restored, so an exception above
        // leaves it on the stack.
        _independentSources.Pop();
        if (merged is not null)
        {
            // The merged document is committed onto the restored source as one step, with a
            // coordinate-frame undo entry that goes from the source's frame and context to the
            // merged ones.
            var mergedFrame = merged.AuthoringContext.CoordinateFrame;
            Commit(
                merged.Document,
                new CadCoordinateFrameUndoEntry(
                    _authoringContext.CoordinateFrame,
                    mergedFrame)
                {
                    PreviousContext = _authoringContext,
                    NextContext = merged.AuthoringContext,
                });
        }
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<Guid> AddShapeToNewItemAsync(
        string definitionId,
        string name,
        CancellationToken cancellationToken = default)
    {
        EnsureDslEditable();
        EnsureNoCommandCandidate(allowProjectPreview: true);
        var source = Document;
        var stage = CreateItemBatchSession(source);
        var item = stage.CreateItem();
        var draft = stage.BeginCommand("AddShape");
        // The shape is previewed as an AddShape command in the staging session and applied from
        // the preview revision; a failed receipt throws its exception and nothing is committed.
        var receipt = await draft.PreviewAsync(
            stage.CreateShapeOperation(definitionId, name),
            cancellationToken);
        if (!receipt.Succeeded)
        {
            throw receipt.ToException();
        }
        stage.ApplyCommand(draft.GetSnapshot().PreviewRevision);
        // Cancellation is checked after staging but before Commit, and a Document replaced during
        // the await also aborts, so the staged result is never committed over a changed project.
        cancellationToken.ThrowIfCancellationRequested();
        if (!ReferenceEquals(source, Document))
        {
            throw new InvalidOperationException("创建期间工程已变化，未提交新物品。");
        }
        // 工程仍待自动命名时，记录新物品及其新增对象的自动名字。
        if (_automaticProjectNamePending)
        {
            _automaticEmptyItemNames[item.Id] = item.Name;
            // Objects whose Id is absent from the source document are the ones this command added,
            // and each records its generated name paired with the trimmed requested name.
            foreach (var obj in stage.Document.Objects.Where(obj => source.Objects.All(old => old.Id != obj.Id)))
            {
                _automaticShapeNames[obj.Id] = (obj.Name, name.Trim());
            }
        }
        Commit(stage.Document);
        return item.Id;
    }

    public void SetItemsVisible(IEnumerable<Guid> ids, bool visible)
    {
        ChangeItemMetadata(ids, (stage, id) => stage.SetItemVisible(id, visible));
    }

    public void SetItemsLocked(IEnumerable<Guid> ids, bool locked)
    {
        ChangeItemMetadata(ids, (stage, id) => stage.SetItemLocked(id, locked));
    }

    public void SetItemsPurpose(IEnumerable<Guid> ids, CadPartPurpose purpose)
    {
        ChangeItemMetadata(ids, (stage, id) => stage.SetItemPurpose(id, purpose));
    }

    private void ChangeItemMetadata(IEnumerable<Guid> itemIds, Action<CadDesignSession, Guid> update)
    {
        EnsureDslEditable();
        EnsureNoCommandCandidate(allowProjectPreview: true);
        // Duplicate ids are collapsed, and an empty selection returns without creating a stage or
        // committing.
        var ids = itemIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            return;
        }
        // All updates run on one staging session and reach Commit together, so the whole batch is
        // a single commit.
        var stage = CreateItemBatchSession(Document);
        foreach (var id in ids)
        {
            update(stage, id);
        }
        Commit(stage.Document);
    }

    public void SetItemEditPoses(IReadOnlyDictionary<Guid, CadRigidPose> poses)
    {
        EnsureDslEditable();
        EnsureNoCommandCandidate(allowProjectPreview: true);
        // Every entry is checked before anything is committed: Single throws for an id with no
        // matching item, a locked item throws, and each pose validates itself.
        foreach (var pair in poses)
        {
            if (Items.Single(item => item.Id == pair.Key).IsLocked)
            {
                throw new InvalidOperationException("锁定物品不能移动。");
            }
            pair.Value.Validate();
        }
        // An empty map passes the checks and returns without committing.
        if (poses.Count == 0)
        {
            return;
        }
        Commit(Document with
        {
            Items = Items.Select(item => poses.TryGetValue(item.Id, out var pose)
                ? item with { EditPose = pose }
                : item).ToArray(),
        });
    }

    private Guid[] ValidateItemBatch(IEnumerable<Guid> itemIds, bool allowLocked = false)
    {
        EnsureDslEditable();
        EnsureNoCommandCandidate(allowProjectPreview: true);
        // Duplicate ids are collapsed, and an empty selection throws here instead of returning.
        var ids = itemIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            throw new InvalidOperationException("请选择物品。");
        }
        foreach (var id in ids)
        {
            // Single still throws for an unknown id even when allowLocked is true.
            if (Items.Single(item => item.Id == id).IsLocked && !allowLocked)
            {
                throw new InvalidOperationException("锁定物品不能删除。");
            }
        }
        return ids;
    }

    private CadDesignSession CreateItemBatchSession(CadDocument source)
    {
        // The stage is a separate session that shares the generators, document names and budget,
        // and copies the authoring context, business metadata and part-set readiness settings; the
        // initializer can set private fields because it is the same class.
        var stage = new CadDesignSession(
            _templateGenerators,
            _documentNames,
            _projectBudget)
        {
            _authoringContext = _authoringContext,
            _projectBusinessMetadata = _projectBusinessMetadata,
            PartSetReadiness = PartSetReadiness,
            PartSetFreezeBlock = PartSetFreezeBlock
        };
        // The source document is loaded into the stage's editor, and callers then read
        // stage.Document and commit it on this session.
        stage._editor.LoadDocument(source);
        return stage;
    }
}
