using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Pure decisions behind a <c>brinelor-cad://</c> link
/// (<c>doc/todo/15-cad.md</c> §8). Kept free of UI so the surprising rules —
/// append only under an explicit <c>Layout</c>, arrange only a full plate,
/// never mutate a bundled demo — are covered without a window.
/// </summary>
internal static class CadSliceReceive
{
    /// <summary>
    /// Whether the link asked to append this upload to the open plate — the
    /// only caller-controlled part. <c>Layout</c> is always the default, so a
    /// link that says nothing leaves the plate exactly as it was.
    /// </summary>
    public static bool ShouldAppend(
        CadSliceTransferRequest request,
        ModelWorkspaceService workspace,
        bool isBundledDemo)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(workspace);

        return request.AppendToWorkspace
            && workspace.HasActivePlateObjects
            && !isBundledDemo;
    }

    /// <summary>
    /// Arranges the plate, keeping the overflow partial result. A full
    /// re-layout that no longer fits the platform (CAD may have grown the
    /// object) falls back to packing strictly within the platform area, and
    /// the names that still do not fit are returned so the user sees what
    /// moved. Unreachable while the guard above rejects over-sized uploads —
    /// kept so a bypass can never desync the grid/tree from the 3D scene
    /// (the arrange path always resyncs it).
    /// </summary>
    public static WorkspacePartialArrangementResult? Arrange(ModelWorkspaceService workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        try
        {
            workspace.ArrangeAll();
            return null;
        }
        catch (InvalidOperationException ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                "CAD items full arrange not possible, packing within plate: {0}",
                ex.Message);
            return workspace.ArrangeWithinPlatform();
        }
    }

    /// <summary>
    /// Places an appended upload in free space without moving anything
    /// already on the plate (<c>doc/todo/15-cad.md</c> §8). When that space
    /// does not exist the whole plate is re-packed instead, exactly like a
    /// fresh upload — the truncation notice only ever names the uploads.
    /// </summary>
    public static WorkspacePartialArrangementResult? PlaceAppended(
        ModelWorkspaceService workspace,
        IReadOnlyCollection<Guid> received)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(received);

        return workspace.TryPlaceInFreeSpace(received)
            ? null
            : Arrange(workspace);
    }

    /// <summary>
    /// The one informational line shown after a CAD upload. Overflow takes
    /// precedence (it lists the uploads that did not fit); the accent line
    /// otherwise reports what got painted. The flag says which of the two
    /// needs the store — the no-store case keeps the non-sticky result
    /// message semantics of the two strings it returns.
    /// </summary>
    public static (DesktopDisplayMessage Message, bool NeedsStore) ReceiveStatus(
        WorkspacePartialArrangementResult? overflow,
        string nameSeparator,
        CadAccentReceiveResult accent,
        DesktopDisplayMessage fallback,
        DesktopDisplayMessage? pauseFailure = null)
    {
        ArgumentNullException.ThrowIfNull(accent);

        // Parts are collected in a fixed order (overflow, accent, pause failure), so a multi-line
        // status always reads in that order.
        var parts = new List<DesktopDisplayMessage>();
        var store = false;
        // Overflow counts only when at least one name did not fit; a result with no overflow names
        // adds nothing here.
        if (overflow is { OverflowNames.Count: > 0 })
        {
            var result = overflow;
            // The first number is the total attempted, placed plus overflowed; with 4 placed and 3
            // overflowed it reads 7, 4, 3.
            parts.Add(DesktopDisplayMessage.Resource(
                "Layout.CadReceived.Overflow",
                result.PlacedCount + result.OverflowNames.Count,
                result.PlacedCount,
                result.OverflowNames.Count,
                string.Join(nameSeparator, result.OverflowNames.Take(6))));
            store = true;
        }

        // A reason key wins over the painted line, so a partial paint reports its skipped count
        // instead of a plain success.
        if (accent.ReasonKey is { } reason)
        {
            parts.Add(DesktopDisplayMessage.Resource(
                reason,
                accent.PaintedObjects,
                accent.SkippedObjects));
            store = true;
        }
        else if (accent.PaintedObjects > 0)
        {
            parts.Add(DesktopDisplayMessage.Resource(
                "Layout.CadAccent.Painted",
                accent.PaintedObjects,
                accent.Slot));
        }

        // A failed pause change is added to the green success line — a
        // guaranteed pause that vanished must not hide behind "accents
        // painted" on the import's final status.
        if (pauseFailure is not null)
        {
            parts.Add(pauseFailure);
            store = true;
        }

        // No part falls back to the caller's message without the store; a single part is shown as
        // is, and two or more are joined as separate lines.
        return parts.Count switch
        {
            0 => (fallback, false),
            1 => (parts[0], store),
            _ => (DesktopDisplayMessage.Lines(parts), store),
        };
    }

    /// <summary>Marks a preview-seeded engraved pattern so the Colors view
    /// excludes it from the pen's automatic replacement pool.</summary>
    public const string SegmentWidthKey = "mmu_segmented_region_max_width";

    /// <summary>The marker's value for seeded engravings. Distinguishes them
    /// from engravings authored on the Colors view, whose segment-width
    /// assignments use other widths — the same key with another
    /// value stays user-controlled.</summary>
    public const string EngravedSegmentWidth = "0.8";

    /// <summary>Provenance part name of a paint send's filled accent — the
    /// one part that is replaced, once, on repeat sends.</summary>
    public const string AccentPart = "accent";

    /// <summary>
    /// Provenance part name of the engraved sub-pattern riding on the filled
    /// accent — its own part so <see cref="AccentPart"/> keeps its
    /// in-place replacement while the bitmap decides engraved-ness.
    /// </summary>
    public const string EngravedAccentPart = "accent-engraved";

    /// <summary>
    /// Paints the slicer-side accent drawings onto a received
    /// upload's own objects. Every accent is validated against the object's
    /// current triangle count — a changed count silently drops that object's
    /// paint instead of corrupting unrelated geometry; a slot outside 1–16
    /// drops it too, and slot 1 is raised to slot 2. Reports how much landed
    /// and the reason key when anything was skipped, so the import tells the
    /// operator why a drawing did not end up on the part.
    /// </summary>
    public static CadAccentReceiveResult ApplyAccents(
        ModelWorkspaceService workspace,
        IReadOnlyList<(Guid Id, CadSliceAccentFaces Accent)> accents,
        int materialSlotCount)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(accents);

        // An empty accent list is not a failure, so it returns no reason key and the status falls
        // through to the other parts.
        if (accents.Count == 0)
        {
            return new CadAccentReceiveResult(0, 0, 0, null);
        }

        // A single material slot leaves no second slot to paint into, so every accent is refused
        // up front.
        if (materialSlotCount < 2)
        {
            return new CadAccentReceiveResult(0, 0, 0, "Layout.CadAccent.SingleSlot");
        }

        // Keyed by id so each accent finds its target in one lookup; ToDictionary throws if the
        // snapshot ever holds a duplicate id.
        var objects = workspace.CreateSnapshot().Objects
            .ToDictionary(o => o.Id);
        // Any validation failure, including an engraved subset outside the accent's triangles,
        // turns into a plain skip rather than aborting the batch.
        static bool Valid(CadSliceAccentFaces accent)
        {
            try
            {
                TemplateAccentTriangles.Validate(accent.Triangles, accent.TriangleCount);
                TemplateAccentTriangles.ValidateSubset(
                    accent.EngravedTriangles, accent.Triangles, accent.TriangleCount);
                return accent.Triangles.Count > 0
                    && accent.SuggestedSlot is >= 1 and <= 16;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        var batches = new List<WorkspaceMaterialPaintBatch>();
        var skipped = 0;
        // Starts at 2 so the reported slot is a legal accent slot even before any accent has been
        // accepted.
        var slot = 2;
        foreach (var (id, accent) in accents)
        {
            // A triangle count that differs from the object's current count means the geometry
            // changed, so the paint is dropped instead of landing on the wrong faces.
            if (!objects.TryGetValue(id, out var target)
                || target.TriangleCount != accent.TriangleCount
                || !Valid(accent))
            {
                skipped++;
                continue;
            }

            // Slot 1 is raised to 2 and anything above the printer's slot count is lowered to it;
            // with 4 slots a suggested 7 becomes 4.
            slot = Math.Clamp(accent.SuggestedSlot, 2, materialSlotCount);
            var triangles = TemplateAccentTriangles.Decode(accent.Triangles).ToArray();
            // The seed marker only goes on engraved accents, so ordinary accents carry no
            // segment-width data.
            var seedData = accent.Engraved
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    [SegmentWidthKey] = EngravedSegmentWidth,
                }
                : null;
            if (accent.EngravedTriangles is { Count: > 0 } engravedTriangles)
            {
                var engraved = TemplateAccentTriangles.Decode(engravedTriangles).ToArray();
                // When every accent triangle is engraved, the whole batch is filed under the
                // engraved part and no secondary set is sent.
                var wholeAccent = engraved.Length == triangles.Length;
                batches.Add(new WorkspaceMaterialPaintBatch(
                    id,
                    triangles,
                    slot - 1,
                    seedData,
                    wholeAccent ? EngravedAccentPart : AccentPart)
                {
                    SecondaryTriangles = wholeAccent ? null : engraved,
                    SecondaryPart = wholeAccent ? null : EngravedAccentPart,
                });
            }
            else
            {
                batches.Add(new WorkspaceMaterialPaintBatch(
                    id,
                    triangles,
                    slot - 1,
                    seedData,
                    accent.Engraved ? EngravedAccentPart : AccentPart));
            }
        }

        // Every accent was skipped, so nothing is applied and the mismatch key explains why.
        if (batches.Count == 0)
        {
            return new CadAccentReceiveResult(0, 0, skipped, "Layout.CadAccent.Mismatch");
        }

        // The batch is applied all at once; when it is refused nothing counts as painted, though
        // the skipped count is still reported.
        if (!workspace.TryApplyMaterialPaintBatch(batches))
        {
            return new CadAccentReceiveResult(0, 0, skipped, "Layout.CadAccent.Capacity");
        }

        return new CadAccentReceiveResult(
            batches.Count,
            slot,
            skipped,
            skipped > 0 ? "Layout.CadAccent.Mismatch" : null);
    }

    /// <summary>
    /// Decides the color-change hint for one received object:
    /// the un-scaled height conversion, transformed only while the model is
    /// untouched — rotation or scale invalidates it, which the status line
    /// names. Null for an object that is gone between receipt and resolution.
    /// </summary>
    public static (double? Height, string? ReasonKey)? EvaluateColorChangeHint(
        CadColorChangeHintRecord record,
        ModelWorkspaceObject? current)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (current is null)
        {
            return null;
        }

        if (record.Hint.ReasonKey is { } reason)
        {
            return (null, reason);
        }

        // A hint with neither a reason nor a height gives no offer, the same as a missing object.
        if (record.Hint.Height is not { } zMm)
        {
            return null;
        }

        var original = record.Transform;
        var now = current.Transform;
        // Rotation and scale must match within 1e-6 and bounds height within 1e-3; any larger
        // drift counts as a transformed model.
        var unchanged = Math.Abs(original.RotationX - now.RotationX) < 0.000001
            && Math.Abs(original.RotationY - now.RotationY) < 0.000001
            && Math.Abs(original.RotationZ - now.RotationZ) < 0.000001
            && Math.Abs(original.EffectiveScaleX - now.EffectiveScaleX) < 0.000001
            && Math.Abs(original.EffectiveScaleY - now.EffectiveScaleY) < 0.000001
            && Math.Abs(original.EffectiveScaleZ - now.EffectiveScaleZ) < 0.000001
            && Math.Abs(record.BoundsHeight - current.Bounds.Height) < 0.001;
        if (!unchanged)
        {
            return (null, "Slice.HeightChange.Hint.Transformed");
        }

        // The object's floor offset is added, but never a negative one; height 5 on an object
        // whose MinZ is 0.2 gives 5.2.
        return (Math.Round(zMm + Math.Max(0.0, current.Bounds.MinZ), 4), null);
    }

    /// <summary>
    /// Receipts that arrive together are applied as one batch: each
    /// evaluation sees the model the *previous* one created, so a second
    /// transformed hint would compare against a stale transform and read
    /// optimistic. Only genuine offers are merged (user-entered layers are
    /// already there and stay exactly as typed); null means "do not touch
    /// the pause planes at all" — the request was not asked or there was
    /// nothing to record.
    /// </summary>
    public static IReadOnlyList<double>? PauseHeights(
        bool requested,
        IEnumerable<(CadColorChangeHintRecord Record, ModelWorkspaceObject? Item)> received,
        IEnumerable<double> existing,
        bool append)
    {
        ArgumentNullException.ThrowIfNull(received);
        ArgumentNullException.ThrowIfNull(existing);
        // Null tells the caller to leave the pause planes untouched, which differs from returning
        // an empty list.
        if (!requested)
        {
            return null;
        }

        // One place decides both settings values *and* the "was a plane
        // offered" question — a reason ending without a height in some
        // future variant must not read as an offer (then the status would
        // say "were added" while the setting stayed empty).
        var offered = received
            .Select(x => EvaluateColorChangeHint(x.Record, x.Item))
            .Where(hint => hint is { Height: not null })
            .Select(hint => hint!.Value.Height!.Value)
            .ToArray();
        if (offered.Length == 0)
        {
            return null;
        }

        // With append the existing heights are kept and the offers added after them; without it
        // the offers replace them.
        return HeightColorChangeSettings.Merge(append
            ? existing.Concat(offered)
            : offered);
    }

    /// <summary>
    /// Finds the workspace object an upload created: the
    /// object whose source file is the export path's name, else the only
    /// object when exactly one exists. Null for an empty workspace — or one
    /// with several objects and no name match, which stays silent rather
    /// than guessing.
    /// </summary>
    public static Guid? FindReceivedObject(ModelWorkspaceSnapshot? snapshot, string exportPath)
    {
        if (snapshot is null)
        {
            return null;
        }

        var name = System.IO.Path.GetFileName(exportPath);
        // The last match wins when several objects share the export file name.
        var byName = snapshot.Objects.LastOrDefault(
            candidate => string.Equals(candidate.SourceFileName, name, StringComparison.Ordinal));
        if (byName is not null)
        {
            return byName.Id;
        }

        // Falls back to the only object when exactly one exists; with several and no name match it
        // returns null instead of guessing.
        return snapshot.Objects.Count == 1 ? snapshot.Objects[0].Id : null;
    }
}

/// <summary>
/// Outcome of <see cref="CadSliceReceive.ApplyAccents"/>: how many objects
/// got their accent painted, the accent slot used (1-based), objects skipped
/// because the accent did not match their current geometry, and the status
/// key to show (null when everything matched).
/// </summary>
internal sealed record CadAccentReceiveResult(
    int PaintedObjects,
    int Slot,
    int SkippedObjects,
    string? ReasonKey);

/// <summary>
/// Hint record plus the receipt-time transform, handed to
/// <see cref="CadSliceReceive.PauseHeights"/>; file-scoped beside it adds
/// nothing, so it lives here to keep the pure functions testable.
/// </summary>
internal sealed record CadColorChangeHintRecord(
    CadSliceColorChangeHint Hint,
    ModelTransformState Transform,
    double BoundsHeight);

/// <summary>
/// Schedules a UI frame, collapsing every request that lands inside the same
/// window into one tick of whatever the <c>schedule</c> delegate delivers.
/// (Coalescing *presses* into gesture actions is a separate concern, handled
/// upstream of the render path — this type only decides *when* a frame runs.)
/// </summary>
/// <remarks>
/// Created for the vertex-sphere hover: a sphere quad is a fresh
/// <c>MeshGeometryModel3D</c> that has to be uploaded GPU-side on its first
/// draw after it becomes visible, and <c>SceneView.InvalidateRender()</c> is
/// a fire-and-forget <c>Post</c> that ultimately feeds a single-threaded
/// priority queue. Invalidating once per
/// individual <c>PointerMoved</c> while the pointer sweeps across many
/// spheres — `Preview.md:290`'s stated goal — enqueues a full Composition
/// render tick per event for the entire sweep, which visibly stalls the UI
/// thread. Driving invalidation through this scheduler batches the sweep into
/// one frame per queue slot instead.
/// </remarks>
internal sealed class CoalescedFrameScheduler
{
    private readonly Action<Action> _schedule;
    private Action? _pending;
    private bool _scheduled;
    private long _generation;

    public CoalescedFrameScheduler(Action<Action> schedule) => _schedule = schedule;

    /// <summary>
    /// Replaces the pending frame. Only the most recent request inside the
    /// current scheduling window runs; earlier ones are dropped because
    /// every action this scheduler is used for recomputes its own output
    /// from current state when it runs, so an intermediate frame is stale
    /// the instant a later one is requested.
    /// </summary>
    public void Request(Action frame)
    {
        // The newest frame always replaces the pending one, even while a tick is already queued.
        _pending = frame;
        if (_scheduled)
        {
            return;
        }

        _scheduled = true;
        // Captures the generation so a tick queued before Cancel can tell it has been retracted.
        var generation = _generation;
        _schedule(() =>
        {
            // A read-only slicer-preview session teardown
            // (ExitSlicerPreview/CommitSlicerGroup → CancelPendingFrame)
            // calls Cancel from the UI thread between this ticket's queue
            // enqueue and its run on the writer — without this guard that
            // run would mutate the first frame's output model after
            // CancelPendingFrame's effective retraction, re-showing
            // vertex spheres over a scene Preview.md:354 says should be
            // byte-identical to the pre-entry one.
            if (generation != _generation)
            {
                return;
            }

            // The flag is cleared before running, so a Request made from inside the action
            // schedules a new tick instead of being lost.
            _scheduled = false;
            var action = _pending;
            _pending = null;
            action?.Invoke();
        });
    }

    /// <summary>
    /// Drops any pending frame without running it and makes the scheduler
    /// forget it was ever scheduled, so the next <see cref="Request"/> starts
    /// a fresh window. Defensive rather than load-bearing — see
    /// <c>SceneViewPreview.ClearVertexSphereHover</c>'s caller, which already
    /// clears the pending hover object id first, so its deferred frame is
    /// already a no-op on its own.
    /// </summary>
    public void Cancel()
    {
        // Bumping the generation orphans any queued tick; clearing the flag lets the next Request
        // schedule straight away.
        _generation++;
        _pending = null;
        _scheduled = false;
    }
}
