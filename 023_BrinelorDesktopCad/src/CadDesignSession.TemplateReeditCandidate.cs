/*
 * Rebuilds a document after a template is edited again, swapping the template's previous objects
 * for regenerated ones while keeping their identity. It also holds helpers for tube end cap freeze
 * checks and copies, detecting an untouched new-project item, preview insertion, and XY bounds of
 * generated meshes. BuildTemplateReeditCandidate pairs old and new objects by index and then
 * applies one removal set and one replacement map to objects, groups, items, the template record
 * and the procedural base document, so these stay consistent. The tube cap helpers share one
 * lazily built generator whose boolean kernel calls Manifold mesh union and subtraction.
 */
using System.Numerics;
using System.Text.Json;
using System.Threading.Channels;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.TubeCap;
using TorviNia.Native.Manifold;
using PriraFen.Modeling;
using VectorMath = System.Numerics.Vector3;
using XmlDom = System.Xml;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Pairs previous and regenerated members by position. For example, with 3 previous and 5
    /// regenerated, the first 3 are updated in place and 2 are appended. With 5 previous and 2
    /// regenerated, 2 are updated and 3 are removed. It returns the candidate document and the
    /// replacement objects in regenerated order, and it does not change the source.
    /// </summary>
    private (CadDocument Document, CadObject[] Objects) BuildTemplateReeditCandidate(
        CadDocument source, CadDesignTemplateSource record, ParametricTemplateDefinition definition,
        CadDocument fragment,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        // Members are resolved in the record's stored order, because pairing with the fragment's
        // objects is by index.
        CadObject[] previous = [.. record.ObjectIds.Select(source.GetRequiredObject)];
        CadObject[] regenerated = [.. fragment.Objects];
        int overlap = Math.Min(previous.Length, regenerated.Length);
        // A copy, so adding or removing items never touches the source list; when the source has
        // no item list, appended members get no owner.
        List<CadDesignItem>? items = source.Items?.ToList();
        List<CadObject> replacements = new(regenerated.Length);

        // Preserve IDs, names, and downstream transforms for the existing prefix, then
        // append the additional regenerated members.
        for (int index = 0; index < overlap; index++)
        {
            // Each kept member takes the new geometry but retains its ID, item, name, appearance,
            // visibility and placement; only the other transform fields come from the regenerated
            // object.
            CadObject old = previous[index], generated = regenerated[index];
            replacements.Add(generated with
            {
                Id = old.Id, ItemId = old.ItemId, Name = old.Name,
                Appearance = old.Appearance, IsVisible = old.IsVisible,
                Transform = generated.Transform with
                {
                    Position = old.Transform.Position,
                    RotationDegrees = old.Transform.RotationDegrees,
                    MirrorScale = old.Transform.MirrorScale,
                },
            });
        }
        // Appended members beyond the overlap: in a part-set template each one gets a new
        // Purchased item named from its trimmed name, or NextItemName when blank; otherwise it
        // joins the first previous member's item.
        for (int index = overlap; index < regenerated.Length; index++)
        {
            Guid? owner = null;
            if (items is not null)
            {
                if (definition.GeneratesPartSet)
                {
                    string name = string.IsNullOrWhiteSpace(regenerated[index].Name)
                        ? NextItemName(items) : regenerated[index].Name.Trim();
                    CadDesignItem item = new(Guid.NewGuid(), name, CadPartPurpose.Purchased, CadRigidPose.Identity);
                    items.Add(item);
                    owner = item.Id;
                }
                else owner = previous[0].ItemId;
            }
            // The new member's transform is projected through its owner's SourceFrame, and Single
            // expects exactly one item with that ID; without an owner the identity pose is used.
            CadRigidPose ownerFrame = owner is null
                ? CadRigidPose.Identity
                : items!.Single(x => x.Id == owner.Value).SourceFrame;
            replacements.Add(regenerated[index] with
            {
                ItemId = owner,
                Transform = DesktopItemProjection.Transform(regenerated[index].Transform, ownerFrame),
            });
        }

        // IDs of previous members left without a regenerated counterpart; these are dropped from
        // objects and group memberships.
        HashSet<Guid> removedIds = [.. previous.Skip(overlap).Select(x => x.Id)];
        Dictionary<Guid, CadObject> reused =
            replacements.Take(overlap).ToDictionary(x => x.Id);
        CadObject[] extras = [.. replacements.Skip(overlap)];
        HashSet<Guid> recordIds = [.. record.ObjectIds];
        // Replaced members keep their place, removed members are dropped and appended members go
        // to the end; groups only lose the removed members.
        CadObject[] Recompose(IEnumerable<CadObject> values) =>
            [.. values.Where(x => !removedIds.Contains(x.Id)).Select(x => reused.GetValueOrDefault(x.Id, x)), .. extras];
        IEnumerable<CadGroup> RecomposeGroups(IEnumerable<CadGroup> groups) =>
            groups.Select(group => group with { MemberObjectIds = [.. group.MemberObjectIds.Where(id => !removedIds.Contains(id))] });

        // Objects keep their document order, kept members are swapped in place, and appended
        // members go to the end.
        CadObject[] objects = [.. Recompose(source.Objects)];
        Guid? activeItemId = source.ActiveItemId;
        if (items is not null && removedIds.Count > 0)
        {
            // Items that owned a removed member and now own no remaining object.
            Guid[] emptied = [.. previous.Skip(overlap).Select(x => x.ItemId!.Value).Distinct().Where(id =>
                !objects.Any(x => x.ItemId == id))];
            // Emptying an item that is registered as an assembly occurrence aborts the whole
            // re-edit with InvalidOperationException, before any item is removed.
            if (emptied.Any(id => (source.Assembly?.Occurrences.Any(x => x.Id == id) ?? false)))
                throw new InvalidOperationException(
                    "重新生成后已登记装配的零件不再有输出，请先在装配中移除该零件。");
            // Only part-set templates delete emptied items and clear the active item if it pointed
            // at one; ordinary templates keep the item even when it is empty.
            if (definition.GeneratesPartSet)
            {
                items.RemoveAll(item => emptied.Contains(item.Id));
                if (activeItemId is Guid selectedId && emptied.Contains(selectedId)) activeItemId = null;
            }
        }

        // A document without design data starts from a fresh archive, so the template record
        // update below still has somewhere to go.
        CadDesignArchiveData archiveData = source.DesignData ?? new CadDesignArchiveData();
        // Parameters are stored as invariant strings under ordinal keys, and ObjectIds switches to
        // the replacement order, including appended members.
        CadDesignTemplateSource updatedRecord = record with
        {
            Parameters = parameters.ToDictionary(
                item => item.Key, item => item.Value.ToInvariantString(),
                StringComparer.Ordinal),
            ObjectIds = [.. replacements.Select(member => member.Id)],
        };

        // The template entry to update is found by an exact, order-sensitive match of its object
        // IDs with the old record; every replacement becomes the selection.
        CadDocument replacementDocument = source with
        {
            Objects = objects, Groups = [.. RecomposeGroups(source.Groups)], Items = items?.ToArray(),
            ActiveItemId = activeItemId,
            SelectedObjectIds = replacements.Select(x => x.Id).ToHashSet(),
            DesignData = archiveData with
            {
                DesignSemantics = archiveData.DesignSemantics with
                {
                    Templates = [.. archiveData.DesignSemantics.Templates.Select(x =>
                        x.ObjectIds.SequenceEqual(record.ObjectIds)
                            ? updatedRecord
                            : x)],
                },
            },
        };
        // Semantics are recaptured with the "template" tag only when new members were appended.
        if (extras.Length > 0)
            replacementDocument = CadDesignSemanticsProducer.Capture(replacementDocument, "template");

        // Retire direct edits on the replaced objects while retaining unrelated overrides.
        if (source.Procedural is { } procedural)
        {
            // Includes appended IDs, although only edits on kept members can already refer to
            // them.
            HashSet<Guid> replacedIds = [.. replacements.Select(x => x.Id)];
            // Direct edits on any replaced object are dropped, because they target geometry that
            // was regenerated.
            CadDirectObjectEdit[] retained = [.. procedural.DirectEdits?.Where(x =>
                !replacedIds.Contains(x.ObjectId))
                ?? []];
            // The procedural base document gets the same recomposition and the same item list and
            // active item, so replaying it matches the candidate; an empty edit list is stored as
            // null.
            replacementDocument = replacementDocument with
            {
                Procedural = procedural with
                {
                    BaseDocument = procedural.BaseDocument with
                    {
                        Objects = Recompose(procedural.BaseDocument.Objects),
                        Groups = [.. RecomposeGroups(procedural.BaseDocument.Groups)],
                        Items = replacementDocument.Items,
                        ActiveItemId = replacementDocument.ActiveItemId,
                    },
                    DirectEdits = retained.Length == 0 ? null : retained,
                },
            };
        }
        return (replacementDocument, replacements.ToArray());
    }

    /// <summary>
    /// Returns the lone item of a freshly created project only while the source still matches the
    /// new-project target: same project, same single item, no objects or groups, no procedural data
    /// and the same assembly. Any difference returns null.
    /// </summary>
    private CadDesignItem? GetUnusedInitialTemplateItem(CadDocument source)
    {
        CadDocument? target = _newProjectEmptyTemplateTarget;

        return target is null
            || target.Items is not { Count: 1 } items
            || source.ProjectId != target.ProjectId
            || source.Items is not { Count: 1 } || source.Items[0] != items[0]
            || source.Objects.Count != 0 || source.Groups.Count != 0
            || source.Procedural is not null
            || source.Assembly != target.Assembly ? null : source.Items[0];
    }

    /// <summary>
    /// The preview target of an ordinary template: the same job as InsertTemplateInstanceAsync
    /// (the source with the fragment inserted by mode), which it runs; a new part is a new item.
    /// </summary>
    private Task<CadDocument> PrepareOrdinaryTemplateTargetAsync(
        CadDocument fragment, CadTemplateInsertMode mode, CadDocument source,
        System.Threading.CancellationToken token, bool partSet = false)
        => InsertTemplateInstanceAsync(source, mode == CadTemplateInsertMode.NewPart ? CadTemplateInsertMode.NewItem : mode, fragment, partSet, token);

    /// <summary>Returns why a tube end cap instance may not be detached or copied, or null when
    /// its generation identity is ready.</summary>
    private static string? TubeCapFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        // Only the tube end cap template is checked; every other template returns null and is
        // never blocked here.
        if (instance.TemplateId != "home-hardware.tube-end-cap") return null;
        // The identity check runs on the shared lazy generator, so the first call also builds the
        // Manifold kernel.
        TubeCapIdentityState state = TubeCapSessionGenerator.Value.Identity(instance);
        if (!state.Ready)
            return $"「{instance.SuiteName}」生成身份不正常（{TubeCapParameterResolver.Phrase(state.Reason)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
        return null;
    }

    /// <summary>Regenerates a copied tube end cap from its own parameters, keeping the body's
    /// name and starting its revision at 1.</summary>
    private static CadPartSetTemplateInstance RegenerateTubeCapCopy(CadPartSetTemplateInstance copy)
    {
        // A copy without a "body" output cannot be regenerated and throws InvalidDataException.
        CadPartSetTemplateOutput source = copy.Output("body")
            ?? throw new InvalidDataException($"「{copy.SuiteName}」没有本体，不能复制");
        // Regenerates from the copy's own instance ID, parameters, body item and name, origin and
        // suite name, starting at revision 1, with no cancellation.
        CadPartSetTemplateInstance copyInstance = TubeCapSessionGenerator.Value.Generate(
            new TorviNia.Geometry.Templates.TubeCap.TubeCapGenerationRequest(
                copy.InstanceId, copy.Parameters, source.ItemId, source.Name, copy.Origin,
                copy.SuiteName, 1), default);
        // Outputs is replaced by a one-element array holding only the first generated output,
        // renamed to the body's name at revision 1.
        return copyInstance with
        {
            Outputs = [copyInstance.Outputs[0] with { Name = source.Name, Revision = 1 }],
        };
    }

    // Lazy session singletons backed by the Manifold mesh boolean kernel.
    private static readonly JsonSerializerOptions BrepJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Built on first access. Union passes all meshes to UnionMany; subtraction passes the solid
    /// followed by the cutters as one list to SubtractMany. The token is passed through in both.
    /// </summary>
    private static readonly System.Lazy<DeskPlateBooleanKernel>
        HandStampSessionKernel = new(() => new(
            static (meshes, token) => ManifoldCadMeshBoolean.UnionMany(meshes,
                new CadBooleanExecutionOptions { CancellationToken = token }),
            static (solid, cutters, token) => ManifoldCadMeshBoolean.SubtractMany(
                [solid, .. cutters], new CadBooleanExecutionOptions { CancellationToken = token })));
    /// <summary>
    /// Has its own kernel instance with the same union and subtraction delegates, separate from the
    /// hand stamp kernel.
    /// </summary>
    private static readonly System.Lazy<TubeCapGenerator> TubeCapSessionGenerator =
        new(() => new(new DeskPlateBooleanKernel(
            static (meshes, token) => ManifoldCadMeshBoolean.UnionMany(meshes,
                new CadBooleanExecutionOptions { CancellationToken = token }),
            static (solid, cutters, token) => ManifoldCadMeshBoolean.SubtractMany(
                [solid, .. cutters], new CadBooleanExecutionOptions { CancellationToken = token }))));

    /// <summary>
    /// Returns (minX, minY, maxX, maxY) over every vertex of every output; Z is ignored. With no
    /// vertices, Min throws InvalidOperationException.
    /// </summary>
    internal static System.ValueTuple<double, double, double, double> MeasureOutputBounds(
        CadPartSetTemplateInstance instance)
    {
        CadMeshVertex[] vertices = [.. instance.Outputs.SelectMany(o => o.Mesh.Vertices)];
        return (vertices.Min(v => v.Position.X), vertices.Min(v => v.Position.Y),
                vertices.Max(v => v.Position.X), vertices.Max(v => v.Position.Y));
    }

    /// <summary>
    /// Same computation as MeasureOutputBounds, vertex for vertex.
    /// </summary>
    internal static System.ValueTuple<double, double, double, double> MeasureInstanceBounds(
        CadPartSetTemplateInstance instance)
    {
        CadMeshVertex[] vertices = [.. instance.Outputs.SelectMany(o => o.Mesh.Vertices)];
        return (vertices.Min(v => v.Position.X), vertices.Min(v => v.Position.Y),
                vertices.Max(v => v.Position.X), vertices.Max(v => v.Position.Y));
    }

    /// <summary>
    /// Returns the absolute value of the fit entry, so -2.5 gives 2.5, and 0 when the key is
    /// absent.
    /// </summary>
    private static double FitDistance(string key, IReadOnlyDictionary<string, double> fit)
        => fit.TryGetValue(key, out double d) ? Math.Abs(d) : 0;

/// <summary>Restore point for an AI apply: the document before the change and the
/// previous AI project link.</summary>
private sealed record AiApplyRecord(CadDocument Document, CadAiProjectLink? PreviousLink);

/// <summary>One object's source update within a batch B-rep update.</summary>
public sealed partial record CadBrepBatchUpdate(
    Guid ObjectId, string ExpectedSourceFingerprint,
    string SourceJson, DesktopCadBrepResult Result);
}
