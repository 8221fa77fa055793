using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.FlowerFrog;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.HolidayPendant;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>The flower frog's own freeze phrasing: null while the generator identity is intact, and for every other template instance.</summary>
    private static string? FlowerFrogFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "garden.flower-frog") return null;
        var state = FlowerFrogGenerator.Identity(instance);
        return state.Ready
            ? null
            : $"「{instance.SuiteName}」生成身份不正常（{FlowerFrogParameterResolver.Phrase(state.Reason, state.Rule, FlowerFrogGeometryRules.Current)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }

    /// <summary>Regenerates a flower frog copy's items, keeping the member names; throws when the copy has no body member.</summary>
    private static CadPartSetTemplateInstance RegenerateFlowerFrogCopy(CadPartSetTemplateInstance copy)
    {
        // Only the body member is checked here. Duplicate roles among the outputs would make
        // ToDictionary throw.
        if (copy.Output("body") == null) throw new InvalidDataException($"「{copy.SuiteName}」没有定位盘成员，不能复制");
        var byRole = copy.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(o => o.Role, o => o.Name, StringComparer.Ordinal);
        var payload = FlowerFrogGenerator.Generate(new FlowerFrogGenerationRequest(copy.InstanceId, copy.Parameters, byRole, names,
            copy.Origin, copy.SuiteName, 1));
        // A `with` copy is made so Outputs can be reassigned without altering the generator's
        // returned payload.
        var regenerated = payload with { Outputs = [.. payload.Outputs.Select(o => o with
            { Name = names.GetValueOrDefault(o.Role) ?? o.Name, Revision = 1 })] };
        return regenerated;
    }

    /// <summary>The flower frog's frozen pose for a copy: the output's print frame composed with the source item's frame, carrying only orientation. Null for every other instance or a member without a print pose.</summary>
    private static CadRigidPose? FlowerFrogFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
        => instance.TemplateId == "garden.flower-frog"
           && instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is { PrintPose: not null } output
            ? output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero }
            : null;

    /// <summary>The frozen template info of a flower frog member: template id, role, generator version and geometry fingerprint; null for anything else.</summary>
    private static CadFrozenTemplateInfo? FlowerFrogFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
        => instance.TemplateId == "garden.flower-frog"
           && instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is { GeometryFingerprint: { } fingerprint } output
            ? new CadFrozenTemplateInfo(instance.TemplateId, output.Role, instance.GeneratorVersion, fingerprint)
            : null;

    /// <summary>Whether a command transform gesture is in progress.</summary>
    public bool IsCommandTransformGesture => _isCommandGesture;

    public bool BeginCommandTransformGesture(IReadOnlyList<Guid> targets)
    {
        // Only one gesture or preview at a time. A pending command candidate, a gesture start
        // document or a template proposal blocks a new start.
        EnsureNoCommandCandidate(true);
        if (_gestureStartDocument != null || _templateProposal != null) throw new InvalidOperationException("请先完成当前预览或手势。");
        // A false return means the transform command cannot run on these targets. No state has
        // been set yet.
        if (!CadCommandRegistry.Check("SetTransforms", Document, targets).CanExecute) return false;
        // Committed frame per item: edit pose composed with the inverse source frame. Items with
        // no entry are left unprojected and are mapped back unchanged at finish.
        var committedFrames = Document.Items?.ToDictionary(item => item.Id, item => item.EditPose.Compose(item.SourceFrame.Inverse())) ?? new Dictionary<Guid, CadRigidPose>();
        var detached = Document.CreateDetachedSnapshot();
        // Compose the item frames onto the detached copy's object transforms.
        var baseFrames = detached.Objects.Where(item => item.ItemId is { } itemId && committedFrames.ContainsKey(itemId))
            .ToDictionary(item => item.Id, item => committedFrames[item.ItemId!.Value]);
        var session = new CadEditor { SnapIncrement = SnapIncrement, RotationSnapDegrees = RotationSnapDegrees };
        // Procedural and assembly data are dropped from the scratch editor, so the gesture moves
        // plain objects only. The live document stays untouched until the operation is applied.
        session.LoadDocument(detached with
        {
            Procedural = null,
            Assembly = null,
            Objects = [.. detached.Objects.Select(item => baseFrames.TryGetValue(item.Id, out var frame)
                ? item with { Transform = DesktopItemProjection.Transform(item.Transform, frame) } : item)],
        });
        session.SetWorkplane(Workplane);
        // A single target uses the single-item gesture and several targets use the selection
        // gesture. The finish call must end the same kind, which _isSelectionTransformGesture
        // records.
        if (!(targets.Count == 1 ? session.BeginTransformGesture(targets[0]) : session.BeginSelectionTransformGesture(targets))) return false;
        _gestureEditor = session;
        _gestureStartDocument = Document;
        _commandGestureTargets = [.. targets];
        _commandGestureContext = _authoringContext;
        _isCommandGesture = true;
        _commandGestureFrames = baseFrames;
        _isSelectionTransformGesture = targets.Count > 1;
        _isGroupTransformGesture = false;
        return true;
    }

    /// <summary>Finishes or cancels one move gesture with exactly one new transform
    /// operation. Multi-item completions use selection-transform. A return with no
    /// operation means the gesture was cancelled or ended at the start pose.</summary>
    public (CadOperation Operation, IReadOnlyList<Guid> Targets)? FinishCommandTransformGesture(bool cancel)
    {
        if (!_isCommandGesture || _gestureEditor is not { } editor || _gestureStartDocument is not { } before) return null;
        var targets = _commandGestureTargets;
        var context = _commandGestureContext;
        try
        {
            if (_isSelectionTransformGesture) editor.EndSelectionTransformGesture(cancel);
            else editor.EndTransformGesture(cancel);
            if (cancel) return null;
            // The gesture edited a snapshot of the document captured at start. If the live
            // document or authoring context was replaced meanwhile, the result would apply to the
            // wrong state, so it is refused.
            if (!ReferenceEquals(Document, before) || _authoringContext != context) throw new InvalidOperationException("手势期间工程或参考上下文已变化，请重新操作。");
            var finalPoses = targets.Select(id =>
            {
                var after = editor.Document.GetRequiredObject(id).Transform;
                var startTransform = before.GetRequiredObject(id).Transform;
                // Items with a committed frame were moved in frame space. Map back through the
                // inverse frame, but if the editor left the item exactly at its projected start,
                // return the original start transform so that rounding in the inverse cannot turn
                // a no-op into a change.
                return !_commandGestureFrames.TryGetValue(id, out var frame) ? after
                    : after == DesktopItemProjection.Transform(startTransform, frame) ? startTransform
                    : DesktopItemProjection.Transform(after, frame.Inverse());
            }).ToArray();
            // A gesture that ends where it began yields no operation, so an untouched drag never
            // adds an undo step.
            if (targets.Select(id => before.GetRequiredObject(id).Transform).SequenceEqual(finalPoses)) return null;
            return (new CadOperation
            {
                Id = "gesture", Kind = CadOperationKind.SetTransforms,
                Transforms = finalPoses,
            }, targets);
        }
        finally
        {
            // The gesture state is cleared in every outcome, including cancel, the no-change
            // return and exceptions, so a new gesture can always begin.
            _gestureEditor = null;
            _gestureStartDocument = null;
            _isCommandGesture = false;
            _commandGestureTargets = [];
            _commandGestureContext = null;
            _isSelectionTransformGesture = false;
            _isGroupTransformGesture = false;
            _commandGestureFrames = [];
        }
    }

    /// <summary>The hand stamp's own freeze phrasing: null while the generator identity is intact, and for every other template instance.</summary>
    private static string? HandStampFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "craft.hand-stamp") return null;
        var state = HandStampGenerator.Identity(instance, null);
        return state.Ready
            ? null
            : $"「{instance.SuiteName}」生成身份不正常（{HandStampParameterResolver.IdentityWhy(state)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }

    /// <summary>Names the hand-stamp members whose items are missing from the document, or reports an output count that does not match the member roster. Null when complete and for every other instance.</summary>
    public static string? HandStampMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "craft.hand-stamp") return null;
        var members = HandStampTemplateDefinition.MembersOf(instance.Parameters);
        var split = HandStampParameterResolver.Split(instance.Parameters);
        // A document with null Items is treated as empty, so every member is reported missing.
        var present = (document.Items ?? []).Select(i => i.Id).ToHashSet();
        // A role counts as missing when it has no output, an empty item id, or an item id not in
        // the document.
        var missing = members.Where(r => instance.Output(r) is not { ItemId: var id } || id == Guid.Empty || !present.Contains(id)).ToList();
        // Complete means no missing role and exactly one output per member. When only the count is
        // off, every member name is listed, because no single one is absent.
        return missing.Count == 0 && instance.Outputs.Count == members.Count
            ? null
            : $"「{instance.SuiteName}」缺少成员物品（{string.Join("、", (missing.Count > 0 ? missing : members).Select(r => HandStampTemplateDefinition.RoleName(r, split)))}）——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
    }

    /// <summary>Refuses to save while any part set's hand-stamp instance has lost member items.</summary>
    private void EnsureHandStampSavable()
    {
        foreach (var location in PartSets)
        {
            var problem = HandStampMemberProblem(Document, location.Instance);
            // The first blocked part set stops the save; later ones are not reported.
            if (problem != null) throw new PartSetBlockedException("B-HST-MEMBERS", problem);
        }
    }

    /// <summary>Regenerates a hand stamp copy's items, keeping the member names and carrying the copy's text outlines, pattern and image sources into the regenerated instance. Throws when the copy's members are incomplete.</summary>
    private static CadPartSetTemplateInstance RegenerateHandStampCopy(CadPartSetTemplateInstance copy)
    {
        var roles = HandStampTemplateDefinition.MembersOf(copy.Parameters);
        // Regeneration reuses the copy's item ids by role. Every member must have an output and
        // there must be no extra outputs, or ToDictionary and the generator would see a mismatched
        // roster.
        if (roles.Any(r => copy.Output(r) == null) || copy.Outputs.Count != roles.Count) throw new InvalidDataException($"「{copy.SuiteName}」成员不完整，不能复制");
        var byRole = copy.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(o => o.Role, o => o.Name, StringComparer.Ordinal);
        // The copy's outlines, pattern and image sources are passed in so the regenerated geometry
        // matches what the copy shows. The trailing 1 is passed through as the generator's last
        // argument.
        var payload = HandStampGenerator.Generate(new HandStampGenerationRequest(copy.InstanceId, copy.Parameters, byRole, names,
            copy.Origin, copy.SuiteName, 1)
        {
            TextOutlines = copy.TextOutlines, PatternSources = copy.PatternSources, ImageSources = copy.ImageSources,
            Kernel = HandStampSessionKernel.Value,
        });
        // Generated names are replaced by the copy's member names where a role had one, and each
        // output restarts at revision 1.
        var outputs = new List<CadPartSetTemplateOutput>(payload.Outputs.Select(o => o with
            { Name = names.GetValueOrDefault(o.Role) ?? o.Name, Revision = 1 }));
        // The pattern and image sources are set again in the `with` copy, so the result holds
        // the copy's own sources, not whatever the generator returned.
        var regenerated = payload with { Outputs = [.. outputs], PatternSources = copy.PatternSources, ImageSources = copy.ImageSources };
        return regenerated;
    }

    /// <summary>The hand stamp's frozen pose for a copy: the output's print frame composed with the source item's frame, carrying only orientation.</summary>
    private static CadRigidPose? HandStampFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
        => instance.TemplateId == "craft.hand-stamp"
           && instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is { PrintPose: not null } output
            ? output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero }
            : null;

    /// <summary>The frozen template info of a hand-stamp member item; null for anything else.</summary>
    private static CadFrozenTemplateInfo? HandStampFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
        => instance.TemplateId == "craft.hand-stamp"
           && instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is { GeometryFingerprint: { } fingerprint } output
            ? new CadFrozenTemplateInfo(instance.TemplateId, output.Role, instance.GeneratorVersion, fingerprint)
            : null;

    /// <summary>The holiday pendant's own freeze phrasing: a resource problem first, then a broken generator identity. Null for every other instance.</summary>
    private static string? HolidayPendantFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.holiday-pendant") return null;
        var resource = HolidayPendantResourceProblem(instance);
        // A resource problem takes precedence, so it is reported before any identity check.
        if (resource != null) return resource;
        var identity = HolidayPendantGenerator.Identity(instance);
        return identity.Ready
            ? null
            : $"「{instance.SuiteName}」生成身份不正常（{(identity.Reason == "id.why.resource" ? HolidayPendantParameterResolver.Phrase(identity.Reason, identity.Detail ?? "") : HolidayPendantParameterResolver.Phrase(identity.Reason, identity.Rule, HolidayPendantGeometryRules.Current))}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }

    /// <summary>The holiday pendant has a single body member: reports a missing or extra output, or a body item absent from the document. Null when complete and for every other instance.</summary>
    public static string? HolidayPendantMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "decor.holiday-pendant") return null;
        var present = (document.Items ?? []).Select(i => i.Id).ToHashSet();
        // The pendant must have exactly one output, the body, pointing to a non-empty item id that
        // exists in the document.
        return instance.Outputs.Count == 1 && instance.Output("body") is { ItemId: var id } && id != Guid.Empty && present.Contains(id)
            ? null
            : $"「{instance.SuiteName}」缺少挂件本体物品——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
    }
}
