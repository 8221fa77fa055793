/*
 * Builds platform-placement moves and commits them. Centering shifts the selection in X and Y
 * toward the placement center, and dropping moves it in Z so the lowest point sits at Z=0. The
 * file also holds human design-record edits and helpers for shim-wedge and split-collar template
 * instances. Placement first collects eight box corners per object in display space, then derives
 * one shared shift from all of them and, in individual mode, adds a per-object correction. When
 * text models are present, the corners come from compiler-measured world bounds taken against a
 * snapshot that must still be the current EditableDocument afterwards. Record edits check
 * writability and the command candidate, then commit with change source "human".
 */
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.ShimWedge;
using TorviNia.Geometry.Templates.SplitCollar;
using Brinelor.Desktop.Workspace;
namespace Brinelor.Desktop.Cad;

/// <summary>设计工程的内存层：公开的提议与已确认文档始终分开。</summary>
public sealed partial class CadDesignSession
    {
        /// <summary>含文字模型时先实测每件物品的世界包围盒，再居中或降到 Z=0。</summary>
        public async System.Threading.Tasks.Task<CadOperation> CreatePlatformPlacementOperationAsync(
            IReadOnlyList<Guid> objectIds,
            bool center,
            DesktopCadMeshCompiler compiler,
            CancellationToken cancellationToken = default)
        {
            var ids = objectIds.ToArray();
            var objects = ResolveEditableObjects(ids);
            // Without any text-shaped object the transform boxes are enough, so nothing is
            // compiled or awaited.
            if (!objects.Any(obj => obj.ShapeKind == CadShapeKind.Text))
            {
                return CreatePlatformPlacementOperation(ids, center);
            }

            // Keeps the pre-await document reference, which the ReferenceEquals check after the
            // loop compares against.
            var snapshot = EditableDocument;
            var bounds = new Dictionary<Guid, DesktopItemBounds>();
            foreach (var obj in objects)
            {
                // When Items is null or holds no matching item, the identity pose is used.
                // SingleOrDefault throws if two items share the id.
                var item = snapshot.Items?.SingleOrDefault(item => item.Id == obj.ItemId);
                // Edit pose composed with the inverse source frame is the same per-item display
                // pose the synchronous path builds in frames, so measured and unmeasured boxes
                // land in one space.
                var displayPose = item is null
                    ? CadRigidPose.Identity
                    : item.EditPose.Compose(item.SourceFrame.Inverse());
                var measuredBounds = await compiler.MeasureObjectDimensionsAsync(
                    obj, cancellationToken, displayPose);
                var world = measuredBounds.WorldBounds;
                // Only the axis-aligned min and max are kept; RenderLocalPoints expands them to
                // eight corners and does not apply the item frame to them again.
                bounds[obj.Id] = new DesktopItemBounds(
                    new CadVector3(world.MinX, world.MinY, world.MinZ),
                    new CadVector3(world.MaxX, world.MaxY, world.MaxZ));
            }

            // A cancel request raised during the last measurement is still honoured before
            // anything is built.
            cancellationToken.ThrowIfCancellationRequested();
            // A commit that replaced EditableDocument during the awaits makes the measured boxes
            // stale, so the operation is refused instead of mixing old bounds with the new
            // document.
            if (!ReferenceEquals(snapshot, EditableDocument))
            {
                throw new InvalidOperationException("平台摆放计算期间工程已经改变。");
            }

            // Measured placement always moves the selection as one group, never individually.
            return CreatePlatformPlacementOperation(ids, center, false, bounds);
        }

        public CadOperation CreatePlatformPlacementOperation(
            IReadOnlyList<Guid> objectIds,
            bool center,
            bool individually = false)
        {
            return CreatePlatformPlacementOperation(objectIds, center, individually, null);
        }

        CadOperation CreatePlatformPlacementOperation(
            IReadOnlyList<Guid> objectIds,
            bool center,
            bool individually,
            IReadOnlyDictionary<Guid, DesktopItemBounds>? measuredBounds)
        {
            var selected = ResolveEditableObjects(objectIds);
            // An empty resolution, for example from an empty id list, is rejected because the Min
            // and Max calls below would fail on no points.
            if (selected.Length == 0)
            {
                throw new InvalidOperationException("请选择平台摆放目标。");
            }

            var document = EditableDocument;
            // Maps item id to display pose. It is null when the document has no items, and then
            // every transform box stays unplaced.
            var frames = document.Items?.ToDictionary(
                x => x.Id,
                x => x.EditPose.Compose(x.SourceFrame.Inverse()));
            // The eight corners of an object's box in display space: its measured bounds when given,
            // else its transform's rotated box placed by its item's frame.
            CadVector3[] RenderLocalPoints(CadObject obj, IReadOnlyDictionary<Guid, DesktopItemBounds>? measured)
            {
                var t = obj.Transform;
                // A measured entry wins over the transform box; otherwise the transform's minimum
                // and maximum give the box.
                var (min, max) = measured is not null && measured.TryGetValue(obj.Id, out var known) ? (known.Minimum, known.Maximum)
                    : (new CadVector3(t.MinimumX, t.MinimumY, t.MinimumZ), new CadVector3(t.MaximumX, t.MaximumY, t.MaximumZ));
                // The cross join of two X, two Y and two Z values yields the 8 box corners.
                var corners = (from x in new[] { min.X, max.X } from y in new[] { min.Y, max.Y } from z in new[] { min.Z, max.Z } select new CadVector3(x, y, z)).ToArray();
                // Measured corners are already in display space, and objects without an item or
                // without a known frame keep their raw corners. Only the remaining cases are moved
                // through the item pose.
                return measured?.ContainsKey(obj.Id) == true || obj.ItemId is not { } item || frames?.TryGetValue(item, out var pose) != true
                    ? corners : corners.Select(pose!.Point).ToArray();
            }
            // The points moved by the placement shift (display space, as the points are).
            static CadVector3[] PlatformPoints(CadVector3[] points, Func<CadVector3, CadVector3> shift, CadRigidPose? frame) => points.Select(shift).ToArray();
            var bounds = selected.ToDictionary(
                x => x.Id,
                x => RenderLocalPoints(x, measuredBounds));
            // All corners of the whole selection are pooled so the shared shift treats it as one
            // box.
            var all = bounds.Values.SelectMany(x => x).ToArray();
            var placementCenter = GetAbsolutePlacementCenter();
            // Center example: pooled X runs from 10 to 30 and the placement center X is 0, so the
            // shift is 0 − 20 = −20 and Z is untouched. Drop example: lowest Z −5 gives a Z shift
            // of +5.
            var common = center
                ? new CadVector3(
                    placementCenter.X - (all.Min(p => p.X) + all.Max(p => p.X)) / 2,
                    placementCenter.Y - (all.Min(p => p.Y) + all.Max(p => p.Y)) / 2,
                    0)
                : new CadVector3(0, 0, -all.Min(p => p.Z));

            return new CadOperation
            {
                Id = center ? "center" : "drop",
                Kind = CadOperationKind.PlatformPlacement,
                Transforms = objectIds.Select(id =>
                {
                    var obj = document.GetRequiredObject(id);
                    if (!individually)
                    {
                        // Group mode adds the same shift to every position, so relative layout is
                        // kept.
                        return obj.Transform with { Position = obj.Transform.Position + common };
                    }

                    CadRigidPose? frame;
                    if (obj.ItemId is null || frames is null || !frames.TryGetValue(obj.ItemId.Value, out frame))
                    {
                        frame = null;
                    }

                    // Each object's own corners after the shared shift, from which its remaining
                    // offset is measured.
                    var offset = PlatformPoints(
                        bounds[id],
                        value => common + value,
                        frame);
                    double dx;
                    double dy;
                    double dz;
                    if (center)
                    {
                        // Center mode takes the midpoint of the shifted corners in X and Y and
                        // leaves Z alone.
                        dx = (offset.Min(p => p.X) + offset.Max(p => p.X)) / 2;
                        dy = (offset.Min(p => p.Y) + offset.Max(p => p.Y)) / 2;
                        dz = 0;
                    }
                    else
                    {
                        dx = 0;
                        dy = 0;
                        // Drop example: pooled lowest Z −5 gives a shared Z shift of 5. An object
                        // whose lowest corner is 2 shifts to 7, so dz is 7 and the net move is 5 −
                        // 7 = −2, bringing that corner to 0.
                        dz = offset.Min(p => p.Z);
                    }

                    return obj.Transform with { Position = obj.Transform.Position + common + new CadVector3(-dx, -dy, -dz) };
                }).ToArray()
            };
        }

        bool CommitPlatformPlacement(
            IEnumerable<Guid> objectIds,
            bool center,
            bool individually = false)
        {
            // Distinct keeps ToDictionary from meeting duplicate keys and keeps the Zip pairs
            // aligned.
            var ids = objectIds.Distinct().ToArray();
            var operation = CreatePlatformPlacementOperation(ids, center, individually);
            var source = EditableDocument;

            var transforms = ids.Zip(operation.Transforms)
                .ToDictionary(x => x.First, x => x.Second);

            // Nothing is committed, and false is returned, when every new transform equals the
            // current one, for example when the objects already sit on the platform.
            if (transforms.All(x => source.GetRequiredObject(x.Key).Transform == x.Value))
            {
                return false;
            }

            // Only objects with a computed transform are replaced; all others pass through
            // unchanged.
            var candidate = source.ReplaceObjects(source.Objects
                .Select(x => transforms.TryGetValue(x.Id, out var transform)
                    ? x with { Transform = transform }
                    : x));
            // Procedural documents also capture the direct edit for the moved ids, so the
            // procedural state follows the new transforms.
            if (source.Procedural is not null)
            {
                candidate = candidate with
                {
                    Procedural = CadProceduralDirectEditing.Capture(
                        source,
                        candidate,
                        ids)
                };
            }
            CommitActive(candidate, "human");
            return true;
        }

        public void ReviewAssistedResult(string taskId, bool accepted)
        {
            // Writability and the absence of a pending command candidate are checked before the
            // review record is built from a project snapshot.
            EnsureWritable();
            EnsureNoCommandCandidate(true);
            Commit(
                CadHumanDesignRecords.Review(CreateProjectSnapshot(), taskId, accepted),
                changeSource: "human");
        }

        public void EditDesignRecord(
            string kind,
            string text,
            string? replaces,
            CadCommitBaseline baseline)
        {
            EnsureWritable();
            EnsureNoCommandCandidate(true);
            // The caller's baseline is validated against the current document before any record is
            // built, so an edit made against an outdated view fails early.
            CadDesignCommitGuard.Validate(Document, Document, baseline, "human");
            // Requirement and assumption records may replace an earlier record, while context
            // takes no replacement. Any other kind throws InvalidDataException with the code
            // "INPUT_INVALID".
            CadDocument document = kind switch
            {
                "requirement" => CadHumanDesignRecords.Requirement(Document, text, replaces),
                "assumption" => CadHumanDesignRecords.Assumption(Document, text, replaces),
                "context" => CadHumanDesignRecords.Context(Document, text),
                _ => throw new InvalidDataException("INPUT_INVALID")
            };
            Commit(document, changeSource: "human");
        }

        public void MeasureDesignRequirement(
            string requirementId, string target, string unit, double expected, double tolerance,
            CadCommitBaseline baseline, CancellationToken cancellationToken = default)
        {
            EnsureWritable();
            EnsureNoCommandCandidate(true);
            CadDesignCommitGuard.Validate(Document, Document, baseline, "human");
            // The measurement runs on a project snapshot and takes the token, so a long
            // measurement can be cancelled.
            var document = CadHumanDesignRecords.Measure(
                CreateProjectSnapshot(), requirementId, target, unit, expected, tolerance,
                cancellationToken);
            // A cancel request that arrives after measuring still stops the commit.
            cancellationToken.ThrowIfCancellationRequested();
            Commit(document, changeSource: "human");
        }

        static string? ShimWedgeFreezeBlockDefault(CadPartSetTemplateInstance instance)
        {
            // Other templates never block.
            if (instance.TemplateId != "home-hardware.shim-wedge")
            {
                return null;
            }

            var identity = ShimWedgeGenerator.Identity(instance);
            // A wedge whose generated identity is ready yields null. Otherwise a message naming
            // the suite and the reason blocks detaching or copying until it is regenerated.
            return identity.Ready ? null : string.Concat("「", instance.SuiteName,
                "」生成身份不正常（", ShimWedgeParameterResolver.Phrase(identity.Reason),
                "）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移");
        }

        static CadPartSetTemplateInstance RegenerateShimWedgeCopy(CadPartSetTemplateInstance copy)
        {
            // A copy without a "body" output cannot be regenerated and throws.
            var oldBody = copy.Output("body")
                ?? throw new InvalidDataException("「" + copy.SuiteName + "」没有本体，不能复制");
            // Regenerates from the copy's id, parameters, origin and suite name, reusing the old
            // body's item id and name, with result version 1.
            var generated = ShimWedgeGenerator.Generate(new ShimWedgeGenerationRequest(
                copy.InstanceId, copy.Parameters, oldBody.ItemId, oldBody.Name,
                copy.Origin, copy.SuiteName, ResultVersion: 1));
            // Only the first generated output is kept; it takes the old body name and revision 1.
            return generated with
            {
                Outputs = new[]
                {
                    generated.Outputs[0] with { Name = oldBody.Name, Revision = 1 }
                }
            };
        }

        static CadRigidPose? ShimWedgeFrozenPrintPose(
            CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
        {
            if (instance.TemplateId != "home-hardware.shim-wedge")
            {
                return null;
            }

            // The output produced for this item supplies the print frame; without a print pose
            // there is no frozen pose.
            var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
            // The print frame is composed with the item's source frame, and the origin is zeroed
            // so only the orientation is kept.
            return output?.PrintPose is null ? null
                : output.PrintFrame.Compose(sourceItem.SourceFrame)
                    with { Origin = CadVector3.Zero };
        }

        public CadDirectEditingMetrics? LastDirectEditingMetrics { get; private set; }

        /// <summary>
        /// Simple operations allow any kind when the document has no procedural data, but only
        /// direct property kinds when it does.
        /// </summary>
        public bool CanApplySimpleOperation(CadOperationKind kind) =>
            !IsReadOnly &&
            !HasEditableTemplatePreview &&
            Document.Procedural?.ReadOnlyReason is null &&
            (Document.Procedural is null || IsDirectPropertyOperation(kind));

        /// <summary>
        /// Stricter than CanApplySimpleOperation: no template proposal may be open, and the kind
        /// must be a direct property operation even without procedural data.
        /// </summary>
        public bool CanApplyDirectEdit(CadOperationKind kind) =>
            !IsReadOnly &&
            !HasEditableTemplatePreview &&
            Document.Procedural?.ReadOnlyReason is null &&
            _templateProposal is null &&
            IsDirectPropertyOperation(kind);

        static bool IsDirectPropertyOperation(CadOperationKind kind) => kind is
            CadOperationKind.SetTransform or CadOperationKind.Rename or
            CadOperationKind.Material or CadOperationKind.Print or
            CadOperationKind.UnitChange or CadOperationKind.Group or
            CadOperationKind.RenderGroup or
            CadOperationKind.RenderUngroup or CadOperationKind.Ungroup or
            CadOperationKind.PlatformPlacement or
            CadOperationKind.ItemPose or CadOperationKind.ItemReset or
            CadOperationKind.WholeGeometry;

        public Task ApplySimpleOperationsAsync(
            IReadOnlyList<CadOperation> operations,
            IReadOnlyList<Guid> targets,
            CancellationToken cancellationToken = default) =>
            ApplyDirectEditsWithOptimizedPathAsync(operations, targets, cancellationToken, false);

        /// <summary>
        /// Differs from ApplySimpleOperationsAsync only by passing true as the last flag.
        /// </summary>
        public Task ApplyDirectOperationsAsync(
            IReadOnlyList<CadOperation> operations,
            IReadOnlyList<Guid> targets,
            CancellationToken cancellationToken = default) =>
            ApplyDirectEditsWithOptimizedPathAsync(operations, targets, cancellationToken, true);

        public static bool SplitCollarNeedsMigration(
            SplitCollarIdentityState state)
        {
            ArgumentNullException.ThrowIfNull(state);
            // Conflicted state never needs migration. "pending" and "unknown" always do, and
            // "invalid" does only when its rule differs from SplitCollarGeometryRules.Current.
            return !state.Conflicted &&
                (state.State == "pending" || state.State == "unknown" ||
                    (state.State == "invalid" &&
                        state.Rule != SplitCollarGeometryRules.Current));
        }

        public Guid ReserveSplitCollarInstanceId(
            Func<Guid>? generator = null)
        {
            // Ids taken in either the committed or the preview document count as occupied, so a
            // reserved id clashes with neither.
            return new SplitCollarIdPool(
                    SplitCollarOccupiedIds(Document)
                    .Concat(SplitCollarOccupiedIds(PreviewDocument)),
                    generator)
                .Reserve();
        }

        public SplitCollarLockBlock? GetSplitCollarLockBlock(
            Guid instanceId,
            IReadOnlyList<string>? membersAfter = null)
        {
            var location = PartSets.FirstOrDefault(x => x.Instance.InstanceId == instanceId);
            if (location is null ||
                location.Instance.TemplateId != "engineering-parts.split-collar")
            {
                return null;
            }

            var instance = location.Instance;
            // Read-only covers both a read-only session and a procedural read-only reason.
            var readOnly = IsReadOnly ||
                Document.Procedural?.ReadOnlyReason is not null;
            // Roles are listed in SplitCollarRoleOrder order; when membersAfter is omitted, the
            // after list equals this list and no role counts as removed.
            var before = instance.Outputs
                .OrderBy(o => SplitCollarRoleOrder(o.Role))
                .Select(o => o.Role)
                .ToList();
            var after = membersAfter ?? before;
            var members = new List<SplitCollarLockedMember>();
            foreach (var output in instance.Outputs.OrderBy(o => SplitCollarRoleOrder(o.Role)))
            {
                var item = Items.FirstOrDefault(x => x.Id == output.ItemId);
                if (item is null)
                {
                    continue;
                }

                // A member is protected when a locked object belongs to its item, or when a locked
                // group contains the object mapped to its role.
                var protectedBy = Document.Objects.Any(x =>
                        x.ItemId == item.Id && x.IsLocked) ||
                    Document.Groups.Any(g =>
                        g.IsLocked && g.MemberObjectIds.Any(id =>
                            location.ObjectIds.TryGetValue(output.Role, out var oid) && oid == id));
                // Members that are neither item-locked nor protected are not reported.
                if (!item.IsLocked && !protectedBy)
                {
                    continue;
                }

                members.Add(new SplitCollarLockedMember(output.Role,
                    SplitCollarTemplateDefinition.RoleName(output.Role), item.Id,
                    SplitCollarParameterResolver.ShortId(item.Id), item.Name,
                    item.IsLocked, protectedBy));
            }

            // An editable instance with no locked or protected member has nothing to block.
            if (!readOnly && members.Count == 0)
            {
                return null;
            }

            // Removed roles are those in before that are missing from after, compared ordinally.
            return new SplitCollarLockBlock(instanceId, instance.SuiteName, members, after,
                [.. before.Where(r => !after.Contains(r, StringComparer.Ordinal))], readOnly);
        }

        public static bool TryGetSplitCollarLockBlock(
            Exception? error,
            out SplitCollarLockBlock? block)
        {
            // Reads a block stored under a fixed key in the exception's Data; a null error or a
            // missing or mismatched entry yields false.
            block = error?.Data["Brinelor.SplitCollar.LockBlock"] as SplitCollarLockBlock;
            return block is not null;
        }

        public bool UnlockSplitCollarMember(Guid instanceId, Guid itemId)
        {
            // A missing split-collar instance, an item that is not among its outputs, or a missing
            // item each throw with a localized message.
            var location = PartSets.FirstOrDefault(x => x.Instance.InstanceId == instanceId &&
                x.Instance.TemplateId == "engineering-parts.split-collar")
                ?? throw new InvalidOperationException(SplitCollarSessionText.T("ses.gone"));
            if (!location.Instance.Outputs.Any(o => o.ItemId == itemId))
            {
                throw new ArgumentException(SplitCollarSessionText.T("ses.unlock.notMember"),
                    nameof(itemId));
            }

            var item = Items.FirstOrDefault(x => x.Id == itemId)
                ?? throw new InvalidOperationException(SplitCollarSessionText.T("ses.unlock.gone"));
            // An already unlocked item leaves state untouched and returns false; otherwise
            // SetItemLocked clears the lock and true is returned.
            if (!item.IsLocked)
            {
                return false;
            }

            SetItemLocked(itemId, false);
            return true;
        }

        /// <summary>
        /// The ticket bundles the load generation, project id, instance, edit session, input
        /// revision and current member map.
        /// </summary>
        public SplitCollarTicket SplitCollarTicketFor(Guid instanceId, long inputRevision,
            Guid editSession = default) => new(ProjectLoadGeneration, Document.ProjectId,
                instanceId, editSession, inputRevision, SplitCollarMemberMap(instanceId));
    }
