/*
 * Places batches of napkin rings on the build platform and guards part-set rebuilds. Placement
 * measures each ring's footprint, lays the rings out in rows of five, and searches outward from
 * the platform centre for a spot that keeps a 5mm gap from existing items. The freeze and
 * readiness checks throw PartSetBlockedException with a code. The code comes from an optional hook
 * or from built-in per-template checks. Part sets are located afresh from each document's
 * procedural program on every call. The route and clip id counters keep high-water fields, so a
 * spent id is never handed out again.
 */
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    // A batch spaces the rings on a 5-part row pitch sized to the largest
    // footprint, then shifts the whole block onto a free area of the platform
    // with a 5mm gap to everything already placed.
    public IReadOnlyList<CadPartSetTemplateInstance> PlaceNapkinRingBatch(
        IReadOnlyList<CadPartSetTemplateInstance> instances,
        CadDocument reference)
    {
        // An empty instance list makes the Max calls below throw InvalidOperationException, so
        // callers must pass at least one ring.
        ArgumentNullException.ThrowIfNull(instances);
        ArgumentNullException.ThrowIfNull(reference);
        var footprints = instances
            .Select(instance =>
            {
                // The footprint is (minX, minY, maxX, maxY) of the generated ring relative to the
                // instance origin.
                var bounds = MeasureInstanceBounds(instance);
                return (
                    bounds.Item1 - instance.Origin.X,
                    bounds.Item2 - instance.Origin.Y,
                    bounds.Item3 - instance.Origin.X,
                    bounds.Item4 - instance.Origin.Y);
            })
            .ToArray();
        // Pitch is the widest and deepest footprint plus the 5mm gap. For example, footprints up
        // to 40 wide and 30 deep give pitchX 45 and pitchY 35.
        var pitchX = footprints.Max(b => b.Item3 - b.Item1) + 5.0;
        var pitchY = footprints.Max(b => b.Item4 - b.Item2) + 5.0;
        // Each slot is the centre of a ring. Rows of five run along +X and later rows step toward
        // -Y. With the pitches above, instance 7 sits in column 2 and row 1, at (90, -35).
        var slots = instances
            .Select((_, i) => (i % 5 * pitchX, -(i / 5) * pitchY))
            .ToArray();
        // The block bounds are built from each slot centre plus or minus half the footprint, so
        // they describe the laid-out batch before any platform offset.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        for (var i = 0; i < footprints.Length; i++)
        {
            var halfWidth = (footprints[i].Item3 - footprints[i].Item1) / 2.0;
            var halfDepth = (footprints[i].Item4 - footprints[i].Item2) / 2.0;
            minX = Math.Min(minX, slots[i].Item1 - halfWidth);
            maxX = Math.Max(maxX, slots[i].Item1 + halfWidth);
            minY = Math.Min(minY, slots[i].Item2 - halfDepth);
            maxY = Math.Max(maxY, slots[i].Item2 + halfDepth);
        }

        // A null item list means nothing else is placed. OfType drops any null footprint results,
        // so items with no measurable footprint are ignored.
        var others = reference.Items?
            .Select(item => ItemsFootprint(reference, [item.Id]))
            .OfType<(double, double, double, double)>()
            .ToArray() ?? [];
        var (dx, dy) = FreeBlockOffset(minX, minY, maxX, maxY, others);
        var result = new CadPartSetTemplateInstance[instances.Count];
        for (var i = 0; i < instances.Count; i++)
        {
            var instance = instances[i];
            var footprint = footprints[i];
            // The origin is shifted by the footprint's centre relative to the old origin, so the
            // ring's bounding box, not its origin, lands centred on the slot plus the block
            // offset. Z is kept.
            var origin = new CadVector3(
                dx + slots[i].Item1 - (footprint.Item1 + footprint.Item3) / 2.0,
                dy + slots[i].Item2 - (footprint.Item2 + footprint.Item4) / 2.0,
                instance.Origin.Z);
            // An unchanged origin reuses the instance as is. Any move creates a copy with a
            // recomputed InputFingerprint, because the origin is one of the fingerprint's inputs.
            result[i] = origin == instance.Origin
                ? instance
                : instance with
                {
                    Origin = origin,
                    InputFingerprint = CadPartSetTemplateInstance.ComputeInputFingerprint(
                        instance.TemplateId,
                        instance.Parameters,
                        instance.TextOutlines,
                        instance.Patterns,
                        instance.QrCodes,
                        instance.Outputs.Select(o => (o.Role, o.ItemId)),
                        origin,
                        instance.LayoutPolicyVersion)
                };
        }

        return result;
    }

    // Rigid offset placing the batch on a free block of the platform.
    // Natural spot first, then a widening ring of block-sized offsets.
    // Past the searched area the block lands past everything already placed.
    private (double, double) FreeBlockOffset(
        double minX,
        double minY,
        double maxX,
        double maxY,
        IReadOnlyList<(double, double, double, double)> others)
    {
        // Despite its name, this returns true only when the shifted block clears every other
        // footprint by at least 5mm on some side. With no other footprints, All is true, so the
        // centred spot is taken at once.
        bool Collides(double x, double y) => others.All(other =>
            maxX + x + 5.0 <= other.Item1
            || other.Item3 + 5.0 <= minX + x
            || maxY + y + 5.0 <= other.Item2
            || other.Item4 + 5.0 <= minY + y);
        // Platform containment is checked only for ring candidates below. The centred base offset
        // is accepted on clearance alone.
        bool TileInsideCap(double x, double y) => FootprintOnPlatform(minX + x, minY + y, maxX + x, maxY + y);
        var (cx, cy) = GetPlatformCenter();
        // The base offset moves the block's centre onto the platform centre.
        var baseX = cx - (minX + maxX) / 2.0;
        var baseY = cy - (minY + maxY) / 2.0;
        // With no other footprints this always returns here, so the fallback at the end never sees
        // an empty list.
        if (Collides(baseX, baseY))
        {
            return (baseX, baseY);
        }

        // Candidate steps are one block plus the 5mm gap, so neighbouring candidates never overlap
        // each other.
        var blockWidth = maxX - minX + 5.0;
        var blockDepth = maxY - minY + 5.0;
        // Enough rings to span the workspace from the centre, plus one. For example, a 250mm
        // workspace with a 100mm block step gives ceil(2.5) + 1 = 4 rings.
        var rings = (int)Math.Ceiling(Math.Max(
            _workspaceWidth / blockWidth,
            _workspaceDepth / blockDepth)) + 1;
        for (var ring = 1; ring <= rings; ring++)
        {
            var offsets = new List<(double, double)>();
            for (var i = -ring; i <= ring; i++)
            {
                for (var j = -ring; j <= ring; j++)
                {
                    // Keeps only cells on the ring's square border, where Chebyshev distance
                    // equals ring. That gives 8 × ring candidates per ring.
                    if (Math.Max(Math.Abs(i), Math.Abs(j)) == ring)
                    {
                        offsets.Add((baseX + i * blockWidth, baseY + j * blockDepth));
                    }
                }
            }

            // Candidates are ordered by the absolute value of the resulting offset, not of the
            // ring index. Smallest |y| comes first, then smallest |x|, then the more negative x.
            // The first candidate that is on the platform and clear wins.
            foreach (var (x, y) in offsets
                         .OrderBy(c => Math.Abs(c.Item2))
                         .ThenBy(c => Math.Abs(c.Item1))
                         .ThenBy(c => c.Item1))
            {
                if (TileInsideCap(x, y) && Collides(x, y))
                {
                    return (x, y);
                }
            }
        }

        // The whole reachable cap is taken; start a new band past it.
        return (others.Max(o => o.Item3) + 5.0 - minX, baseY);
    }

    // True when the footprint lies on the platform: the workspace width and depth around the
    // platform centre.
    private bool FootprintOnPlatform(double minX, double minY, double maxX, double maxY)
    {
        var (cx, cy) = GetPlatformCenter();
        // Edges exactly on the platform boundary count as inside.
        return minX >= cx - _workspaceWidth / 2 && maxX <= cx + _workspaceWidth / 2
            && minY >= cy - _workspaceDepth / 2 && maxY <= cy + _workspaceDepth / 2;
    }

    /// <summary>
    /// The platform centre lifted to Z = 0, recomputed on each read.
    /// </summary>
    public CadVector3 PlatformOrigin
    {
        get
        {
            var (cx, cy) = GetPlatformCenter();
            return new CadVector3(cx, cy, 0);
        }
    }

    /// <summary>
    /// Optional hooks. While null, readiness never blocks and freezing uses the built-in
    /// per-template checks.
    /// </summary>
    public Func<Guid, string?>? PartSetReadiness { get; set; }
    public Func<CadPartSetTemplateInstance, string?>? PartSetFreezeBlock { get; set; }

    /// <summary>
    /// Runs all checks and throws on the first one that fails. A non-null block string is thrown
    /// last, with an identity code, because every member, resource and engineering check is skipped
    /// while block is set.
    /// </summary>
    private void EnsurePartSetFreezable(CadPartSetTemplateInstance instance)
    {
        // Pure blocker: nothing is written here.
        string? block = PartSetFreezeBlock is { } freezeBlock
            ? freezeBlock(instance)
            : TubeCapFreezeBlockDefault(instance)
            ?? ShimWedgeFreezeBlockDefault(instance)
            ?? PlantLabelFreezeBlockDefault(instance)
            ?? PlanterFreezeBlockDefault(instance)
            ?? PlantClipFreezeBlockDefault(instance)
            ?? FlowerFrogFreezeBlockDefault(instance)
            ?? PictureFrameFreezeBlockDefault(instance)
            ?? HolidayPendantFreezeBlockDefault(instance)
            ?? PatternCoasterFreezeBlockDefault(instance)
            ?? PhotoPlaqueFreezeBlockDefault(instance)
            ?? CookieCutterFreezeBlockDefault(instance)
            ?? HandStampFreezeBlockDefault(instance)
            ?? StencilFreezeBlockDefault(instance)
            ?? EmbossToolFreezeBlockDefault(instance)
            ?? NapkinRingFreezeBlockDefault(instance)
            ?? BookmarkFreezeBlockDefault(instance);
        // These checks run in a fixed order and only when no block was found. The first problem
        // found decides the exception code.
        if (block is null
            && PictureFrameMemberProblem(Document, instance) is { } memberProblem)
        {
            throw new PartSetBlockedException("B-PFR-MEMBERS", memberProblem);
        }
        if (block is null
            && HolidayPendantMemberProblem(Document, instance) is { } holidayMemberProblem)
        {
            throw new PartSetBlockedException("B-HPD-MEMBERS", holidayMemberProblem);
        }
        if (block is null
            && HolidayPendantResourceProblem(instance) is { } holidayResourceProblem)
        {
            throw new PartSetBlockedException("B-HPD-RESOURCE", holidayResourceProblem);
        }
        if (block is null
            && PatternCoasterMemberProblem(Document, instance) is { } coasterMemberProblem)
        {
            throw new PartSetBlockedException("B-CST-MEMBERS", coasterMemberProblem);
        }
        if (block is null
            && PatternCoasterResourceProblem(instance) is { } coasterResourceProblem)
        {
            throw new PartSetBlockedException("B-CST-RESOURCE", coasterResourceProblem);
        }
        if (block is null
            && PhotoPlaqueMemberProblem(Document, instance) is { } plaqueMemberProblem)
        {
            throw new PartSetBlockedException("B-PLQ-MEMBERS", plaqueMemberProblem);
        }
        if (block is null
            && CookieCutterMemberProblem(Document, instance) is { } cutterMemberProblem)
        {
            throw new PartSetBlockedException("B-CKS-MEMBERS", cutterMemberProblem);
        }
        if (block is null
            && HandStampMemberProblem(Document, instance) is { } handStampMemberProblem)
        {
            throw new PartSetBlockedException("B-HST-MEMBERS", handStampMemberProblem);
        }
        if (block is null
            && StencilMemberProblem(Document, instance) is { } stencilMemberProblem)
        {
            throw new PartSetBlockedException("B-STC-MEMBERS", stencilMemberProblem);
        }
        if (block is null
            && EmbossToolMemberProblem(Document, instance) is { } embossMemberProblem)
        {
            throw new PartSetBlockedException("B-EMB-MEMBER", embossMemberProblem);
        }
        if (block is null
            && NapkinRingMemberProblem(Document, instance) is { } napkinRingMemberProblem)
        {
            throw new PartSetBlockedException(
                NapkinRingTemplateDefinition.Block("member").NativeCode,
                napkinRingMemberProblem);
        }
        if (block is null
            && BookmarkMemberProblem(Document, instance) is { } bookmarkMemberProblem)
        {
            throw new PartSetBlockedException(
                BookmarkTemplateDefinition.Block("member").NativeCode,
                bookmarkMemberProblem);
        }
        // The engineering-part checks return their own code with the message. They fire when the
        // result deconstructs into a code and message.
        if (block is null
            && BearingHousingFreezeProblem(Document, instance) is var (brgCode, brgMessage))
        {
            throw new PartSetBlockedException(brgCode, brgMessage);
        }
        if (block is null
            && BushingFreezeProblem(Document, instance) is var (bshCode, bshMessage))
        {
            throw new PartSetBlockedException(bshCode, bshMessage);
        }
        if (block is null
            && SplitCollarFreezeProblem(Document, instance) is var (sclCode, sclMessage))
        {
            throw new PartSetBlockedException(sclCode, sclMessage);
        }

        if (block is not null)
        {
            // The identity code is picked by template id. Any id not listed here, including the
            // tube cap, falls through to B-TCAP-IDENTITY.
            throw new PartSetBlockedException(
                instance.TemplateId == "home-hardware.shim-wedge"
                    ? "B-SHW-IDENTITY"
                    : instance.TemplateId == "garden.plant-label"
                    ? "B-PLT-IDENTITY"
                    : instance.TemplateId == "garden.planter"
                    ? "B-PLN-IDENTITY"
                    : instance.TemplateId == "garden.plant-clip"
                    ? "B-PCL-IDENTITY"
                    : instance.TemplateId == "garden.flower-frog"
                    ? "B-FFG-IDENTITY"
                    : instance.TemplateId == "decor.picture-frame"
                    ? "B-PFR-IDENTITY"
                    : instance.TemplateId == "decor.holiday-pendant"
                    ? "B-HPD-IDENTITY"
                    : instance.TemplateId == "decor.pattern-coaster"
                    ? "B-CST-IDENTITY"
                    : instance.TemplateId == "decor.photo-plaque"
                    ? "B-PLQ-IDENTITY"
                    : instance.TemplateId == "craft.cookie-cutter-stamp"
                    ? "B-CKS-IDENTITY"
                    : instance.TemplateId == "craft.hand-stamp"
                    ? "B-HST-IDENTITY"
                    : instance.TemplateId == "craft.stencil"
                    ? "B-STC-IDENTITY"
                    : instance.TemplateId == "craft.emboss-tool"
                    ? "B-EMB-IDENTITY"
                    : instance.TemplateId == "kitchen-bath.napkin-ring"
                    ? NapkinRingTemplateDefinition.Block("identity").NativeCode
                    : instance.TemplateId == "engineering-parts.bearing-housing"
                    ? BearingHousingIdentityBlockCode
                    : instance.TemplateId == "engineering-parts.bushing"
                    ? BushingIdentityBlockCode
                    : instance.TemplateId == "engineering-parts.split-collar"
                    ? SplitCollarIdentityBlockCode
                    : instance.TemplateId == "decor.bookmark"
                    ? BookmarkTemplateDefinition.Block("identity").NativeCode
                    : "B-TCAP-IDENTITY",
                block);
        }
    }

    public void EnsurePartSetReady(Guid instanceId)
    {
        // Throws only when a readiness hook is set and returns a non-null reason.
        if (PartSetReadiness?.Invoke(instanceId) is { } reason)
        {
            throw new PartSetBlockedException("B-NOT-READY", reason);
        }
    }

    /// <summary>
    /// Both lists are rebuilt from the program nodes on every access, so repeated reads do not
    /// share results.
    /// </summary>
    public IReadOnlyList<CadPartSetLocation> PartSets => LocatePartSets(Document);
    public IReadOnlyList<CadPartSetLocation> PreviewPartSets => LocatePartSets(PreviewDocument);

    /// <summary>
    /// Returns an empty list when the document has no procedural program. Otherwise, each node
    /// carrying a part-set template maps each output role to its object id, in node order. A
    /// repeated role within one template makes ToDictionary throw ArgumentException.
    /// </summary>
    public static IReadOnlyList<CadPartSetLocation> LocatePartSets(CadDocument document)
    {
        var procedural = document.Procedural;
        if (procedural is null)
        {
            return [];
        }

        return procedural.Program.Nodes
            .Where(n => n.PartSetTemplate is not null)
            .Select(n => new CadPartSetLocation(
                n.Id,
                n.PartSetTemplate!,
                n.PartSetTemplate!.Outputs.ToDictionary(
                    o => o.Role,
                    o => CadProceduralGraph.ObjectId(
                        procedural.Program.Id,
                        n.Id,
                        CadProceduralEvaluator.PartSetReference(n.Id, o.Role)),
                    StringComparer.Ordinal)))
            .ToArray();
    }

    /// <summary>
    /// Returns the first set, in node order, whose outputs name the item, or null when none does.
    /// </summary>
    public CadPartSetLocation? FindPartSetByItem(Guid itemId, bool includePreview = false) =>
        (includePreview ? PreviewPartSets : PartSets)
        .FirstOrDefault(x => x.Instance.Outputs.Any(o => o.ItemId == itemId));

    /// <summary>Next cable route id across both documents. Once handed out an
    /// id is spent, so it is not given out again.</summary>
    public string NextCableOrganizerRouteId()
    {
        // Starts from the stored high-water mark so that ids whose routes were deleted stay spent.
        var high = _cableRouteHighWater;
        foreach (var set in LocatePartSets(Document).Concat(LocatePartSets(PreviewDocument)))
        {
            if (set.Instance.TemplateId != "stands-holders.cable-organizer")
            {
                continue;
            }

            foreach (var id in CableOrganizerRoutes.AllIds(set.Instance.Parameters))
            {
                high = Math.Max(high, CableOrganizerRoutes.Sequence(id));
            }
        }

        // The new mark is one past the highest of the stored mark and every route id in either
        // document. For example, a stored 3 with routes up to 5 present returns id 6 and stores 6.
        _cableRouteHighWater = high + 1;
        return CableOrganizerRoutes.IdOf(_cableRouteHighWater);
    }

    /// <summary>Next winder clip id across both documents. Once handed out it
    /// is spent even if the clip is later removed.</summary>
    public string NextCableWinderClipId()
    {
        // Same high-water scheme as the route ids, over cable-winder clip ids in both documents.
        var high = _winderClipHighWater;
        foreach (var set in LocatePartSets(Document).Concat(LocatePartSets(PreviewDocument)))
        {
            if (set.Instance.TemplateId != "stands-holders.cable-winder")
            {
                continue;
            }

            foreach (var id in CableWinderTemplateDefinition.ClipIds(set.Instance.Parameters))
            {
                high = Math.Max(high, CableWinderTemplateDefinition.ClipSequence(id));
            }
        }

        _winderClipHighWater = high + 1;
        return CableWinderTemplateDefinition.ClipIdOf(_winderClipHighWater);
    }

    /// <summary>Next free auto name (prefix + N, N>=1) against the part sets
    /// of the preview document. Names whose tail after the prefix doesn't
    /// parse as a number are ignored.</summary>
    public string NextPartSetName(string prefix)
    {
        // Starting at 1 means an unused prefix yields prefix + "1".
        var next = 1;
        foreach (var set in LocatePartSets(PreviewDocument))
        {
            // The prefix match is ordinal and case-sensitive. An empty prefix matches every suite
            // name.
            if (!set.Instance.SuiteName.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            var tail = set.Instance.SuiteName[prefix.Length..];
            // int.TryParse accepts a leading sign. A tail like "-4" therefore parses but raises
            // nothing, because -4 + 1 is below the current next.
            if (int.TryParse(tail, out var n))
            {
                next = Math.Max(next, n + 1);
            }
        }

        return prefix + next;
    }

    public void RegisterAutomaticTemplateName(Guid instanceId, string generatedName, string projectNameStem)
    {
        // Throws ArgumentException when the id is Guid.Empty or either name is blank.
        if (instanceId == Guid.Empty || string.IsNullOrWhiteSpace(generatedName)
            || string.IsNullOrWhiteSpace(projectNameStem))
        {
            throw new ArgumentException("自动模板名称及身份不能为空。");
        }

        // The name is recorded only while an automatic project name is pending. Otherwise the call
        // does nothing, and a repeat call for the same id overwrites the earlier entry.
        if (_automaticProjectNamePending)
        {
            _automaticPartSetNames[instanceId] = new AutomaticTemplateName(generatedName, projectNameStem);
        }
    }

    public void ForgetAutomaticTemplateName(Guid instanceId) => _automaticPartSetNames.Remove(instanceId);

    /// <summary>Non-null while the project is read-only or a member of the
    /// suite is missing or holds locked content.</summary>
    public string? GetPartSetBlockReason(Guid instanceId)
    {
        // Read-only state of either the session or the procedural program blocks every set before
        // any lookup.
        if (IsReadOnly || Document.Procedural?.ReadOnlyReason is not null)
        {
            return "工程为只读，整套重建被阻止。";
        }

        // Only the main document is searched. An unknown instance id yields null, meaning no
        // block.
        var location = PartSets.FirstOrDefault(x => x.Instance.InstanceId == instanceId);
        if (location is null)
        {
            return null;
        }

        // Outputs are checked in order, and the first problem found is returned.
        foreach (var output in location.Instance.Outputs)
        {
            var protection = Items.FirstOrDefault(x => x.Id == output.ItemId);
            // Picture frame outputs without an item are skipped.
            if (protection is null && location.Instance.TemplateId == "decor.picture-frame")
            {
                continue;
            }

            if (protection is null)
            {
                return "套件成员已不存在。";
            }

            if (protection.IsLocked)
            {
                return $"成员「{protection.Name}」已锁定，整套重建被阻止；解锁后才能重建。";
            }

            var objectLocked = Document.Objects.Any(x => x.ItemId == protection.Id && x.IsLocked);
            // The group test looks at every object of the whole set, not just this output. A
            // locked group holding any set object therefore blocks at the first output whose item
            // exists.
            var groupLocked = Document.Groups.Any(g =>
                g.IsLocked && g.MemberObjectIds.Any(location.ObjectIds.Values.Contains));
            if (!(objectLocked || groupLocked))
            {
                continue;
            }

            return $"成员「{protection.Name}」含锁定内容，整套重建被阻止。";
        }

        return null;
    }
}
