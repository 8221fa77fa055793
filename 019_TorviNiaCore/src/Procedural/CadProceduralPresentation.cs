/*
 * Keeps a small overlay of user-set visibility, locks and archive flags on top of generated CAD
 * content. SetObject and SetGroup write the new flag into the document. They keep an overlay entry
 * only where the flag differs from the generated baseline. Attach then re-applies the overlay and
 * stores it with a fresh result fingerprint. RetainFor carries an overlay over to a regenerated
 * document, Apply projects it onto objects and groups, and Compact turns an empty overlay into
 * null.
 */
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Procedural;

// Authored visibility and edit locks live only as one compact document overlay.
public sealed record CadObjectPresentation(Guid ObjectId, bool IsVisible, bool IsLocked)
{
    /// <summary>
    /// Left out of JSON when false, so entries without an archived input serialize as visibility
    /// and lock only.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsArchivedInput { get; init; }
}

public sealed record CadGroupPresentation(Guid GroupId, bool IsLocked);

public sealed record CadProceduralPresentationState(
    IReadOnlyList<CadObjectPresentation> Objects,
    IReadOnlyList<CadGroupPresentation> Groups);

public static class CadProceduralPresentation
{
    /// <summary>
    /// A null argument keeps the object's current value for that flag.
    /// </summary>
    public static CadDocument SetObject(
        CadDocument document, Guid objectId, bool? visible = null, bool? locked = null, bool? archived = null)
    {
        var state = RequireState(document);
        var authored = document.GetRequiredObject(objectId);
        var nextVisible = visible ?? authored.IsVisible;
        var nextLocked = locked ?? authored.IsLocked;
        // The archived flag is stored only in the overlay, never on the object itself, so its
        // current value is read from there.
        var oldArchived = state.Presentation?.Objects.Any(value => value.ObjectId == objectId && value.IsArchivedInput) == true;
        var nextArchived = archived ?? oldArchived;
        // A call that changes nothing returns the same document instance, with no re-attach or
        // fingerprint recompute.
        if (nextVisible == authored.IsVisible && nextLocked == authored.IsLocked && nextArchived == oldArchived)
        {
            return document;
        }

        // The baseline is the last cached change for this id, or the base document's object when
        // no cache changed it.
        var changed = state.Caches.SelectMany(cache => cache.ChangedObjects).LastOrDefault(model => model.Id == objectId)
            ?? state.BaseDocument.GetRequiredObject(objectId);
        var presentationObjects = (state.Presentation?.Objects ?? Array.Empty<CadObjectPresentation>())
            .Where(value => value.ObjectId != objectId)
            .ToList();
        // Example: baseline visible and unlocked, user hides it, so an entry is added. Unhiding
        // later matches the baseline and removes it, unless the object is archived, which always
        // keeps an entry.
        if (nextVisible != changed.IsVisible || nextLocked != changed.IsLocked || nextArchived)
        {
            presentationObjects.Add(new CadObjectPresentation(objectId, nextVisible, nextLocked) { IsArchivedInput = nextArchived });
        }
        var presentation = Compact(presentationObjects, state.Presentation?.Groups ?? Array.Empty<CadGroupPresentation>());
        // Attach re-applies the whole overlay and updates the stored presentation and fingerprint.
        return Attach(document.Replace(authored with { IsVisible = nextVisible, IsLocked = nextLocked }), presentation);
    }

    public static CadDocument SetGroup(CadDocument document, Guid groupId, bool locked)
    {
        var state = RequireState(document);
        // Throws InvalidDataException when the current document has no group with this id.
        var authored = document.Groups.SingleOrDefault(group => group.Id == groupId)
            ?? throw new InvalidDataException("找不到逻辑组。");
        if (authored.IsLocked == locked)
        {
            return document;
        }

        var changed = state.Caches.SelectMany(cache => cache.ChangedGroups).LastOrDefault(item => item.Id == groupId)
            ?? state.BaseDocument.Groups.Single(item => item.Id == groupId);
        var presentationGroups = (state.Presentation?.Groups ?? Array.Empty<CadGroupPresentation>())
            .Where(value => value.GroupId != groupId)
            .ToList();
        // Groups keep an entry only while their lock differs from the generated baseline.
        if (locked != changed.IsLocked)
        {
            presentationGroups.Add(new CadGroupPresentation(groupId, locked));
        }
        var nextGroups = document.Groups
            .Select(item => item.Id == groupId ? item with { IsLocked = locked } : item)
            .ToArray();
        return Attach(document with { Groups = nextGroups }, Compact(state.Presentation?.Objects ?? Array.Empty<CadObjectPresentation>(), presentationGroups));
    }

    /// <summary>
    /// An overlay entry for an id the regenerated document dropped is allowed only if it is a
    /// no-op: visible, unlocked and not archived. Otherwise the rebuild is rejected. Surviving
    /// entries are kept and an empty result becomes null.
    /// </summary>
    internal static CadProceduralPresentationState? RetainFor(CadDocument document, CadProceduralPresentationState? presentation)
    {
        Validate(presentation);
        if (presentation is null)
        {
            return null;
        }
        var objects = document.Objects.Select(item => item.Id).ToHashSet();
        var groups = document.Groups.Select(item => item.Id).ToHashSet();
        if (presentation.Objects.Any(item => !objects.Contains(item.ObjectId) && (!item.IsVisible || item.IsLocked || item.IsArchivedInput))
            || presentation.Groups.Any(item => !groups.Contains(item.GroupId) && item.IsLocked))
        {
            throw new InvalidDataException("生成重建不能移除隐藏或锁定的对象和组。");
        }
        return Compact(
            presentation.Objects.Where(item => objects.Contains(item.ObjectId)).ToArray(),
            presentation.Groups.Where(item => groups.Contains(item.GroupId)).ToArray());
    }

    internal static CadDocument Apply(CadDocument document, CadProceduralPresentationState? presentation, bool allowMissing = false)
    {
        Validate(presentation);
        if (presentation is null)
        {
            return document;
        }
        // Validate has already rejected duplicate ids, so ToDictionary cannot throw on a repeated
        // key.
        var objects = presentation.Objects.ToDictionary(item => item.ObjectId);
        var groups = presentation.Groups.ToDictionary(item => item.GroupId);
        // Without allowMissing, any overlay id absent from the document throws. With it, such
        // entries are ignored.
        if (!allowMissing && (objects.Keys.Except(document.Objects.Select(item => item.Id)).Any()
            || groups.Keys.Except(document.Groups.Select(item => item.Id)).Any()))
        {
            throw new InvalidDataException("生成显示状态含有悬空身份。");
        }
        // Only visibility and lock are projected. IsArchivedInput stays in the overlay.
        return document with
        {
            Objects = document.Objects.Select(item => objects.TryGetValue(item.Id, out var value)
                ? item with { IsVisible = value.IsVisible, IsLocked = value.IsLocked }
                : item).ToArray(),
            Groups = document.Groups.Select(item => groups.TryGetValue(item.Id, out var value)
                ? item with { IsLocked = value.IsLocked }
                : item).ToArray()
        };
    }

    internal static CadDocument Attach(CadDocument document, CadProceduralPresentationState? presentation)
    {
        var value = Apply(document, presentation);
        // The fingerprint is computed from the document after the overlay is applied. A document
        // without procedural state is returned with the overlay applied but not stored.
        return value.Procedural is { } procedural
            ? value with { Procedural = procedural with { Presentation = presentation, ResultFingerprint = CadProceduralEvaluator.DocumentFingerprint(value) } }
            : value;
    }

    private static CadProceduralState RequireState(CadDocument document)
    {
        // Throws InvalidOperationException for documents that have no procedural state.
        var value = document.Procedural ?? throw new InvalidOperationException("当前工程没有生成关系。");
        CadProceduralEvaluator.EnsureEditable(value, document);
        Validate(value.Presentation);
        return value;
    }

    private static CadProceduralPresentationState? Compact(
        IReadOnlyList<CadObjectPresentation> objects, IReadOnlyList<CadGroupPresentation> groups)
        => objects.Count == 0 && groups.Count == 0 ? null : new(objects.ToArray(), groups.ToArray());

    private static void Validate(CadProceduralPresentationState? value)
    {
        if (value is null)
        {
            return;
        }
        // Rejects null lists, more than 1000 entries per list, null entries, Guid.Empty ids and
        // repeated ids.
        if (value.Objects is null
            || value.Groups is null
            || value.Objects.Count > 1000
            || value.Groups.Count > 1000
            || value.Objects.Any(item => item is null || item.ObjectId == Guid.Empty)
            || value.Groups.Any(item => item is null || item.GroupId == Guid.Empty)
            || value.Objects.Select(item => item.ObjectId).Distinct().Count() != value.Objects.Count
            || value.Groups.Select(item => item.GroupId).Distinct().Count() != value.Groups.Count)
        {
            throw new InvalidDataException("生成显示状态结构无效或超限。");
        }
    }
}
