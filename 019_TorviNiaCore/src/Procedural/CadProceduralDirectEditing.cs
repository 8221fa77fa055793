/*
 * Records direct user edits to objects produced by a procedural program and replays them. Capture
 * compares a source and an edited document for the target objects and merges any differences into
 * one edit per object and anchor node. The anchor is the last cached feature that touched the
 * object. Validate checks the resulting list. ApplyAt overlays the edits for one anchor onto a
 * document.
 */
using TorviNia.Core.Models;
using System.IO;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Procedural;

/// <summary>
/// An edit is identified by ObjectId together with AfterNodeId, and a null AfterNodeId means no
/// cached feature touched the object. A null property means the object's own value is kept.
/// </summary>
public sealed record CadDirectObjectEdit(Guid ObjectId, string? AfterNodeId)
{
    /// <summary>
    /// Lists transform paths that ApplyAt resets to the object's incoming value. Validate allows at
    /// most 9 distinct paths, each taken from CadTransformProperty.Paths.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? InheritedTransformComponents { get; init; }
    /// <summary>
    /// Validate accepts only null, "user" or "ai".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Origin { get; init; }
    public CadVector3? Position { get; init; }
    public CadVector3? Rotation { get; init; }
    public CadVector3? Size { get; init; }
    public CadVector3? MirrorScale { get; init; }
    public string? Name { get; init; }
    public CadObjectRole? Role { get; init; }
    public CadAppearance? Appearance { get; init; }
    public CadPrimitiveParameters? PrimitiveParameters { get; init; }
    public string? Text { get; init; }
    public CadTextFontFamily? TextFontFamily { get; init; }
}

public static class CadProceduralDirectEditing
{
    // 将目标对象相对参数化结果的改动记录为直接编辑，并锚定到最后影响该对象的特征。
    public static CadProceduralState Capture(CadDocument source, CadDocument edited, IReadOnlyList<Guid> targets)
    {
        var state = source.Procedural ?? throw new InvalidOperationException("缺少参数化来源。");
        CadProceduralEvaluator.EnsureEditable(state, source);
        var edits = (state.DirectEdits ?? Array.Empty<CadDirectObjectEdit>()).ToList();
        // These are the ids of objects produced by part set template outputs, derived from the
        // program id, node id and output role.
        var managedTemplateGeometry = state.Program.Nodes
            .Where(n => n.PartSetTemplate is not null)
            .SelectMany(n => n.PartSetTemplate!.Outputs.Select(o =>
                CadProceduralGraph.ObjectId(state.Program.Id, n.Id,
                    CadProceduralEvaluator.PartSetReference(n.Id, o.Role))))
            .ToHashSet();
        // A single managed target rejects the whole call before any edit is recorded.
        if (targets.Any(managedTemplateGeometry.Contains))
        {
            throw new InvalidOperationException(
                "桌面铭牌等成套模板的受管几何不能在内部层直接变换或缩放；请在整件层移动物品、通过模板参数修改，或先复制为独立几何副本/解除模板关联。");
        }
        foreach (var id in targets)
        {
            var a = source.GetRequiredObject(id);
            var b = edited.GetRequiredObject(id);
            // A null anchor results when no cache lists the object, and the edit is then stored
            // unanchored.
            var anchor = state.Caches.LastOrDefault(c =>
                (c.SourceProperties?.ContainsKey(id) ?? false) || c.ChangedObjects.Any(item => item.Id == id))?.NodeId;
            // An existing edit for the same object and anchor is reused, so repeated captures
            // merge into one entry.
            var index = edits.FindIndex(item => item.ObjectId == id && item.AfterNodeId == anchor);
            var edit = index < 0 ? new CadDirectObjectEdit(id, anchor) : edits[index];
            // A field takes the edited value only when it differs from the source, and otherwise
            // keeps the earlier override. For example, Name "A" edited to "B" stores "B", and a
            // later capture where both documents read "B" keeps "B".
            var updated = edit with {
                MirrorScale = a.Transform.MirrorScale != b.Transform.MirrorScale ? b.Transform.MirrorScale : edit.MirrorScale,
                Name = a.Name != b.Name ? b.Name : edit.Name,
                Role = a.Role != b.Role ? b.Role : edit.Role,
                Appearance = a.Appearance != b.Appearance ? b.Appearance : edit.Appearance,
                PrimitiveParameters = a.PrimitiveParameters != b.PrimitiveParameters ? b.PrimitiveParameters : edit.PrimitiveParameters,
                Text = a.Text != b.Text ? b.Text : edit.Text,
                TextFontFamily = a.TextFontFamily != b.TextFontFamily ? b.TextFontFamily : edit.TextFontFamily
            };
            // Transform components are compared one path at a time, and only the paths that differ
            // are written through WriteOverride with origin "user".
            foreach (var path in CadTransformProperty.Paths)
            {
                if (CadTransformProperty.Read(a, path) != CadTransformProperty.Read(b, path))
                {
                    updated = CadTransformProperty.WriteOverride(updated, b, path, CadTransformProperty.Read(b, path), "user");
                }
            }
            // Record equality detects captures that changed nothing, so no empty edit is added.
            if (updated == edit)
            {
                continue;
            }
            if (index < 0)
            {
                edits.Add(updated);
            }
            else
            {
                edits[index] = updated;
            }
        }
        // An empty edit list is stored as null rather than an empty array.
        var next = state with { DirectEdits = edits.Count == 0 ? null : edits.ToArray() };
        Validate(next.Program, next.DirectEdits);
        return next;
    }

    internal static void Validate(CadProceduralProgram program, IReadOnlyList<CadDirectObjectEdit>? edits)
    {
        if (edits is null)
        {
            return;
        }
        // The list is capped at 1000 entries, and each entry needs a non-empty ObjectId. No
        // (ObjectId, AfterNodeId) pair may appear twice.
        if (edits.Count > 1000 || edits.Any(item => item is null || item.ObjectId == Guid.Empty) ||
            edits.Select(item => (item.ObjectId, item.AfterNodeId)).Distinct().Count() != edits.Count)
        {
            throw new InvalidDataException("直接编辑身份无效或超过资源预算。");
        }
        foreach (var edit in edits)
        {
            if (edit.Origin is not null and not "user" and not "ai" ||
                edit.InheritedTransformComponents is { } inherited && (inherited.Length > 9 ||
                inherited.Distinct(StringComparer.Ordinal).Count() != inherited.Length ||
                inherited.Any(path => !CadTransformProperty.Paths.Contains(path, StringComparer.Ordinal))))
            {
                throw new InvalidDataException("直接覆盖的来源或继承分量无效。");
            }
            // A non-null anchor must name an existing program node.
            if (edit.AfterNodeId is not null && program.Nodes.All(node => node.Id != edit.AfterNodeId))
            {
                throw new InvalidDataException("直接编辑的来源特征不存在。");
            }
            edit.Appearance?.Validate();
            // Names are limited to 80 characters, and a role must be a defined enum value.
            if (edit.Name is not null && edit.Name.Length > 80 || edit.Role is { } role && !Enum.IsDefined(role))
            {
                throw new InvalidDataException("直接编辑属性无效。");
            }
        }
    }

    internal static CadDocument ApplyAt(CadDocument document, string? anchor,
        IReadOnlyList<CadDirectObjectEdit>? edits)
    {
        if (edits is null)
        {
            return document;
        }
        // Only edits whose anchor equals the given node are applied, and a null anchor applies the
        // unanchored edits.
        foreach (var edit in edits.Where(item => item.AfterNodeId == anchor))
        {
            var source = document.GetRequiredObject(edit.ObjectId);
            var target = source with
            {
                Transform = source.Transform with
                {
                    Position = edit.Position ?? source.Position,
                    RotationDegrees = edit.Rotation ?? source.Transform.RotationDegrees,
                    Size = edit.Size ?? source.Transform.Size,
                    MirrorScale = edit.MirrorScale ?? source.Transform.MirrorScale
                },
                Name = edit.Name ?? source.Name,
                Role = edit.Role ?? source.Role,
                Appearance = edit.Appearance ?? source.Appearance,
                PrimitiveParameters = edit.PrimitiveParameters ?? source.PrimitiveParameters,
                Text = edit.Text ?? source.Text,
                TextFontFamily = edit.TextFontFamily ?? source.TextFontFamily
            };
            // Inherited paths run after the overrides, so they restore the incoming values even
            // where the edit set a component.
            foreach (var path in edit.InheritedTransformComponents ?? Array.Empty<string>())
            {
                target = CadTransformProperty.Set(target, path, CadTransformProperty.Read(source, path));
            }
            // The document is replaced after each edit, so a later edit reads the result of
            // earlier ones.
            document = document.Replace(target);
        }
        return document;
    }
}
