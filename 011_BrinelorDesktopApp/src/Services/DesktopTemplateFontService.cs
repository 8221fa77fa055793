/*
 * Builds a cached catalog of bundled and system font faces, picks a default or recent face whose
 * glyphs cover a given text, and turns text into flattened glyph outlines grouped by cluster.
 * Choosing a face, loading recent faces and lookups all read the catalog from GetCatalogAsync,
 * which keeps its first completed build for the instance. Faces are later reopened by Open, which
 * resolves them again and rejects any whose attributes no longer match the catalog entry. Shaping
 * pairs an SKTypeface for glyph paths with a HarfBuzz face built from the same font bytes, and
 * stamps each outline with an identity holding a SHA-256 of those bytes.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using HarfBuzzSharp;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using SkiaSharp;
using BufferSharp = HarfBuzzSharp.Buffer;
using Brinelor.Desktop.Cad;
namespace Brinelor.Desktop.App.Services;
/// <summary>Enumerates, budgets and shapes local desktop font faces.</summary>
public sealed class DesktopTemplateFontService
{
    /// <summary>
    /// Most-recently-used faces, newest first and capped at eight; every read and write of it takes
    /// a lock on the list itself.
    /// </summary>
    private readonly List<DesktopTemplateFontFace> _recent = [];
    /// <summary>
    /// The catalog is built once and reused until the instance is discarded. Content hashes are
    /// keyed by face, collection index and data size. Identity keys are cached per face, and only
    /// successful keys are stored. The counter records how many content hashes were actually
    /// computed rather than served from the cache.
    /// </summary>
    private IReadOnlyList<DesktopTemplateFontFace>? _catalog; private int _contentHashComputations; private readonly ConcurrentDictionary<(DesktopTemplateFontFace Face, int Index, long Length), string> _contentHashes = new(); private readonly ConcurrentDictionary<DesktopTemplateFontFace, string> _identityKeys = new();
    internal static FaceInfo? InfoOf(DesktopTemplateFontFace face) => Infos.TryGetValue(face, out var info) ? info : null;
    public const string ChineseCoverageSample = "圆形收纳盒标签";
    /// <summary>
    /// Static, so face info is shared by every service instance. Only system faces get entries from
    /// ReadInfo; bundled faces appear here only if the disambiguation pass adds fallback info for
    /// them.
    /// </summary>
    private static readonly ConcurrentDictionary<DesktopTemplateFontFace, FaceInfo> Infos = new();
    /// <summary>
    /// Names is keyed by one of the NameLanguageGroups, holding only groups for which the name
    /// table yielded a family or style name.
    /// </summary>
    internal sealed record FaceInfo(bool IsVariable, bool CoversChinese, IReadOnlyDictionary<string,FontLocalizedNames> Names)
    { public bool NeedsDisambiguation { get; init; } }
    private static readonly string[] NameLanguageGroups = ["zh-Hans","zh-Hant","ja","ko"];

    /// <summary>Preferred platform fonts for Chinese text.</summary>
    public static IReadOnlyList<string> PreferredChineseFamilies { get; } =
    [
        "Hiragino Sans GB", "Heiti SC", "STHeiti", "Microsoft YaHei",
        "Noto Sans SC", "Source Han Sans SC", "Noto Sans CJK SC"
    ];

    /// <summary>
    /// One lazy per bundled family, so each bundled typeface and shaping face is created at most
    /// once per process and shared. Leases over them are not owning, so they are never disposed.
    /// </summary>
    private static readonly ConcurrentDictionary<CadTextFontFamily, Lazy<SKTypeface>> BundledTypefaces = new();
    private static readonly ConcurrentDictionary<CadTextFontFamily, Lazy<DesktopTemplateFontService.ShapingFace>> BundledShapingFaces = new();
    internal static SKTypeface BundledTypeface(CadTextFontFamily family) => BundledTypefaces.GetOrAdd(family, key => new(
        () => EmbeddedCadTypefaceProvider.CreateBundledTypeface(key))).Value;
    public Task<IReadOnlyList<DesktopTemplateFontFace>> GetCatalogAsync(CancellationToken token = default) => Task.Run(() =>
    {
        if (_catalog is not null) return _catalog;
        var list = new List<DesktopTemplateFontFace>();
        var manager = SKFontManager.Default;
        foreach (CadTextFontFamily family in Enum.GetValues<CadTextFontFamily>())
        {
            using var typeface = EmbeddedCadTypefaceProvider.CreateBundledTypeface(family);
            // Bundled faces get StyleIndex -1 - family, so family 0 maps to -1 and family 1 to -2;
            // Open and OpenShapingFace invert this mapping. Family 0 is labelled "Bold" and the
            // others "Regular". The typeface itself is disposed right away because the catalog
            // keeps only its attributes.
            list.Add(new(typeface.FamilyName, (int)family == 0 ? "Bold" : "Regular", -1 - (int)family, typeface.FontStyle.Weight, typeface.FontStyle.Width, (int)typeface.FontStyle.Slant));
        }
        foreach (string family in manager.GetFontFamilies().Order(StringComparer.CurrentCultureIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            using var styles = manager.GetFontStyles(family);
            for (int i = 0; i < styles.Count; i++)
            {
                using var typeface = styles.CreateTypeface(i);
                // A style slot that cannot produce a typeface is left out of the catalog rather
                // than failing the whole build.
                if (typeface is null) continue;
                var style = typeface.FontStyle;
                var face = new DesktopTemplateFontFace(typeface.FamilyName, styles.GetStyleName(i), i, style.Weight, style.Width, (int)style.Slant);
                // TryAdd keeps the first info recorded for an equal face, including info from an
                // earlier catalog build on another instance.
                list.Add(face); Infos.TryAdd(face, ReadInfo(typeface));
            }
        }
        // Distinct relies on the face type's equality, so equal entries reported by two families
        // collapse into one.
        var catalog = list.Distinct().ToArray();
        // Variable faces that share a family and face name cannot be told apart by name alone, so
        // each one is flagged. A face with no info yet gets fallback info that is already flagged.
        foreach (var ambiguous in catalog.Where(f => f.IsVariable).GroupBy(f => (f.Family, f.Face)).Where(g => g.Count() > 1))
            foreach (var face in ambiguous) Infos.AddOrUpdate(face, _ => ReadFallbackInfo(), (_, info) => info with { NeedsDisambiguation = true });
        return _catalog = catalog;
    }, token);

    private static FaceInfo ReadFallbackInfo() => new(true, false, new Dictionary<string,FontLocalizedNames>()) { NeedsDisambiguation = true };
    /// <summary>
    /// Reads only what the catalog needs: whether the face is variable, whether it has a glyph for
    /// '中', and localized names for each language group.
    /// </summary>
    private static FaceInfo ReadInfo(SKTypeface face)
    {
        // A face that has this table is recorded as variable; a face with no SFNT tables at all (a
        // Type 1 face that fontconfig lists on Linux) has none to read and is not.
        bool variable = face.TryGetTableTags(out var tags) && tags.Contains(0x66766172u);
        var names = new Dictionary<string,FontLocalizedNames>(StringComparer.Ordinal);
        // A face lacking this table, or returning null or empty data for it, ends up with an empty
        // name dictionary.
        if (face.TryGetTableData(0x6e616d65, out byte[]? data) && data?.Length > 0)
            foreach (var group in NameLanguageGroups) if (FontNameTable.Read(data, group) is { } item && (item.Family is not null || item.Style is not null)) names[group] = item;
        return new(variable, face.GetGlyph('中') != 0, names);
    }
    /// <summary>
    /// Candidates are ordered by: bundled face -1 first, then -2; then the position in
    /// preferredFamilies; then a fixed list of common platform families; then weight closeness to
    /// 700. For example, weights 400 and 700 in the same family yield the 700 face first. Families
    /// starting with '.' are excluded.
    /// </summary>
    public async Task<DesktopTemplateFontFace> ChooseDefaultAsync(string text, CancellationToken token = default, IReadOnlyList<string>? preferredFamilies = null)
    {
        foreach (var face in (await GetCatalogAsync(token).ConfigureAwait(false))
            .Where(f => !f.Family.StartsWith('.'))
            .OrderBy(f => f.StyleIndex == -1 ? 0 : f.StyleIndex == -2 ? 1 : 2)
            .ThenBy(f => preferredFamilies is not null && preferredFamilies.Contains(f.Family) ? preferredFamilies.ToList().IndexOf(f.Family) : int.MaxValue)
            .ThenBy(f => f.Family switch { "Bahnschrift" => 0, "Segoe UI" => 1, "Microsoft YaHei" => 2, "Helvetica Neue" => 3, "Arial" => 4, "PingFang SC" => 5, _ => 6 })
            .ThenBy(f => Math.Abs(f.Weight - 700)))
        {
            token.ThrowIfCancellationRequested();
            OpenedTypeface opened;
            try { opened = Open(face); }
            catch (InvalidOperationException) { continue; }
            using (opened)
            {
                var face2 = opened.Typeface;
                // Variable faces are never chosen, matching the rejection that Shape applies
                // later.
                if (face2.GetTableTags().Contains(0x66766172u)) continue;
                // Whitespace runes need no glyph, so text made only of spaces is covered by the
                // first non-variable face that opens.
                if (text.EnumerateRunes().All(r => Rune.IsWhiteSpace(r) || face2.GetGlyph(r.Value) != 0)) return face;
            }
        }
        throw new InvalidOperationException(ControlLanguageSubscription.ResolveTexts()["Nameplate.Ui.NoFont"]);
    }
    public IReadOnlyList<DesktopTemplateFontFace> RecentFaces => _recent;
    public async Task LoadRecentAsync(IEnumerable<(string Family,string Face,int Weight,int Width,int Slant)> recent,CancellationToken token=default)
    {
        var catalog=await GetCatalogAsync(token).ConfigureAwait(false);
        // Entries that no longer match a catalog face exactly are dropped, and duplicates are
        // removed before the eight-entry cap is applied.
        var faces=recent.Select(r=>catalog.FirstOrDefault(f=>f.Family==r.Family&&f.Face==r.Face&&f.Weight==r.Weight&&f.Width==r.Width&&f.Slant==r.Slant)).OfType<DesktopTemplateFontFace>().Distinct().Take(8).ToArray();
        lock(_recent){_recent.Clear();_recent.AddRange(faces);}
    }
    /// <summary>
    /// Moves the face to the front, removing any older copy, and trims the list to eight. Returns
    /// false, with no change, only when the face is already first.
    /// </summary>
    public bool RememberRecent(DesktopTemplateFontFace face)
    {
        ArgumentNullException.ThrowIfNull(face);
        lock(_recent)
        {
            if(_recent.Count>0&&_recent[0]==face)return false;
            _recent.Remove(face);_recent.Insert(0,face);
            if(_recent.Count>8)_recent.RemoveRange(8,_recent.Count-8);
        }
        return true;
    }
    public async Task<DesktopTemplateFontFace> ChooseTemplateDefaultAsync(string text,IReadOnlyList<string> preferredFamilies,CancellationToken token=default)
    {
        // Snapshot under the lock so that coverage checks, which open fonts off-thread, do not
        // hold the lock.
        DesktopTemplateFontFace[] recent;lock(_recent)recent=[.. _recent];
        // Recent faces win over the default ordering; the first one covering every non-whitespace
        // rune is returned, and only then does the full catalog search run.
        foreach(var face in recent){token.ThrowIfCancellationRequested();if(await Task.Run(()=>Covers(face,text),token).ConfigureAwait(false))return face;}
        return await ChooseDefaultAsync(text,token,preferredFamilies).ConfigureAwait(false);
    }
    public static bool Covers(DesktopTemplateFontFace face,string text)
    {
        // Uses the same tests as ChooseDefaultAsync: a non-variable face with a nonzero glyph for
        // every non-whitespace rune. A face that cannot be reopened counts as not covering.
        try{using var opened=Open(face);var typeface=opened.Typeface;return !typeface.GetTableTags().Contains(0x66766172u)&&text.EnumerateRunes().All(r=>Rune.IsWhiteSpace(r)||typeface.GetGlyph(r.Value)!=0);}
        catch(InvalidOperationException){return false;}
    }
    internal int ContentHashComputations => (int)Volatile.Read(ref _contentHashComputations);
    public Task<TemplateTextOutline> ShapeAsync(DesktopTemplateFontFace selected,string text,CancellationToken token=default)=>Task.Run(()=>Shape(selected,text,token),token);
    public Task<TemplateTextOutline> ShapeAsync(DesktopTemplateFontFace selected,string text,int maxRunes,CancellationToken token=default)=>Task.Run(()=>Shape(selected,text,token,maxRunes),token);
    public Task<TemplateTextOutline> ShapeRunesAsync(DesktopTemplateFontFace selected,string text,int maxRunes,CancellationToken token=default)=>Task.Run(()=>ShapeRunes(selected,text,token,maxRunes),token);
    /// <summary>
    /// Matches by family, weight, width and slant, then confirms collection index and the lowercase
    /// hex SHA-256 of the whole font stream. This way a renamed or replaced file with the same
    /// attributes is not accepted.
    /// </summary>
    public async Task<DesktopTemplateFontFace?> FindAsync(TemplateFontIdentity identity, CancellationToken token = default)
    {
        foreach (var face in (await GetCatalogAsync(token).ConfigureAwait(false)).Where(f => f.Family == identity.Family && f.Weight == identity.Weight && f.Width == identity.Width && f.Slant == identity.Slant))
        {
            using var opened = Open(face);
            using var stream = opened.Typeface.OpenStream(out int index);
            // Streams over 128 MiB are skipped without hashing, the same budget ShapingFace
            // enforces.
            if (stream is null || stream.Length > 128 * 1024 * 1024) continue;
            using var data = SKData.Create(stream);
            if (index == identity.CollectionIndex && Convert.ToHexString(SHA256.HashData(data.AsSpan())).ToLowerInvariant() == identity.ContentSha256)
                return face;
        }
        return null;
    }
    public Task<string?> IdentityKeyAsync(DesktopTemplateFontFace face, CancellationToken token = default) => Task.Run(() => IdentityKey(face), token);
    public async Task<DesktopTemplateFontFace?> FindByKeyAsync(string key, IReadOnlyList<string>? preferredFamilies = null, CancellationToken token = default)
    {
        // The key must have five colon-separated parts: a 64-character first part (the length of a
        // hex SHA-256) and integer weight, width and slant in parts two to four. Anything else
        // returns null without touching the catalog.
        string[] parts = key.Split(':');
        if (parts.Length != 5 || parts[0].Length != 64 || !int.TryParse(parts[2], out int weight) || !int.TryParse(parts[3], out int width) || !int.TryParse(parts[4], out int slant)) return null;
        var fonts = await GetCatalogAsync(token).ConfigureAwait(false);
        return await Task.Run(() =>
        {
            // Attribute matches from preferred families are hashed first, so a hit there avoids
            // hashing every other candidate.
            foreach (var face in fonts.Where(f => f.Weight == weight && f.Width == width && f.Slant == slant).OrderBy(f => preferredFamilies is not null && preferredFamilies.Contains(f.Family) ? 0 : 1))
            {
                token.ThrowIfCancellationRequested();
                if (IdentityKey(face) == key) return face;
            }
            return null;
        }, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Builds the key from the face attributes, collection index and content hash. Null is
    /// returned, and not cached, when the stream is missing, empty, over budget or the face cannot
    /// be reopened, so a later call tries again.
    /// </summary>
    private string? IdentityKey(DesktopTemplateFontFace face)
    {
        if (_identityKeys.TryGetValue(face, out string? cached)) return cached;
        try
        {
            using var opened = Open(face);
            using var stream = opened.Typeface.OpenStream(out int index);
            if (stream is null || stream.Length <= 0 || stream.Length > 128 * 1024 * 1024) return null;
            using var data = SKData.Create(stream);
            var key = new TemplateFontIdentity(face.Family, face.Face, face.Weight, face.Width, face.Slant, index, Convert.ToHexString(SHA256.HashData(data.AsSpan())).ToLowerInvariant()).Key;
            _identityKeys[face] = key;
            return key;
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Bundled faces reuse the shared shaping face and the lease does not own it. System faces get
    /// a fresh shaping face that the lease disposes.
    /// </summary>
    private static DesktopTemplateFontService.ShapingFaceLease OpenShapingFace(DesktopTemplateFontFace selected, SKTypeface typeface)
    {
        if (selected.StyleIndex is -1 or -2)
        {
            var family = (CadTextFontFamily)(-1 - selected.StyleIndex);
            return new DesktopTemplateFontService.ShapingFaceLease(BundledShapingFaces.GetOrAdd(family, static key => new(() => new DesktopTemplateFontService.ShapingFace(BundledTypeface(key)))).Value, false);
        }
        return new DesktopTemplateFontService.ShapingFaceLease(new DesktopTemplateFontService.ShapingFace(typeface), true);
    }
    /// <summary>
    /// Bundled faces must still match their catalog attributes or InvalidOperationException is
    /// thrown. System faces are looked up again by family and style index, and any change in family
    /// name, weight, width or slant is treated as a catalog change.
    /// </summary>
    private static OpenedTypeface Open(DesktopTemplateFontFace selected)
    {
        if (selected.StyleIndex is -1 or -2)
        {
            var bundled = BundledTypeface((CadTextFontFamily)(-1 - selected.StyleIndex));
            return bundled.FamilyName == selected.Family && bundled.FontStyle.Weight == selected.Weight && bundled.FontStyle.Width == selected.Width && (int)bundled.FontStyle.Slant == selected.Slant
                ? new(bundled, false) : throw new InvalidOperationException(ControlLanguageSubscription.ResolveTexts()["Nameplate.Ui.CatalogChanged"]);
        }
        using var families = SKFontManager.Default.GetFontStyles(selected.Family);
        if (selected.StyleIndex < 0 || selected.StyleIndex >= families.Count) throw new TemplateFontException(TemplateFontFailure.FontUnavailable, "Nameplate.Ui.UnavailableFace");
        SKTypeface? typeface = families.CreateTypeface(selected.StyleIndex) ?? throw new TemplateFontException(TemplateFontFailure.FontUnavailable, "Nameplate.Ui.InvalidFace");
        if (typeface.FamilyName != selected.Family || typeface.FontStyle.Weight != selected.Weight || typeface.FontStyle.Width != selected.Width || (int)typeface.FontStyle.Slant != selected.Slant)
        {
            // The mismatched typeface is owned here and would otherwise leak when the exception is
            // thrown.
            typeface.Dispose();
            throw new TemplateFontException(TemplateFontFailure.FontUnavailable, "Nameplate.Ui.CatalogChanged");
        }
        return new(typeface, true);
    }
    /// <summary>
    /// Lets callers always write using, while disposal happens only for resources the lease owns.
    /// </summary>
    private readonly struct ShapingFaceLease(DesktopTemplateFontService.ShapingFace resource, bool owned) : IDisposable
    {
        public DesktopTemplateFontService.ShapingFace Resource { get; } = resource;
        public void Dispose() { if (owned) Resource.Dispose(); }
    }
    private readonly struct OpenedTypeface(SKTypeface typeface, bool owned) : IDisposable
    {
        public SKTypeface Typeface { get; } = typeface;
        public void Dispose() { if (owned) Typeface.Dispose(); }
    }
    private sealed class ShapingFace : IDisposable
    {
        private readonly Blob _blob;
        public SKData Data { get; }
        public int Index { get; }
        public Face Face { get; }
        /// <summary>
        /// Copies the font stream into SKData and wraps its memory in a read-only HarfBuzz blob.
        /// Data must outlive the blob and face, which is why Dispose releases them in reverse
        /// order: face, blob, then data.
        /// </summary>
        public ShapingFace(SKTypeface typeface)
        {
            using SKStreamAsset? stream = typeface.OpenStream(out int index);
            // The 128 MiB cap also keeps the checked int cast of the data size from overflowing.
            if (stream is null || stream.Length is <= 0 or > 128 * 1024 * 1024) throw new TemplateFontException(TemplateFontFailure.FontUnavailable, "Nameplate.Ui.FontBudget");
            Index = index;
            Data = SKData.Create(stream);
            // Nested handlers undo whatever was already created if the blob or face constructor
            // throws, since Dispose is never reached for a half-built object.
            try
            {
                _blob = new Blob(Data.Data, checked((int)Data.Size), MemoryMode.ReadOnly);
                try { Face = new Face(_blob, index); }
                catch { _blob.Dispose(); throw; }
            }
            catch { Data.Dispose(); throw; }
        }
        public void Dispose() { Face.Dispose(); _blob.Dispose(); Data.Dispose(); }
    }
    /// <summary>
    /// Shapes the whole string at once, so kerning, ligatures and cross-character positioning
    /// apply. maxRunes defaults to 32. Empty or whitespace-only text, too many runes, or any
    /// control character fails with TextLength.
    /// </summary>
    private TemplateTextOutline Shape(DesktopTemplateFontFace selected,string text,CancellationToken token,int maxRunes=32)
        {
            if (string.IsNullOrWhiteSpace(text) || text.EnumerateRunes().Count() > maxRunes || text.Any(char.IsControl))
                throw new TemplateFontException(TemplateFontFailure.TextLength,"Nameplate.Ui.TextLength");
            // If any rune falls in 0x0590–0x08FF, every other non-whitespace rune must be a letter
            // or mark from that same range. For example, one such letter plus a Latin letter fails
            // with MixedDirection.
            if (text.EnumerateRunes().Any(r=>r.Value is >=0x0590 and <=0x08FF) && text.EnumerateRunes().Any(r=>!Rune.IsWhiteSpace(r)&&!((r.Value is >=0x0590 and <=0x08FF)&&(Rune.IsLetter(r)||Rune.GetUnicodeCategory(r) is System.Globalization.UnicodeCategory.NonSpacingMark or System.Globalization.UnicodeCategory.SpacingCombiningMark))))
                throw new TemplateFontException(TemplateFontFailure.MixedDirection,"Nameplate.Ui.MixedDirection");
            using var opened=Open(selected); var typeface=opened.Typeface;
            if (typeface.GetTableTags().Contains(0x66766172u)) throw new TemplateFontException(TemplateFontFailure.VariableFont,"Nameplate.Ui.VariableFont");
            using var leased = OpenShapingFace(selected, typeface); var data=leased.Resource.Data;int index=leased.Resource.Index;
            // The hash covers the full font data for this face and index. It is computed once per
            // cache key, and the counter records only real computations.
            string contentHash=_contentHashes.GetOrAdd((selected,index,data.Size),_=>{Interlocked.Increment(ref _contentHashComputations);return Convert.ToHexString(SHA256.HashData(data.AsSpan())).ToLowerInvariant();});
            var identity=new TemplateFontIdentity(selected.Family,selected.Face,selected.Weight,selected.Width,selected.Slant,index,contentHash);
            // Scale 1000 on the HarfBuzz font and size 1000 on the SKFont put advances, offsets
            // and glyph paths in the same units.
            using var font=new HarfBuzzSharp.Font(leased.Resource.Face);font.SetFunctionsOpenType();font.SetScale(1000,1000);
            using var buffer=new BufferSharp();buffer.AddUtf16(text);buffer.GuessSegmentProperties();font.Shape(buffer,[]);
            var infos=buffer.GlyphInfos;var positions=buffer.GlyphPositions;
            using var skFont=new SKFont(typeface,1000,1,0);
            double minY=double.PositiveInfinity,maxY=double.NegativeInfinity,pen=0;
            // First pass measures the vertical extent of all glyph outlines, flipping Skia's
            // downward y. Pen offsets are applied only from YAdvance, which matters for vertical
            // layouts.
            for(int i=0;i<infos.Length;i++){token.ThrowIfCancellationRequested();using var path=infos[i].Codepoint<=0xffff?skFont.GetGlyphPath((ushort)infos[i].Codepoint):null;if(path is not null&&!path.IsEmpty){minY=Math.Min(minY,pen+positions[i].YOffset-path.Bounds.Bottom);maxY=Math.Max(maxY,pen+positions[i].YOffset-path.Bounds.Top);}pen+=positions[i].YAdvance;}
            // Tolerance is 0.05% of the vertical extent, with a floor of 1e-6. For example, an
            // extent of 1000 gives 1000 * 0.02 / 40 = 0.5. When no glyph had a path, the extent is
            // not finite and 0.025 is used.
            double tolerance=double.IsFinite(maxY-minY)?Math.Max(1e-6,(maxY-minY)*0.02/40.0):0.025;
            var clusters=new List<(uint Start,List<CadVector2[]> Contours)>();double x=0,y=0;
            for(int i=0;i<infos.Length;i++)
            {
                token.ThrowIfCancellationRequested();
                // After shaping, Codepoint holds a glyph id; 0 means the font has no glyph, and
                // ids above 0xFFFF cannot be passed to GetGlyphPath.
                if(infos[i].Codepoint==0||infos[i].Codepoint>0xffff)throw new TemplateFontException(TemplateFontFailure.MissingGlyph,"Nameplate.Ui.MissingGlyph");
                // Consecutive glyphs sharing a cluster value, which is a UTF-16 offset into text,
                // are gathered into one cluster.
                if(clusters.Count==0||clusters[^1].Start!=infos[i].Cluster)clusters.Add((infos[i].Cluster,new()));
                using var path=skFont.GetGlyphPath((ushort)infos[i].Codepoint);
                if(path is not null&&!path.IsEmpty)
                {
                    var contours=TemplatePathFlattener.Flatten(path,tolerance,token);
                    // Each point is placed at the pen plus the glyph offset, and y is negated so
                    // outlines come out y-up.
                    clusters[^1].Contours.AddRange(contours.Select(ring=>ring.Select(p=>new CadVector2(x+positions[i].XOffset+p.X,y+positions[i].YOffset-p.Y)).ToArray()));
                }
                else
                {
                    int cluster=checked((int)infos[i].Cluster);
                    // A glyph with no outline is allowed only when the character at its cluster
                    // offset is whitespace.
                    if (cluster>=text.Length||!char.IsWhiteSpace(text,cluster)) throw new TemplateFontException(TemplateFontFailure.NoVectorOutline,"Nameplate.Ui.NoVector");
                }
                x+=positions[i].XAdvance;y+=positions[i].YAdvance;
            }
            // Prevents returning an outline with nothing to draw, for example text whose only
            // non-space glyphs have empty paths.
            if(clusters.Sum(c=>c.Contours.Count)==0)throw new TemplateFontException(TemplateFontFailure.NoVectorOutline,"Nameplate.Ui.NoVisibleGlyph");
            return new(text,identity,clusters.Select(c=>new TemplateGlyphCluster(c.Start,c.Contours.ToArray())).ToArray());
        }
        /// <summary>
        /// Shapes each rune on its own, so there is no kerning or ligature between runes, and every
        /// rune becomes exactly one cluster. Cluster starts are rune indexes, not UTF-16 offsets.
        /// Any rune in 0x0590–0x08FF is rejected outright.
        /// </summary>
        private TemplateTextOutline ShapeRunes(DesktopTemplateFontFace selected,string text,CancellationToken token,int maxRunes)
    {
        if (string.IsNullOrWhiteSpace(text) || text.EnumerateRunes().Count() > maxRunes || text.Any(char.IsControl))
            throw new TemplateFontException(TemplateFontFailure.TextLength,"Nameplate.Ui.TextLength");
        if (text.EnumerateRunes().Any(r=>r.Value is >=0x0590 and <=0x08FF))
            throw new TemplateFontException(TemplateFontFailure.MixedDirection,"Nameplate.Ui.MixedDirection");
        using var opened=Open(selected); var typeface=opened.Typeface;
        if(typeface.GetTableTags().Contains(0x66766172u)) throw new TemplateFontException(TemplateFontFailure.VariableFont,"Nameplate.Ui.VariableFont");
        using var leased = OpenShapingFace(selected, typeface); var data=leased.Resource.Data; int index=leased.Resource.Index;
        string contentHash=_contentHashes.GetOrAdd((selected,index,data.Size),_=>{Interlocked.Increment(ref _contentHashComputations);return Convert.ToHexString(SHA256.HashData(data.AsSpan())).ToLowerInvariant();});
        var identity=new TemplateFontIdentity(selected.Family,selected.Face,selected.Weight,selected.Width,selected.Slant,index,contentHash);
        using var font=new HarfBuzzSharp.Font(leased.Resource.Face);font.SetFunctionsOpenType();font.SetScale(1000,1000);
        using var probe=new SKFont(typeface,1000,1,0);
        var runes=text.EnumerateRunes().ToArray();double minY=double.PositiveInfinity,maxY=double.NegativeInfinity;
        var shaped=new List<(GlyphInfo[] Infos,GlyphPosition[] Positions)>(runes.Length);
        foreach(var rune in runes)
        {
            token.ThrowIfCancellationRequested();
            using var probeBuffer=new BufferSharp();probeBuffer.AddUtf16(rune.ToString());probeBuffer.GuessSegmentProperties();font.Shape(probeBuffer,[]);
            var infos=probeBuffer.GlyphInfos;var positions=probeBuffer.GlyphPositions;
            shaped.Add((infos,positions));
            // The extent is measured per rune without pen movement, so it reflects glyph heights
            // only.
            for(int j=0;j<infos.Length;j++){using var p=infos[j].Codepoint<=0xffff?probe.GetGlyphPath((ushort)infos[j].Codepoint):null;if(p is not null&&!p.IsEmpty){minY=Math.Min(minY,positions[j].YOffset-p.Bounds.Bottom);maxY=Math.Max(maxY,positions[j].YOffset-p.Bounds.Top);}}
        }
        double tolerance=double.IsFinite(maxY-minY)?Math.Max(1e-6,(maxY-minY)*0.02/40.0):0.025;
        var clusters=new List<TemplateGlyphCluster>(runes.Length);
        double x=0;
        for(int i=0;i<runes.Length;i++)
        {
            var (infos,positions)=shaped[i];
            // Advances accumulate within a rune, but cy restarts at 0 for every rune, so runes are
            // laid out only along x.
            var contours=new List<CadVector2[]>();double cx=0,cy=0;
            for(int j=0;j<infos.Length;j++)
            {
                token.ThrowIfCancellationRequested();
                if(infos[j].Codepoint==0||infos[j].Codepoint>0xffff)throw new TemplateFontException(TemplateFontFailure.MissingGlyph,"Nameplate.Ui.MissingGlyph");
                using var path=probe.GetGlyphPath((ushort)infos[j].Codepoint);
                if(path is not null&&!path.IsEmpty)
                {
                    double ox=x+cx+positions[j].XOffset,oy=cy+positions[j].YOffset;
                    contours.AddRange(TemplatePathFlattener.Flatten(path,tolerance,token).Select(ring=>ring.Select(p=>new CadVector2(ox+p.X,oy-p.Y)).ToArray()));
                }
                else if(!Rune.IsWhiteSpace(runes[i])) throw new TemplateFontException(TemplateFontFailure.NoVectorOutline,"Nameplate.Ui.NoVector");
                cx+=positions[j].XAdvance;cy+=positions[j].YAdvance;
            }
            // An all-whitespace rune still yields a cluster, with no contours, so cluster indexes
            // stay aligned with rune indexes.
            clusters.Add(new((uint)i,contours.ToArray()));
            x+=cx;
        }
        if(clusters.Sum(c=>c.Contours.Length)==0)throw new TemplateFontException(TemplateFontFailure.NoVectorOutline,"Nameplate.Ui.NoVisibleGlyph");
        return new(text,identity,clusters.ToArray());
    }
}
