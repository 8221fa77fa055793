/*
 * Builds the split-collar checks that can hold back an output, along with the note shown for each
 * collar item. PrepareSplitCollarOutputFits measures each projected collar item against the build
 * volume and the product size policy. It caches the result under a document key, and
 * SplitCollarPreparedFitOf reads that cache back. SplitCollarSizeOutputBlocks and
 * SplitCollarDeviceOutputBlocks turn failed checks into per-item TemplateOutputBlock entries.
 * SplitCollarFinalOutputBlocks merges these with the other split-collar block sources.
 * SplitCollarEditTransformOf supplies the edit pose used by the size blocks and by
 * SplitCollarOutputNote.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Holds the last prepared fits together with the document key they were computed for; null
    /// until PrepareSplitCollarOutputFits has run once.
    /// </summary>
    private (string Key, IReadOnlyDictionary<Guid, SplitCollarPreparedFit> Fits)? _cadOutputSplitCollarFits;

    /// <summary>
    /// Only items that are split-collar output subjects and have at least one vertex are measured,
    /// so items with only empty meshes get no entry. Several meshes of one item are grouped and
    /// measured together. Each call replaces the whole cache.
    /// </summary>
    private IReadOnlyDictionary<Guid, SplitCollarPreparedFit> PrepareSplitCollarOutputFits(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> projected,
        BuildVolume volume)
    {
        var subjects = SplitCollarOutputSubjects(document);
        var fits = new Dictionary<Guid, SplitCollarPreparedFit>();
        // The device carries only the build volume's width, depth and height; its text fields and
        // optional values are left empty.
        var device = new SplitCollarDevice(string.Empty, string.Empty, null, null,
            volume.Width, volume.Depth, volume.Height);
        foreach (var group in projected.Where(
            m => subjects.Contains(m.ItemId) && m.Mesh.Vertices.Length > 0).GroupBy(m => m.ItemId))
        {
            var size = SplitCollarMeshSize(group);
            var name = group.First().Name;
            // The entry records whether the device accepts the size and whether the product size
            // policy passes, using the first mesh's name for both.
            fits[group.Key] = new SplitCollarPreparedFit(name, size, device.Fits(size),
                EngineeringSizePolicy.Check(EngineeringSizeScope.Product, name, size).Ok);
        }

        _cadOutputSplitCollarFits = (SplitCollarOutputFitKey(document), fits);
        return fits;
    }

    internal SplitCollarPreparedFit? SplitCollarPreparedFitOf(
        CadDocument document,
        Guid itemId)
    {
        // Returns a fit only while the cached key still equals the current document's key, so a
        // document change makes every lookup null until the fits are prepared again.
        return _cadOutputSplitCollarFits is { } cache
               && cache.Key == SplitCollarOutputFitKey(document)
               && cache.Fits.TryGetValue(itemId, out var fit)
            ? fit
            : null;
    }

    /// <summary>
    /// Resolves the pose an item is being edited in, relative to its source frame. The assembly
    /// placement is used instead of the item's own edit pose when the selected pose source is the
    /// assembly. A missing item, a failing assembly evaluation and a failing matrix extraction all
    /// return the same fallback transform rather than throwing.
    /// </summary>
    internal SplitCollarOutputTransform SplitCollarEditTransformOf(
        CadDocument document,
        Guid itemId,
        string role)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Nine values with NaN in the first slot; what EditByMatrix makes of it is decided there.
        IReadOnlyList<double> fallback = [double.NaN, 0, 0, 0, 1, 0, 0, 0, 1];
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        if (item is null)
        {
            return SplitCollarOutput.EditByMatrix(role, fallback);
        }

        var pose = item.EditPose;
        // The item keeps its own EditPose when the assembly evaluation has no entry for it.
        if (SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
            && document.Assembly is { } assembly)
        {
            try
            {
                if (CadAssemblyPlacement.Evaluate(assembly).TryGetValue(itemId, out var placed))
                {
                    pose = placed;
                }
            }
            catch (InvalidOperationException)
            {
                return SplitCollarOutput.EditByMatrix(role, fallback);
            }
        }

        IReadOnlyList<double> editMatrix;
        try
        {
            // Composing with the inverse source frame expresses the pose relative to the frame the
            // geometry was authored in.
            editMatrix = SplitCollarOutput.EditMatrixOf(pose.Compose(item.SourceFrame.Inverse()));
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidOperationException
                                              or InvalidDataException)
        {
            return SplitCollarOutput.EditByMatrix(role, fallback);
        }

        var transform = SplitCollarOutput.EditByMatrix(role, editMatrix);
        // Unsupported transforms, or ones without a matrix, are returned unchanged, without an
        // angle or a new pose name.
        if (!transform.Supported || transform.Matrix is not { } matrix)
        {
            return transform;
        }

        // Reads the matrix as row-major 3×3: a first row and first column of (1, 0, 0), within
        // tolerance, means a pure rotation about X. Any other rotation keeps the transform's own
        // pose name.
        var aboutX = Math.Abs(matrix[0] - 1) <= SplitCollarAxisRotationTolerance
                     && Math.Abs(matrix[1]) <= SplitCollarAxisRotationTolerance
                     && Math.Abs(matrix[2]) <= SplitCollarAxisRotationTolerance
                     && Math.Abs(matrix[3]) <= SplitCollarAxisRotationTolerance
                     && Math.Abs(matrix[6]) <= SplitCollarAxisRotationTolerance;
        if (!aboutX)
        {
            return transform;
        }

        // For a rotation about X, index 4 holds the cosine and index 7 the sine. A 90° turn gives
        // m[4]=0 and m[7]=1, so atan2 yields π/2, which becomes 90. The result is rounded to six
        // decimals, and adding 0.0 turns −0 into +0.
        var angle = Math.Round(Math.Atan2(matrix[7], matrix[4]) * 180.0 / Math.PI, 6,
            MidpointRounding.AwayFromZero) + 0.0;
        return transform with
        {
            PoseName = SplitCollarGeometryText.T("sco.edit.angle", SplitCollarParameterResolver.JsNumber(angle)),
            EditAngle = angle
        };
    }

    private static string SplitCollarOverAxes(EngineeringSizeVerdict verdict)
    {
        // Lists both over-limit and non-positive axes, ordered by axis, each with its value
        // formatted to four places, joined by an ideographic comma.
        return string.Join("、", verdict.Over.Concat(verdict.NonPositive)
            .OrderBy(a => a.Axis)
            .Select(a => SplitCollarGeometryText.T("sco.prod.axis", a.AxisName,
                SplitCollarGeometryText.Fmt(a.Value, 4))));
    }

    private static string SclSize3(IReadOnlyList<double> size)
    {
        // Joins every value in the list, rounded through R to four places, with " × "; it is not
        // limited to three values.
        return string.Join(" × ", size.Select(v => SplitCollarParameterResolver.R(v, 4)));
    }

    /// <summary>
    /// Emits at most one block per item group, because every failing check adds its block and moves
    /// to the next item. The order is: edit pose support (only for items not in recommendedItems),
    /// mesh size against the product policy, then either the suite evaluation or the frozen-item
    /// checks.
    /// </summary>
    internal IReadOnlyList<TemplateOutputBlock> SplitCollarSizeOutputBlocks(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> meshes,
        IReadOnlyCollection<Guid> recommendedItems)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(meshes);
        ArgumentNullException.ThrowIfNull(recommendedItems);
        var subjects = SplitCollarOutputSubjects(document);
        var blocks = new List<TemplateOutputBlock>();
        var evaluated = new HashSet<Guid>();
        foreach (var group in meshes.Where(m => subjects.Contains(m.ItemId))
                     .GroupBy(m => m.ItemId))
        {
            var name = group.First().Name;
            var recommended = recommendedItems.Contains(group.Key);
            var instance = SplitCollarSuiteOf(document, group.Key);
            // A frozen item is looked up only when the item belongs to no suite instance, so suite
            // membership takes precedence.
            var item = instance is null ? SplitCollarFrozenItemOf(document, group.Key) : null;
            // The role comes from the suite output, then from the frozen template, and finally
            // falls back to "collarBody".
            var role = instance?.Outputs.First(o => o.ItemId == group.Key).Role
                       ?? item?.FrozenTemplate?.Role ?? "collarBody";
            TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputTransform? transform = null;
            if (!recommended)
            {
                transform = SplitCollarEditTransformOf(document, group.Key, role);
                if (transform is not null && !transform.Supported)
                {
                    Add(SclF("Design.SplitCollar.Output.PoseUnsupported",
                        SplitCollarArgumentText(transform.Why!)),
                        "Design.SplitCollar.Output.PoseUnsupportedDetail");
                    continue;
                }
            }
            var size = SplitCollarMeshSize(group);
            var verdict = EngineeringSizePolicy.Check(EngineeringSizeScope.Product, name, size);
            if (!verdict.Ok)
            {
                // The pose named in the size message is the edit pose for non-recommended items.
                // Otherwise it is the suite's recommended pose, or a frozen-pose text when no
                // suite exists.
                var pose = !recommended
                    ? SplitCollarEditTransformOf(document, group.Key, role).PoseName
                    : instance is not null
                        ? SplitCollarTemplateDefinition.PoseName(SplitCollarParameterResolver.Pose(instance.Parameters))
                        : SclT("Design.SplitCollar.Output.PoseFrozen");
                var over = TorviNia.Geometry.Templates.SplitCollar.SplitCollarGeometryText.T(
                    "sco.prod.over", pose, SplitCollarOverAxes(verdict));
                Add(SclF("Design.SplitCollar.Output.SizeBlock", SclSize3(size),
                    SplitCollarArgumentText(over)),
                    "Design.SplitCollar.Output.SizeBlockDetail");
                continue;
            }
            if (instance is not null)
            {
                // Evaluates and checks each suite instance only once, even when several of its
                // outputs are being output. Later outputs of the same instance add nothing
                // further.
                if (evaluated.Add(instance.InstanceId))
                {
                    // Prefers the saved model; otherwise it evaluates the parameters on the spot
                    // with Store set to false. The check is skipped when the evaluation is not
                    // drawable or has no envelope.
                    var evaluation = SplitCollarSavedModel(instance)
                        ?? TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluator.Evaluate(
                            SplitCollarInputsFor(instance.Parameters, null) with { Store = false },
                            default);
                    if (evaluation.Drawable && evaluation.EnvelopeSize is { } product)
                    {
                        var productVerdict = EngineeringSizePolicy.Check(
                            EngineeringSizeScope.Product, instance.SuiteName, product);
                        if (!productVerdict.Ok)
                        {
                            Add(SclF("Design.SplitCollar.Output.ProductBlock",
                                SclSize3(product), SplitCollarOverAxes(productVerdict)),
                                "Design.SplitCollar.Output.ProductBlockDetail");
                            continue;
                        }
                        // Outputs whose role has no member envelope are skipped. The first member
                        // that fails the member policy adds one block, and the loop stops there.
                        foreach (var output in instance.Outputs)
                        {
                            if (evaluation.MemberEnvelope(output.Role) is not { } member)
                            {
                                continue;
                            }
                            var memberVerdict = EngineeringSizePolicy.Check(
                                EngineeringSizeScope.Member, output.Role, member.Size);
                            if (!memberVerdict.Ok)
                            {
                                Add(SclF("Design.SplitCollar.Output.MemberBlock",
                                    SplitCollarRoleName(output.Role), SclSize3(member.Size),
                                    SplitCollarOverAxes(memberVerdict)),
                                    "Design.SplitCollar.Output.ProductBlockDetail");
                                break;
                            }
                        }
                    }
                }

                continue;
            }

            // An item that is neither in a suite nor frozen gets no further checks once its size
            // has passed.
            if (item is null)
            {
                continue;
            }

            var scope = SplitCollarFrozenScopeOf(document, item);
            if (!scope.Policy.Ok)
            {
                Add(SclF("Design.SplitCollar.Frozen.PolicyBlock",
                    SplitCollarArgumentText(scope.Policy.Why!)),
                    "Design.SplitCollar.Frozen.BlockDetail");
                continue;
            }

            // The member size check runs only when the frozen scope provides a local mesh; its box
            // envelope is measured against the item's role.
            if (scope.Scope.LocalMesh is { } local)
            {
                var envelope = TorviNia.Geometry.Templates.SplitCollar.SplitCollarEnvelope.Box(local).Size;
                var memberVerdict = EngineeringSizePolicy.Check(
                    EngineeringSizeScope.Member, role, envelope);
                if (!memberVerdict.Ok)
                {
                    Add(SclF("Design.SplitCollar.Output.MemberBlock",
                        SplitCollarRoleName(role), SclSize3(envelope), SplitCollarOverAxes(memberVerdict)),
                        "Design.SplitCollar.Frozen.BlockDetail");
                    continue;
                }
            }

            var block = SplitCollarFrozenScopeBlock(item, scope);
            if (block is not null)
            {
                blocks.Add(block);
            }

            // Captures group.Key, so every block is attached to the item currently being checked;
            // the detail text is the message followed by the localized detail.
            void Add(string message, string detailKey)
            {
                blocks.Add(new TemplateOutputBlock(group.Key, message, message + SclT(detailKey)));
            }
        }

        return blocks;
    }

    /// <summary>
    /// Adds a block only for fits the build volume rejected. The message shows the item's size
    /// beside the output device's name and the volume's width, depth and height.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> SplitCollarDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, SplitCollarPreparedFit> fits,
        BuildVolume volume)
    {
        var blocks = new List<TemplateOutputBlock>();
        var device = SplitCollarOutputDevice();
        foreach (var (itemId, fit) in fits)
        {
            if (fit.Fits)
            {
                continue;
            }

            var message = SclF("Design.SplitCollar.Output.DeviceBlock", fit.Name,
                SclSize3(fit.Size), device.Name,
                SclSize3(
                [
                    volume.Width,
                    volume.Depth,
                    volume.Height
                ]));
            blocks.Add(new TemplateOutputBlock(itemId, message,
                message + SclT("Design.SplitCollar.Output.DeviceBlockDetail")));
        }

        return blocks;
    }

    /// <summary>
    /// Frozen items outside any suite get a frozen-member note. Suite outputs get a member note,
    /// and any other item gets null. Both notes end with the reference-not-output clause.
    /// </summary>
    internal string? SplitCollarOutputNote(CadDocument document, Guid itemId)
    {
        var sep = SclT("Design.SplitCollar.Arg.ClauseSeparator");
        if (SplitCollarFrozenItemOf(document, itemId) is { } frozen
            && SplitCollarSuiteOf(document, itemId) is null)
        {
            var scope = SplitCollarFrozenScopeOf(document, frozen);
            var template = frozen.FrozenTemplate!;
            // Shows at most the first eight characters of the fingerprint, or the whole
            // fingerprint when it is shorter.
            var fingerprint = template.GeometryFingerprint.Length >= 8
                ? template.GeometryFingerprint[..8]
                : template.GeometryFingerprint;
            return SclF("Design.SplitCollar.Output.FrozenMember",
                       SplitCollarRoleName(template.Role), fingerprint,
                       SplitCollarArgumentText(
                           SplitCollarTemplateDefinition.GeometryRuleName(template.GeneratorVersion)),
                       SplitCollarFrozenScopeText(scope))
                   + sep + SclT("Design.SplitCollar.Output.ReferenceNotOutput");
        }
        var suite = SplitCollarSuiteOf(document, itemId);
        if (suite is null)
        {
            return null;
        }

        var output = suite.Outputs.First(o => o.ItemId == itemId);
        // Uses the geometry fingerprint only when it has at least eight characters; otherwise it
        // uses up to eight characters of the mesh fingerprint.
        var fp = output.GeometryFingerprint is { Length: >= 8 } geometryFingerprint
            ? geometryFingerprint[..8]
            : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        var saved = SplitCollarSavedModel(suite);
        // Without a saved model, warming is started and the note shows evidence as pending instead
        // of a status line.
        if (saved is null)
        {
            WarmSplitCollar(suite);
        }
        var status = saved?.Status;
        var statusLine = status is not null
            ? SplitCollarStatusLine(status, null)
            : SclT("Design.SplitCollar.Output.EvidencePending");
        // The recommended print pose is named only when manufacturing use and the recommended
        // print pose are both on; otherwise the current edit pose is shown as not recommended.
        var pose = UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? SplitCollarArgumentText(SplitCollarTemplateDefinition.PoseName(
                SplitCollarParameterResolver.Pose(suite.Parameters)))
            : SclF("Design.SplitCollar.Pose.NotRecommended",
                SplitCollarArgumentText(
                    SplitCollarEditTransformOf(document, itemId, output.Role).PoseName));
        var note = SclF("Design.SplitCollar.Output.Member",
                          SplitCollarRoleName(output.Role), output.Revision.GetValueOrDefault(1),
                          fp,
                          SplitCollarArgumentText(
                              SplitCollarTemplateDefinition.GeometryRuleName(suite.GeneratorVersion)),
                          pose, statusLine)
                   + sep + SclT("Design.SplitCollar.Output.ReferenceNotOutput");
        // Adds the partial-suite clause when the suite has more than one output and any other
        // output of it is not among the selected output choices.
        if (suite.Outputs.Count > 1
            && suite.Outputs.Any(o => o.ItemId != itemId
                                      && !_cadOutputChoices.Any(c => c.Id == o.ItemId && c.IsSelected)))
        {
            note += sep + SclT("Design.SplitCollar.Output.PartialSuite");
        }
        var placement = SplitCollarLastOutputText(suite.InstanceId, itemId,
            SplitCollarParameterResolver.Structure(suite.Parameters));
        return placement is null ? note : note + sep + placement;
    }

    internal IReadOnlyList<TemplateOutputBlock> SplitCollarFinalOutputBlocks(
        IReadOnlyList<Guid> ids,
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        IReadOnlyCollection<Guid> recommendedItems)
    {
        var idSet = ids.ToHashSet();
        // Per-id blocks that come back null are dropped. The identity, frozen and gate checks
        // receive the id set, and the gate check is also told whether output is for manufacturing.
        var blocks = ids.Select(SplitCollarOutputBlock)
            .OfType<TemplateOutputBlock>()
            .Concat(SplitCollarIdentityOutputBlocks(idSet))
            .Concat(SplitCollarFrozenOutputBlocks(idSet))
            .Concat(SplitCollarOutputGateBlocks(idSet, ItemOutputUse == DesktopItemOutputUse.Manufacturing))
            .ToList();
        // Size blocks come after the other sources. The condition confirmation blocks are checked
        // against the session's current document rather than the document argument.
        blocks.AddRange(SplitCollarSizeOutputBlocks(document, prepared, recommendedItems));
        blocks.AddRange(SplitCollarConditionConfirmBlocks(ids, _session.Document));
        return blocks;
    }
}
