/*
 * Parses a True-Type font held in memory and decodes glyph outlines from it on demand.
 * LoadFontFile copies the stream into a byte array, and Parse reads the table directory, keeps the
 * offsets of the tables it needs and builds a code point to glyph index map from cmap. FontData
 * keeps the array and offsets, decodes each glyph on its first request into a GlyphInfo, and
 * caches it under a lock. Composite glyphs are flattened by recursing into their components with
 * combined transforms, so every GlyphInfo holds plain points and contour ends. All multi-byte
 * values are read big-endian through the FontParser helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace Telrabex.SharpEngine.Utilities;

// True-Type font data for VectorFontFactory: FontParser reads the tables of a ".ttf" file (head, maxp, hhea, hmtx, cmap, loca, glyf);
// FontData maps characters to glyphs, GlyphInfo holds a glyph's quadratic outline points, GlyphOutline its flattened contours.

/// <summary>
/// A point of a glyph outline in font units. Points that are not on the curve are control points of quadratic Bezier curves.
/// </summary>
internal readonly struct GlyphPoint
{
    public readonly float X;
    public readonly float Y;
    public readonly bool IsOnCurve;

    public GlyphPoint(float x, float y, bool isOnCurve)
    {
        X = x;
        Y = y;
        IsOnCurve = isOnCurve;
    }

    public Vector2 GetPoint() => new Vector2(X, Y);
}

/// <summary>
/// One glyph of a True-Type font (in font units).
/// </summary>
internal class GlyphInfo
{
    public int GlyphIndex { get; init; }
    public int AdvanceWidth { get; init; }

    /// <summary>
    /// Bounds are computed from the decoded, transformed points rather than read from the font, and
    /// stay all zero for a glyph without points.
    /// </summary>
    public float MinX { get; init; }
    public float MinY { get; init; }
    public float MaxX { get; init; }
    public float MaxY { get; init; }

    /// <summary>
    /// Outline points of all contours.
    /// </summary>
    public GlyphPoint[] Points { get; init; } = Array.Empty<GlyphPoint>();

    /// <summary>
    /// Index of the last point of each contour in <see cref="Points"/>.
    /// </summary>
    public int[] ContourEndIndexes { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Flattened outlines of this glyph (one for each used number of Bezier segments).
    /// </summary>
    public List<GlyphOutline>? Outlines { get; set; }
}

/// <summary>
/// Contours of a glyph where the Bezier curves are replaced by BezierSegmentsCount line segments, with the cached triangulation.
/// </summary>
internal class GlyphOutline
{
    public GlyphInfo Glyph { get; }
    public int BezierSegmentsCount { get; }
    public Vector2[][] Contours { get; }

    /// <summary>
    /// Null until assigned; the constructor sets only the glyph, the segment count and the
    /// contours.
    /// </summary>
    public List<Vector2>? ContourVertices { get; set; }
    public List<int>? ContourIndices { get; set; }

    public GlyphOutline(GlyphInfo glyph, int bezierSegmentsCount, Vector2[][] contours)
    {
        Glyph = glyph;
        BezierSegmentsCount = bezierSegmentsCount;
        Contours = contours;
    }
}

/// <summary>
/// A loaded True-Type font. Glyphs are read from the font data when they are first requested.
/// </summary>
internal class FontData
{
    /// <summary>
    /// The whole file stays in memory because glyph outlines and advance widths are read from it
    /// lazily.
    /// </summary>
    private readonly byte[] _data;
    private readonly Dictionary<uint, int> _characterToGlyph;
    /// <summary>
    /// Cache of decoded glyphs by index; access goes through GetGlyph, which locks on this
    /// dictionary so concurrent callers decode each glyph only once.
    /// </summary>
    private readonly Dictionary<int, GlyphInfo> _glyphs = new();
    private readonly int _glyfOffset;
    private readonly int _locaOffset;
    private readonly bool _isLongLoca;
    private readonly int _hmtxOffset;
    private readonly int _numberOfHMetrics;
    /// <summary>
    /// Filled on the first access of MissingGlyph; two threads may both assign it, but both get the
    /// same instance cached by GetGlyph.
    /// </summary>
    private GlyphInfo? _missingGlyph;

    public string FontName { get; }
    public string? FilePath { get; set; }
    public int UnitsPerEm { get; }
    public int GlyphsCount { get; }

    /// <summary>
    /// Gets the glyph that is shown for characters that the font does not have (glyph 0).
    /// </summary>
    public GlyphInfo MissingGlyph => _missingGlyph ??= GetGlyph(0);

    internal FontData(string fontName, byte[] data, int unitsPerEm, int glyphsCount, Dictionary<uint, int> characterToGlyph,
                      int glyfOffset, int locaOffset, bool isLongLoca, int hmtxOffset, int numberOfHMetrics)
    {
        FontName = fontName;
        _data = data;
        UnitsPerEm = unitsPerEm;
        GlyphsCount = glyphsCount;
        _characterToGlyph = characterToGlyph;
        _glyfOffset = glyfOffset;
        _locaOffset = locaOffset;
        _isLongLoca = isLongLoca;
        _hmtxOffset = hmtxOffset;
        _numberOfHMetrics = numberOfHMetrics;
    }

    /// <summary>
    /// Gets the glyph of the character (Unicode code point). Returns false when the font has no glyph for it.
    /// </summary>
    public bool TryGetGlyph(uint codePoint, out GlyphInfo glyph)
    {
        // Index 0 is treated as absent too, so callers can fall back to MissingGlyph; glyph is
        // then null despite its non-nullable type.
        if (!_characterToGlyph.TryGetValue(codePoint, out var glyphIndex) || glyphIndex == 0)
        {
            glyph = null!;
            return false;
        }

        glyph = GetGlyph(glyphIndex);
        return true;
    }

    private GlyphInfo GetGlyph(int glyphIndex)
    {
        lock (_glyphs)
        {
            if (!_glyphs.TryGetValue(glyphIndex, out var glyph))
            {
                glyph = ReadGlyph(glyphIndex);
                _glyphs.Add(glyphIndex, glyph);
            }

            return glyph;
        }
    }

    private GlyphInfo ReadGlyph(int glyphIndex)
    {
        var points = new List<GlyphPoint>();
        var contourEnds = new List<int>();
        ReadGlyphOutline(glyphIndex, Matrix3x2.Identity, points, contourEnds, depth: 0);

        // The hmtx table has numberOfHMetrics 4-byte records whose first two bytes are the advance
        // width, and later glyphs share the last record's advance: with 100 records, glyph 250
        // uses record 99 at hmtxOffset + 396.
        int metricIndex = Math.Min(glyphIndex, _numberOfHMetrics - 1);
        int advanceWidth = FontParser.ReadUInt16(_data, _hmtxOffset + metricIndex * 4);

        // A glyph without points, such as a space, gets zero bounds; otherwise min and max start
        // at the float extremes so the first point sets them.
        float minX = 0, minY = 0, maxX = 0, maxY = 0;
        if (points.Count > 0)
        {
            minX = minY = float.MaxValue;
            maxX = maxY = float.MinValue;
            foreach (var point in points)
            {
                minX = MathF.Min(minX, point.X);
                minY = MathF.Min(minY, point.Y);
                maxX = MathF.Max(maxX, point.X);
                maxY = MathF.Max(maxY, point.Y);
            }
        }

        return new GlyphInfo
        {
            GlyphIndex = glyphIndex,
            AdvanceWidth = advanceWidth,
            MinX = minX,
            MinY = minY,
            MaxX = maxX,
            MaxY = maxY,
            Points = points.ToArray(),
            ContourEndIndexes = contourEnds.ToArray()
        };
    }

    /// <summary>
    /// The loca entry of the next glyph gives the end, so the table holds GlyphsCount + 1 entries.
    /// Short entries store half the byte offset: values 10 and 25 give start 20, end 50 and length
    /// 30.
    /// </summary>
    private int GetGlyphOffset(int glyphIndex, out int length)
    {
        int start, end;
        if (_isLongLoca)
        {
            start = (int)FontParser.ReadUInt32(_data, _locaOffset + glyphIndex * 4);
            end = (int)FontParser.ReadUInt32(_data, _locaOffset + glyphIndex * 4 + 4);
        }
        else
        {
            start = FontParser.ReadUInt16(_data, _locaOffset + glyphIndex * 2) * 2;
            end = FontParser.ReadUInt16(_data, _locaOffset + glyphIndex * 2 + 2) * 2;
        }

        length = end - start;
        return _glyfOffset + start;
    }

    private void ReadGlyphOutline(int glyphIndex, Matrix3x2 transform, List<GlyphPoint> points, List<int> contourEnds, int depth)
    {
        // The index check drops components that point outside the font, and the depth limit stops
        // composite glyphs that refer back to themselves; at most nine nesting levels are read.
        if (glyphIndex < 0 || glyphIndex >= GlyphsCount || depth > 8)
            return;

        int offset = GetGlyphOffset(glyphIndex, out var length);
        if (length <= 0)
            return; // glyph without outline (for example space)

        var data = _data;
        // A non-negative contour count means a simple glyph and a negative one a composite glyph;
        // the 10 bytes skipped are this count plus the stored bounding box, which is not used.
        int contoursCount = FontParser.ReadInt16(data, offset);
        int position = offset + 10; // after the bounding box

        if (contoursCount >= 0)
        {
            // Simple glyph
            var endPoints = new int[contoursCount];
            for (int i = 0; i < contoursCount; i++)
                endPoints[i] = FontParser.ReadUInt16(data, position + i * 2);

            position += contoursCount * 2;
            // Contour end indexes are cumulative, so the last one plus one is the point count: end
            // indexes 3 and 7 mean 8 points in two contours.
            int pointsCount = contoursCount > 0 ? endPoints[contoursCount - 1] + 1 : 0;

            int instructionsLength = FontParser.ReadUInt16(data, position);
            // Hinting instructions are skipped unread.
            position += 2 + instructionsLength;

            var flags = new byte[pointsCount];
            // Flags are run-length encoded: a flag with the repeat bit is followed by a count
            // byte, so flag F followed by 3 expands to four copies of F. The i < pointsCount check
            // keeps a large count from overrunning the array.
            for (int i = 0; i < pointsCount;)
            {
                byte flag = data[position++];
                flags[i++] = flag;

                if ((flag & 8) != 0) // repeat
                {
                    int repeat = data[position++];
                    for (int r = 0; r < repeat && i < pointsCount; r++)
                        flags[i++] = flag;
                }
            }

            var xs = new int[pointsCount];
            int value = 0;
            // X coordinates are deltas from the previous point. With the byte bit set, the next
            // byte is added when bit 16 is set and subtracted otherwise; with neither bit, a
            // signed 16-bit delta follows; with only bit 16, the value repeats. Deltas +5 then -3
            // give x values 5 and 2.
            for (int i = 0; i < pointsCount; i++)
            {
                byte flag = flags[i];
                if ((flag & 2) != 0) // x is a byte
                {
                    int delta = data[position++];
                    value += (flag & 16) != 0 ? delta : -delta;
                }
                else if ((flag & 16) == 0) // x is a 16-bit delta (else the same as the previous x)
                {
                    value += FontParser.ReadInt16(data, position);
                    position += 2;
                }

                xs[i] = value;
            }

            value = 0;
            int firstPoint = points.Count;
            // Y uses the same scheme with bits 4 and 32; all x values are decoded first because
            // the font stores all x deltas before all y deltas.
            for (int i = 0; i < pointsCount; i++)
            {
                byte flag = flags[i];
                if ((flag & 4) != 0) // y is a byte
                {
                    int delta = data[position++];
                    value += (flag & 32) != 0 ? delta : -delta;
                }
                else if ((flag & 32) == 0)
                {
                    value += FontParser.ReadInt16(data, position);
                    position += 2;
                }

                // Applying the transform here puts each component of a composite glyph at its
                // final position; for a top-level simple glyph it is the identity.
                var point = Vector2.Transform(new Vector2(xs[i], value), transform);
                points.Add(new GlyphPoint(point.X, point.Y, (flags[i] & 1) != 0));
            }

            // End indexes are shifted by the points already collected so they stay valid when
            // components are appended: a first component with 8 points followed by one whose
            // contour ends at 4 stores 12.
            for (int i = 0; i < contoursCount; i++)
                contourEnds.Add(firstPoint + endPoints[i]);

            return;
        }

        // Composite glyph: outlines of other glyphs with their transformations
        const int ArgsAreWords = 1, ArgsAreXYValues = 2, HasScale = 8, MoreComponents = 0x20, HasXYScale = 0x40, HasTwoByTwo = 0x80;

        // Component records are read until one lacks the MoreComponents flag; each record holds
        // flags, a glyph index, two offsets and an optional scale or matrix.
        int componentFlags;
        do
        {
            componentFlags = FontParser.ReadUInt16(data, position);
            int componentGlyph = FontParser.ReadUInt16(data, position + 2);
            position += 4;

            float dx, dy;
            // Offsets are signed 16-bit words or signed bytes depending on ArgsAreWords; both
            // forms are consumed so position stays aligned even when the values are discarded
            // below.
            if ((componentFlags & ArgsAreWords) != 0)
            {
                dx = FontParser.ReadInt16(data, position);
                dy = FontParser.ReadInt16(data, position + 2);
                position += 4;
            }
            else
            {
                dx = (sbyte)data[position];
                dy = (sbyte)data[position + 1];
                position += 2;
            }

            if ((componentFlags & ArgsAreXYValues) == 0)
            {
                // Point numbers to match instead of an offset are not used here.
                dx = 0;
                dy = 0;
            }

            // The 2x2 matrix starts as the identity, and the three scale forms are checked in this
            // order so only one applies, reading one, two or four F2Dot14 values.
            float a = 1, b = 0, c = 0, d = 1;
            if ((componentFlags & HasScale) != 0)
            {
                a = d = ReadF2Dot14(data, position);
                position += 2;
            }
            else if ((componentFlags & HasXYScale) != 0)
            {
                a = ReadF2Dot14(data, position);
                d = ReadF2Dot14(data, position + 2);
                position += 4;
            }
            else if ((componentFlags & HasTwoByTwo) != 0)
            {
                a = ReadF2Dot14(data, position);
                b = ReadF2Dot14(data, position + 2);
                c = ReadF2Dot14(data, position + 4);
                d = ReadF2Dot14(data, position + 6);
                position += 8;
            }

            // System.Numerics uses row vectors, so the component's own matrix applies first and
            // the parent's second: a child offset (10,5) inside a parent offset (100,0) moves the
            // point (0,0) to (110,5).
            var componentTransform = new Matrix3x2(a, b, c, d, dx, dy) * transform;
            ReadGlyphOutline(componentGlyph, componentTransform, points, contourEnds, depth + 1);
        }
        while ((componentFlags & MoreComponents) != 0);
    }

    /// <summary>
    /// F2Dot14 is a signed 2.14 fixed-point value: raw 16384 is 1.0 and raw -8192 is -0.5.
    /// </summary>
    private static float ReadF2Dot14(byte[] data, int offset) => FontParser.ReadInt16(data, offset) / 16384f;
}

/// <summary>
/// Reads True-Type font files (glyf outlines; fonts with CFF outlines are not supported).
/// </summary>
internal static class FontParser
{
    public static FontData LoadFontFile(Stream fontStream, string fontName)
    {
        ArgumentNullException.ThrowIfNull(fontStream);

        byte[] data;
        // The stream is copied completely because FontData keeps reading glyphs from the array
        // long after loading.
        using (var memoryStream = new MemoryStream())
        {
            fontStream.CopyTo(memoryStream);
            data = memoryStream.ToArray();
        }

        // Only index errors raised while parsing are wrapped in InvalidDataException; other
        // exceptions pass through unchanged.
        try
        {
            return Parse(data, fontName);
        }
        catch (IndexOutOfRangeException ex)
        {
            throw new InvalidDataException("Invalid True-Type font data: " + fontName, ex);
        }
    }

    private static FontData Parse(byte[] data, string fontName)
    {
        // 12 bytes is the size of the table directory header that is read next.
        if (data.Length < 12)
            throw new InvalidDataException("Invalid True-Type font data: " + fontName);

        uint version = ReadUInt32(data, 0);
        if (version == 0x4F54544F) // 'OTTO'
            throw new NotSupportedException("Fonts with CFF outlines (OpenType .otf) are not supported: " + fontName);

        if (version != 0x00010000 && version != 0x74727565) // 1.0 or 'true'
            throw new InvalidDataException("Not a True-Type font: " + fontName);

        // Each table record is 16 bytes with the tag first and the table offset at byte 8; a
        // duplicated tag keeps the later record's offset.
        int tablesCount = ReadUInt16(data, 4);
        var tables = new Dictionary<string, int>();
        for (int i = 0; i < tablesCount; i++)
        {
            int record = 12 + i * 16;
            var tag = System.Text.Encoding.ASCII.GetString(data, record, 4);
            tables[tag] = (int)ReadUInt32(data, record + 8);
        }

        // A required table that is missing raises InvalidDataException naming the font and the
        // tag.
        int GetTable(string tag) => tables.TryGetValue(tag, out var offset) ? offset : throw new InvalidDataException($"True-Type font {fontName} has no '{tag}' table.");

        int head = GetTable("head");
        int unitsPerEm = ReadUInt16(data, head + 18);
        // A nonzero value selects the long loca format with 4-byte offsets that GetGlyphOffset
        // reads.
        bool isLongLoca = ReadInt16(data, head + 50) != 0;

        // numberOfHMetrics is raised to at least 1 when FontData is created, so the Math.Min in
        // ReadGlyph never yields -1.
        int glyphsCount = ReadUInt16(data, GetTable("maxp") + 4);
        int numberOfHMetrics = ReadUInt16(data, GetTable("hhea") + 34);

        var characterToGlyph = ReadCharacterMap(data, GetTable("cmap"));

        return new FontData(fontName, data, unitsPerEm, glyphsCount, characterToGlyph,
                            GetTable("glyf"), GetTable("loca"), isLongLoca, GetTable("hmtx"), Math.Max(1, numberOfHMetrics));
    }

    // Reads the Unicode subtable of the cmap table (format 12 when present, else format 4).
    private static Dictionary<uint, int> ReadCharacterMap(byte[] data, int cmap)
    {
        int subtablesCount = ReadUInt16(data, cmap + 2);
        int format4Offset = -1, format12Offset = -1;

        for (int i = 0; i < subtablesCount; i++)
        {
            int record = cmap + 4 + i * 8;
            int platformId = ReadUInt16(data, record);
            int encodingId = ReadUInt16(data, record + 2);
            int subtable = cmap + (int)ReadUInt32(data, record + 4);

            // Only Unicode subtables count: platform 0, or platform 3 with encoding 1 or 10. The
            // last format 12 subtable and the first format 4 one are kept, and format 12 is
            // preferred below because it can map code points above 0xFFFF.
            bool isUnicode = platformId == 0 || (platformId == 3 && (encodingId == 1 || encodingId == 10));
            if (!isUnicode)
                continue;

            int format = ReadUInt16(data, subtable);
            if (format == 12)
                format12Offset = subtable;
            else if (format == 4 && format4Offset < 0)
                format4Offset = subtable;
        }

        var map = new Dictionary<uint, int>();

        if (format12Offset >= 0)
        {
            // Each 12-byte group maps a run in sequence: start 0x41, end 0x43 and start glyph 36
            // map A, B and C to 36, 37 and 38. The 0x10FFFF bound keeps the loop inside the
            // Unicode range.
            uint groupsCount = ReadUInt32(data, format12Offset + 12);
            for (uint g = 0; g < groupsCount; g++)
            {
                int group = format12Offset + 16 + (int)g * 12;
                uint startCode = ReadUInt32(data, group);
                uint endCode = ReadUInt32(data, group + 4);
                uint startGlyph = ReadUInt32(data, group + 8);

                for (uint code = startCode; code <= endCode && code <= 0x10FFFF; code++)
                    map[code] = (int)(startGlyph + (code - startCode));
            }
        }
        else if (format4Offset >= 0)
        {
            // The stored value is twice the segment count; the four parallel arrays follow one
            // another, with two padding bytes between the end codes and the start codes.
            int segmentsCount = ReadUInt16(data, format4Offset + 6) / 2;
            int endCodes = format4Offset + 14;
            int startCodes = endCodes + segmentsCount * 2 + 2;
            int idDeltas = startCodes + segmentsCount * 2;
            int idRangeOffsets = idDeltas + segmentsCount * 2;

            for (int s = 0; s < segmentsCount; s++)
            {
                int endCode = ReadUInt16(data, endCodes + s * 2);
                int startCode = ReadUInt16(data, startCodes + s * 2);
                int idDelta = ReadInt16(data, idDeltas + s * 2);
                int rangeOffsetPosition = idRangeOffsets + s * 2;
                int idRangeOffset = ReadUInt16(data, rangeOffsetPosition);

                // Code 0xFFFF, which ends the last segment, is never mapped.
                for (int code = startCode; code <= endCode && code != 0xFFFF; code++)
                {
                    int glyph;
                    // With a zero range offset the glyph is the code plus idDelta modulo 65536:
                    // code 65 with delta -29 gives 36. Otherwise idRangeOffset is a byte distance
                    // from its own position into the glyph array, indexed by the code's distance
                    // from startCode, and a nonzero result also gets idDelta.
                    if (idRangeOffset == 0)
                    {
                        glyph = (code + idDelta) & 0xFFFF;
                    }
                    else
                    {
                        int glyphPosition = rangeOffsetPosition + idRangeOffset + (code - startCode) * 2;
                        glyph = ReadUInt16(data, glyphPosition);
                        if (glyph != 0)
                            glyph = (glyph + idDelta) & 0xFFFF;
                    }

                    // Glyph 0 is never stored, which matches TryGetGlyph treating it as absent.
                    if (glyph != 0)
                        map[(uint)code] = glyph;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Values are big-endian: bytes 0x01 0x02 read as 258. ReadInt16 sign-extends through the short
    /// cast, so 0xFF 0xFE reads as -2.
    /// </summary>
    internal static int ReadUInt16(byte[] data, int offset) => (data[offset] << 8) | data[offset + 1];

    internal static int ReadInt16(byte[] data, int offset) => (short)((data[offset] << 8) | data[offset + 1]);

    internal static uint ReadUInt32(byte[] data, int offset) => (uint)((data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]);
}
