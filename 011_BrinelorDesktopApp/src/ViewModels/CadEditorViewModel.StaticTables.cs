/*
 * Holds the static tables and caches that the CAD editor's template panels share: view-mode id
 * lists, switch-field names, Brep tool-to-operation maps, tooltip rules, condition-group maps and
 * lists of property names. The phrase tables are built on first access. Each merges a resolver's
 * resource phrases with phrase collections from the geometry templates, and the reverse indexes
 * are derived from those tables: text-to-key maps, placeholder regexes, literal and index splits,
 * and prefix lists. Many lists are ordered longest-first, so a caller that scans in order meets
 * the more specific phrase before a shorter one that could also match. Caches are static
 * concurrent dictionaries or ConditionalWeakTables, so every editor instance sees the same
 * entries. A weak table's entry lives only as long as its key object.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Three resource keys in fixed order; position i holds the key ending in Line i, for i from 0
    /// to 2.
    /// </summary>
    private static readonly string[] BagClipStackLineKeys =
    {
        "BagClip.StackChange.Line0",
        "BagClip.StackChange.Line1",
        "BagClip.StackChange.Line2"
    };

    /// <summary>
    /// Key prefixes that decide which BagClip phrases become entries in BagClipFragments. Matching
    /// is an ordinal StartsWith, and every prefix ends with a dot, so "field." matches a key such
    /// as "field.w" but not one such as "fieldset".
    /// </summary>
    private static readonly string[] BagClipFragmentPrefixes =
    {
        "field.",
        "part.",
        "feat.",
        "end.",
        "phase.",
        "dir.",
        "why.",
        "region.",
        "basis.",
        "stack.",
        "fold.",
        "path.",
        "issue.",
        "ev."
    };

    /// <summary>
    /// Builds the fragment list once, on first Value, under Lazy's default thread-safe mode.
    /// Ordinary and fix phrases are merged and filtered by prefix. They are then sorted by literal
    /// length, with single-digit placeholders ({0} to {9}) removed, longest first and ordinal key
    /// as the tie-break. A value that contains '{' is turned into an anchored regex: the value is
    /// split at each placeholder, every literal is escaped, and the pieces are joined with (.+?).
    /// For example, "A{0}-B{1}" becomes ^A(.+?)-B(.+?)$. Groups are numbered by position, and each
    /// placeholder must match at least one character. A value with no '{' gets a null Format, so
    /// callers must test for null before matching.
    /// </summary>
    private static readonly Lazy<(string Key, string Phrase, Regex Format)[]> BagClipFragments = new(() =>
        TorviNia.Core.Templates.BagClipParameterResolver.Phrases
            .Concat(TorviNia.Core.Templates.BagClipParameterResolver.FixPhrases)
            .Where(p => BagClipFragmentPrefixes.Any(prefix => p.Key.StartsWith(prefix, StringComparison.Ordinal)))
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value, p.Value.Contains('{', StringComparison.Ordinal)
                ? new Regex("^" + string.Join("(.+?)",
                      Regex.Split(p.Value, @"\{\d\}").Select(Regex.Escape)) + "$",
                  RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200))
                : null!))
            .ToArray());

    /// <summary>
    /// View-mode ids for the BagClip panel. Like every ViewModes list in this class, it contains
    /// "section" and ends with "print".
    /// </summary>
    private static readonly IReadOnlyList<string> BagClipViewModes =
    [
        "use",
        "section",
        "path",
        "explode",
        "print",
    ];

    /// <summary>
    /// Parameter field ids of the bearing housing template that are grouped as switch fields. Ids
    /// are plain strings, so a renamed template field must be renamed here as well.
    /// </summary>
    private static readonly IReadOnlyList<string> BearingHousingSwitchFields =
    [
        "structure", "fr.mode", "spec.mode", "fit.mode", "mnt.pat", "fl.pat", "seat.lip.on", "env.mount", "hw.tool",
    ];

    /// <summary>
    /// Cache of card covers keyed by string with ordinal comparison. It is static, so all editor
    /// instances and threads share one set of entries, and it starts empty.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DoorSignCover> BearingHousingCardCovers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// One (Value, Custom) entry for each preset id, in PresetIds order, with Custom false,
    /// followed by one trailing entry whose Custom flag is true. It is built eagerly during type
    /// initialization, so PresetIds is read then.
    /// </summary>
    private static readonly IReadOnlyList<(string Value, bool Custom)> BearingHousingCardKeys =
        [.. TorviNia.Core.Templates.BearingHousingTemplateDefinition.PresetIds.Select(id => (id, false)), ("Bret", true)];

    /// <summary>
    /// Per-key arrays of dimension group options. They are shared across instances and compared
    /// ordinally; nothing in this class removes entries.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ViewportDimensionGroupOption[]> BearingHousingGroupCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The two section kind ids; the order is fixed, with "axial" first.
    /// </summary>
    private static readonly IReadOnlyList<string> BearingHousingSectionKinds = ["axial", "radial"];

    /// <summary>
    /// 资源词条表：中文词条，加上各段落与状态串的原文；带"："或"——"的词条另把前段登记成
    /// .head / .dash 词条。
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> BearingHousingPhraseTable = new(() =>
    {
        // A SortedDictionary with ordinal keys, so the snapshot taken below walks keys in ordinal
        // order. That order decides which key claims a prefix text that several templates share.
        var dict = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Resource phrases go in first through the indexer. A key repeated within ResourcePhrases
        // keeps its last value, and every later step uses TryAdd, so nothing can override these
        // entries.
        foreach (var (key, value) in TorviNia.Core.Templates.BearingHousingParameterResolver.ResourcePhrases)
        {
            dict[key] = value;
        }

        // Geometry-side phrases from seven collections, stored under the resource key built from
        // each code. With TryAdd, a resource phrase beats a geometry phrase on the same key, and
        // among the geometry collections the earlier one in the Concat chain wins.
        foreach (var (code, template) in
            TorviNia.Geometry.Templates.BearingHousing.BearingHousingIssueCodes.Phrases
                .Concat(TorviNia.Geometry.Templates.BearingHousing.BearingHousingStatusBuilder.Phrases)
                .Concat(TorviNia.Geometry.Templates.BearingHousing.BearingHousingFixes.Phrases)
                .Concat(TorviNia.Geometry.Templates.BearingHousing.BearingHousingGenerator.Phrases)
                .Concat(TorviNia.Geometry.Templates.BearingHousing.BearingHousingEnvelope.Phrases)
                .Concat(TorviNia.Geometry.Templates.BearingHousing.BearingHousingOutputContext.Phrases)
                .Concat(TorviNia.Geometry.Templates.BearingHousing.BearingHousingGeometryText.Phrases))
        {
            dict.TryAdd(TorviNia.Core.Templates.BearingHousingParameterResolver.ResourceKey(code), template);
        }

        // Seeded with every text already in the table, so a prefix identical to an existing value
        // is never added again as a .head or .dash entry.
        var head = new HashSet<string>(dict.Values, StringComparer.Ordinal);
        // ToArray takes a snapshot. Adding keys to a SortedDictionary while enumerating it would
        // throw, and with the snapshot the new .head and .dash entries are not split a second
        // time.
        foreach (var (codeKey, template) in dict.ToArray())
        {
            // Both splitters are checked on their own, so a template that holds both a fullwidth
            // colon and a double dash can give both a .head and a .dash entry. The .dash prefix
            // runs to the first dash and can therefore include an earlier colon.
            foreach (var (splitter, suffix) in new[] { ("：", ".head"), ("——", ".dash") })
            {
                var cut = template.IndexOf(splitter, StringComparison.Ordinal);
                // A cut of -1 means the splitter is absent, and 0 means it starts the text and
                // would leave an empty prefix; both cases are skipped.
                if (cut <= 0)
                {
                    continue;
                }

                var part = template[..cut];
                // The prefix must contain at least one CJK ideograph (U+4E00 to U+9FFF) after its
                // {n} placeholders are removed, and must be new to the head set. For example,
                // "{0}：..." gives the prefix "{0}", which strips to empty and is skipped. head.Add
                // also marks the text as taken, so the first key in ordinal order keeps it.
                if (Regex.IsMatch(Regex.Replace(part, @"\{\d+\}", ""), "[一-鿿]") && head.Add(part))
                {
                    // TryAdd leaves alone a real resource key that already ends in the same
                    // suffix.
                    dict.TryAdd(codeKey + suffix, part);
                }
            }
        }

        return dict;
    });

    /// <summary>
    /// Reverse-matching index for templates with placeholders. It keeps values with at least one
    /// placeholder whose skeleton (the value with {n} removed) is at least two characters long, or
    /// is exactly the fullwidth colon, so a bare "{0}：{1}" still gets in. Entries are sorted by
    /// skeleton length, longest first, then by ordinal key.
    /// </summary>
    private static readonly Lazy<(string[] Literals, int[] Indexes, string Key, int Placeholders, string Skeleton)[]> BearingHousingPatternIndex =
        new(() => BearingHousingPhraseTable.Value
            .Where(p => p.Value.Contains('{', StringComparison.Ordinal))
            .Select(p => (Value: p.Value, Key: p.Key, Skeleton: Regex.Replace(p.Value, @"\{\d+\}", "")))
            .Where(p => TorviNia.Core.Templates.BearingHousingParameterResolver.PlaceholderCount(p.Value) > 0 && (p.Skeleton.Length >= 2 || p.Skeleton == "："))
            .OrderByDescending(p => p.Skeleton.Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p =>
            {
                // The capturing group makes Regex.Split return the digits too. "A{0}BC{1}" splits
                // to ["A","0","BC","1",""], so even positions are literals and odd positions are
                // placeholder indexes. The literals array is always one longer than the indexes
                // array, and it may start or end with an empty literal.
                var parts = Regex.Split(p.Value, @"\{(\d+)\}");
                var literals = parts.Where((_, i) => i % 2 == 0).ToArray();
                var indexes = parts.Where((_, i) => i % 2 == 1)
                    .Select(x => int.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                // The tuple's Skeleton slot receives the longest single literal, not the whole
                // skeleton. For "A{0}BC{1}" it is "BC". OrderByDescending is stable, so the first
                // of several equally long literals wins. Placeholders comes from PlaceholderCount
                // and is kept apart from indexes.Length.
                return (literals, indexes, p.Key, TorviNia.Core.Templates.BearingHousingParameterResolver.PlaceholderCount(p.Value),
                    literals.OrderByDescending(l => l.Length).First());
            })
            .ToArray());

    /// <summary>
    /// Memo keyed by (Code, Key). Tuple equality compares the strings ordinally, so keys differing
    /// only in case are separate entries.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), (string Text, int Placeholders)> BearingHousingArgumentMemo = new();

    /// <summary>
    /// Keyed by the evaluation object's reference identity. An entry stays only while that
    /// evaluation is alive, so a new evaluation always misses and old results need no explicit
    /// eviction.
    /// </summary>
    private static readonly ConditionalWeakTable<TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation, IReadOnlyList<BearingHousingPrintSlot>>
        BearingHousingPrintCache = new();

    /// <summary>
    /// Bookmark fields treated as switches; ids must match the template's parameter names exactly.
    /// </summary>
    private static readonly IReadOnlyList<string> BookmarkSwitchFields =
    [
        "style", "q.sh", "b.end", "k.pol", "t1.dir", "i.src", "i.on", "t1.on", "t1.f"
    ];

    /// <summary>
    /// A transform built with the arguments (1, 0, 0, 0), the same values as every other
    /// *2DIdentity field in this class. It is a single static instance shared by all callers.
    /// </summary>
    private static readonly TorviNia.Geometry.Templates.CookieCutter.CookieCutterInnerTransform
        Bookmark2DIdentity = new(1d, 0d, 0d, 0d);

    /// <summary>
    /// Per-key dimension group options for the bookmark panel, shared and compared ordinally, like
    /// BushingGroupCache and the other group caches.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ViewportDimensionGroupOption[]> BookmarkGroupCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Dimension layer ids in a fixed order; the position of an id is the only ordering this list
    /// defines.
    /// </summary>
    private static readonly IReadOnlyList<string> BookmarkDimensionLayers =
    [
        "tool",
        "thin",
        "slot",
        "tex",
        "ref",
        "out",
    ];

    /// <summary>
    /// 冻结网格的一次性登记表：键是网格对象本身。
    /// </summary>
    private static readonly ConditionalWeakTable<TorviNia.Core.Models.CadMeshData, StrongBox<bool>> BookmarkFrozenMeshGate = new();

    /// <summary>
    /// 资源词条表：资源键 → 简体中文词条。
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> BookmarkPhraseTable = new(() =>
    {
        // Ordinal sorted keys make the table's enumeration order fixed. BookmarkPhraseIndex
        // depends on this, because with TryAdd the smallest key wins a shared text.
        var dict = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in TorviNia.Core.Templates.BookmarkParameterResolver.ResourcePhrases)
        {
            dict[key] = value;
        }

        // Status and relation phrases are added only where the resource phrases lack the key.
        // Unlike BearingHousingPhraseTable, no .head or .dash pass follows.
        foreach (var (code, template) in TorviNia.Geometry.Templates.Bookmark.BookmarkStatusText.Phrases
                     .Concat(TorviNia.Geometry.Templates.Bookmark.BookmarkRelationText.Phrases))
        {
            dict.TryAdd(TorviNia.Core.Templates.BookmarkParameterResolver.ResourceKey(code), template);
        }

        // Each model phrase key is stored under its resource key, with the text fetched through
        // BookmarkModel.Phrase.
        foreach (var key in TorviNia.Geometry.Templates.Bookmark.BookmarkModel.PhraseKeys)
        {
            dict.TryAdd(TorviNia.Core.Templates.BookmarkParameterResolver.ResourceKey(key),
                TorviNia.Geometry.Templates.Bookmark.BookmarkModel.Phrase(key));
        }

        // The single "part.glyph" entry comes from BookmarkContent rather than BookmarkModel.
        dict.TryAdd(TorviNia.Core.Templates.BookmarkParameterResolver.ResourceKey("part.glyph"),
            TorviNia.Geometry.Templates.Bookmark.BookmarkContent.Phrase("part.glyph"));
        return dict;
    });

    /// <summary>
    /// 译文 → 资源键。带占位的词条没有反向条目——参数里它会是一段已经替值填进去的句子。
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> BookmarkPhraseIndex = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        // Walks the sorted table, so when two keys share the same text, TryAdd keeps the ordinally
        // smaller key.
        foreach (var (key, value) in BookmarkPhraseTable.Value)
        {
            // Empty values are skipped, so an empty string never maps back to a key.
            if (value.Length > 0 && !value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(value, key);
            }
        }

        return dict;
    });

    /// <summary>
    /// 带占位的词条倒过来认：{n} 处接受任意文字，按去掉占位后的骨架从长到短排。
    /// </summary>
    private static readonly Lazy<(Regex Pattern, string Key, int Placeholders)[]> BookmarkPatternIndex = new(() =>
        BookmarkPhraseTable.Value
            .Where(p => p.Value.Contains('{', StringComparison.Ordinal))
            .Select(p => (Value: p.Value, Key: p.Key, Placeholders: TorviNia.Core.Templates.BookmarkParameterResolver.PlaceholderCount(p.Value)))
            .Where(p => p.Placeholders > 0 && Regex.Replace(p.Value, @"\{\d+\}", "").Length >= 2)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (
                Pattern: new Regex(
                    "^" + Regex.Replace(Regex.Escape(p.Value).Replace(@"\{", "{"), @"\{(\d+)}", "(?<a$1>.*?)") + "$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant),
                p.Key,
                p.Placeholders))
            .ToArray());

    /// <summary>
    /// A single shared empty set instance. It is static and mutable, so anything added to it would
    /// be seen by every caller.
    /// </summary>
    private static readonly HashSet<char> BookmarkNoOwnHan = [];

    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so two codes differing only in case share one set.
    /// This differs from the ordinal argument memo below.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, HashSet<char>> BookmarkOwnHanSets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Memo keyed by (Code, Key) tuples with ordinal string equality; it returns plain text and has
    /// no placeholder count.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), string> BookmarkArgumentMemo = new();

    /// <summary>
    /// 只用长度≥2 的无占位词条，从长到短。
    /// </summary>
    private static readonly Lazy<string[]> BookmarkJoinedPrefixes = new(() =>
        BookmarkPhraseTable.Value.Values
            .Where(p => !p.Contains('{', StringComparison.Ordinal) && p.Length >= 2)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(p => p.Length)
            .ToArray());

    /// <summary>
    /// Bookmark view-mode ids; "path" and "trace" are separate entries.
    /// </summary>
    private static readonly IReadOnlyList<string> BookmarkViewModes =
    [
        "whole",
        "front",
        "side",
        "path",
        "trace",
        "section",
        "print",
    ];

    /// <summary>
    /// Layout sub-view ids. NapkinRingLayoutViews shares only the first two.
    /// </summary>
    private static readonly IReadOnlyList<string> BookmarkLayoutViews =
    [
        "lay",
        "src",
        "side",
        "clip",
    ];

    /// <summary>
    /// One StrongBox per evaluation object, so the slot value can be replaced in place without
    /// re-adding to the table. The entry goes away once the evaluation is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation, StrongBox<TorviNia.Geometry.Templates.Bookmark.BookmarkPrintSlot>>
        BookmarkLayoutCache = new();

    /// <summary>
    /// Names of the Brep panel's flag properties, taken with nameof. A renamed or removed property
    /// breaks the build here instead of leaving a stale string.
    /// </summary>
    private static readonly string[] BrepOperationFlags =
    [
        nameof(IsBrepOpEdges),
        nameof(IsBrepOpChamfer),
        nameof(IsBrepOpControlled),
        nameof(IsBrepOpVariable),
        nameof(IsBrepOpFaces),
        nameof(IsBrepOpCornerSetback),
        nameof(IsBrepOpShell),
        nameof(IsBrepOpSketchCorner),
        nameof(IsBrepFaceSelectionPage),
        nameof(ShowBrepEdgeQuery),
        nameof(ShowBrepEdgeCoverage),
        nameof(ShowBrepSelectionCard)
    ];

    /// <summary>
    /// Brep operation type keys in the auto-preview set. Every entry also appears in
    /// BrepToolTypeKeys, while op:CutSketch, op:CutPattern and all mesh:, insp: and edit: types are
    /// absent. Membership is ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> BrepAutoPreviewTypes =
    [
        "new:box", "new:cylinder", "op:Fillet", "op:Equal", "op:Distances", "op:Angle",
        "op:Controlled", "op:Variable", "op:FaceFillet", "op:FullRound", "op:CornerSetback",
        "op:Shell", "op:Mirror", "op:SketchFillet", "op:SketchChamfer", "op:CutBox", "op:UnionBox", "op:CutCylinder"
    ];

    /// <summary>
    /// Maps a tool id to the operation type keys it covers. Lists can overlap: "insp:Wall" belongs
    /// to both Section and Wall, so a reverse lookup from a type key is not unique. Keys use the
    /// default case-sensitive comparer.
    /// </summary>
    private static readonly Dictionary<string, string[]> BrepToolTypeKeys = new()
    {
        ["Box"] = ["new:box"],
        ["Cylinder"] = ["new:cylinder"],
        ["Extrude"] = ["mesh:Extrude", "new:sketchExtrusion"],
        ["Sweep"] = ["mesh:Sweep", "new:arcRectSweep", "new:pathRectSweep"],
        ["Loft"] = ["mesh:Loft", "new:guidedRectLoft", "new:sketchLoft", "new:spatialSketchLoft", "new:guidedSketchLoft", "new:spatialGuidedSketchLoft", "new:independentGuidedSketchLoft"],
        ["Patch"] = ["new:bezierPlate", "new:nurbsPlate", "new:surfaceWithCutSketch"],
        ["Ruled"] = ["new:nurbsRuledShell"],
        ["Fill"] = ["new:closedBoundaryShell", "new:quadraticBoundaryShell", "new:boundaryPatch"],
        ["Extend"] = ["new:extendedSurfaceShell"],
        ["Trim"] = ["new:trimmedSurfaceShell"],
        ["Intersect"] = ["new:intersectedSurfaceShell"],
        ["Project"] = ["new:projectedPlate"],
        ["Region"] = ["new:faceRegionShell"],
        ["Stitch"] = ["edit:sew"],
        ["LocalTrim"] = ["edit:localTrim"],
        ["Fillet"] = ["op:Fillet", "op:Controlled", "op:Variable", "op:FaceFillet", "op:FullRound", "op:SketchFillet"],
        ["Chamfer"] = ["op:Equal", "op:Distances", "op:Angle", "op:SketchChamfer"],
        ["Shell"] = ["op:Shell"],
        ["CornerSetback"] = ["op:CornerSetback"],
        ["Boolean"] = ["op:CutBox", "op:UnionBox", "op:CutCylinder", "op:CutSketch"],
        ["Array"] = ["op:CutPattern", "op:Mirror"],
        ["Measure"] = ["insp:Edge"],
        ["Section"] = ["insp:Wall"],
        ["Wall"] = ["insp:Wall"],
        ["Continuity"] = ["insp:Continuity"],
        ["Surface"] = ["insp:Surface"],
        ["Export"] = ["insp:Stl"],
        ["Edit"] = ["edit:node"],
        ["Datum"] = ["edit:datum"]
    };

    /// <summary>
    /// Every id here is a key of BrepToolTypeKeys. The creation tools (Box, Cylinder, Extrude,
    /// Sweep, Loft, Patch, Ruled, Fill, Extend, Trim, Intersect, Project, Region) are not listed.
    /// </summary>
    private static readonly HashSet<string> BrepToolsRequiringExact =
    [
        "Fillet", "Chamfer", "Shell", "CornerSetback", "Boolean", "Array", "Measure", "Section", "Wall", "Continuity", "Surface", "Export", "Edit", "Stitch", "LocalTrim", "Datum"
    ];

    /// <summary>
    /// "op:Controlled" is still listed under Fillet and in BrepAutoPreviewTypes; this set only
    /// marks it separately.
    /// </summary>
    private static readonly HashSet<string> BrepHiddenToolTypes = ["op:Controlled"];

    /// <summary>
    /// The two sketch-based fillet and chamfer type keys.
    /// </summary>
    private static readonly HashSet<string> BrepSketchOnlyToolTypes = ["op:SketchFillet", "op:SketchChamfer"];

    /// <summary>
    /// Tool id to a (resource key, verb letter) pair, with the letter being 'a', 'm', 'c' or 'e'.
    /// Subdivide, Bend, Twist, Taper, Revolve and Mirror have rules but are not BrepToolTypeKeys
    /// entries. Edit is a BrepToolTypeKeys entry with no rule here, so a lookup for it finds
    /// nothing.
    /// </summary>
    private static readonly Dictionary<string, (string Key, char Verb)> ToolTipRules = new()
    {
        ["Fillet"] = ("Advanced.Command.Fillet", 'a'),
        ["Chamfer"] = ("Advanced.Command.Chamfer", 'a'),
        ["Shell"] = ("Advanced.Command.Shell", 'a'),
        ["Boolean"] = ("Design.ApplyBoolean", 'a'),
        ["Array"] = ("Design.Array", 'a'),
        ["Extrude"] = ("Advanced.Command.Extrude", 'a'),
        ["Sweep"] = ("Advanced.Command.Sweep", 'a'),
        ["Loft"] = ("Advanced.Command.Loft", 'a'),
        ["Subdivide"] = ("Advanced.Command.Subdivide", 'm'),
        ["Bend"] = ("Advanced.Command.Bend", 'm'),
        ["Twist"] = ("Advanced.Command.Twist", 'm'),
        ["Taper"] = ("Advanced.Command.Taper", 'm'),
        ["Revolve"] = ("Advanced.Command.Revolve", 'm'),
        ["Mirror"] = ("Design.EnterMirror", 'm'),
        ["Box"] = ("Brep.Tool.Box", 'c'),
        ["Cylinder"] = ("Brep.Tool.Cylinder", 'c'),
        ["Patch"] = ("Brep.Tool.Patch", 'c'),
        ["Ruled"] = ("Brep.Tool.Ruled", 'c'),
        ["Fill"] = ("Brep.Tool.Fill", 'c'),
        ["Extend"] = ("Brep.Tool.Extend", 'c'),
        ["Trim"] = ("Brep.Tool.Trim", 'c'),
        ["Intersect"] = ("Brep.Tool.Intersect", 'c'),
        ["Project"] = ("Brep.Tool.Project", 'c'),
        ["Region"] = ("Brep.Tool.Region", 'c'),
        ["Stitch"] = ("Brep.Tool.Stitch", 'e'),
        ["LocalTrim"] = ("Brep.Tool.LocalTrim", 'e'),
        ["CornerSetback"] = ("Brep.Tool.CornerSetback", 'e'),
        ["Measure"] = ("Brep.Tool.Measure", 'e'),
        ["Section"] = ("Brep.Tool.Section", 'e'),
        ["Datum"] = ("Brep.Tool.Datum", 'e'),
        ["Wall"] = ("Brep.Tool.Wall", 'e'),
        ["Continuity"] = ("Brep.Tool.Continuity", 'e'),
        ["Surface"] = ("Brep.Tool.Surface", 'e'),
        ["Export"] = ("Brep.Tool.Export", 'e')
    };

    /// <summary>
    /// Feature kind names in lower camel case, a separate vocabulary from the "op:" type keys
    /// above; matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> BrepProcessedKinds =
    [
        "fillet", "chamfer", "controlledFillet", "variableFillet", "faceFillet", "fullRound", "cornerSetback"
    ];

    /// <summary>
    /// Shared card-cover cache for the bushing template, ordinal and starting empty, like
    /// BearingHousingCardCovers.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DoorSignCover> BushingCardCovers =
        new(StringComparer.Ordinal);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ViewportDimensionGroupOption[]> BushingGroupCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// 资源词条表：中文词条，加上各段落与状态串的原文；带"："或"——"的词条另把前段登记成
    /// .head / .dash 词条。
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> BushingPhraseTable = new(() =>
    {
        // Built in the same three stages as BearingHousingPhraseTable: resource phrases through
        // the indexer, other sources through TryAdd, then the .head and .dash prefix pass over a
        // sorted snapshot.
        var dict = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in TorviNia.Core.Templates.BushingParameterResolver.ResourcePhrases)
        {
            dict[key] = value;
        }

        foreach (var (code, template) in
            TorviNia.Geometry.Templates.Bushing.BushingGeometryText.Phrases
                .Concat(TorviNia.Geometry.Templates.Bushing.BushingFixes.Phrases)
                .Concat(TorviNia.Geometry.Templates.Bushing.BushingOutput.Phrases)
                .Concat(TorviNia.Geometry.Templates.Bushing.BushingOutputContext.Phrases))
        {
            dict.TryAdd(TorviNia.Core.Templates.BushingParameterResolver.ResourceKey(code), template);
        }

        // Lock-block phrases are added after the geometry phrases, so a geometry text on the same
        // code wins.
        foreach (var (code, template) in Brinelor.Desktop.Cad.BushingLockBlock.Phrases)
        {
            dict.TryAdd(TorviNia.Core.Templates.BushingParameterResolver.ResourceKey(code), template);
        }

        // As in BearingHousingPhraseTable: a prefix is registered only if it contains a CJK
        // ideograph and its exact text is not already a value or a head of an ordinally earlier
        // key.
        var head = new HashSet<string>(dict.Values, StringComparer.Ordinal);
        foreach (var (codeKey, template) in dict.ToArray())
        {
            foreach (var (splitter, suffix) in new[] { ("：", ".head"), ("——", ".dash") })
            {
                var cut = template.IndexOf(splitter, StringComparison.Ordinal);
                if (cut <= 0)
                {
                    continue;
                }

                var part = template[..cut];
                if (Regex.IsMatch(Regex.Replace(part, @"\{\d+\}", ""), "[一-鿿]") && head.Add(part))
                {
                    dict.TryAdd(codeKey + suffix, part);
                }
            }
        }

        return dict;
    });

    private static readonly Lazy<Dictionary<string, string>> BushingPhraseIndex = new(() =>
    {
        // Text-to-key reverse index over the sorted table; the ordinally smaller key wins a
        // duplicate text, and empty or placeholder values are left out.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in BushingPhraseTable.Value)
        {
            if (value.Length > 0 && !value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(value, key);
            }
        }

        return dict;
    });

    /// <summary>
    /// Built from the reverse index, so p.Key is the text and p.Value the resource key, which the
    /// tuple swaps into (Zh, Key). It keeps texts of at least three characters that begin with a
    /// fullwidth '（' and end with '）', which leaves at least one character inside. Longest first;
    /// equal lengths keep index enumeration order.
    /// </summary>
    private static readonly Lazy<(string Zh, string Key)[]> BushingBracketSuffixes = new(() =>
        BushingPhraseIndex.Value
            .Where(p => p.Key.Length >= 3 && p.Key[0] == '（' && p.Key[^1] == '）')
            .Select(p => (p.Key, p.Value))
            .OrderByDescending(p => p.Item1.Length)
            .ToArray());

    /// <summary>
    /// Tag phrases only (key prefix "TemplateUi.Bushing.tag."), non-empty and without placeholders.
    /// DistinctBy keeps the first key for a repeated text in ordinal key order, then sorting puts
    /// the longest text first with ordinal key as the tie-break.
    /// </summary>
    private static readonly Lazy<(string Zh, string Key)[]> BushingTagSuffixes = new(() =>
        BushingPhraseTable.Value.Where(p => p.Key.StartsWith("TemplateUi.Bushing.tag.", StringComparison.Ordinal)
                && p.Value.Length > 0 && !p.Value.Contains('{', StringComparison.Ordinal))
            .Select(p => (p.Value, p.Key))
            .DistinctBy(p => p.Item1, StringComparer.Ordinal)
            .OrderByDescending(p => p.Item1.Length)
            .ThenBy(p => p.Item2, StringComparer.Ordinal)
            .ToArray());

    /// <summary>
    /// recgroup.* / recshort.* / recsub.* 的无占位词条与各层名，按长度从长到短排成前缀表。
    /// 解析函数是延迟的：只有命中时才去解析资源。
    /// </summary>
    private static readonly Lazy<(string Pattern, Func<string> Resolve)[]> BushingSpacePrefixes = new(() =>
    {
        var prefixes = new List<(string, Func<string>)>();
        foreach (var (key, value) in BushingPhraseTable.Value)
        {
            // An entry is skipped when its text is empty or has a placeholder, or when its key
            // lacks all three full prefixes. Each prefix is checked with the "TemplateUi.Bushing."
            // namespace in front.
            if (value.Length == 0 || value.Contains('{', StringComparison.Ordinal)
                || !new[] { "recgroup.", "recshort.", "recsub." }.Any(p => key.StartsWith("TemplateUi.Bushing." + p, StringComparison.Ordinal)))
            {
                continue;
            }

            // The closure captures this iteration's key and value; foreach variables are fresh per
            // iteration, so each resolver keeps its own pair. BushingResolve runs only when
            // Resolve is invoked.
            prefixes.Add((value, () => BushingResolve(key, value)));
        }

        foreach (var layer in TorviNia.Geometry.Templates.Bushing.BushingStatus.Layers)
        {
            // The match text is the layer name with its prefix stripped, and the resolver passes
            // the layer name through BushingArgumentText before stripping. The two can therefore
            // differ.
            var id = TorviNia.Geometry.Templates.Bushing.BushingStatusBuilder.StripLayerPrefix(
                TorviNia.Geometry.Templates.Bushing.BushingStatusBuilder.LayerName(layer));
            prefixes.Add((id, () => TorviNia.Geometry.Templates.Bushing.BushingStatusBuilder.StripLayerPrefix(
                BushingArgumentText(TorviNia.Geometry.Templates.Bushing.BushingStatusBuilder.LayerName(layer)))));
        }

        // DistinctBy keeps the first occurrence, so a phrase entry beats a layer with the same
        // text because phrases were added first. Sorting is longest first with an ordinal
        // tie-break, which keeps the order stable from run to run.
        return prefixes.DistinctBy(p => p.Item1, StringComparer.Ordinal)
            .OrderByDescending(p => p.Item1.Length)
            .ThenBy(p => p.Item1, StringComparer.Ordinal)
            .ToArray();
    });

    /// <summary>
    /// Same filtering and splitting as BearingHousingPatternIndex: for each value, literals sit at
    /// even split positions, placeholder indexes at odd positions, and the longest literal is
    /// stored as Skeleton.
    /// </summary>
    private static readonly Lazy<(string[] Literals, int[] Indexes, string Key, int Placeholders, string Skeleton)[]> BushingPatternIndex =
        new(() => BushingPhraseTable.Value
            .Where(p => p.Value.Contains('{', StringComparison.Ordinal))
            .Select(p => (Value: p.Value, Key: p.Key, Skeleton: Regex.Replace(p.Value, @"\{\d+\}", "")))
            .Where(p => TorviNia.Core.Templates.BushingParameterResolver.PlaceholderCount(p.Value) > 0 && (p.Skeleton.Length >= 2 || p.Skeleton == "："))
            .OrderByDescending(p => p.Skeleton.Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p =>
            {
                var parts = Regex.Split(p.Value, @"\{(\d+)\}");
                var literals = parts.Where((_, i) => i % 2 == 0).ToArray();
                var indexes = parts.Where((_, i) => i % 2 == 1)
                    .Select(x => int.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                return (literals, indexes, p.Key, TorviNia.Core.Templates.BushingParameterResolver.PlaceholderCount(p.Value),
                    literals.OrderByDescending(l => l.Length).First());
            })
            .ToArray());

    /// <summary>
    /// Memo of resolved argument text and its placeholder count per (Code, Key), shared by all
    /// editors.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), (string Text, int Placeholders)> BushingArgumentMemo = new();

    /// <summary>
    /// Bushing view-mode ids, the same five as SplitCollarViewModes and in the same order.
    /// </summary>
    private static readonly IReadOnlyList<string> BushingViewModes =
    [
        "whole",
        "apart",
        "path",
        "section",
        "print"
    ];

    /// <summary>
    /// Print slot per evaluation object, held weakly by reference identity; the table stores the
    /// slot directly, with no StrongBox.
    /// </summary>
    private static readonly ConditionalWeakTable<TorviNia.Geometry.Templates.Bushing.BushingEvaluation, BushingPrintSlot> BushingPrintCache = new();

    /// <summary>
    /// Fix codes for the cable organizer, matched ordinally and case-sensitively. Characters such
    /// as '-' and '.' are part of each code, so "ms" and "ms-w" are distinct entries.
    /// </summary>
    private static readonly HashSet<string> CableOrganizerFixCodes =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "W", "es-min", "derive", "ms-w", "ms", "bs", "es", "D-plus", "w-hole", "wo-ci", "D-wo", "H",
            "re", "tb", "rb", "mo", "mi",
            "W-keep", "mpos-auto", "mh-seat", "te", "pad.w", "pad.l", "pad-both"
        };

    /// <summary>
    /// Regex cache keyed by ordinal string. It starts empty and is shared across editors; this
    /// class adds nothing to it.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Text.RegularExpressions.Regex> CableOrganizerPhrases =
        new(StringComparer.Ordinal);

    private static readonly IReadOnlyList<string> CableOrganizerViewModes =
    [
        "assembled",
        "insert",
        "section",
        "print",
    ];

    /// <summary>
    /// Winder fix codes; a trailing '+' or '-' is part of the code, so "s3.lr+" and "s3.lr-" are
    /// separate members.
    /// </summary>
    private static readonly HashSet<string> CableWinderFixCodes =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "pB.c-", "s4.Df+", "s1.We+", "s1.L+", "s1.T+", "s2.nd+", "s2.L+", "s2.nw+", "s3.nd+", "s3.L+", "s3.nw+",
            "s4.Win+", "s4.Dd-", "s3.lr+", "s3.lr-",
            "s1.rw-bend", "s2.rf-bend", "s3.rt-bend", "s4.Dd-bend", "s4.Dd-Df-bend",
            "rce-bend-thick", "rce-bend", "p.c+", "p.c-", "p.s+", "p.s-", "p.ang+", "p.ang-", "re-", "wg-guide", "dl-entry", "dl-zero",
            "rce-half", "s2.rf-half", "s3.rt-half", "s4.rr-half", "s1.rw-half"
        };

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Text.RegularExpressions.Regex> CableWinderPhrases =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The options are created by CreateCommandShapeOptions on the first Value and reused for every
    /// later read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CadShapeOption>> s_commandShapeOptions =
        new(CreateCommandShapeOptions);

    private static readonly TorviNia.Geometry.Templates.CookieCutter.CookieCutterInnerTransform
        Cookie2DIdentity = new(1d, 0d, 0d, 0d);

    /// <summary>
    /// Per-mesh flag table for the cookie cutter, of the same shape as BookmarkFrozenMeshGate.
    /// StrongBox lets the flag be flipped without replacing the entry.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TorviNia.Core.Models.CadMeshData, StrongBox<bool>>
        CookieCutterFrozenMeshGate = new();

    private static readonly Lazy<Dictionary<string, string>> CookieCutterPhraseIndex = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in TorviNia.Core.Templates.CookieCutterParameterResolver.ResourcePhrases)
        {
            // Only texts without placeholders are indexed. When two keys share a text, the first
            // one ResourcePhrases yields keeps it, because that collection is read directly rather
            // than through a sorted table.
            if (value.Length > 0 && !value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(value, key);
            }
        }

        return dict;
    });

    /// <summary>
    /// Cookie cutter view-mode ids; HandStampViewModes contains all eight of these plus "whole",
    /// "back" and "use".
    /// </summary>
    private static readonly IReadOnlyList<string> CookieCutterViewModes =
    [
        "use",
        "split",
        "work",
        "imprint",
        "face",
        "section",
        "path",
        "print",
    ];

    /// <summary>
    /// Both preview fonts are created during type initialization from the family names that the
    /// embedded typeface provider exposes.
    /// </summary>
    private static readonly FontFamily s_notoSansMonoPreviewFont =
        new(Brinelor.Desktop.Cad.EmbeddedCadTypefaceProvider.SansFamily);
    private static readonly FontFamily s_notoSerifPreviewFont =
        new(Brinelor.Desktop.Cad.EmbeddedCadTypefaceProvider.SerifFamily);

    /// <summary>
    /// Insert-mode options with their English labels, in this fixed order.
    /// </summary>
    private static readonly IReadOnlyList<CadTemplateInsertModeOption> s_templateInsertModeOptions =
    [
        new(Brinelor.Desktop.Cad.CadTemplateInsertMode.NewItem, "New item"),
        new(Brinelor.Desktop.Cad.CadTemplateInsertMode.AddToCurrent, "Add"),
        new(Brinelor.Desktop.Cad.CadTemplateInsertMode.ReplaceItem, "Replace item"),
        new(Brinelor.Desktop.Cad.CadTemplateInsertMode.ReplaceCurrent, "Replace")
    ];

    /// <summary>
    /// Length units offered for imported models, smallest first.
    /// </summary>
    private static readonly IReadOnlyList<CadObjUnitOption> s_objUnitOptions =
    [
        new(ImportedModelLengthUnit.Millimeter, "Millimeter"),
        new(ImportedModelLengthUnit.Centimeter, "Centimeter"),
        new(ImportedModelLengthUnit.Meter, "Meter")
    ];

    /// <summary>
    /// A kernel built from two delegates that call the native boolean library, each passing the
    /// caller's cancellation token inside the execution options. For subtraction, the solid is
    /// placed first in the mesh list, ahead of all cutters.
    /// </summary>
    private static readonly TorviNia.Geometry.Templates.DeskPlate.DeskPlateBooleanKernel DeskPlateKernel
        = new(
            (meshes, token) => TorviNia.Native.Manifold.ManifoldCadMeshBoolean.UnionMany(
                meshes, new TorviNia.Core.Exporting.CadBooleanExecutionOptions { CancellationToken = token }),
            (solid, cutters, token) => TorviNia.Native.Manifold.ManifoldCadMeshBoolean.SubtractMany(
                [solid, .. cutters],
                new TorviNia.Core.Exporting.CadBooleanExecutionOptions { CancellationToken = token }));

    /// <summary>
    /// Parameter names per desk structure code; the three codes have four, four and one names
    /// respectively.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> DeskStructureParameters =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["S01"] = ["baseWidth", "baseDepth", "baseThickness", "supportThickness"],
            ["S02"] = ["tongueWidth", "slotBaseWidth", "slotBaseDepth", "slotBaseHeight"],
            ["S03"] = ["triBaseThickness"]
        };

    private static readonly IReadOnlyDictionary<string, (double Width, double Depth)> DeskQrPlateSizes =
        new Dictionary<string, (double Width, double Depth)>(StringComparer.Ordinal)
        {
            // S01 and S03 share an 80 by 80 size, while S02 is 70 by 84.
            ["S01"] = (80, 80), ["S02"] = (70, 84), ["S03"] = (80, 80)
        };

    /// <summary>
    /// The same names in the same order as CommonDormantFamilies, but a separate array, so editing
    /// one leaves the other unchanged.
    /// </summary>
    private static readonly string[] TrayDormantFamilies =
    [
        "Arial", "Helvetica Neue", "Helvetica", "PingFang SC", "Hiragino Sans GB", "Songti SC",
        "STHeiti", "Microsoft YaHei", "Segoe UI",
    ];

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Text.RegularExpressions.Regex> DeviceStandPhrases =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Jagged arrays of 2D vectors cached per (Code, Thumb) pair and shared across editors.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Thumb), TorviNia.Core.Models.CadVector2[][]> DeviceStandThumbnails = new();

    /// <summary>
    /// Increasing step values from 0 to 100 with uneven spacing (35-point steps, then 10-point
    /// steps).
    /// </summary>
    private static readonly IReadOnlyList<int> DeviceStandInsertSteps = [0, 35, 70, 80, 90, 100];

    /// <summary>
    /// One cache keyed by (Code, Key) for several templates, unlike the per-template caches keyed
    /// by string alone.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), ViewportDimensionGroupOption[]> DimensionGroupCache =
        new();

    /// <summary>
    /// Property names gathered with nameof, so renaming any of them keeps this list in step at
    /// compile time.
    /// </summary>
    private static readonly string[] s_editLockDependencies = new[]
    {
        nameof(CanModifyFormalDocument), nameof(CanAddOrdinaryShape), nameof(IsTemplatePreviewActive),
        nameof(IsTemplateSettingsOpen), nameof(TemplateSettings), nameof(IsBusy), nameof(IsSimpleReadOnly),
        nameof(IsModeDowngradeOpen), nameof(IsAdvancedCommandOpen), nameof(AssemblyViewActive),
        nameof(TemplateContextName), nameof(TemplatePreviewBannerText),
    };

    /// <summary>
    /// Four more property names, also gathered with nameof.
    /// </summary>
    private static readonly string[] s_libraryHintDependencies = new[]
    {
        nameof(ActiveDesignItemSummary), nameof(IsDesignItemSelected),
        nameof(ObjectTreeItems), nameof(DesignTreeSummary),
    };

    /// <summary>
    /// Emboss tool switch field ids; several ids ("style", "k.pol", "i.src", "i.on", "t1.on") also
    /// appear in BookmarkSwitchFields.
    /// </summary>
    private static readonly IReadOnlyList<string> EmbossToolSwitchFields = ["style", "k.pol", "o.src", "i.src", "i.on", "t1.on", "t2.on", "ar.on", "cy.on"];

    private static readonly TorviNia.Geometry.Templates.CookieCutter.CookieCutterInnerTransform EmbossTool2DIdentity = new(1d, 0d, 0d, 0d);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ViewportDimensionGroupOption[]> EmbossToolGroupCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Outer table keyed weakly by evaluation; the inner concurrent dictionary holds advice lists
    /// per string key. All advice for an evaluation is dropped with it, and lookups inside one
    /// evaluation are thread-safe.
    /// </summary>
    private static readonly ConditionalWeakTable<TorviNia.Geometry.Templates.EmbossTool.EmbossToolEvaluation, System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<TorviNia.Geometry.Templates.EmbossTool.EmbossToolPoseAdvice>>> EmbossToolAdviceMemo = new();

    private static readonly Lazy<Dictionary<string, string>> EmbossToolPhraseIndex = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in TorviNia.Core.Templates.EmbossToolParameterResolver.ResourcePhrases)
        {
            // Reverse index from text to key, skipping empty and placeholder values; the first key
            // ResourcePhrases yields wins a shared text.
            if (value.Length > 0 && !value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(value, key);
            }
        }

        return dict;
    });

    /// <summary>
    /// Regex index for texts with placeholders. Escape turns '{' into "\{" but leaves '}' alone, so
    /// after the backslash is removed again, "{n}" becomes a lazy named group "an". For example,
    /// "A{0}B" becomes ^A(?&lt;a0&gt;.*?)B$. Named groups keep the placeholder number, and .*?
    /// allows an empty argument, unlike the (.+?) groups in BagClipFragments. No match timeout is
    /// set.
    /// </summary>
    private static readonly Lazy<(Regex Pattern, string Key, int Placeholders)[]> EmbossToolPatternIndex = new(() =>
        TorviNia.Core.Templates.EmbossToolParameterResolver.ResourcePhrases
            .Where(p => p.Value.Contains('{', StringComparison.Ordinal))
            .Select(p => (Value: p.Value, Key: p.Key, Placeholders: TorviNia.Core.Templates.EmbossToolParameterResolver.PlaceholderCount(p.Value)))
            .Where(p => p.Placeholders > 0 && Regex.Replace(p.Value, @"\{\d+\}", "").Length >= 2)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (
                Pattern: new Regex(
                    "^" + Regex.Replace(Regex.Escape(p.Value).Replace(@"\{", "{"), @"\{(\d+)}", "(?<a$1>.*?)") + "$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant),
                p.Key,
                p.Placeholders))
            .ToArray());

    private static readonly Lazy<Dictionary<string, string>> EmbossToolPoseShortIndex = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in TorviNia.Core.Templates.EmbossToolParameterResolver.ResourcePhrases)
        {
            // Only pose phrases, which are keys beginning with the resource key for "pose.", that
            // contain a fullwidth '（' are used.
            if (key.StartsWith(TorviNia.Core.Templates.EmbossToolParameterResolver.ResourceKey("pose."), StringComparison.Ordinal) && value.Contains('（', StringComparison.Ordinal))
            {
                // The short form is the text before the first '（'; "Name（detail）" maps from
                // "Name". If '（' starts the text, the short form is empty and still gets added.
                // For a repeated short form, the first key wins.
                dict.TryAdd(value.Split('（')[0], key);
            }
        }

        return dict;
    });
    /// <summary>
    /// Case-insensitive keys, as in BookmarkOwnHanSets.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, HashSet<char>> EmbossToolOwnHanSets = new(StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), string> EmbossToolArgumentMemo = new();

    /// <summary>
    /// Distinct non-placeholder texts of at least two characters, longest first. Texts of equal
    /// length keep their first-seen order, because there is no tie-break.
    /// </summary>
    private static readonly Lazy<string[]> EmbossToolJoinedPrefixes = new(() =>
        TorviNia.Core.Templates.EmbossToolParameterResolver.ResourcePhrases.Values
            .Where(p => !p.Contains('{', StringComparison.Ordinal) && p.Length >= 2)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(p => p.Length)
            .ToArray());

    /// <summary>
    /// Emboss tool view ids; the same seven as BookmarkViewModes, except that "apart" and "use"
    /// replace "front" and "side".
    /// </summary>
    private static readonly IReadOnlyList<string> EmbossToolViewModes =
    [
        "whole",
        "apart",
        "use",
        "path",
        "trace",
        "section",
        "print",
    ];

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TorviNia.Core.Models.CadMeshData, StrongBox<bool>>
        FlowerFrogFrozenMeshGate = new();

    /// <summary>
    /// Computed eagerly during type initialization. It holds every summary key except "mfg", in
    /// SummaryKeys order.
    /// </summary>
    private static readonly string[] FlowerFrogOutputLineKeys =
        TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogStatus.SummaryKeys.Where(k => k != "mfg").ToArray();

    /// <summary>
    /// Cache of resolved argument text with a Custom flag per (Code, Key). The flag is a bool here,
    /// where the memos above store an int placeholder count.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), (string Text, bool Custom)> FlowerFrogArgumentCache = new();

    /// <summary>
    /// Maps each group heading text to a short group id. Lookup is ordinal, so a heading must match
    /// character for character, including fullwidth punctuation.
    /// </summary>
    private static readonly Dictionary<string, string> FlowerFrogConditionGroups = new(StringComparer.Ordinal)
    {
        ["几何身份"] = "geo",
        ["外形与孔位"] = "shape",
        ["盘体与定位圈"] = "plate",
        ["瓶口"] = "vase",
        ["花茎"] = "stem",
        ["瓶内障碍"] = "obst",
        ["打印条件"] = "print",
        ["落位条件"] = "seat",
        ["使用条件"] = "use",
    };

    private static readonly Lazy<Dictionary<string, string>> FlowerFrogFixedFragments = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in TorviNia.Core.Templates.FlowerFrogParameterResolver.Phrases)
        {
            // Only fragment keys without placeholders are used, mapping text to key; the first key
            // the resolver's Phrases yields keeps a shared text.
            if (IsFlowerFrogFragment(kv.Key) && !kv.Value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(kv.Value, kv.Key);
            }
        }

        return dict;
    });

    /// <summary>
    /// Regex cache keyed by ordinal string; it starts empty and is shared across editors.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> FlowerFrogPhrasePatterns = new(StringComparer.Ordinal);

    /// <summary>
    /// Fragment phrases that have placeholders and some literal text. Sorting uses length with
    /// single-digit placeholders removed, longest first, then ordinal key. A value made only of
    /// placeholders is dropped here.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> FlowerFrogSubPhrases = new(() =>
        TorviNia.Core.Templates.FlowerFrogParameterResolver.Phrases
            .Where(p => IsFlowerFrogFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal)
                && Regex.Replace(p.Value, @"\{\d\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// The complement of the sub-phrases: non-fragment phrases with any literal text, with or
    /// without placeholders, ordered the same way.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> FlowerFrogEmbeddedSentences = new(() =>
        TorviNia.Core.Templates.FlowerFrogParameterResolver.Phrases
            .Where(p => !IsFlowerFrogFragment(p.Key) && Regex.Replace(p.Value, @"\{\d\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// The "pair" phrase with its single-digit placeholders removed, leaving only the joining text;
    /// for example, "{0} / {1}" would yield " / ". It is read on first use.
    /// </summary>
    private static readonly Lazy<string> FlowerFrogPairSeparator = new(() =>
        Regex.Replace(TorviNia.Core.Templates.FlowerFrogParameterResolver.Phrases["pair"], @"\{\d\}", ""));

    private static readonly IReadOnlyList<string> HandStampSwitchFields = ["pol", "hl.on", "hst.mode", "b.on", "o.src", "i.src", "i.on", "t1.on", "t2.on"];

    private static readonly TorviNia.Geometry.Templates.CookieCutter.CookieCutterInnerTransform
        HandStamp2DIdentity = new(1d, 0d, 0d, 0d);

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TorviNia.Core.Models.CadMeshData, StrongBox<bool>>
        HandStampFrozenMeshGate = new();

    /// <summary>
    /// Region ids for the hand stamp panel, in a fixed order.
    /// </summary>
    private static readonly IReadOnlyList<string> HandStampRegions =
    [
        "shape", "pol", "art", "text", "border", "base", "handle", "joint", "paper", "proc", "obs",
    ];

    private static readonly Lazy<Dictionary<string, string>> HandStampPhraseIndex = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in TorviNia.Core.Templates.HandStampParameterResolver.ResourcePhrases)
        {
            if (value.Length > 0 && !value.Contains('{', StringComparison.Ordinal))
            {
                // Text-to-key reverse index for hand stamp phrases without placeholders; empty
                // texts are skipped.
                dict.TryAdd(value, key);
            }
        }

        return dict;
    });

    private static readonly IReadOnlyList<string> HandStampViewModes =
    [
        "whole",
        "split",
        "work",
        "back",
        "use",
        "imprint",
        "face",
        "section",
        "path",
        "print",
    ];

    /// <summary>
    /// Print slot lists per evaluation, held weakly by reference.
    /// </summary>
    private static readonly ConditionalWeakTable<TorviNia.Geometry.Templates.HandStamp.HandStampEvaluation, IReadOnlyList<TorviNia.Geometry.Templates.HandStamp.HandStampPrintSlot>>
        HandStampLayoutCache = new();
    /// <summary>
    /// Steps from 0 to 100 in even 20-point increments; the other step lists in this class are not
    /// evenly spaced.
    /// </summary>
    private static readonly IReadOnlyList<int> HeadphoneStandInstallSteps = [0, 20, 40, 60, 80, 100];

    /// <summary>
    /// Same shape as FlowerFrogArgumentCache, kept separate per template.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), (string Text, bool Custom)> HolidayPendantArgumentCache = new();

    /// <summary>
    /// Heading text to group id for the pendant; ordinal lookup.
    /// </summary>
    private static readonly Dictionary<string, string> HolidayPendantConditionGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["几何身份"] = "geo",
        ["结构"] = "struct",
        ["内容"] = "content",
        ["安装孔"] = "hole",
        ["连接桥"] = "bridge",
        ["绳参考"] = "rope",
        ["打印条件"] = "print",
        ["穿绳条件"] = "assembly",
        ["使用条件"] = "use",
    };

    private static readonly Lazy<Dictionary<string, string>> HolidayPendantFixedFragments = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in TorviNia.Core.Templates.HolidayPendantParameterResolver.Phrases)
        {
            if (IsHolidayPendantFragment(kv.Key) && !kv.Value.Contains('{', StringComparison.Ordinal))
            {
                // Fixed fragments use the same rule as FlowerFrogFixedFragments.
                dict.TryAdd(kv.Value, kv.Key);
            }
        }

        return dict;
    });

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> HolidayPendantPhrasePatterns = new(StringComparer.Ordinal);

    /// <summary>
    /// Unlike the FlowerFrog version, placeholders with any number of digits are removed before the
    /// length check and sort.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> HolidayPendantSubPhrases = new(() =>
        TorviNia.Core.Templates.HolidayPendantParameterResolver.Phrases
            .Where(p => IsHolidayPendantFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal)
                && Regex.Replace(p.Value, @"\{\d+\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    private static readonly Lazy<(string Key, string Value)[]> HolidayPendantEmbeddedSentences = new(() =>
        TorviNia.Core.Templates.HolidayPendantParameterResolver.Phrases
            .Where(p => !IsHolidayPendantFragment(p.Key) && Regex.Replace(p.Value, @"\{\d+\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// Matches one character in U+4E00 to U+9FFF; CultureInvariant has no effect on this range.
    /// </summary>
    private static readonly Regex HolidayPendantHan = new("[一-鿿]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches one character in U+3040 to U+30FF, the Hiragana and Katakana blocks.
    /// </summary>
    private static readonly Regex HolidayPendantKana = new("[぀-ヿ]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Heading text to group id for the knob pull; eleven groups.
    /// </summary>
    private static readonly Dictionary<string, string> KnobPullConditionGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["本体几何"] = "geo",
        ["款式与入口"] = "style",
        ["五金采用与来源"] = "hw",
        ["螺钉"] = "screw",
        ["有效牙段"] = "thread",
        ["螺母"] = "nut",
        ["垫圈"] = "washer",
        ["板材采用与来源"] = "board",
        ["板厚"] = "thick",
        ["原孔"] = "hole",
        ["使用条件"] = "use",
    };

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> KnobPullPhrasePatterns = new(StringComparer.Ordinal);

    /// <summary>
    /// Unlike the FlowerFrog and HolidayPendant versions, this list does not drop values made only
    /// of placeholders. Such a value sorts last with length 0, and its pattern would place no
    /// literal text.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> KnobPullSubPhrases = new(() =>
        TorviNia.Core.Templates.KnobPullParameterResolver.Phrases
            .Where(p => IsKnobPullFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal))
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// Regex cache for the lidded template; it starts empty and uses ordinal keys.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Text.RegularExpressions.Regex> LiddedPhrases =
        new(StringComparer.Ordinal);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> LightHookPhrasePatterns = new(StringComparer.Ordinal);

    /// <summary>
    /// Same selection as KnobPullSubPhrases, but driven by IsLightHookFragment.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> LightHookSubPhrases = new(() =>
        TorviNia.Core.Templates.LightHookParameterResolver.Phrases
            .Where(p => IsLightHookFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal))
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// The same five ids as ShimWedgeViewModes, in the same order.
    /// </summary>
    private static readonly IReadOnlyList<string> LightHookViewModes =
    [
        "use",
        "section",
        "path",
        "bare",
        "print",
    ];

    /// <summary>
    /// Layout per template instance, held weakly by reference identity.
    /// </summary>
    private static readonly ConditionalWeakTable<TorviNia.Core.Templates.CadTemplateInstance, TorviNia.Geometry.Templates.NameplateLayout>
        NameplateLayouts = new();

    /// <summary>
    /// A fixed width and height pair, (56, 50).
    /// </summary>
    private static readonly (double Width, double Height) NameplateHeartSize = (56, 50);

    private static readonly TorviNia.Geometry.Templates.CookieCutter.CookieCutterInnerTransform
        NapkinRing2DIdentity = new(1d, 0d, 0d, 0d);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ViewportDimensionGroupOption[]>
        NapkinRingGroupCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-mesh flag table, of the same shape as the other frozen-mesh gates.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TorviNia.Core.Models.CadMeshData, StrongBox<bool>>
        NapkinRingFrozenMeshGate = new();

    /// <summary>
    /// 资源词条表：资源键 → 简体中文词条。
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> NapkinRingPhraseTable = new(() =>
    {
        // Ordinal sorted table. As with BookmarkPhraseTable, no .head or .dash pass follows.
        var dict = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in TorviNia.Core.Templates.NapkinRingParameterResolver.ResourcePhrases)
        {
            dict[key] = value;
        }

        foreach (var (code, template) in TorviNia.Geometry.Templates.NapkinRing.NapkinRingStatusText.Phrases
                     .Concat(TorviNia.Geometry.Templates.NapkinRing.NapkinRingRelationText.Phrases))
        {
            dict.TryAdd(TorviNia.Core.Templates.NapkinRingParameterResolver.ResourceKey(code), template);
        }

        // Twelve mesh-invalid codes are listed by hand. Each is stored as "meshInvalid." plus the
        // code, with its text taken from NapkinRingModel.Phrase.
        foreach (var code in new[] { "touch", "self", "cross", "triangulate", "open", "nonManifold", "duplicate", "winding", "degenerate", "volume", "export", "more" })
        {
            dict.TryAdd(TorviNia.Core.Templates.NapkinRingParameterResolver.ResourceKey("meshInvalid." + code),
                TorviNia.Geometry.Templates.NapkinRing.NapkinRingModel.Phrase("meshInvalid." + code));
        }

        // Five layer keys, whose text comes from NapkinRingSolid.Phrase.
        foreach (var key in new[] { "layer.ring", "layer.plaque", "layer.cavity", "layer.relief", "layer.span" })
        {
            dict.TryAdd(TorviNia.Core.Templates.NapkinRingParameterResolver.ResourceKey(key),
                TorviNia.Geometry.Templates.NapkinRing.NapkinRingSolid.Phrase(key));
        }

        dict.TryAdd(TorviNia.Core.Templates.NapkinRingParameterResolver.ResourceKey("part.glyph"),
            TorviNia.Geometry.Templates.NapkinRing.NapkinRingContent.Phrase("part.glyph"));
        return dict;
    });

    /// <summary>
    /// 译文 → 资源键。带占位的词条没有反向条目——参数里它会是一段已经替值填进去的句子。
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> NapkinRingPhraseIndex = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        // The ordinally smaller key wins a shared text, because the source table is sorted.
        foreach (var (key, value) in NapkinRingPhraseTable.Value)
        {
            if (value.Length > 0 && !value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(value, key);
            }
        }

        return dict;
    });

    /// <summary>
    /// 带占位的词条倒过来认：{n} 处接受任意文字，按去掉占位后的骨架从长到短排。
    /// </summary>
    private static readonly Lazy<(Regex Pattern, string Key, int Placeholders)[]> NapkinRingPatternIndex = new(() =>
        NapkinRingPhraseTable.Value
            .Where(p => p.Value.Contains('{', StringComparison.Ordinal))
            .Select(p => (Value: p.Value, Key: p.Key, Placeholders: TorviNia.Core.Templates.NapkinRingParameterResolver.PlaceholderCount(p.Value)))
            .Where(p => p.Placeholders > 0 && Regex.Replace(p.Value, @"\{\d+\}", "").Length >= 2)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (
                Pattern: new Regex(
                    "^" + Regex.Replace(Regex.Escape(p.Value).Replace(@"\{", "{"), @"\{(\d+)}", "(?<a$1>.*?)") + "$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant),
                p.Key,
                p.Placeholders))
            .ToArray());

    /// <summary>
    /// Case-insensitive keys, as in BookmarkOwnHanSets.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, HashSet<char>> NapkinRingOwnHanSets = new(StringComparer.OrdinalIgnoreCase);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), string> NapkinRingArgumentMemo = new();

    /// <summary>
    /// 只用长度≥2 的无占位词条，从长到短。
    /// </summary>
    private static readonly Lazy<string[]> NapkinRingJoinedPrefixes = new(() =>
        NapkinRingPhraseTable.Value.Values
            .Where(p => !p.Contains('{', StringComparison.Ordinal) && p.Length >= 2)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(p => p.Length)
            .ToArray());

    /// <summary>
    /// Napkin ring view ids; "thread" and "layout" appear in no other ViewModes list here.
    /// </summary>
    private static readonly IReadOnlyList<string> NapkinRingViewModes =
    [
        "whole",
        "use",
        "thread",
        "layout",
        "section",
        "print",
    ];

    /// <summary>
    /// The first two ids of BookmarkLayoutViews only.
    /// </summary>
    private static readonly IReadOnlyList<string> NapkinRingLayoutViews =
    [
        "lay",
        "src",
    ];

    private static readonly ConditionalWeakTable<TorviNia.Geometry.Templates.NapkinRing.NapkinRingEvaluation, StrongBox<TorviNia.Geometry.Templates.NapkinRing.NapkinRingPrintSlot>>
        NapkinRingLayoutCache = new();

    /// <summary>
    /// Maps display text back to resource keys by exact ordinal match. Any change in wording or
    /// punctuation in the source text, such as a different ellipsis character, makes the lookup
    /// miss.
    /// </summary>
    private static readonly Dictionary<string, string> OperationsParameterTextKeys =
        new(StringComparer.Ordinal)
        {
            ["模型参数"] = "Design.AiCad.Parameters.Title",
            ["修改参数后联网更新模型，保存后可继续编辑。"] = "Design.AiCad.Parameters.Description",
            ["应用全部参数并更新模型"] = "Design.AiCad.Parameters.ApplyAll",
            ["比例，无量纲"] = "Design.AiCad.Parameters.UnitRatio",
            ["源参数"] = "Design.AiCad.Parameters.SourceValue",
            ["更新模型"] = "Design.AiCad.Parameters.Update",
            ["返回模型"] = "Design.AiCad.Parameters.Close",
            ["可同时修改多个参数，统一更新成功只扣 1 次参数修改；失败不扣，不占每日新建次数。离开页面后云端任务继续，原工程在重建成功前保持不变。"] = "Design.AiCad.Parameters.Notice",
            ["说明值，尚未绑定实际构造；请先用自然语言建立联动。"] = "Design.AiCad.Parameters.ReadOnlyReason",
            ["参数没有变化，无需重建，也不会扣次。"] = "Design.AiCad.Parameters.Status.Unchanged",
            ["本模型参数修改剩余：暂时无法获取"] = "Design.AiCad.Parameters.Quota.Unavailable",
            ["本模型参数修改剩余：读取中…"] = "Design.AiCad.Parameters.Quota.Loading",
            ["本模型参数修改剩余：暂时无法获取，请联网重试。"] = "Design.AiCad.Parameters.Quota.Retry",
            ["本模型参数修改剩余：暂时无法获取，请联网刷新。"] = "Design.AiCad.Parameters.Quota.Refresh",
            ["暂时无法读取剩余额度，请联网刷新；以服务器核验结果为准。"] = "Design.AiCad.Parameters.Quota.ReadFailed",
            ["登录后查看剩余额度。"] = "Design.AiCad.Parameters.Quota.SignIn",
            ["当前服务不可用，可查看已保存模型和参数。"] = "Design.AiCad.Parameters.Status.ServiceUnavailable",
            ["正在更新模型…"] = "Design.AiCad.Parameters.Status.Updating",
            ["实际模型已更新，可撤销；返回模型检查后保存工程。"] = "Design.AiCad.Parameters.Status.Updated",
            ["等待已中断，原工程已保留。返回后继续核对原请求。"] = "Design.AiCad.Parameters.Status.Interrupted",
            ["本次数值变化没有改变实际几何，原工程已保留，参数已恢复。可调整数值或主动用AI修改源码。"] = "Design.AiCad.Parameters.Status.NoGeometryEffect",
            ["本次参数导致构造未完成，原工程已保留，参数已恢复。"] = "Design.AiCad.Parameters.Status.BuildIncomplete",
            ["这个工程已有更新版本。请打开更新后的工程再修改；当前工程未被覆盖，本次修改结果已保留。"] = "Design.AiCad.Parameters.Status.HeadConflict",
            ["数据校验未通过，未应用修改，原工程已保留。"] = "Design.AiCad.Parameters.Status.InvalidData",
            ["暂时无法更新模型，未应用修改，原工程已保留。请核对输入并联网后重试。"] = "Design.AiCad.Parameters.Status.Failed",
        };

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TorviNia.Core.Models.CadMeshData, StrongBox<bool>>
        PatternCoasterFrozenMeshGate = new();

    /// <summary>
    /// A fixed list of five keys, whereas FlowerFrogOutputLineKeys and PictureFrameOutputLineKeys
    /// are derived from SummaryKeys.
    /// </summary>
    private static readonly string[] PatternCoasterOutputLineKeys = ["geom", "struct", "fit", "sup", "path"];

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), (string Text, bool Custom)> PatternCoasterArgumentCache = new();

    /// <summary>
    /// Heading text to group id for the coaster; ordinal lookup.
    /// </summary>
    private static readonly Dictionary<string, string> PatternCoasterConditionGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["几何身份"] = "geo",
        ["结构"] = "struct",
        ["图案"] = "pattern",
        ["杯底参考"] = "cup",
        ["合力投影"] = "load",
        ["过程"] = "process",
        ["打印条件"] = "print",
        ["放置条件"] = "assembly",
        ["使用条件"] = "use",
    };

    private static readonly Lazy<Dictionary<string, string>> PatternCoasterFixedFragments = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in TorviNia.Core.Templates.PatternCoasterParameterResolver.Phrases)
        {
            // Same rule as the other fixed-fragment indexes: fragment keys only, no placeholders,
            // and the first key wins.
            if (IsPatternCoasterFragment(kv.Key) && !kv.Value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(kv.Value, kv.Key);
            }
        }

        return dict;
    });

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> PatternCoasterPhrasePatterns = new(StringComparer.Ordinal);

    private static readonly Lazy<(string Key, string Value)[]> PatternCoasterSubPhrases = new(() =>
        TorviNia.Core.Templates.PatternCoasterParameterResolver.Phrases
            .Where(p => IsPatternCoasterFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal)
                && Regex.Replace(p.Value, @"\{\d+\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    private static readonly Lazy<(string Key, string Value)[]> PatternCoasterEmbeddedSentences = new(() =>
        TorviNia.Core.Templates.PatternCoasterParameterResolver.Phrases
            .Where(p => !IsPatternCoasterFragment(p.Key) && Regex.Replace(p.Value, @"\{\d+\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// The "pair" phrase with placeholders of any digit count removed; FlowerFrogPairSeparator
    /// removes only single digits.
    /// </summary>
    private static readonly Lazy<string> PatternCoasterPairSeparator = new(() =>
        Regex.Replace(TorviNia.Core.Templates.PatternCoasterParameterResolver.Phrases["pair"], @"\{\d+\}", ""));

    /// <summary>
    /// Accepts two or more ids joined by the enumeration comma "、". Each id is A, B or T, then
    /// exactly one digit, optionally followed by a space and a run of digits and dots. "A1 0.4、T2"
    /// matches, while "A1" alone and "A12、B3" do not. [0-9.]+ also accepts a run of dots alone.
    /// </summary>
    private static readonly Regex PenIdList = new(
        @"^[ABT]\d( [0-9.]+)?(" + Regex.Escape("、") + @"[ABT]\d( [0-9.]+)?)+$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Regex cache for pen phrases; ordinal keys, shared across editors.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> PenPhrases =
        new(StringComparer.Ordinal);

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TorviNia.Core.Models.CadMeshData, StrongBox<bool>>
        PhotoPlaqueFrozenMeshGate = new();

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), (string Text, bool Custom)> PhotoPlaqueArgumentCache = new();

    /// <summary>
    /// Heading text to group id; eleven groups, and "use" is reached from the image and light
    /// heading.
    /// </summary>
    private static readonly Dictionary<string, string> PhotoPlaqueConditionGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["几何身份"] = "geo",
        ["图片"] = "image",
        ["映射"] = "map",
        ["安装结构"] = "mount",
        ["安装接口"] = "iface",
        ["参考"] = "ref",
        ["合力投影"] = "load",
        ["过程"] = "process",
        ["打印条件"] = "print",
        ["装配条件"] = "assembly",
        ["图像／透光条件"] = "use",
    };

    private static readonly Lazy<Dictionary<string, string>> PhotoPlaqueFixedFragments = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Phrases)
        {
            if (IsPhotoPlaqueFragment(kv.Key) && !kv.Value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(kv.Value, kv.Key);
            }
        }

        return dict;
    });

    /// <summary>
    /// Fragment phrases with placeholders and some literal text, ordered longest first.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> PhotoPlaqueSubPhrases = new(() =>
        TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Phrases
            .Where(p => IsPhotoPlaqueFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal)
                && Regex.Replace(p.Value, @"\{\d+\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    private static readonly Lazy<(string Key, string Value)[]> PhotoPlaqueEmbeddedSentences = new(() =>
        TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Phrases
            .Where(p => !IsPhotoPlaqueFragment(p.Key) && Regex.Replace(p.Value, @"\{\d+\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// The same ranges as HolidayPendantHan and HolidayPendantKana, but as separate instances.
    /// </summary>
    private static readonly Regex PhotoPlaqueHan = new("[一-鿿]", RegexOptions.CultureInvariant);

    private static readonly Regex PhotoPlaqueKana = new("[぀-ヿ]", RegexOptions.CultureInvariant);

    /// <summary>
    /// The "pair" text with its placeholders removed, computed on first use.
    /// </summary>
    private static readonly Lazy<string> PhotoPlaquePairSeparator = new(() =>
        Regex.Replace(TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Phrases["pair"], @"\{\d+\}", ""));

    private static readonly ConditionalWeakTable<TorviNia.Core.Models.CadMeshData, StrongBox<bool>>
        PictureFrameFrozenMeshGate = new();

    /// <summary>
    /// Eager, like FlowerFrogOutputLineKeys: all summary keys except "mfg".
    /// </summary>
    private static readonly string[] PictureFrameOutputLineKeys =
        TorviNia.Geometry.Templates.PictureFrame.PictureFrameStatus.SummaryKeys.Where(k => k != "mfg").ToArray();

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), (string Text, bool Custom)> PictureFrameArgumentCache = new();

    /// <summary>
    /// Heading text to group id for the picture frame.
    /// </summary>
    private static readonly Dictionary<string, string> PictureFrameConditionGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["几何身份"] = "geo",
        ["结构"] = "struct",
        ["设计照片"] = "photo",
        ["照片实测"] = "pm",
        ["保护片"] = "sv",
        ["紧固件"] = "hw",
        ["桌面"] = "desk",
        ["墙面"] = "wall",
        ["打印条件"] = "print",
        ["装配条件"] = "assembly",
        ["使用条件"] = "use",
    };

    private static readonly Lazy<Dictionary<string, string>> PictureFrameFixedFragments = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in TorviNia.Core.Templates.PictureFrameParameterResolver.Phrases)
        {
            if (IsPictureFrameFragment(kv.Key) && !kv.Value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(kv.Value, kv.Key);
            }
        }

        return dict;
    });

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> PictureFramePhrasePatterns = new(StringComparer.Ordinal);

    /// <summary>
    /// Same selection as PhotoPlaqueSubPhrases, for picture frame fragments.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> PictureFrameSubPhrases = new(() =>
        TorviNia.Core.Templates.PictureFrameParameterResolver.Phrases
            .Where(p => IsPictureFrameFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal)
                && Regex.Replace(p.Value, @"\{\d+\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    private static readonly Lazy<(string Key, string Value)[]> PictureFrameEmbeddedSentences = new(() =>
        TorviNia.Core.Templates.PictureFrameParameterResolver.Phrases
            .Where(p => !IsPictureFrameFragment(p.Key) && Regex.Replace(p.Value, @"\{\d+\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    private static readonly Lazy<string> PictureFramePairSeparator = new(() =>
        Regex.Replace(TorviNia.Core.Templates.PictureFrameParameterResolver.Phrases["pair"], @"\{\d+\}", ""));

    private static readonly ConditionalWeakTable<TorviNia.Core.Models.CadMeshData, StrongBox<bool>>
        PlantClipFrozenMeshGate = new();

    /// <summary>
    /// Twelve heading-to-id entries for the plant clip.
    /// </summary>
    private static readonly Dictionary<string, string> PlantClipConditionGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["几何身份"] = "geo",
        ["款式与尺寸"] = "style",
        ["腔体与闭合界面"] = "cavity",
        ["夹体"] = "body",
        ["孔槽"] = "slot",
        ["植物茎"] = "plant",
        ["支杆"] = "stake",
        ["绑带"] = "strap",
        ["占位"] = "obst",
        ["打印条件"] = "print",
        ["安装条件"] = "mount",
        ["使用条件"] = "use",
    };

    private static readonly Lazy<Dictionary<string, string>> PlantClipFixedFragments = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in TorviNia.Core.Templates.PlantClipParameterResolver.Phrases)
        {
            if (IsPlantClipFragment(kv.Key) && !kv.Value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(kv.Value, kv.Key);
            }
        }

        return dict;
    });

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> PlantClipPhrasePatterns = new(StringComparer.Ordinal);

    /// <summary>
    /// Sorted by length with single-digit placeholders removed, like FlowerFrogSubPhrases.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> PlantClipSubPhrases = new(() =>
        TorviNia.Core.Templates.PlantClipParameterResolver.Phrases
            .Where(p => IsPlantClipFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal)
                && Regex.Replace(p.Value, @"\{\d\}", "").Length > 0)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// Han character test over U+4E00 to U+9FFF.
    /// </summary>
    private static readonly Regex PlantClipHan = new("[一-鿿]", RegexOptions.CultureInvariant);

    private static readonly ConditionalWeakTable<TorviNia.Core.Models.CadMeshData, StrongBox<bool>>
        PlanterFrozenMeshGate = new();

    /// <summary>
    /// Heading text to group id for the planter; twelve groups.
    /// </summary>
    private static readonly Dictionary<string, string> PlanterConditionGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["几何身份"] = "geo",
        ["款式与尺寸"] = "style",
        ["花盆尺寸"] = "pot",
        ["支脚与放置基准"] = "foot",
        ["孔与通道"] = "hole",
        ["底托"] = "tray",
        ["配合"] = "fit",
        ["水位"] = "water",
        ["目标花盆"] = "ref",
        ["打印条件"] = "print",
        ["配合条件"] = "assembly",
        ["使用条件"] = "use",
    };

    /// <summary>
    /// Keeps placeholder-only values, which sort last with length 0.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> PlanterSubPhrases = new(() =>
        TorviNia.Core.Templates.PlanterParameterResolver.Phrases
            .Where(p => IsPlanterFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal))
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// Heading text to group id for the plant label.
    /// </summary>
    private static readonly Dictionary<string, string> PlantLabelConditionGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["几何身份"] = "geo",
        ["款式与尺寸"] = "style",
        ["插杆"] = "stem",
        ["插片与配合"] = "fit",
        ["文字与字体"] = "text",
        ["使用环境"] = "env",
        ["换片环境"] = "insert",
        ["打印条件"] = "print",
        ["装配条件"] = "assembly",
        ["使用条件"] = "use",
    };

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> PlantLabelPhrasePatterns = new(StringComparer.Ordinal);

    /// <summary>
    /// Keeps placeholder-only values, as KnobPullSubPhrases does.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> PlantLabelSubPhrases = new(() =>
        TorviNia.Core.Templates.PlantLabelParameterResolver.Phrases
            .Where(p => IsPlantLabelFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal))
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// Plant label view ids; "soil" appears only here.
    /// </summary>
    private static readonly IReadOnlyList<string> PlantLabelViewModes =
    [
        "soil",
        "explode",
        "section",
        "path",
        "bare",
        "print",
    ];

    /// <summary>
    /// Heading text to group id for the shim wedge.
    /// </summary>
    private static readonly Dictionary<string, string> ShimWedgeConditionGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["几何身份"] = "geo",
        ["款式与形状"] = "style",
        ["高度与坡度"] = "height",
        ["边缘"] = "edge",
        ["防滑槽"] = "groove",
        ["支承参考"] = "foot",
        ["地面"] = "ground",
        ["安装与障碍"] = "path",
        ["打印条件"] = "print",
        ["使用条件"] = "use",
    };

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> ShimWedgePhrasePatterns = new(StringComparer.Ordinal);

    /// <summary>
    /// Reads ShimWedgeAllPhrases on first use instead of a resolver's Phrases, and keeps
    /// placeholder-only values.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> ShimWedgeSubPhrases = new(() =>
        ShimWedgeAllPhrases
            .Where(p => IsShimWedgeFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal))
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    private static readonly Regex ShimWedgeHan = new(@"[\u4e00-\u9fff]", RegexOptions.CultureInvariant);

    private static readonly IReadOnlyList<string> ShimWedgeViewModes =
    [
        "use",
        "section",
        "path",
        "bare",
        "print",
    ];

    /// <summary>
    /// Regex cache for the soap dish; ordinal keys.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> SoapDishPhrasePatterns = new(StringComparer.Ordinal);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DoorSignCover> SplitCollarCardCovers =
        new(StringComparer.Ordinal);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ViewportDimensionGroupOption[]> SplitCollarGroupCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Three section ids in fixed order.
    /// </summary>
    private static readonly IReadOnlyList<string> SplitCollarSectionIds = ["axis", "body", "lug"];

    /// <summary>
    /// 资源词条表：中文词条，加上几何文本与会话文本的原文；带"："或"——"的词条另把前段登记成
    /// .head / .dash 词条。
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> SplitCollarPhraseTable = new(() =>
    {
        // Same three stages as BushingPhraseTable: resource phrases by indexer, then geometry text
        // and session text by TryAdd.
        var dict = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in TorviNia.Core.Templates.SplitCollarParameterResolver.ResourcePhrases)
        {
            dict[key] = value;
        }

        foreach (var (code, template) in TorviNia.Geometry.Templates.SplitCollar.SplitCollarGeometryText.Phrases)
        {
            dict.TryAdd(TorviNia.Core.Templates.SplitCollarParameterResolver.ResourceKey(code), template);
        }

        // Session phrases come last, so geometry text wins on a shared code.
        foreach (var (code, template) in Brinelor.Desktop.Cad.SplitCollarSessionText.Phrases)
        {
            dict.TryAdd(TorviNia.Core.Templates.SplitCollarParameterResolver.ResourceKey(code), template);
        }

        // Prefix pass identical to BearingHousingPhraseTable: a CJK ideograph is required, and
        // each prefix text is registered once.
        var head = new HashSet<string>(dict.Values, StringComparer.Ordinal);
        foreach (var (codeKey, template) in dict.ToArray())
        {
            foreach (var (splitter, suffix) in new[] { ("：", ".head"), ("——", ".dash") })
            {
                var cut = template.IndexOf(splitter, StringComparison.Ordinal);
                if (cut <= 0)
                {
                    continue;
                }

                var part = template[..cut];
                if (Regex.IsMatch(Regex.Replace(part, @"\{\d+\}", ""), "[一-鿿]") && head.Add(part))
                {
                    dict.TryAdd(codeKey + suffix, part);
                }
            }
        }

        return dict;
    });

    private static readonly Lazy<Dictionary<string, string>> SplitCollarPhraseIndex = new(() =>
    {
        // Text-to-key index over the sorted table; the smaller key wins a duplicate text.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in SplitCollarPhraseTable.Value)
        {
            if (value.Length > 0 && !value.Contains('{', StringComparison.Ordinal))
            {
                dict.TryAdd(value, key);
            }
        }

        return dict;
    });

    /// <summary>
    /// (text, key) pairs for fullwidth-bracketed texts of at least three characters, longest first,
    /// as in BushingBracketSuffixes.
    /// </summary>
    private static readonly Lazy<(string Zh, string Key)[]> SplitCollarBracketSuffixes = new(() =>
        SplitCollarPhraseIndex.Value
            .Where(p => p.Key.Length >= 3 && p.Key[0] == '（' && p.Key[^1] == '）')
            .Select(p => (p.Key, p.Value))
            .OrderByDescending(p => p.Item1.Length)
            .ToArray());

    /// <summary>
    /// recgroup.* / recshort.* / recsub.* / role.* 的无占位词条（.sub 结尾的除外）与各层名，
    /// 按长度从长到短排成前缀表。解析函数是延迟的：只有命中时才去解析资源。
    /// </summary>
    private static readonly Lazy<(string Pattern, Func<string> Resolve)[]> SplitCollarSpacePrefixes = new(() =>
    {
        var prefixes = new List<(string, Func<string>)>();
        foreach (var (key, value) in SplitCollarPhraseTable.Value)
        {
            // Compared with BushingSpacePrefixes, "role." is added as a prefix and keys ending in
            // ".sub" are excluded.
            if (value.Length == 0 || value.Contains('{', StringComparison.Ordinal)
                || !new[] { "recgroup.", "recshort.", "recsub.", "role." }.Any(p => key.StartsWith("TemplateUi.SplitCollar." + p, StringComparison.Ordinal))
                || key.EndsWith(".sub", StringComparison.Ordinal))
            {
                continue;
            }

            // Each closure holds its own key and value, and resolution waits until Resolve is
            // called.
            prefixes.Add((value, () => SplitCollarResolve(key, value)));
        }

        foreach (var layer in TorviNia.Geometry.Templates.SplitCollar.SplitCollarStatus.Layers)
        {
            var id = TorviNia.Geometry.Templates.SplitCollar.SplitCollarStatusBuilder.StripLayerPrefix(
                TorviNia.Geometry.Templates.SplitCollar.SplitCollarStatusBuilder.LayerName(layer));
            // The match text and the resolved text both strip the layer prefix, but only the
            // resolved text goes through SplitCollarArgumentText first.
            prefixes.Add((id, () => TorviNia.Geometry.Templates.SplitCollar.SplitCollarStatusBuilder.StripLayerPrefix(
                SplitCollarArgumentText(TorviNia.Geometry.Templates.SplitCollar.SplitCollarStatusBuilder.LayerName(layer)))));
        }

        // Phrases were added first, so they win a shared text; the list is longest first with an
        // ordinal tie-break.
        return prefixes.DistinctBy(p => p.Item1, StringComparer.Ordinal)
            .OrderByDescending(p => p.Item1.Length)
            .ThenBy(p => p.Item1, StringComparer.Ordinal)
            .ToArray();
    });

    /// <summary>
    /// Same construction as BearingHousingPatternIndex: literals at even split positions, indexes
    /// at odd ones, and the longest literal stored as Skeleton.
    /// </summary>
    private static readonly Lazy<(string[] Literals, int[] Indexes, string Key, int Placeholders, string Skeleton)[]> SplitCollarPatternIndex =
        new(() => SplitCollarPhraseTable.Value
            .Where(p => p.Value.Contains('{', StringComparison.Ordinal))
            .Select(p => (Value: p.Value, Key: p.Key, Skeleton: Regex.Replace(p.Value, @"\{\d+\}", "")))
            .Where(p => TorviNia.Core.Templates.SplitCollarParameterResolver.PlaceholderCount(p.Value) > 0 && (p.Skeleton.Length >= 2 || p.Skeleton == "："))
            .OrderByDescending(p => p.Skeleton.Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p =>
            {
                var parts = Regex.Split(p.Value, @"\{(\d+)\}");
                var literals = parts.Where((_, i) => i % 2 == 0).ToArray();
                var indexes = parts.Where((_, i) => i % 2 == 1)
                    .Select(x => int.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                return (literals, indexes, p.Key, TorviNia.Core.Templates.SplitCollarParameterResolver.PlaceholderCount(p.Value),
                    literals.OrderByDescending(l => l.Length).First());
            })
            .ToArray());

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), (string Text, int Placeholders)> SplitCollarArgumentMemo = new();

    private static readonly IReadOnlyList<string> SplitCollarViewModes =
    [
        "whole",
        "apart",
        "path",
        "section",
        "print"
    ];

    /// <summary>
    /// Print slot lists per evaluation, held weakly by reference.
    /// </summary>
    private static readonly ConditionalWeakTable<TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluation, IReadOnlyList<SplitCollarPrintSlot>>
        SplitCollarPrintCache = new();

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> SpongeRackPhrasePatterns = new(StringComparer.Ordinal);

    /// <summary>
    /// Path steps from 0 to 100, unevenly spaced.
    /// </summary>
    private static readonly IReadOnlyList<int> SpongeRackPathSteps = [0, 10, 30, 50, 75, 100];

    /// <summary>
    /// Install steps from 0 to 100 in five values.
    /// </summary>
    private static readonly IReadOnlyList<int> SpongeRackInstallSteps = [0, 20, 40, 70, 100];

    private static readonly TorviNia.Geometry.Templates.CookieCutter.CookieCutterInnerTransform
        Stencil2DIdentity = new(1d, 0d, 0d, 0d);

    /// <summary>
    /// Stencil region ids in fixed order.
    /// </summary>
    private static readonly IReadOnlyList<string> StencilRegions =
    [
        "plate", "shape", "art", "text", "island", "bridge", "hole", "pen", "path",
    ];

    private static readonly Lazy<Dictionary<string, string>> StencilPhraseIndex = new(() =>
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in TorviNia.Core.Templates.StencilParameterResolver.ResourcePhrases)
        {
            if (value.Length > 0 && !value.Contains('{', StringComparison.Ordinal))
            {
                // Text-to-key index for stencil phrases without placeholders; empty texts are
                // skipped, and the first key yielded wins.
                dict.TryAdd(value, key);
            }
        }

        return dict;
    });

    /// <summary>
    /// Same regex construction as EmbossToolPatternIndex, but with no ordinal key tie-break.
    /// Patterns whose skeletons are the same length keep ResourcePhrases order, because
    /// OrderByDescending is stable.
    /// </summary>
    private static readonly Lazy<(Regex Pattern, string Key, int Placeholders)[]> StencilPatternIndex = new(() =>
        TorviNia.Core.Templates.StencilParameterResolver.ResourcePhrases
            .Where(p => p.Value.Contains('{', StringComparison.Ordinal))
            .Select(p => (Value: p.Value, Key: p.Key, Placeholders: TorviNia.Core.Templates.StencilParameterResolver.PlaceholderCount(p.Value)))
            .Where(p => p.Placeholders > 0 && Regex.Replace(p.Value, @"\{\d+\}", "").Length >= 2)
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d+\}", "").Length)
            .Select(p => (
                Pattern: new Regex(
                    "^" + Regex.Replace(Regex.Escape(p.Value).Replace(@"\{", "{"), @"\{(\d+)}", "(?<a$1>.*?)") + "$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant),
                p.Key,
                p.Placeholders))
            .ToArray());

    /// <summary>
    /// Memo of plain argument text per (Code, Key).
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Code, string Key), string> StencilArgumentMemo = new();

    /// <summary>
    /// Distinct texts of at least two characters without placeholders, longest first; equal lengths
    /// keep their first-seen order.
    /// </summary>
    private static readonly Lazy<string[]> StencilJoinedPrefixes = new(() =>
        TorviNia.Core.Templates.StencilParameterResolver.ResourcePhrases.Values
            .Where(p => !p.Contains('{', StringComparison.Ordinal) && p.Length >= 2)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(p => p.Length)
            .ToArray());

    private static readonly IReadOnlyList<string> StencilViewModes =
    [
        "whole",
        "bottom",
        "use",
        "path",
        "draw",
        "section",
        "print",
    ];

    /// <summary>
    /// A separate array with the same contents as TrayDormantFamilies.
    /// </summary>
    private static readonly string[] CommonDormantFamilies =
    [
        "Arial", "Helvetica Neue", "Helvetica", "PingFang SC", "Hiragino Sans GB", "Songti SC",
        "STHeiti", "Microsoft YaHei", "Segoe UI",
    ];

    /// <summary>
    /// Fragment key prefixes for the toothbrush rack, each ending in a dot and matched ordinally.
    /// </summary>
    private static readonly string[] ToothbrushRackFragmentPrefixes =
    {
        "field.",
        "fix.",
        "brush.",
        "seg.",
        "part.",
        "mv.",
        "ob.",
        "env.",
        "pair.",
        "head.",
        "drip.",
        "pull.",
        "clean."
    };

    /// <summary>
    /// Built exactly like BagClipFragments. Values with placeholders become anchored regexes with
    /// one (.+?) group per placeholder and a 200 ms timeout, and values without placeholders get a
    /// null Format.
    /// </summary>
    private static readonly Lazy<(string Key, string Phrase, Regex Format)[]> ToothbrushRackFragments = new(() =>
        TorviNia.Core.Templates.ToothbrushRackParameterResolver.Phrases
            .Concat(TorviNia.Core.Templates.ToothbrushRackParameterResolver.FixPhrases)
            .Where(p => ToothbrushRackFragmentPrefixes.Any(prefix => p.Key.StartsWith(prefix, StringComparison.Ordinal)))
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value, p.Value.Contains('{', StringComparison.Ordinal)
                ? new Regex("^" + string.Join("(.+?)",
                      Regex.Split(p.Value, @"\{\d\}").Select(Regex.Escape)) + "$",
                  RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200))
                : null!))
            .ToArray());

    /// <summary>
    /// Heading text to group id for the tube cap; ordinal lookup.
    /// </summary>
    private static readonly Dictionary<string, string> TubeCapConditionGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["几何身份"] = "geo",
        ["款式与依据"] = "style",
        ["配合轮廓"] = "fit",
        ["管件采用与来源"] = "tube",
        ["管件截面"] = "section",
        ["深度、障碍与端面"] = "depth",
        ["端面、盖面与落座"] = "plate",
        ["试配条件"] = "trial",
        ["使用条件"] = "use",
    };

    /// <summary>
    /// Regex cache for the tube cap; ordinal keys, starting empty.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> TubeCapPhrasePatterns = new(StringComparer.Ordinal);

    /// <summary>
    /// Keeps placeholder-only values, which sort last.
    /// </summary>
    private static readonly Lazy<(string Key, string Value)[]> TubeCapSubPhrases = new(() =>
        TorviNia.Core.Templates.TubeCapParameterResolver.Phrases
            .Where(p => IsTubeCapFragment(p.Key) && p.Value.Contains('{', StringComparison.Ordinal))
            .OrderByDescending(p => Regex.Replace(p.Value, @"\{\d\}", "").Length)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (p.Key, p.Value))
            .ToArray());

    /// <summary>
    /// Property names gathered with nameof; several, such as IsDesignItemSelected and
    /// ObjectTreeItems, also appear in s_libraryHintDependencies.
    /// </summary>
    private static readonly string[] s_viewportChipDependencies = new[]
    {
        nameof(IsDesignItemSelected), nameof(IsSingleDesignItemSelected), nameof(DesignItemName),
        nameof(ActiveDesignItemSummary), nameof(HasActiveDesignItemContext), nameof(IsAssemblyEditor),
        nameof(IsTemplateSettingsOpen), nameof(IsTemplatePreviewActive), nameof(IsBatchImportPending),
        nameof(IsScribbleInteractionMode), nameof(IsEditingAssemblySource), nameof(DesignScopeHint),
        nameof(ObjectTreeItems), nameof(SelectionCount),
    };
}
