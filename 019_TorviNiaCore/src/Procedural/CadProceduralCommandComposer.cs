/*
 * Turns modelling operations into a new feature node appended to a document's procedural program,
 * and returns a new program record built with `with`. Append takes the existing program or starts
 * an empty one, checks any captured inputs and id conflicts, and rewrites each target reference
 * that points at a program-produced object to its output-binding key. It then derives a result
 * reference from the node id and registers the operation's numeric fields as named, range-bounded
 * parameters that the node's block reads through variables. The new node depends on the current
 * leaf nodes unless independent creates allow it to have none. AppendObjectEdit runs Append on the
 * first operation and folds the rest into that same node as extra blocks.
 */
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

public static class CadProceduralCommandComposer
{
    /// <summary>
    /// Requires at least one operation, since operations[0] is read unguarded. The first operation
    /// goes through the full Append path. Every later one becomes a plain block with no numeric
    /// bindings that reuses the first block's already-rewritten target refs. Later operations
    /// therefore skip reference rewriting, result hashing and input retention, and the whole node
    /// is renamed "EditObject".
    /// </summary>
    internal static CadProceduralProgram AppendObjectEdit(
        CadDocument document, IReadOnlyList<CadOperation> operations, Guid programId, string nodeId)
    {
        // Every operation is validated before anything is composed, so a bad later operation fails
        // before Append runs on the first.
        foreach (var operation in operations) CadOperationValidator.Validate(operation);
        var program = Append(document, operations[0], programId, nodeId);
        // Append throws when nodeId is already used, so exactly one node matches here.
        var command = program.Nodes.Single(node => node.Id == nodeId);
        // Append always builds the node with a single CadCodeOperationBlock, which makes both
        // Single and the cast hold.
        var block = (CadCodeOperationBlock)command.Blocks.Single();
        var blocks = command.Blocks
            .Concat(operations.Skip(1).Select(operation => new CadCodeOperationBlock(
                operation with { TargetRefs = [.. block.Template.TargetRefs] }, null) { TemplateId = null }))
            .ToArray();
        // The edited node replaces the appended one in place, which keeps node order and every
        // other node unchanged.
        return program with { Nodes = [.. program.Nodes.Select(node => node.Id != nodeId
            ? node : node with { Name = "EditObject", Blocks = blocks })] };
    }

    /// Compose and validate an ordinary editable modelling command as one procedural transaction.
    public static CadProceduralProgram Append(
        CadDocument document, CadOperation operation, Guid programId, string nodeId,
        IReadOnlyList<CadProceduralInputAsset>? capturedInputs = null, bool independentCreates = false,
        bool exposePlacementParameters = true)
    {
        ArgumentNullException.ThrowIfNull(document);
        CadOperationValidator.Validate(operation);
        var state = document.Procedural;
        // Editability is checked against the document before the existing program is read or
        // extended.
        if (state is not null) CadProceduralEvaluator.EnsureEditable(state, document);
        // With no procedural state yet, an empty program is created under the caller's programId,
        // so the id check below passes for it.
        var program = state?.Program ?? new CadProceduralProgram(
            programId, [], new Dictionary<string, double>(), []);
        // Each captured input must name a source object present in the document and be a
        // DocumentObject input. Its id must also appear as a SourceAssetId of one of this
        // operation's advanced-geometry sections, and it must not already be in the program. When
        // the operation has no advanced geometry, importedSources is empty and any captured input
        // throws.
        if (capturedInputs is { Count: > 0 })
        {
            var importedSources = operation.AdvancedGeometry?.Sections
                .Select(s => s.SourceAssetId).ToHashSet() ?? [];
            foreach (var input in capturedInputs)
            {
                if (input.SourceObjectId is { } sourceId && document.Objects.Any(o => o.Id == sourceId)
                    && input.Kind == CadProceduralInputKind.DocumentObject && importedSources.Contains(input.Id)
                    && !program.Inputs.Any(i => i.Id == input.Id)) continue;
                throw new InvalidDataException("CAD_CAPTURED_INPUT_SOURCE_INVALID");
            }
            program = program with
            {
                Inputs = [.. program.Inputs, .. capturedInputs]
            };
            // The program's inputs are validated as a whole once the new ones are concatenated.
            CadProceduralInputs.Validate(program);
        }
        // The first case fails when the document's existing program has a different id from
        // programId; the second rejects a reused node id.
        if (program.Id != programId || program.Nodes.Any(node => node.Id == nodeId))
            throw new InvalidDataException("CAD_COMMAND_FEATURE_ID_CONFLICT");
        // Each target reference must match the reference of a current document object, or the call
        // throws CAD_COMMAND_INPUT_STALE. References are kept as they are when there is no
        // procedural state or the object exists in the base document. Otherwise the object came
        // from the program, and the reference is replaced by the output-binding key whose value is
        // that object's id. When no pair matches, the default pair's null key makes the ?? throw.
        operation = operation with
        {
            TargetRefs = [.. operation.TargetRefs.Select(reference =>
                document.Objects.FirstOrDefault(candidate => CadNativeDraft.ReferenceFor(candidate.Id) == reference)
                is { } item
                    ? state is null
                        || state.BaseDocument.Objects.Any(source => source.Id == item.Id)
                        ? reference
                    : state.OutputBindings.FirstOrDefault(pair => pair.Value == item.Id).Key
                    ?? throw new InvalidDataException("CAD_COMMAND_INPUT_BINDING_MISSING")
                    : throw new InvalidDataException("CAD_COMMAND_INPUT_STALE"))]
        };
        // A logical result name is replaced by a deterministic one. For nodeId "n1" and result
        // "r", the UTF-8 bytes of "n1/r" are hashed with SHA-256, the first 16 bytes are written
        // as 32 lowercase hex characters, and the prefix is added. The same node and name always
        // give the same reference.
        if (operation.ResultRef is { } logicalResult)
            operation = operation with
            {
                ResultRef = "manual_result_" + Convert.ToHexStringLower(
                    SHA256.HashData(Encoding.UTF8.GetBytes(nodeId + "/" + logicalResult))[..16])
            };
        (operation, var retainedInputs) = CadProceduralCommandInputs.Retain(operation, program, nodeId);
        capturedInputs = retainedInputs;
        // Parameters and values are copied so that the parameter helper can add to them without
        // touching the source program. Value keys compare ordinally.
        var parameters = program.Parameters.ToList();
        var values = program.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Registers one parameter and its current value under an id scoped to this node. For
        // example, nodeId "n3" and suffix "section1.width" give id "n3_section1_width" and display
        // name "section1.width". It returns a variable that reads that id. values.Add throws if
        // the id is already present.
        CadNumberExpression parameter(string suffix, double value, CadParameterUnit unit, double minimum, double maximum)
        {
            var id = nodeId + "_" + suffix.Replace('.', '_');
            parameters.Add(new(id, suffix, unit, value, minimum, maximum));
            values.Add(id, value); return new CadNumberVariable(id);
        }
        // Only the listed kinds get numeric bindings, and any other kind gets null. AddShape and
        // SetTransform fall through to null when placement parameters are not exposed or the
        // operation has no transform. Each range passed here is the minimum and maximum stored on
        // the parameter.
        var numericBindings = operation.Kind switch
        {
            CadOperationKind.CenterSelection => new CadOperationNumericBindings
            {
                CenterX = parameter("centerX", operation.Center.X, CadParameterUnit.Length, -10000, 10000),
                CenterY = parameter("centerY", operation.Center.Y, CadParameterUnit.Length, -10000, 10000)
            },
            CadOperationKind.AddShape or CadOperationKind.SetTransform when exposePlacementParameters
                && operation.Transform is { } transform => new CadOperationNumericBindings
                {
                    PositionX = parameter("positionX", transform.Position.X, CadParameterUnit.Length, -10000, 10000),
                    PositionY = parameter("positionY", transform.Position.Y, CadParameterUnit.Length, -10000, 10000),
                    PositionZ = parameter("positionZ", transform.Position.Z, CadParameterUnit.Length, -10000, 10000),
                    RotationX = parameter("rotationX", transform.RotationDegrees.X, CadParameterUnit.Angle, -36000, 36000),
                    RotationY = parameter("rotationY", transform.RotationDegrees.Y, CadParameterUnit.Angle, -36000, 36000),
                    RotationZ = parameter("rotationZ", transform.RotationDegrees.Z, CadParameterUnit.Angle, -36000, 36000),
                    SizeX = parameter("sizeX", transform.Size.X, CadParameterUnit.Length, 0.001d, 10000),
                    SizeY = parameter("sizeY", transform.Size.Y, CadParameterUnit.Length, 0.001d, 10000),
                    SizeZ = parameter("sizeZ", transform.Size.Z, CadParameterUnit.Length, 0.001d, 10000)
                },
            CadOperationKind.CreateLinearArray => new CadOperationNumericBindings
            { Count = parameter("count", operation.Count, CadParameterUnit.Count, 2, 100),
              Spacing = parameter("spacing", operation.Spacing, CadParameterUnit.Length, -1000, 1000) },
            CadOperationKind.CreateGridArray => new CadOperationNumericBindings
            { Count = parameter("countX", operation.Count, CadParameterUnit.Count, 1, 100),
              CountY = parameter("countY", operation.CountY, CadParameterUnit.Count, 1, 100),
              Spacing = parameter("spacingX", operation.Spacing, CadParameterUnit.Length, -1000, 1000),
              SpacingY = parameter("spacingY", operation.SpacingY, CadParameterUnit.Length, -1000, 1000) },
            CadOperationKind.CreateCircularArray => new CadOperationNumericBindings
            { Count = parameter("count", operation.Count, CadParameterUnit.Count, 2, 100),
              AngleDegrees = parameter("angle", operation.AngleDegrees, CadParameterUnit.Angle, -360, 360),
              CenterX = parameter("centerX", operation.Center.X, CadParameterUnit.Length, -1000, 1000),
              CenterY = parameter("centerY", operation.Center.Y, CadParameterUnit.Length, -1000, 1000),
              CenterZ = parameter("centerZ", operation.Center.Z, CadParameterUnit.Length, -1000, 1000) },
            CadOperationKind.AdvancedGeometry when operation.AdvancedGeometry is { } definition => new CadOperationNumericBindings
            {
                Advanced = Advanced(definition)
            },
            _ => null
        };
        // Collects every node id that some node depends on; the remaining nodes are the current
        // leaves.
        var dependedOn = program.Nodes.SelectMany(node => node.Dependencies).ToHashSet(StringComparer.Ordinal);
        // Dropping dependencies is allowed only when the caller asks for it and the new operation
        // is a CreateProcedural with no targets.
        var canReuseExisting = independentCreates && operation.Kind == CadOperationKind.CreateProcedural
            && operation.TargetRefs.Count == 0;
        var existingValues = canReuseExisting ? CadProceduralGraph.ResolveParameters(program) : null;
        // Every existing node is compiled with the resolved parameter values. The new node gets no
        // dependencies only if all existing nodes yield target-less CreateProcedural operations.
        // Otherwise it depends on every leaf. For example, nodes A and B, where B depends on A,
        // give dependedOn {A}, so the new node depends on [B].
        var dependencies = canReuseExisting && program.Nodes.All(existing => CadProceduralGraph
                .Compile(existing, program, existingValues).Operations.All(item =>
                    item.Kind == CadOperationKind.CreateProcedural && item.TargetRefs.Count == 0))
            ? Array.Empty<string>()
            : [.. program.Nodes.Where(node => !dependedOn.Contains(node.Id)).Select(node => node.Id)];
        // The node's type id comes from the command registry for the rewritten operation, and its
        // single block carries the numeric bindings computed above.
        var node = new CadFeatureNode(nodeId, CadCommandRegistry.For(operation).Id, dependencies,
            [new CadCodeOperationBlock(operation, numericBindings) { TemplateId = null }]);
        return program with
        {
            Nodes = [.. program.Nodes, node],
            Parameters = parameters,
            Values = values,
            Inputs = capturedInputs
        };


        // Builds the advanced-geometry bindings, registering each one as a node parameter through
        // the helper. Because result.Add rejects duplicate keys, each CadAdvancedParameter may be
        // set only once per definition.
        Dictionary<CadAdvancedParameter, CadNumberExpression> Advanced(CadAdvancedGeometryDefinition definition)
        {
            var result = new Dictionary<CadAdvancedParameter, CadNumberExpression>();
            void set(CadAdvancedParameter key, string name, double value, CadParameterUnit unit, double min, double max)
                => result.Add(key, parameter(name, value, unit, min, max));
            if (definition.Kind == CadAdvancedGeometryKind.AppearanceMesh
                && definition.AppearanceMesh is { } appearance)
            {
                set(CadAdvancedParameter.MeshWidth, "meshWidth", appearance.Width,
                    CadParameterUnit.Length, 1, 1000);
                set(CadAdvancedParameter.MeshDepth, "meshDepth", appearance.Depth,
                    CadParameterUnit.Length, 1, 1000);
                set(CadAdvancedParameter.MeshRiseX, "meshRiseX", appearance.RiseX,
                    CadParameterUnit.Length, -100, 100);
                set(CadAdvancedParameter.MeshRiseY, "meshRiseY", appearance.RiseY,
                    CadParameterUnit.Length, -100, 100);
                set(CadAdvancedParameter.MeshLayerDistance, "meshLayerDistance",
                    appearance.LayerDistance, CadParameterUnit.Length, 0.1, 100);
                set(CadAdvancedParameter.MeshUSegments, "meshUSegments", appearance.USegments,
                    CadParameterUnit.Count, 2, 256);
                set(CadAdvancedParameter.MeshVSegments, "meshVSegments", appearance.VSegments,
                    CadParameterUnit.Count, 2, 256);
                // Version 2 appearance meshes need both lobes. A missing Lobe1 or Lobe2 throws
                // before that lobe's parameters are added.
                if (appearance.Version == 2)
                {
                    var first = appearance.Lobe1
                        ?? throw new InvalidDataException("CAD_APPEARANCE_LOBE_REQUIRED");
                    set(CadAdvancedParameter.MeshLobe1CenterX, "meshLobe1CenterX", first.CenterX,
                        CadParameterUnit.Length, -500, 500);
                    set(CadAdvancedParameter.MeshLobe1CenterY, "meshLobe1CenterY", first.CenterY,
                        CadParameterUnit.Length, -500, 500);
                    set(CadAdvancedParameter.MeshLobe1RadiusX, "meshLobe1RadiusX", first.RadiusX,
                        CadParameterUnit.Length, 0.1, 500);
                    set(CadAdvancedParameter.MeshLobe1RadiusY, "meshLobe1RadiusY", first.RadiusY,
                        CadParameterUnit.Length, 0.1, 500);
                    set(CadAdvancedParameter.MeshLobe1RotationDegrees, "meshLobe1RotationDegrees",
                        first.RotationDegrees, CadParameterUnit.Angle, -360, 360);
                    set(CadAdvancedParameter.MeshLobe1Amplitude, "meshLobe1Amplitude",
                        first.Amplitude, CadParameterUnit.Length, -100, 100);
                    set(CadAdvancedParameter.MeshLobe1SkewX, "meshLobe1SkewX", first.SkewX,
                        CadParameterUnit.Scalar, -.9, .9);
                    set(CadAdvancedParameter.MeshLobe1SkewY, "meshLobe1SkewY", first.SkewY,
                        CadParameterUnit.Scalar, -.9, .9);
                    var second = appearance.Lobe2
                        ?? throw new InvalidDataException("CAD_APPEARANCE_LOBE_REQUIRED");
                    set(CadAdvancedParameter.MeshLobe2CenterX, "meshLobe2CenterX", second.CenterX,
                        CadParameterUnit.Length, -500, 500);
                    set(CadAdvancedParameter.MeshLobe2CenterY, "meshLobe2CenterY", second.CenterY,
                        CadParameterUnit.Length, -500, 500);
                    set(CadAdvancedParameter.MeshLobe2RadiusX, "meshLobe2RadiusX", second.RadiusX,
                        CadParameterUnit.Length, 0.1, 500);
                    set(CadAdvancedParameter.MeshLobe2RadiusY, "meshLobe2RadiusY", second.RadiusY,
                        CadParameterUnit.Length, 0.1, 500);
                    set(CadAdvancedParameter.MeshLobe2RotationDegrees, "meshLobe2RotationDegrees",
                        second.RotationDegrees, CadParameterUnit.Angle, -360, 360);
                    set(CadAdvancedParameter.MeshLobe2Amplitude, "meshLobe2Amplitude",
                        second.Amplitude, CadParameterUnit.Length, -100, 100);
                    set(CadAdvancedParameter.MeshLobe2SkewX, "meshLobe2SkewX", second.SkewX,
                        CadParameterUnit.Scalar, -.9, .9);
                    set(CadAdvancedParameter.MeshLobe2SkewY, "meshLobe2SkewY", second.SkewY,
                        CadParameterUnit.Scalar, -.9, .9);
                }
            }
            // Segments are exposed only for these four kinds, and always with the range 3 to 256.
            if (definition.Kind is CadAdvancedGeometryKind.Chamfer or CadAdvancedGeometryKind.Extrude or CadAdvancedGeometryKind.Sweep or CadAdvancedGeometryKind.Fillet) set(CadAdvancedParameter.Segments, "segments", definition.Segments, CadParameterUnit.Count, 3, 256);
            // Chamfer angles are limited to .001 to 360, while Twist and Bend accept -3600 to
            // 3600.
            if (definition.Kind is CadAdvancedGeometryKind.Chamfer or CadAdvancedGeometryKind.Twist or CadAdvancedGeometryKind.Bend) set(CadAdvancedParameter.AngleDegrees, "angle", definition.AngleDegrees, CadParameterUnit.Angle, definition.Kind == CadAdvancedGeometryKind.Chamfer ? .001 : -3600, definition.Kind == CadAdvancedGeometryKind.Chamfer ? 360 : 3600);
            if (definition.Kind is CadAdvancedGeometryKind.Bridge or CadAdvancedGeometryKind.Fillet or CadAdvancedGeometryKind.Taper) set(CadAdvancedParameter.Distance, "distance", definition.Distance, CadParameterUnit.Length, .001, 10000);
            // Extrude stores its distance under the Distance key but with the name "height" and a
            // narrower .1 to 300 range. Extrude is not in the distance list above, so the key is
            // added only once.
            if (definition.Kind == CadAdvancedGeometryKind.Extrude) set(CadAdvancedParameter.Distance, "height", definition.Distance, CadParameterUnit.Length, .1, 300);
            if (definition.Kind == CadAdvancedGeometryKind.Subdivide) set(CadAdvancedParameter.Levels, "levels", definition.Levels, CadParameterUnit.Count, 1, 4);
            if (definition.Kind == CadAdvancedGeometryKind.Taper) set(CadAdvancedParameter.EndScale, "endScale", definition.EndScale, CadParameterUnit.Scalar, .001, 100);
            // Sweep parameters are added only when a path is present. Every path kind except
            // Polyline gets a radius, Arc adds a sweep angle, and Helix adds pitch and turns.
            if (definition.Kind == CadAdvancedGeometryKind.Sweep && definition.Path is { } path)
            {
                set(CadAdvancedParameter.TwistDegrees, "twist", definition.TwistDegrees, CadParameterUnit.Angle, -3600, 3600);
                if (path.Kind != CadPathKind.Polyline) set(CadAdvancedParameter.PathRadius, "pathRadius", path.Radius, CadParameterUnit.Length, .001, 10000);
                if (path.Kind == CadPathKind.Arc) set(CadAdvancedParameter.PathAngleDegrees, "pathAngle", path.AngleDegrees, CadParameterUnit.Angle, .001, 359.999);
                if (path.Kind == CadPathKind.Helix)
                {
                    set(CadAdvancedParameter.PathPitch, "pathPitch", path.Pitch, CadParameterUnit.Length, .001, 10000);
                    set(CadAdvancedParameter.PathTurns, "pathTurns", path.Turns, CadParameterUnit.Scalar, .001, 100);
                }
            }
            // Section width and height are the bounding-box extents of all contour points
            // together, so x values from -2 to 3 give a width of 5. Index 0 uses the First keys
            // and every later index uses the Second keys, so a third section repeats a key and Add
            // throws.
            for (var index = 0; index < definition.Sections.Count; index++)
            {
                // A section with no points makes Max and Min throw on the empty sequence.
                var points = definition.Sections[index].Contours.SelectMany(ring => ring).ToArray();
                set(index == 0 ? CadAdvancedParameter.FirstSectionWidth : CadAdvancedParameter.SecondSectionWidth,
                    "section" + (index + 1) + ".width",
                    points.Max(p => p.X) - points.Min(p => p.X), CadParameterUnit.Length, .001, 10000);
                set(index == 0 ? CadAdvancedParameter.FirstSectionHeight : CadAdvancedParameter.SecondSectionHeight,
                    "section" + (index + 1) + ".height",
                    points.Max(p => p.Y) - points.Min(p => p.Y), CadParameterUnit.Length, .001, 10000);
            }
            return result;
        }
    }
}
