/*
 * Turns a storage-label request into a checked part set. Generate validates the parameters, picks
 * out the text outlines and pattern regions they require, and then hands shared accumulators
 * (measures, notes, members, accentFaces) to either BuildHolderSet or BuildLabel. Those builders
 * append meshes, fits and measurements. Generate then checks every member mesh, derives print
 * sizes and the assembled envelope, tags accent triangles, and packs everything with a fingerprint
 * into the instance. When layout fails for crowding, WidthFix re-runs the layout at larger sizes
 * to offer a correction. All unions and subtractions go through the injected kernel.
 */
using System.IO;
using System.Numerics;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.DoorSign;

namespace TorviNia.Geometry.Templates.StorageLabel;

/// <summary>
/// Stateless apart from the boolean kernel, so one generator can serve successive requests.
/// </summary>
public sealed class StorageLabelGenerator
{
    /// <summary>
    /// Set only by the constructor. Every union, subtraction and raised-slab extrusion below goes
    /// through it.
    /// </summary>
    private DeskPlateBooleanKernel booleanKernel;
    public StorageLabelGenerator(DeskPlateBooleanKernel kernel) { booleanKernel = kernel; }
    /// <summary>
    /// Fails with StorageLabelGenerationException for invalid parameters, missing outlines or
    /// patterns, a layout or path conflict, or a bad member mesh. It throws
    /// InvalidOperationException when a role has no item id. Cancellation is checked between
    /// stages.
    /// </summary>
    public CadPartSetTemplateInstance Generate(StorageLabelGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var values = request.Parameters;
        var resolution = StorageLabelParameterResolver.Resolve(values);
        if (!resolution.IsValid)
        {
            // Only the first issue is reported. Its correction comes from the map keyed by that
            // issue's parameter id, or is null when none exists.
            var issue = resolution.Issues[0];
            throw new StorageLabelGenerationException(issue.ParameterId, issue.Code, issue.Message,
                resolution.CorrectionActions.GetValueOrDefault(issue.ParameterId));
        }
        token.ThrowIfCancellationRequested();
        // Only the slots and patterns the current parameters need are taken, and an outline whose
        // text no longer equals the parameter counts as missing.
        var texts = StorageLabelParameterResolver.RequiredTextSlots(values).ToDictionary(slot => slot, slot =>
            request.Texts.TryGetValue(slot, out var outline) && outline.Text == StorageLabelParameterResolver.T(values, slot)
                ? outline
                : throw new StorageLabelGenerationException(StorageLabelParameterResolver.FontParameter(slot), "W-FONT-MISSING", "缺少文字轮廓，请选择本机可用字体。"),
            StringComparer.Ordinal);
        // A pattern is accepted only when the region's asset id equals the id the parameters ask
        // for, so a stale region for the same slot fails.
        var patterns = StorageLabelParameterResolver.RequiredPatterns(values).ToDictionary(p => p.Slot, p =>
            request.Patterns.TryGetValue(p.Slot, out var region) && region.AssetId == p.Id
                ? region
                : throw new StorageLabelGenerationException("pattern", "W-PATTERN-MISSING", "图案素材缺失，请重新选择图案。"),
            StringComparer.Ordinal);
        var measures = new Dictionary<string, double>(StringComparer.Ordinal);
        // Resolver warnings come first. Layout and builder notes are appended after them, and
        // duplicates are dropped when the instance is built.
        var notes = new List<string>(StorageLabelParameterResolver.Warnings(values));
        var members = new List<(string Role, CadMeshData Solid, CadRigidPose Fit, string Datum)>();
        var accentFaces = new Dictionary<string, TemplateAccentFace>(StringComparer.Ordinal);
        try
        {
            // Structure S03 builds a holder with an insert. Any other structure builds a single
            // label, which becomes a hook-clip label when the structure is S04.
            if (StorageLabelParameterResolver.Structure(values) == "S03")
                BuildHolderSet(values, texts, patterns, measures, notes, members, accentFaces, token);
            else
                BuildLabel(values, texts, patterns, StorageLabelParameterResolver.N(values, "relief"), measures, notes, members, accentFaces, token);
        }
        catch (StorageLabelGenerationException error) when (error.Code is "C-TXT-AUTO-MIN" or "C-LAYOUT-CROWD" && error.Correction is null)
        {
            // A crowded face without its own fix is offered the smallest larger size that fits.
            var fix = WidthFix(values, texts, patterns, token);
            // With no larger size that lays out, the original error propagates unchanged.
            if (fix is null) throw;
            // The same error is rebuilt with the suggested "set:" correction, and Others is
            // carried over.
            throw new StorageLabelGenerationException(error.Field, error.Code, error.Message, fix) { Others = error.Others };
        }
        token.ThrowIfCancellationRequested();
        var outputs = new List<CadPartSetTemplateOutput>();
        // The use envelope covers every member in assembled placement.
        var useMin = new CadVector3(double.MaxValue, double.MaxValue, double.MaxValue);
        var useMax = new CadVector3(double.MinValue, double.MinValue, double.MinValue);
        foreach (var (role, solid, fit, datum) in members)
        {
            token.ThrowIfCancellationRequested();
            // The read-only analysis supplies watertightness, component count and signed volume
            // without altering the solid.
            var topology = StlMeshAdvancedRepair.AnalyzeReadOnly(solid, cancellationToken: token);
            var validated = true;
            // The validator signals a bad mesh by throwing InvalidDataException. Any other
            // exception type escapes Generate.
            try { StlMeshValidator.Validate(solid); }
            catch (InvalidDataException) { validated = false; }
            // Any member that is not closed, not one piece or inside out aborts the whole set.
            if (!validated || !topology.IsWatertight || topology.ConnectedComponentCount != 1 || topology.SignedVolume <= 0)
                throw new StorageLabelGenerationException("structure", "B-MEMBER-FAIL", RoleName(role) + "的融合结果未通过网格闭合检查，本次未更新，整套保持上次有效结果。可调整边框、尺寸或文字后重试。", null);
            // Each solid is stored already placed in assembled coordinates, so these bounds feed
            // the shared use envelope.
            var (min, max) = DeskPlateGeometryKit.Bounds(solid);
            useMin = new CadVector3(Math.Min(useMin.X, min.X), Math.Min(useMin.Y, min.Y), Math.Min(useMin.Z, min.Z));
            useMax = new CadVector3(Math.Max(useMax.X, max.X), Math.Max(useMax.Y, max.Y), Math.Max(useMax.Z, max.Z));
            // Each member's size is taken in its print pose, unlike the use envelope.
            var (printMin, printMax) = DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(solid, fit));
            // The fit maps the solid into its print orientation: the inverse face pose for flat
            // panels and SidePose for the clip label. Here "x" and "z" are print-bed extents, not
            // assembled ones.
            measures[role + ".x"] = printMax.X - printMin.X; measures[role + ".y"] = printMax.Y - printMin.Y; measures[role + ".z"] = printMax.Z - printMin.Z;
            // Every role must carry a non-empty item id. Guid.Empty counts as missing.
            if (!request.ItemIds.TryGetValue(role, out var itemId) || itemId == Guid.Empty)
                throw new InvalidOperationException("缺少成员物品身份。");
            // A role without its own name falls back to the suite name.
            var name = request.MemberNames.TryGetValue(role, out var memberName) ? memberName : request.SuiteName;
            // Only roles a builder registered get an accent face. The holder never does, so its
            // tags are empty.
            TemplateAccentFace[] accents = accentFaces.TryGetValue(role, out var face) ? [face] : [];
            // Mesh triangles are split into those lying on raised areas and those on engraved
            // text.
            var (raised, engraved) = TemplateAccentTagger.TagParts(solid, accents, token);
            outputs.Add(new CadPartSetTemplateOutput(role, itemId, name, solid, fit, CadTemplateInstance.Hash(solid))
            {
                PrintPose = datum,
                AccentTriangles = TemplateAccentTriangles.Encode(raised),
                AccentPlanes = TemplateAccentTagger.Planes(accents),
                AccentEngraved = TemplateAccentTagger.Engraved(accents),
                AccentEngravedTriangles = engraved.Length == 0 ? null : TemplateAccentTriangles.Encode(engraved)
            });
        }
        // The envelope is recorded as both absolute limits and spans over all members.
        measures["use.minX"] = useMin.X; measures["use.maxX"] = useMax.X; measures["use.minY"] = useMin.Y; measures["use.maxY"] = useMax.Y; measures["use.minZ"] = useMin.Z; measures["use.maxZ"] = useMax.Z;
        measures["use.x"] = useMax.X - useMin.X; measures["use.y"] = useMax.Y - useMin.Y; measures["use.z"] = useMax.Z - useMin.Z;
        // One ordinal copy of the parameters feeds both the instance and its fingerprint.
        var parameters = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // This template produces no QR codes, but the empty map still enters the instance and its
        // fingerprint.
        var qrCodes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        var instance = new CadPartSetTemplateInstance(request.InstanceId, StorageLabelTemplateDefinition.TemplateId, 1, 1, 1,
            parameters, texts, patterns, qrCodes, outputs, request.Origin, measures, notes.Distinct().ToList(), request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(StorageLabelTemplateDefinition.TemplateId, parameters, texts, patterns, qrCodes,
                outputs.Select(x => (x.Role, x.ItemId)), request.Origin, 1))
        { ResultVersion = request.ResultVersion };
        // The finished instance is checked before it is returned, so an inconsistent result throws
        // instead of being handed out.
        instance.Validate();
        return instance;
    }
    /// <summary>
    /// Overlap used for content. Raised slabs start this far below the face plane (-ContentEmbed),
    /// and engraving cutters reach this far above it. This keeps unions and subtractions from
    /// meeting on a shared, coplanar surface.
    /// </summary>
    public const double ContentEmbed = 0.02;
    /// <summary>
    /// Print fit for the clip label, paired with the "clip-side" datum.
    /// </summary>
    public static CadRigidPose SidePose { get; } = new(CadVector3.Zero, new CadVector3(0, 0, 1), new CadVector3(1, 0, 0), new CadVector3(0, 1, 0));
    /// <summary>
    /// Face-local frame placed at (x0, y0, z0). Builders transform face geometry with it, and its
    /// inverse serves as the flat-panel print fit.
    /// </summary>
    public static CadRigidPose FacePose(double x0, double y0, double z0) => new(new CadVector3(x0, y0, z0), new CadVector3(1, 0, 0), new CadVector3(0, 0, 1), new CadVector3(0, -1, 0));
    /// <summary>
    /// Tries width first (1 mm steps up to 120) and then height (0.5 mm steps up to 50). S03 uses
    /// insertWidth and insertHeight instead. It returns the first passing candidate as
    /// "set:id=value", or null.
    /// </summary>
    static string? WidthFix(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateTextOutline> texts, IReadOnlyDictionary<string, TemplateVectorRegion> patterns, CancellationToken token)
    {
        var s03 = StorageLabelParameterResolver.Structure(values) == "S03";
        return Better(s03 ? "insertWidth" : "width", 1, 120) ?? Better(s03 ? "insertHeight" : "height", 0.5, 50);

        string? Better(string id, double step, double maximum)
        {
            // One mutable copy. Each candidate overwrites only the tried key, so all other
            // parameters stay as requested.
            var start = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // The first candidate is the next step strictly above the current value. For example,
            // width 37.4 starts at 38, width 38 starts at 39, and height 12.3 starts at
            // floor(24.6)·0.5+0.5 = 12.5. The 1e-9 margin lets accumulated steps still reach the
            // maximum.
            for (var candidate = Math.Floor(StorageLabelParameterResolver.N(values, id) / step) * step + step; candidate <= maximum + 1e-9; candidate += step)
            {
                token.ThrowIfCancellationRequested();
                start[id] = new TemplateNumberValue(candidate);
                // Sizes the resolver rejects are skipped without building any geometry.
                if (!StorageLabelParameterResolver.Resolve(start).IsValid) continue;
                try
                {
                    var scratch = new Dictionary<string, double>();
                    // The preview face writes into throwaway measures (and, for labels, an empty
                    // note list), so trial runs leave the real result untouched.
                    var preview = s03 ? StorageLabelGeometry.BuildInsertFace(start, StorageLabelParameterResolver.HolderFit(start), scratch) : StorageLabelGeometry.BuildLabelFace(start, scratch, []);
                    StorageLabelFaceLayout.Layout(start, preview, texts, patterns, token, false);
                    return $"set:{id}={StorageLabelParameterResolver.Invariant(candidate)}";
                }
                catch (StorageLabelGenerationException error) when (error.Code is not "C-TXT-AUTO-MIN" and not "C-LAYOUT-CROWD" && error.Correction is not null) { return $"set:{id}={StorageLabelParameterResolver.Invariant(candidate)}"; }
                catch (StorageLabelGenerationException) { continue; }
            }
            return null;
        }
    }
    /// <summary>
    /// Builds a plate extruded from the face plane back by thickness and adds raised content. For
    /// S04 it also adds a hook. It then unions everything, cuts engraved text, and registers one
    /// member with its accent face.
    /// </summary>
    void BuildLabel(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateTextOutline> texts, IReadOnlyDictionary<string, TemplateVectorRegion>? patterns, double relief, Dictionary<string, double> measures, List<string> notes, List<(string Role, CadMeshData Solid, CadRigidPose Fit, string Datum)> members, Dictionary<string, TemplateAccentFace> accentFaces, CancellationToken token)
    {
        var clip = StorageLabelParameterResolver.Structure(values) == "S04";
        var width = StorageLabelParameterResolver.N(values, "width");
        var height = StorageLabelParameterResolver.N(values, "height");
        var thickness = StorageLabelParameterResolver.N(values, "thickness");
        var face = StorageLabelGeometry.BuildLabelFace(values, measures, notes);
        var hookWall = clip ? StorageLabelParameterResolver.N(values, "hookWall") : 0;
        var hookDepth = clip ? StorageLabelParameterResolver.N(values, "hookDepth") : 0;
        // Lifts the plate so the hook leg fits below it. With hookWall 2, hookDepth 10 and height
        // 8, flatTop is 4, so the plate spans z 4 to 12. When height is at least
        // hookWall+hookDepth, it stays 0.
        var flatTop = clip ? Math.Max(0, hookWall + hookDepth - height) : 0;
        var z1 = flatTop + height;
        var pose = FacePose(0, 0, flatTop + height / 2);
        // Layout runs only when content is active. Otherwise art is null, and Content and
        // AccentFace add nothing.
        var art = StorageLabelParameterResolver.ContentActive(values) ? StorageLabelFaceLayout.Layout(values, face, texts, patterns, token, true) : null;
        // Layout measures overwrite any earlier values under the same keys.
        if (art is not null) { foreach (var (k, v) in art.Measures) measures[k]=v; notes.AddRange(art.Notes); }
        var bodyParts = new List<CadMeshData> { DeskPlateGeometryKit.Transform(DeskPlateGeometryKit.Prism(face.Solid, -thickness, 0, token), pose) };
        bodyParts.AddRange(Content(values, face, art, relief, token).Select(m => DeskPlateGeometryKit.Transform(m, pose)));
        measures["plate.minX"] = -width / 2; measures["plate.maxX"] = width / 2; measures["plate.minZ"] = flatTop; measures["plate.maxZ"] = z1; measures["plate.front"] = 0; measures["plate.back"] = thickness;
        if (clip)
        {
            var gap = StorageLabelParameterResolver.HookGap(values);
            var channel = StorageLabelParameterResolver.N(values, "hookWidth");
            var hookThickness = StorageLabelParameterResolver.N(values, "edgeThickness");
            // The hook is two rectangles in the y-z plane. One is a beam of height hookWall at the
            // top, starting inside the plate's back half so the union overlaps. The other is a leg
            // at the back dropping a further hookDepth. The gap between y=thickness and
            // y=thickness+gap forms the slot.
            var clipProfile = NameplatePlanarGeometry.Union([
                DoorSignGeometry.Rect(thickness / 2, z1 - hookWall, thickness + gap + hookWall, z1),
                DoorSignGeometry.Rect(thickness + gap, z1 - hookWall - hookDepth, thickness + gap + hookWall, z1)]);
            // The profile is extruded along X over the hook width, centred on the plate.
            bodyParts.Add(DeskPlateGeometryKit.ProfileAlongX(clipProfile, -channel / 2, channel / 2, token));
            measures["clip.T"] = hookThickness; measures["clip.g"] = gap; measures["clip.cl"] = gap - hookThickness; measures["clip.dep"] = hookDepth; measures["clip.wall"] = hookWall; measures["clip.hookW"] = channel; measures["clip.flat"] = StorageLabelParameterResolver.FlatTop(values); measures["clip.zTop"] = z1; measures["clip.beamBottom"] = z1 - hookWall; measures["clip.legBottom"] = z1 - hookWall - hookDepth;
            measures["clip.slotFront"] = thickness; measures["clip.slotBack"] = thickness + gap; measures["clip.back"] = thickness + gap + hookWall;
        }
        // The kernel is called only when there is more than one part.
        var body = bodyParts.Count == 1 ? bodyParts[0] : booleanKernel.Union(bodyParts, token);
        // Engraving needs both engrave mode and at least one text ring. Cutters take the face pose
        // so they line up with the placed plate.
        if (Engrave(values) && art is { Text.Length: > 0 })
        {
            var cuttersText = EngravingCutters(art.Text, StorageLabelParameterResolver.N(values, "textDepth"), token).Select(cutter => DeskPlateGeometryKit.Transform(cutter, pose)).ToArray();
            body = booleanKernel.Subtract(body, cuttersText, token);
        }
        // Raised content sticks out toward negative Y, since the front is at 0. A minimum Y of
        // -0.8 with thickness 2 gives a relief of 0.8 and a total of 2.8. If nothing protrudes,
        // relief is clamped to 0.
        var rely = -DeskPlateGeometryKit.Bounds(body).Item1.Y; measures["plate.relief"] = Math.Max(0, rely); measures["plate.total"] = thickness + Math.Max(0, rely);
        var role = clip ? "label-clip" : "label";

        accentFaces[role] = AccentFace(values, face, art, relief, pose);
        members.Add((role,body,(clip?SidePose:pose.Inverse()),clip?"clip-side":"flat-panel"));
    }
    /// <summary>
    /// Lists the raised areas with the same choice Content makes, so accent tags match the actual
    /// geometry. In engrave mode the text is recorded as encased at textDepth instead of raised.
    /// </summary>
    static TemplateAccentFace AccentFace(IReadOnlyDictionary<string,TemplateParameterValue>values,StorageLabelFace face,StorageLabelArt? art,double relief,CadRigidPose pose)
    {
        var reliefAreas=new List<Vector2[]>();
        if(art is not null&&relief>0){reliefAreas.AddRange(Engrave(values)?(Vector2[][])[..art.Pattern,..art.Badge]:[..art.All]);reliefAreas.AddRange(face.BorderBands);if(StorageLabelParameterResolver.E(values,"border")=="round"&&face.BorderOuter.Length>0)reliefAreas.AddRange(TemplateAccentTagger.Band(face.BorderOuter,StorageLabelParameterResolver.N(values,"borderWidth")));}
        var encased=Engrave(values)&&art?.Text is {Length:>0};
        return new(pose,1,reliefAreas.ToArray(),relief,encased?art!.Text:[],encased?StorageLabelParameterResolver.N(values,"textDepth"):0);
    }
    /// <summary>
    /// Lazy iterator, so its work runs when the caller's AddRange enumerates it. It yields nothing
    /// when art is null or relief is zero or less. In engrave mode the title is left out because it
    /// is cut instead.
    /// </summary>
    IEnumerable<CadMeshData> Content(IReadOnlyDictionary<string,TemplateParameterValue> values,StorageLabelFace face,StorageLabelArt? art,double relief,CancellationToken token)
    {
        if (art is not null)
        {
            if (relief <= 0) yield break;
            var rings = Engrave(values) ? new[] { ("pattern", art.Pattern), ("number", art.Badge) } : new[] { ("title", art.Text), ("pattern", art.Pattern), ("number", art.Badge) };
            foreach (var slab in booleanKernel.Raised(rings, -ContentEmbed, relief, SectionOpen, token)) yield return slab;
            foreach (var slab in booleanKernel.Raised(new[] { ("borderWidth", face.BorderBands) }, -ContentEmbed, relief, SectionOpen, token)) yield return slab;
            // Round borders add a stepped bead along the outer outline on top of the flat border
            // bands.
            if (StorageLabelParameterResolver.E(values, "border") == "round" && face.BorderOuter.Length > 0)
                foreach (var bead in Bead(face.BorderOuter, StorageLabelParameterResolver.N(values, "borderWidth"), relief, token)) yield return bead;
        }
    }
    /// <summary>
    /// A bead that fails to close becomes B-SECTION-OPEN on borderWidth.
    /// </summary>
    static IReadOnlyList<CadMeshData> Bead(Vector2[][] outline, double width, double relief, CancellationToken token)
    { try { return DeskPlateGeometryKit.SteppedBead(outline, width, relief, 0, token); } catch (InvalidDataException e) { throw SectionOpen("borderWidth", e); } }
    /// <summary>
    /// Cutters span from -depth to ContentEmbed around the face plane. A failure is reported
    /// against the title field.
    /// </summary>
    static IReadOnlyList<CadMeshData> EngravingCutters(IReadOnlyList<Vector2[]> rings, double depth, CancellationToken token)
    { try { return DeskPlateGeometryKit.Engraved(rings, -depth, ContentEmbed, token); } catch (InvalidDataException e) { throw SectionOpen("title", e); } }
    /// <summary>
    /// Only the exception type matters here; the inner error's details are not used, and no
    /// correction is offered.
    /// </summary>
    static StorageLabelGenerationException SectionOpen(string field, InvalidDataException error) => new(field, "B-SECTION-OPEN", "文字或图案截面挤出后不闭合，本次未更新，保持上次有效结果；可更换字体、调整字高或图案后重试。", null);

    /// <summary>
    /// False unless content is active and textRelief is present as the enum value "engrave". Any
    /// other type or value means raised text.
    /// </summary>
    static bool Engrave(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        StorageLabelParameterResolver.ContentActive(values)
        && values.TryGetValue("textRelief", out var parameter) && parameter is TemplateEnumValue e && e.Value == "engrave";

    /// <summary>
    /// Unknown roles fall back to the generic label name used in member-failure messages.
    /// </summary>
    public static string RoleName(string role)=>role switch{"holder"=>"座体","insert"=>"插片","label-clip"=>"挂夹标签",_=>"标签"};
    /// <summary>
    /// Cuts a holder from a shell prism and always adds it. In paper mode it stops there; otherwise
    /// it builds the insert in its slot position and checks that raised content clears the lip and
    /// stop.
    /// </summary>
    void BuildHolderSet(IReadOnlyDictionary<string,TemplateParameterValue>values,IReadOnlyDictionary<string,TemplateTextOutline>texts,IReadOnlyDictionary<string,TemplateVectorRegion>?patterns,Dictionary<string,double>measures,List<string>notes,List<(string Role,CadMeshData Solid,CadRigidPose Fit,string Datum)>members,Dictionary<string,TemplateAccentFace>accentFaces,CancellationToken token)
    {
        var h=StorageLabelParameterResolver.HolderFit(values);var lip=StorageLabelParameterResolver.N(values,"lipThickness");var wall=StorageLabelParameterResolver.N(values,"bottomWall");var stop=StorageLabelParameterResolver.N(values,"stopLip");
        var clearance=StorageLabelParameterResolver.N(values,"clearance");var iH=StorageLabelParameterResolver.N(values,"insertHeight");var iW=StorageLabelParameterResolver.N(values,"insertWidth");var notchWidth=StorageLabelParameterResolver.N(values,"notchWidth");var notchDepth=StorageLabelParameterResolver.N(values,"notchDepth");
        var w=h.HolderWidth;var ht=h.HolderHeight;var dp=h.HolderDepth;var normal=h.SlotNormal;var pose=FacePose(0,0,ht/2);
        var shell=DeskPlateGeometryKit.Prism(StorageLabelGeometry.HolderOutline(values,h),-dp,0,token);
        // The slot sits directly behind the lip, from -lip to -(lip+normal). It starts wall above
        // the bottom and runs 1 past the top edge, so the insert can enter from above.
        var channel=DeskPlateGeometryKit.Prism([DoorSignGeometry.Rect(-h.ChannelWidth/2,-ht/2+wall,h.ChannelWidth/2,ht/2+1)],-(lip+normal),-lip,token);
        // The viewing window is narrower (±LipInner) and starts stop above the slot floor. It cuts
        // from mid-slot through 1 past the front face, leaving the side lips and a bottom stop.
        var lipBlock=DeskPlateGeometryKit.Prism([DoorSignGeometry.Rect(-h.LipInner,-ht/2+wall+stop,h.LipInner,ht/2+1)],-lip-normal/2,1,token);
        // An ellipse centred on the top edge, cut from beyond the back (-dp-1) to mid-slot.
        var notch=DeskPlateGeometryKit.Prism([NameplatePlanarGeometry.Ellipse(notchWidth/2,notchDepth,0,ht/2)],-dp-1,-lip-normal/2,token);
        var holder=booleanKernel.Subtract(shell,[channel,lipBlock,notch],token);
        var holderPart=DeskPlateGeometryKit.Transform(holder,pose);
        members.Add(("holder",holderPart,pose.Inverse(),"holder-back-down"));
        measures["holder.w"]=w;measures["holder.h"]=ht;measures["holder.d"]=dp;measures["slot.normal"]=normal;measures["slot.media"]=h.MediaThickness;measures["fit.c"]=clearance;measures["fit.cs"]=StorageLabelParameterResolver.N(values,"sideClearance");measures["fit.cb"]=StorageLabelParameterResolver.N(values,"topClearance");measures["lip.inner"]=h.LipInner;measures["lip.overlap"]=h.LipOverlap;measures["lip.t"]=lip;measures["lip.e"]=StorageLabelParameterResolver.N(values,"lipWidth");measures["stop.eb"]=stop;measures["wall.side"]=StorageLabelParameterResolver.N(values,"sideWall");measures["wall.bottom"]=wall;measures["wall.back"]=StorageLabelParameterResolver.N(values,"backPlate");measures["channel.w"]=h.ChannelWidth;measures["channel.depth"]=h.ChannelDepth;measures["vis.w"]=h.VisibleWidth;measures["vis.h"]=h.VisibleHeight;measures["vis.minX"]=-h.LipInner;measures["vis.maxX"]=h.LipInner;measures["vis.minZ"]=wall+stop;measures["vis.maxZ"]=wall+iH;measures["notch.w"]=notchWidth;measures["notch.d"]=notchDepth;measures["insert.w"]=iW;measures["insert.h"]=iH;measures["insert.t"]=h.MediaThickness;measures["slot.front"]=lip;measures["slot.back"]=lip+normal;measures["insert.front"]=lip+clearance;measures["insert.bottom"]=wall;measures["path.travel"]=h.ChannelDepth;
        // A paper card is not modelled. Only its measured thickness counts toward the total.
        if (h.Paper) { measures["suite.front"] = 0; measures["insert.total"] = h.MediaThickness; notes.Add($"纸卡模式：只打印座体；纸卡（裁切 {StorageLabelParameterResolver.F(iW)} × {StorageLabelParameterResolver.F(iH)} mm、实测总厚 {StorageLabelParameterResolver.F(h.MediaThickness)} mm）自备，不生成、不输出。"); return; }
        var face=StorageLabelGeometry.BuildInsertFace(values,h,measures);var art=StorageLabelFaceLayout.Layout(values,face,texts,patterns,token,true);
        foreach (var (k,v) in art.Measures) measures[k]=v; notes.AddRange(art.Notes);
        // Places the insert lip+clearance behind the front with its bottom resting on the bottom
        // wall, where z = wall + iH/2 is its centre.
        var thickness=h.MediaThickness;var relief=StorageLabelParameterResolver.N(values,"relief");var isolated=FacePose(0,lip+clearance,wall+iH/2);var parts=new List<CadMeshData>{DeskPlateGeometryKit.Prism(face.Outline,-thickness,0,token)};
        parts.AddRange(Content(values,face,art,relief,token));
        var insert=parts.Count==1?parts[0]:booleanKernel.Union(parts,token);
        if(Engrave(values)&&art.Text.Length>0)insert=booleanKernel.Subtract(insert,EngravingCutters(art.Text,StorageLabelParameterResolver.N(values,"textDepth"),token),token);
        var insertPart=DeskPlateGeometryKit.Transform(insert,isolated);
        accentFaces["insert"]=AccentFace(values,face,art,relief,isolated);
        members.Add(("insert",insertPart,isolated.Inverse(),"flat-panel"));
        var icon=Engrave(values)?[..art.Pattern,..art.Badge]:art.All;
        // A negative minimum Y means the insert sticks out in front of the holder. With lip 1.2,
        // clearance 0.3, thickness 1 and minimum Y -0.5, the total is 3.0 and the relief is 2.0.
        var printed=icon.Length>0||face.BorderOuter.Length>0;var bounds=DeskPlateGeometryKit.Bounds(insertPart);var insertRelief=bounds.Item1.Y;measures["insert.total"]=lip+clearance+thickness-insertRelief;measures["insert.relief"]=lip+clearance-insertRelief;
        // Printed content must pass the lip sideways and sit above the stop. With LipInner 20 and
        // content spanning -18 to 19, the clearance is 1. A negative clearance or stop room throws
        // C-PATH with an auto-position correction.
        if(printed){var bb=NameplatePlanarGeometry.Bounds([..icon,..face.BorderBands,..face.BorderOuter]);var clear=h.LipInner-Math.Max(Math.Abs(bb.Left),Math.Abs(bb.Right));var stopRoom=bb.Bottom-(-iH/2+stop);measures["path.clear"]=clear;measures["path.stop"]=stopRoom;if(clear<-1e-6||stopRoom<-1e-6)throw new StorageLabelGenerationException("textX","C-PATH",$"凸起内容在装入路径上会碰到压边或止挡（横向余量 {StorageLabelParameterResolver.F(clear)} mm、止挡余量 {StorageLabelParameterResolver.F(stopRoom)} mm）。","auto-position");measures["suite.front"]=Math.Max(0,-insertRelief);if(insertRelief<-1e-9)notes.Add($"插片凸起伸出座体前沿 {StorageLabelParameterResolver.F(-insertRelief)} mm，整套使用包络深度已计入（座体自身深 {StorageLabelParameterResolver.F(dp)} mm）。");}else measures["suite.front"]=0;
    }
}
