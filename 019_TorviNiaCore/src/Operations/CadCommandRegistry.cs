/*
 * Builds one fixed catalog of command descriptors and answers lookups and availability checks
 * against it. The catalog holds one descriptor per basic operation kind except the
 * advanced-geometry umbrella kind, one per advanced geometry kind with the id "Advanced.<kind>",
 * and four hand-written editing commands. Describe and DescribeAdvanced run once, while the static
 * field initializes. An enum value they do not map throws, so the registry type fails to
 * initialize. Get resolves ids, For turns an operation into an id, and Check reads a document and
 * a target list and reports eligibility as a status code, not an exception.
 */
namespace TorviNia.Core.Operations;

using System.IO;

/// <summary>Declared identity, target multiplicity, worker requirement and stable automation id.</summary>
public sealed record CadCommandDescriptor(string Id, CadOperationKind? Kind,
    CadAdvancedGeometryKind? AdvancedKind, int MinimumTargets, int MaximumTargets,
    bool RequiresGeometryWorker, string InputDomain)
{
    /// <summary>
    /// Derived from Id: an Id of "Move" gives "Design.Command.Move", and an advanced Id gives a
    /// value such as "Design.Command.Advanced.Extrude".
    /// </summary>
    public string AutomationId => $"Design.Command.{Id}";
}

/// <summary>UI availability without mutating or guessing target selection.</summary>
public sealed record CadCommandAvailability(bool CanExecute, string Status);

/// <summary>Feature-independent declaration used by commands, menus, toolbar and automation.</summary>
public static class CadCommandRegistry
{
    /// <summary>
    /// Distinct drops repeated values that Enum.GetValues returns when two enum names share one
    /// value, so each value gets one descriptor. AdvancedGeometry is skipped because
    /// DescribeAdvanced gives each advanced kind its own entry. The order is basic kinds in enum
    /// order, then advanced kinds, then the four extra commands. The array is wrapped read-only so
    /// that All cannot be used to change the catalog.
    /// </summary>
    private static readonly IReadOnlyList<CadCommandDescriptor> Commands = Array.AsReadOnly(Enum.GetValues<CadOperationKind>().Distinct()
        .Where(kind => kind is not CadOperationKind.AdvancedGeometry)
        .Select(Describe)
        .Concat(Enum.GetValues<CadAdvancedGeometryKind>().Distinct().Select(DescribeAdvanced))
        .Append(new CadCommandDescriptor("EditProgram", null, null, 0, 0, true, "Rebuild existing typed feature graph from retained inputs; explicit preview and confirmation."))
        .Append(new CadCommandDescriptor("EditObject", null, null, 1, 1, false, "Atomic inspector edits to one frozen object; transform, appearance, primitive parameters, name, text and role."))
        .Append(new CadCommandDescriptor("ImportInputs", null, null, 0, 0, true, "Retain a validated imported fragment as source geometry; rebuild the existing graph before explicit confirmation."))
        .Append(new CadCommandDescriptor("RetainInputs", null, null, 1, 1000, false, "Retain referenced source geometry and program; archive source visibility only after preview and confirmation."))
        .ToArray());
    public static IReadOnlyList<CadCommandDescriptor> All => Commands;
    /// <summary>
    /// Linear, case-sensitive exact match on Id. If two descriptors ever shared an Id, the earlier
    /// one wins. An unknown id throws rather than returning null.
    /// </summary>
    public static CadCommandDescriptor Get(string id) => Commands.FirstOrDefault(item => item.Id == id)
        ?? throw new InvalidDataException("CAD_COMMAND_UNKNOWN");
    /// <summary>
    /// Basic kinds map to their enum name. Advanced operations map to "Advanced.&lt;kind&gt;", the
    /// same format DescribeAdvanced uses. A missing AdvancedGeometry payload yields
    /// "Advanced.Unknown", which Get resolves only if such a kind is registered and otherwise
    /// rejects by throwing.
    /// </summary>
    public static CadCommandDescriptor For(CadOperation operation)
        => operation.Kind != CadOperationKind.AdvancedGeometry
        ? Get(operation.Kind.ToString())
        : Get($"Advanced.{operation.AdvancedGeometry?.Kind.ToString() ?? "Unknown"}");

    /// <summary>Read-only command eligibility for undelayed UI state and E2E diagnostics.</summary>
    public static CadCommandAvailability Check(string id, Models.CadDocument document,
        IReadOnlyList<Guid> targets)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(targets);
        // Resolved first, so an unknown id throws before any eligibility check and never comes
        // back as a status.
        var descriptor = Get(id);
        // These two commands act on the retained procedural program, so a document without one
        // reports CAD_PROGRAM_REQUIRED whatever the targets are.
        if (id == "EditProgram" && document.Procedural is null)
            return new(false, "CAD_PROGRAM_REQUIRED");
        if (id == "RetainInputs" && document.Procedural is null)
            return new(false, "CAD_PROGRAM_REQUIRED");
        // A read-only program blocks every command, including ones that do not touch the program.
        // Because this runs before the count check, the read-only status wins over count errors.
        if (document.Procedural?.ReadOnlyReason is not null)
            return new(false, "CAD_PROGRAM_READ_ONLY");
        // Both bounds are inclusive. For example, Boolean is declared 2..1000, so one target
        // fails. Generated advanced solids are 0..0, so any target fails.
        if (targets.Count < descriptor.MinimumTargets || targets.Count > descriptor.MaximumTargets)
            return new(false, "CAD_COMMAND_INPUT_COUNT");
        // Duplicate ids or ids missing from document.Objects are reported as stale before the
        // loop, so GetRequiredObject below only ever sees ids that exist.
        if (targets.Distinct().Count() != targets.Count
            || targets.Any(id => document.Objects.All(item => item.Id != id)))
            return new(false, "CAD_COMMAND_INPUT_STALE");
        // The first protected target ends the check; later targets are not examined.
        foreach (var target in targets)
        {
            var item = document.GetRequiredObject(target);
            // An object counts as locked if it is locked itself or if an item whose Id equals its
            // ItemId is locked. A null Items collection counts as no locked items.
            var lockedBy = item.IsLocked || document.Items?.Any(owner => owner.Id == item.ItemId
                && owner.IsLocked) == true;
            // Hidden targets are protected for every command except SetAppearance and Delete. A
            // null Kind, as on the four hand-written commands, does not match those two, so hidden
            // targets block them as well.
            if (lockedBy || !item.IsVisible && descriptor.Kind is not (CadOperationKind.SetAppearance
                or CadOperationKind.Delete))
                return new(false, "CAD_COMMAND_INPUT_PROTECTED");
            // Group protection spreads to the whole group. A target in any group that is locked,
            // or that has any locked member object, is protected even when the target itself is
            // unlocked.
            if (document.Groups.Any(group => group.MemberObjectIds.Contains(target)
                && (group.IsLocked || document.Objects.Any(member => group.MemberObjectIds.Contains(member.Id)
                    && member.IsLocked))))
                return new(false, "CAD_COMMAND_INPUT_PROTECTED");
        }
        // Reached only when every target passed the lock, visibility and group checks, or when the
        // list was empty and the minimum was zero.
        return new(true, "OK");
    }

    /// <summary>
    /// Maps each basic kind to an inclusive target range and a domain text. The default arm throws
    /// during static initialization, so each new CadOperationKind member needs an arm here. A
    /// worked example: Align gets 2..1000, so Check rejects a single-object Align as
    /// CAD_COMMAND_INPUT_COUNT.
    /// </summary>
    private static CadCommandDescriptor Describe(CadOperationKind kind)
    {
        (int minimum, int maximum, string domain) = kind switch
        {
            CadOperationKind.AddShape => (0, 0, "Catalog shape identity and validated primitive parameters; millimeters."),
            CadOperationKind.ExtrudeProfile => (0, 0, "Closed bounded SVG path strings, outer and hole contours; positive width, height and thickness."),
            CadOperationKind.SetWorkplane or CadOperationKind.ResetWorkplane or CadOperationKind.ClearWorkplane => (0, 0, "Finite origin and nonzero normal; task-local workplane."),
            CadOperationKind.Boolean => (2, 1000, "Ordered closed mesh operands; first operand is the subtraction base."),
            CadOperationKind.Align => (2, 1000, "First object is the fixed reference; axis and min/center/max alignment."),
            CadOperationKind.Group or CadOperationKind.RenderGroup => (2, 1000, "Complete editable objects and bounded nested logical groups."),
            CadOperationKind.SetGroupBooleanEnabled or CadOperationKind.DetachGroupInput
                or CadOperationKind.BuildBooleanGroup or CadOperationKind.RebuildBooleanGroup => (2, 1000, "Persistent group identity and complete frozen leaf selection; explicit group Boolean control."),
            CadOperationKind.SetRole or CadOperationKind.Mirror or CadOperationKind.MoveToPlate
                or CadOperationKind.SnapBelow or CadOperationKind.Ungroup or CadOperationKind.Delete
                or CadOperationKind.DuplicateSelection or CadOperationKind.RenameGroup
                or CadOperationKind.CenterSelection or CadOperationKind.ApplyTransformDelta or CadOperationKind.SetTransforms
                or CadOperationKind.SetReliefRole or CadOperationKind.RenderUngroup or CadOperationKind.Boundary =>
                (1, 1000, "Complete frozen editable selection; group boundaries remain protected; rename requires exactly one complete group."),
            CadOperationKind.CreateLinearArray or CadOperationKind.CreateCircularArray or CadOperationKind.CreateGridArray =>
                (1, 1000, "Count includes originals; bounded expansion; explicit axis, spacing or angle; full groups copied together."),
            CadOperationKind.Move or CadOperationKind.Rotate or CadOperationKind.Scale or CadOperationKind.SetMirrorScale
                or CadOperationKind.SetSelectionTransform or CadOperationKind.PlatformPlacement
                or CadOperationKind.RepeatTransform or CadOperationKind.RepeatDuplicateTransform =>
                (1, 1000, "Complete frozen editable selection; explicit per-object transforms or the last confirmed same-project delta; repeat-duplicate moves copies."),
            CadOperationKind.Distribute => (2, 1000, "Complete frozen editable selection spaced along one axis; placement only, meshes and roles unchanged."),
            CadOperationKind.FreeArray => (1, 1000, "Copies of a complete frozen selection at explicit free transforms; bounded expansion; full groups copied together."),
            CadOperationKind.Hide or CadOperationKind.Isolate or CadOperationKind.Lock or CadOperationKind.Unlock
                or CadOperationKind.SetVisibility or CadOperationKind.Select or CadOperationKind.SetPresentation =>
                (1, 1000, "Complete frozen selection; visibility, lock, selection or presentation state only; meshes, roles and bindings unchanged."),
            CadOperationKind.ShowAll => (0, 0, "Whole document; hidden objects shown again; meshes, roles and bindings unchanged."),
            CadOperationKind.Material or CadOperationKind.Print or CadOperationKind.UnitChange
                or CadOperationKind.ItemPose or CadOperationKind.ItemReset or CadOperationKind.SetItemSetTransform
                or CadOperationKind.SetItemSetView or CadOperationKind.WholeGeometry =>
                (1, 1000, "Objects of the active item as one direct property edit; material, print, unit, item pose, set view or whole-item geometry."),
            CadOperationKind.Assemble => (1, 1000, "Retained source objects placed by one explicit transform as an import-placement feature node."),
            CadOperationKind.MergeObjects => (2, 1000, "Ordered complete selection replaced by one combined Boolean result; hidden members may be merged."),
            CadOperationKind.Offset or CadOperationKind.Shell or CadOperationKind.Fillet or CadOperationKind.Chamfer =>
                (1, 1, "One closed editable body reshaped in place; bounded offset, wall thickness, fillet radius or chamfer distance."),
            CadOperationKind.SetAdvancedParameters or CadOperationKind.SetAdvancedFeatureParameters or CadOperationKind.SetGeneratedPath =>
                (1, 1, "One generated object; retained advanced-operator parameters or path replaced and rebuilt in place, no result object."),
            CadOperationKind.CreateProcedural => (0, 1000, "Generated procedural feature; new objects from retained parameters, optionally from referenced targets."),
            CadOperationKind.RebuildGeneratedComponents => (0, 1000, "Generated components rebuilt from retained parameters; no new inputs."),
            CadOperationKind.Box or CadOperationKind.Cylinder or CadOperationKind.Sphere or CadOperationKind.HalfPipeCylinderSegment
                or CadOperationKind.HalfPipeArcCylinderSegment or CadOperationKind.NegativeBox or CadOperationKind.NegativeSphere
                or CadOperationKind.NegativeCylinder => (0, 0, "Simple-mode primitive block; validated shape parameters in millimeters; Negative kinds add the shape as a hole."),
            CadOperationKind.Keycap or CadOperationKind.KeycapSoleLipSubtractor or CadOperationKind.SwitchCavity
                or CadOperationKind.SwitchMount or CadOperationKind.BottomMount or CadOperationKind.BottomHoles
                or CadOperationKind.SideHoles or CadOperationKind.TopHoles =>
                (0, 0, "Simple-mode keyboard block; keycap, switch cavity or mount, and top/side/bottom hole features with bounded parameters."),
            CadOperationKind.SetTransform or CadOperationKind.Duplicate or CadOperationKind.SetPrimitiveParameters
                or CadOperationKind.SetAppearance or CadOperationKind.SetText or CadOperationKind.Rename => (1, 1, "One stable editable object; typed parameters validated before atomic execution."),
            CadOperationKind.PlacePrintFeature => (0, 0, "Printer-marker placement recorded as a toolpath receipt; no user object, kept out of the feature tree."),
            CadOperationKind.ReadScene => (1, 1, "Read of one live scene object; its result reference names the object it owns."),
            _ => throw new InvalidDataException("CAD_COMMAND_UNREGISTERED")
        };
        // Among the basic kinds only those that compute meshes (Boolean, profile, body edits,
        // merges, group and generated rebuilds) need the geometry worker.
        return new(kind.ToString(), kind, null, minimum, maximum,
            kind is CadOperationKind.Boolean or CadOperationKind.ExtrudeProfile or CadOperationKind.MergeObjects
                or CadOperationKind.Offset or CadOperationKind.Shell or CadOperationKind.Fillet or CadOperationKind.Chamfer
                or CadOperationKind.SetAdvancedParameters or CadOperationKind.SetAdvancedFeatureParameters
                or CadOperationKind.SetGeneratedPath or CadOperationKind.CreateProcedural
                or CadOperationKind.BuildBooleanGroup or CadOperationKind.RebuildBooleanGroup
                or CadOperationKind.RebuildGeneratedComponents, domain);
    }

    /// <summary>
    /// Every advanced descriptor carries Kind AdvancedGeometry, the specific advanced kind, and
    /// RequiresGeometryWorker true. Its target range is always either exactly one or exactly zero.
    /// </summary>
    private static CadCommandDescriptor DescribeAdvanced(CadAdvancedGeometryKind kind)
    {
        // The ten kinds listed here build a new object from explicit inputs and take no target, so
        // their range is 0..0. Every other advanced kind, for example Fillet or Bend, works on
        // exactly one existing object, so its range is 1..1.
        bool singleEditable = kind is not (CadAdvancedGeometryKind.AppearanceMesh or CadAdvancedGeometryKind.Extrude
            or CadAdvancedGeometryKind.Revolve or CadAdvancedGeometryKind.Sweep or CadAdvancedGeometryKind.Loft
            or CadAdvancedGeometryKind.TaperedCapsule or CadAdvancedGeometryKind.RoundedCube or CadAdvancedGeometryKind.CappedCone
            or CadAdvancedGeometryKind.Wedge or CadAdvancedGeometryKind.PolygonPrism);
        // The default arm throws, so an advanced kind missing from this switch stops the registry
        // from initializing.
        string domain = kind switch
        {
            CadAdvancedGeometryKind.AppearanceMesh => """
                                                     Appearance mesh only, not B-rep or engineering surface. Explicit appearanceMesh v1: width/depth 1–1000 mm, riseX/riseY -100–100 mm, layerDistance 0.1–100 mm along Z (not normal wall thickness), uSegments/vSegments integer 2–256. Lower surface z=riseX*(2x/width)^2+riseY*(2y/depth)^2, upper surface adds layerDistance; closed boundary. Editable uniform sampling; no scripts. Printing requires separate readback, unit, orientation, intersection and use-specific checks; closure alone is insufficient.
                                                     """,
            CadAdvancedGeometryKind.Extrude => "One explicit closed planar section with holes and orthonormal frame; height 0.1–300 mm, positive/negative/symmetric along the section normal; optional caps. No implicit profile.",
            CadAdvancedGeometryKind.Revolve => "Closed planar section with holes, explicit frame and axis; partial capped or full revolution.",
            CadAdvancedGeometryKind.Sweep => "Closed planar section with holes; polyline, arc or helix path; parallel-transport or fixed frame; clearance checked.",
            CadAdvancedGeometryKind.Loft => "Exactly two closed planar sections with matching hole count; resampling and explicit start correspondence.",
            CadAdvancedGeometryKind.Chamfer or CadAdvancedGeometryKind.Fillet => "Closed convex mesh, at most 64 planes; geometric all/top/bottom/vertical edges; bounded cut distance.",
            CadAdvancedGeometryKind.Shell => "Closed convex mesh; inward/outward thickness; none/top/bottom/both opening planes and connecting rims.",
            CadAdvancedGeometryKind.Subdivide => "Triangle mesh, one to four Loop subdivision steps; boundary and crease preservation; triangle budget enforced.",
            CadAdvancedGeometryKind.Bend or CadAdvancedGeometryKind.Twist or CadAdvancedGeometryKind.Taper => "Finite axis-based deformation with bounded angle/factor; collapsing spans and invalid output rejected.",
            CadAdvancedGeometryKind.Bridge => "Mesh with exactly two open boundary loops joined by a triangle band; rows at most distance apart, winding kept.",
            CadAdvancedGeometryKind.ExactFillet => "Closed convex mesh; fillet radius as chord planes through the rolling circle; geometric edge selection; collapse rejected.",
            CadAdvancedGeometryKind.TaperedCapsule or CadAdvancedGeometryKind.RoundedCube or CadAdvancedGeometryKind.CappedCone
                or CadAdvancedGeometryKind.Wedge or CadAdvancedGeometryKind.PolygonPrism => "Named generated solid with a result reference; explicit frame, no target and no implicit transform.",
            CadAdvancedGeometryKind.QuadSweep or CadAdvancedGeometryKind.PathSweep or CadAdvancedGeometryKind.MultiSectionLoft
                or CadAdvancedGeometryKind.Mesh or CadAdvancedGeometryKind.Polyline or CadAdvancedGeometryKind.CatenaryLine
                or CadAdvancedGeometryKind.ModelerCsg => "One existing generated object re-run in place from its retained sweep, loft, mesh, line or CSG inputs; no result object.",
            _ => throw new InvalidDataException("CAD_COMMAND_UNREGISTERED")
        };
        // The "Advanced." prefix must stay in step with For; otherwise advanced operations would
        // fail lookup in Get.
        return new($"Advanced.{kind}", CadOperationKind.AdvancedGeometry, kind,
            singleEditable ? 1 : 0, singleEditable ? 1 : 0, true, domain);
    }
}
