/*
 * Lays out a string with a TrueType font loaded on demand and turns it into 3D triangle meshes,
 * per-character meshes, closed 2D or 3D outline polylines, or size and bounding measurements.
 * Every public method first loads the font once, then calls GetPositionalCharacters to place
 * glyphs in font units along a pen position. After that it scales the result by fontSize divided
 * by UnitsPerEm and maps x onto textDirection and y onto upDirection. Glyph curves are flattened
 * by CreateVectorData and cached on the glyph's outline list, keyed by segment count, and
 * triangulations are cached on each GlyphOutline. Scratch lists are held in instance fields, so
 * each mesh call fills and clears them within that call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Settings set through the properties are read when text is laid out, so a change affects only
/// later calls; spacing settings are fractions of the em and are converted to font units by
/// multiplying by UnitsPerEm.
/// </summary>
public class VectorFontFactory
{
  private readonly string _fontName;
  /// <summary>
  /// Row distance as a multiple of the em; 1.0 with a 2048-unit em moves each new line down 2048
  /// font units.
  /// </summary>
  private float _lineHeight = 1.0f;
  /// <summary>
  /// Extra advance after every glyph, as a fraction of the em, truncated to whole font units; 0.05
  /// with 2048 units per em adds 102.
  /// </summary>
  private float _charSpacing;
  /// <summary>
  /// Horizontal-only multiplier applied to x after scaling, so glyphs widen or narrow without
  /// changing height.
  /// </summary>
  private float _fontStretch = 1f;
  /// <summary>
  /// When null, the width of a space comes from the font's own space glyph, or from a third of the
  /// em if the font has none.
  /// </summary>
  private float? _spaceSize;
  /// <summary>
  /// Number of space widths a tab advances the pen.
  /// </summary>
  private int _tabSize = 4;

  /// <summary>
  /// Loaded lazily by EnsureFontData and kept for the factory's lifetime.
  /// </summary>
  private FontData? _fontData;

  /// <summary>
  /// Number of straight pieces each quadratic curve is split into; outlines are cached per count,
  /// so a new value builds and stores new outlines.
  /// </summary>
  private int _bezierCurveSegmentsCount = 8;

  /// <summary>
  /// Scratch buffer that CreateVectorData fills with one contour's points and clears before the
  /// next contour.
  /// </summary>
  private List<Vector2>? _tempContours;
  /// <summary>
  /// Per-character vertex lists collected by the combined CreateTextMesh, cleared at the end of
  /// each call.
  /// </summary>
  private List<List<Vector2>>? _fltContours;
  /// <summary>
  /// Per-character index lists matching _fltContours entry for entry, cleared together with it.
  /// </summary>
  private List<List<int>>? _fltIndices;
  /// <summary>
  /// Maps a character to its position in the FFChars list being built by GetPositionalCharacters.
  /// </summary>
  private Dictionary<char, int>? _indexLookup;


  public string FontName => _fontName;

  public float LineHeight
  {
    get => _lineHeight;
    set => _lineHeight = value;
  }

  public float CharSpacing
  {
    get => _charSpacing;
    set => _charSpacing = value;
  }

  public float FontStretch
  {
    get => _fontStretch;
    set => _fontStretch = value;
  }

  public float? SpaceSize
  {
    get => _spaceSize;
    set => _spaceSize = value;
  }

  public int TabSize
  {
    get => _tabSize;
    set => _tabSize = value;
  }

  public int BezierCurveSegmentsCount
  {
    get => _bezierCurveSegmentsCount;
    set => _bezierCurveSegmentsCount = value;
  }


  /// <summary>
  /// Accepts null or empty and substitutes the loader's default font name; the font itself is not
  /// loaded until the first layout or measurement call.
  /// </summary>
  public VectorFontFactory(string fontName)
  {
    if (string.IsNullOrEmpty(fontName))
    {
      // if font name is not set, use DefaultFontName defined in TrueTypeFontLoader

      fontName = TrueTypeFontLoader.Instance.DefaultFontName;

      // Only the fallback is checked here; a non-empty name passed by the caller is stored as
      // given.
      if (fontName == null)
        throw new ArgumentNullException(nameof(fontName));
    }

    this._fontName = fontName;
  }


  /// <summary>
  /// Builds one mesh with every visible glyph's triangles and returns null when the text has no
  /// glyphs, for example when it is empty or contains only spaces and line breaks.
  /// </summary>
  public StandardMesh? CreateTextMesh(string text, Vector3 textPosition, TextPositionTypes positionType, Vector3 textDirection, Vector3 upDirection,
    float fontSize, TextAlignment textAlignment = TextAlignment.Left, string? name = null)
  {
    EnsureFontData();

    // Directions are normalized so that font-unit distances scaled by fontSize map to world
    // lengths regardless of the lengths passed in.
    textDirection = Vector3.Normalize(textDirection);
    upDirection = Vector3.Normalize(upDirection);

    var offsetPosition = GetTextStartPosition(text, _fontData, textPosition, positionType, textDirection, upDirection, fontSize);
    return CreateTextMesh(text, offsetPosition, textDirection, upDirection, _fontData, fontSize, textAlignment, name);
  }

  /// <summary>
  /// Same placement as CreateTextMesh, but each visible character becomes its own mesh, tagged with
  /// its index in the original string.
  /// </summary>
  public List<(int charIndex, char character, StandardMesh characterMesh)> CreateIndividualTextMeshes(string text, Vector3 textPosition, TextPositionTypes positionType, Vector3 textDirection, Vector3 upDirection,
      float fontSize, TextAlignment textAlignment = TextAlignment.Left, string? meshNamePrefix = null)
  {
    EnsureFontData();

    textDirection = Vector3.Normalize(textDirection);
    upDirection = Vector3.Normalize(upDirection);

    var offsetPosition = GetTextStartPosition(text, _fontData, textPosition, positionType, textDirection, upDirection, fontSize);
    return CreateIndividualTextMeshes(text, offsetPosition, textDirection, upDirection, _fontData, fontSize, textAlignment, meshNamePrefix);
  }

  /// <summary>
  /// Measures in world units; unlike GetTextSize it also derives a start position for the measured
  /// text from positionType.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  public (Vector3 TextStartPosition, Vector2 TextSize) GetBoundingRectangle(string text, Vector3 textPosition, TextPositionTypes positionType, Vector3 textDirection, Vector3 upDirection,
    float fontSize)
  {
    EnsureFontData();

    textDirection = Vector3.Normalize(textDirection);
    upDirection = Vector3.Normalize(upDirection);

    // Get text bounds scaled to fontSize
    var (min, max) = GetTextBounds(text, _fontData);
    // Font units to world units; with fontSize 20 and 2048 units per em, scale is about 0.00977.
    var scale = fontSize / _fontData.UnitsPerEm;
    var textureCoordinateScale = scale * FontStretch;

    // Only the width carries FontStretch; height uses the plain scale.
    var textSize = new Vector2((max.X - min.X) * textureCoordinateScale, (max.Y - min.Y) * scale);

    var isFirstLineEmpty = text.StartsWith('\n') || text.StartsWith("\r\n");
    var emptyTopLines = 0;
    // Strips leading line-break characters and counts only the '\n' ones, so "\r\n\r\n" gives two
    // empty top lines.
    while (text.StartsWith('\r') || text.StartsWith('\n'))
    {
      if (text.StartsWith('\n'))
        emptyTopLines++;

      text = text.Substring(1);
    }


    Vector3 textStartPosition;
    // TopLeft uses textPosition as the start unless the text begins with a blank line, in which
    // case the start is pushed along upDirection by fontSize / LineHeight minus the scaled top of
    // the bounds.
    if (positionType == TextPositionTypes.TopLeft)
    {
      textStartPosition = textPosition;

      if (isFirstLineEmpty)
      {
        var offsetFirstEmptyLine = (fontSize / LineHeight) - (max.Y * scale);
        textStartPosition -= offsetFirstEmptyLine * upDirection;
      }
    }
    else if (positionType == TextPositionTypes.Baseline)
    {
      float firstLineOffset;

      // When the text began with blank lines, the whole-text top is used as the offset from
      // textPosition to the start.
      if (emptyTopLines > 0)
      {
        firstLineOffset = max.Y * scale;
      }
      else
      {
        // Trailing line breaks are removed so they do not count as a first line in the newline
        // search below.
        while (text.EndsWith('\n'))
        {
          // Remove trailing new line characters
          text = text.Substring(0, text.Length - 1);
        }

        // Despite its name this is the index of the first remaining newline, which ends the first
        // line.
        var lastLineEndIndex = text.IndexOf('\n');
        if (lastLineEndIndex == -1)
        {
          // Single line of text
          firstLineOffset = textSize.Y + (min.Y * scale);
        }
        else
        {
          var firstLineText = text.Substring(0, lastLineEndIndex);
          // Only the first line's top matters here, so it is measured alone.
          var (_, firstLineMax) = GetTextBounds(firstLineText, _fontData);
          firstLineOffset = firstLineMax.Y * scale;
        }
      }

      // The start moves up by the first line's ascent and forward by the scaled left edge, so
      // textPosition sits on the baseline at the ink's left edge.
      textStartPosition = textPosition + firstLineOffset * upDirection + (min.X * textureCoordinateScale * textDirection);
    }
    else
    {
      // Other position types take a point from MathUtils.GetCenterPosition and then subtract half
      // the size and textPosition's own X and Y components along the two directions.
      textStartPosition = MathUtils.GetCenterPosition(textPosition, (PositionTypes)positionType, textDirection, upDirection, textSize)
        - (0.5f * textSize.X + textPosition.X) * textDirection
        - (0.5f * textSize.Y - (textPosition.Y + textSize.Y)) * upDirection;
    }

    return (textStartPosition, textSize);
  }

  /// <summary>
  /// Returns 2D polylines scaled by fontSize with no placement applied; a character with several
  /// contours yields several entries with the same charIndex.
  /// </summary>
  public List<(int charIndex, char character, Vector2[] positions)> CreateIndividualTextOutlinePositions(string text, float fontSize, TextAlignment textAlignment = TextAlignment.Left)
  {
    EnsureFontData();

    return CreateTextOutlinePositions(text, _fontData, fontSize, textAlignment);
  }

  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  public Vector3[][] CreateTextOutlinePositions(string text, Vector3 textPosition, TextPositionTypes positionType, Vector3 textDirection, Vector3 upDirection,
    float fontSize, TextAlignment textAlignment = TextAlignment.Left)
  {
    EnsureFontData();

    textDirection = Vector3.Normalize(textDirection);
    upDirection = Vector3.Normalize(upDirection);

    var startPosition = GetTextStartPosition(text, _fontData, textPosition, positionType, textDirection, upDirection, fontSize);
    // These positions are already scaled by fontSize, so the loop below only applies stretch and
    // direction.
    var charactersContours = CreateTextOutlinePositions(text, _fontData, fontSize, textAlignment);
    var contouresCount = charactersContours.Count;

    var result = new Vector3[contouresCount][];
    // Only FontStretch is needed because the fontSize scale is already in the 2D positions.
    var textureCoordinateScale = FontStretch;

    for (var i = 0; i < contouresCount; i++)
    {
      var contourItem = charactersContours[i];
      var contourPositions = contourItem.positions;

      var contourVertices = new Vector3[contourPositions.Length];
      for (var j = 0; j < contourPositions.Length; j++)
      {
        // X is stretched and runs along textDirection, and Y runs along upDirection, both from the
        // computed start position.
        contourVertices[j] = startPosition +
          +contourPositions[j].X * textureCoordinateScale * textDirection +
          contourPositions[j].Y * upDirection;
      }

      result[i] = contourVertices;
    }

    return result;
  }


  /// <summary>
  /// Width and height in world units of the ink bounds of all placed glyphs, with stretch applied
  /// to the width; spaces add width only between glyphs.
  /// </summary>
  public Vector2 GetTextSize(string text, float fontSize)
  {
    EnsureFontData();

    var (min, max) = GetTextBounds(text, _fontData);
    var scale = fontSize / _fontData.UnitsPerEm;
    return new Vector2((max.X - min.X) * scale * FontStretch, (max.Y - min.Y) * scale);
  }

  /// <summary>
  /// The attribute tells the compiler _fontData is non-null after the call, which lets callers use
  /// it without null checks.
  /// </summary>
  [MemberNotNull(nameof(_fontData))]
  private void EnsureFontData()
  {
    if (_fontData != null)
      return;

    // Runs once per factory; later calls return early and reuse the stored font.
    _fontData = TrueTypeFontLoader.Instance.FindFont(FontName, true, true);
  }

  /// <summary>
  /// Returns the union of all placed glyph boxes in font units, laid out left-aligned; text with no
  /// glyphs returns two zero vectors.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  private (Vector2 min, Vector2 max) GetTextBounds(string text, FontData font)
  {
    if (string.IsNullOrEmpty(text))
      return (Vector2.Zero, Vector2.Zero);

    var characters = GetPositionalCharacters(text, font, TextAlignment.Left).Characters;
    if (characters.Count == 0)
      return (Vector2.Zero, Vector2.Zero);

    // Starting from the extreme float values lets the first glyph set all four bounds.
    float minx = float.MaxValue;
    float miny = float.MaxValue;
    float maxx = float.MinValue;
    float maxy = float.MinValue;

    foreach (var character in characters)
    {
      minx = MathF.Min(minx, character.MinPosition.X);
      miny = MathF.Min(miny, character.MinPosition.Y);
      maxx = MathF.Max(maxx, character.MaxPosition.X);
      maxy = MathF.Max(maxy, character.MaxPosition.Y);
    }

    return (new Vector2(minx, miny), new Vector2(maxx, maxy));
  }


  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  private StandardMesh? CreateTextMesh(string text, Vector3 textPosition, Vector3 textDirection, Vector3 upDirection, FontData fontData,
    float fontSize, TextAlignment textAlignment, string? name)
  {
    // Layout supplies each character's pen offset and an index into the shared outline list.
    var getPositionalCharactersResult = GetPositionalCharacters(text, fontData, textAlignment);
    var characters = getPositionalCharactersResult.Characters;
    var ffChars = getPositionalCharactersResult.FFChars;

    var charCount = characters.Count;
    if (charCount == 0)
      return null;

    // Temporary lists
    var contourLists = _fltContours;
    if (contourLists == null)
    {
      contourLists = new List<List<Vector2>>(charCount);
      _fltContours = contourLists;
    }
    else
    {
      contourLists.EnsureCapacity(charCount);
    }

    var indiceLists = _fltIndices;
    if (indiceLists == null)
    {
      indiceLists = new List<List<int>>(charCount);
      _fltIndices = indiceLists;
    }
    else
    {
      indiceLists.EnsureCapacity(charCount);
    }


    var scale = fontSize / fontData.UnitsPerEm;
    var textureCoordinateScale = scale * FontStretch;

    // Flatten glyphs
    for (int i = 0; i < charCount; i++)
    {
      var positionalCharacter = characters[i];
      var ffChar = ffChars[positionalCharacter.GlyphIndex];

      // Contours
      List<Vector2> globalVertices;

      // Indices
      List<int> indices;

      // Triangulation is done once per outline and stored on it, so repeated characters and later
      // calls reuse the same vertex and index lists.
      if (ffChar.ContourVertices != null && ffChar.ContourIndices != null)
      {
        indices = ffChar.ContourIndices;
        globalVertices = ffChar.ContourVertices;
      }
      else
      {
        // Several contours, such as a letter with a hole, go through the Triangulator instance; a
        // single contour uses the static overload on its points.
        if (ffChar.Contours.Length != 1)
        {
          var triangulator = new Triangulator(ffChar.Contours, true, false);
          triangulator.Triangulate(out globalVertices, out indices);
        }
        else
        {
          // A simpler case (such as the character 'I' or '!')
          indices = Triangulator.Triangulate(ffChar.Contours[0]);
          globalVertices = ffChar.Contours[0].ToList();
        }

        ffChar.ContourVertices = globalVertices;
        ffChar.ContourIndices = indices;
      }

      contourLists.Add(globalVertices);
      indiceLists.Add(indices);
    }

    var offsetX = scale;
    var offsetY = textureCoordinateScale;

    // Get total lengths
    var totalVertexCount = 0;
    var totalIndexCount = 0;
    for (var i = 0; i < charCount; i++)
    {
      totalVertexCount += contourLists[i].Count;
      totalIndexCount += indiceLists[i].Count;
    }

    var vertices = new PositionNormalTextureVertex[totalVertexCount];
    var triangleIndices = new int[totalIndexCount];

    // Fill memory and apply offsets
    var vertexOffset = 0;
    var indexOffset = 0;

    // Every vertex gets the same normal, perpendicular to the text plane; textDirection X and
    // upDirection Y give +Z.
    var crossVector = Vector3.Cross(textDirection, upDirection);

    for (int i = 0; i < charCount; i++)
    {
      var positionalCharacter = characters[i];
      var offsetPointX = positionalCharacter.OffsetX;
      var offsetPointY = positionalCharacter.OffsetY;

      var contourVerticesCount = contourLists[i].Count;
      for (int j = 0; j < contourVerticesCount; j++)
      {
        var point = contourLists[i][j];
        // The double negation equals adding (point.X + pen X) times the stretched scale along
        // textDirection; y is scaled along upDirection.
        var newPoint = textPosition - (-point.X - offsetPointX) * offsetY * textDirection + (point.Y + offsetPointY) * offsetX * upDirection;
        vertices[j + vertexOffset] = new PositionNormalTextureVertex(newPoint, crossVector, new Vector2(0, 0));
      }

      var indicesList = indiceLists[i];
      var indexCount = indicesList.Count;
      for (var j = 0; j < indexCount; j++)
      {
        // Indices are rebased into the combined array; if the first glyph had 10 vertices, the
        // second glyph's index 0 becomes 10.
        triangleIndices[j + indexOffset] = indicesList[j] + vertexOffset;
      }

      vertexOffset += contourVerticesCount;
      indexOffset += indexCount;
    }

    // Clearing keeps the cached per-outline lists out of the scratch lists once the mesh is built.
    contourLists.Clear();
    indiceLists.Clear();

    var textMesh = new StandardMesh(vertices, triangleIndices, name);

    return textMesh;
  }

  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  private List<(int charIndex, char character, StandardMesh characterMesh)> CreateIndividualTextMeshes(string text, Vector3 textPosition, Vector3 textDirection, Vector3 upDirection, FontData fontData,
    float fontSize, TextAlignment textAlignment, string? meshNamePrefix)
  {
    // Capacity is the string length, an upper bound on the number of visible characters.
    var characterMeshes = new List<(int charIndex, char character, StandardMesh characterMesh)>(text.Length);

    var getPositionalCharactersResult = GetPositionalCharacters(text, fontData, textAlignment);
    var characters = getPositionalCharactersResult.Characters;
    var ffChars = getPositionalCharactersResult.FFChars;

    if (characters.Count == 0)
      return characterMeshes;

    var scale = fontSize / fontData.UnitsPerEm;
    var textureCoordinateScale = scale * FontStretch;

    // Both start offsets stay zero here, so the pen position from layout is used directly.
    var startOffsetX = 0f;
    var startOffsetY = 0f;

    var crossVector = Vector3.Cross(textDirection, upDirection);

    // Flatten glyphs
    for (int i = 0; i < characters.Count; i++)
    {
      var positionalCharacter = characters[i];
      var offsetPointX = positionalCharacter.OffsetX + startOffsetX;
      var offsetPointY = positionalCharacter.OffsetY + startOffsetY;

      var ffChar = ffChars[positionalCharacter.GlyphIndex];

      List<Vector2> vertices;
      List<int> indices;

      if (ffChar.ContourVertices != null && ffChar.ContourIndices != null)
      {
        indices = ffChar.ContourIndices;
        vertices = ffChar.ContourVertices;
      }
      else
      {
        if (ffChar.Contours.Length != 1)
        {
          var triangulator = new Triangulator(ffChar.Contours, true, true);
          triangulator.Triangulate(out vertices, out indices);
        }
        else
        {
          // A simpler case (such as the character 'I' or '!')
          indices = Triangulator.Triangulate(ffChar.Contours[0]);
          vertices = ffChar.Contours[0].ToList();
        }

        ffChar.ContourVertices = vertices;
        ffChar.ContourIndices = indices;
      }

      var verticesCount = vertices.Count;
      var newVertices = new PositionNormalTextureVertex[verticesCount];
      for (var j = 0; j < verticesCount; j++)
      {
        var point = vertices[j];
        // Same mapping as the combined mesh: x with the stretched scale along textDirection, y
        // with the plain scale along upDirection.
        var newPoint = textPosition + (point.X + offsetPointX) * textureCoordinateScale * textDirection + (point.Y + offsetPointY) * scale * upDirection;
        newVertices[j] = new PositionNormalTextureVertex(newPoint, crossVector, new Vector2(0, 0));
      }

      string? meshName;
      // Names look like "prefix-A"; with no prefix each mesh is unnamed.
      if (!string.IsNullOrEmpty(meshNamePrefix))
        meshName = meshNamePrefix + "-" + positionalCharacter.Character;
      else
        meshName = null;

      // The index list is copied because the list itself belongs to the cached outline and is
      // shared with other meshes.
      var characterMesh = new StandardMesh(newVertices, indices.ToArray(), meshName);
      characterMeshes.Add((positionalCharacter.TextIndex, positionalCharacter.Character, characterMesh));
    }

    return characterMeshes;
  }

  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  private List<(int charIndex, char character, Vector2[] positions)> CreateTextOutlinePositions(string text, FontData fontData, float fontSize, TextAlignment textAlignment)
  {
    var charactersContours = new List<(int charIndex, char character, Vector2[] positions)>(text.Length);

    var getPositionalCharactersResult = GetPositionalCharacters(text, fontData, textAlignment);
    var characters = getPositionalCharactersResult.Characters;
    var ffChars = getPositionalCharactersResult.FFChars;

    if (characters.Count == 0)
      return charactersContours;

    // Outlines use the same scale on both axes; stretch is applied only by the public 3D overload.
    var scale = fontSize / fontData.UnitsPerEm;

    var startOffsetX = 0f;
    var startOffsetY = 0f;

    // Flatten glyphs
    for (int i = 0; i < characters.Count; i++)
    {
      var positionalCharacter = characters[i];

      var offsetPointX = positionalCharacter.OffsetX + startOffsetX;
      var offsetPointY = positionalCharacter.OffsetY + startOffsetY;

      var ffChar = ffChars[positionalCharacter.GlyphIndex];

      var contours = ffChar.Contours;
      var contoursCount = contours.Length;

      for (var j = 0; j < contoursCount; j++)
      {
        // Single contour consists of multiple points,
        // more contours are used to create more complex shapes.

        var contour = contours[j];
        var pointsCount = contour.Length;
        // One extra slot holds a copy of the first point; a 4-point contour becomes a 5-point
        // closed polyline.
        var newContour = new Vector2[pointsCount + 1];

        for (var k = 0; k < pointsCount; k++)
        {
          var point = contour[k];
          var newPoint = new Vector2((point.X + offsetPointX) * scale, (point.Y + offsetPointY) * scale);
          newContour[k] = newPoint;
        }

        // Last point must be identical to the first for 2D line drawing.
        // Make sure resulting contour is closed.
        newContour[newContour.Length - 1] = newContour[0];

        charactersContours.Add((positionalCharacter.TextIndex, positionalCharacter.Character, newContour));
      }
    }

    return charactersContours;
  }


  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  // Get text start position depending on TextPositionType (to align text to left bottom or center)
  // Baseline means that textPosition is text start position
  private Vector3 GetTextStartPosition(string text, FontData fontData, Vector3 textPosition, TextPositionTypes positionType, Vector3 textDirection, Vector3 upDirection, float fontSize)
  {
    Vector3 textStartPosition;

    // Baseline returns textPosition unchanged, so the first line's baseline starts exactly there.
    if (positionType == TextPositionTypes.Baseline)
    {
      textStartPosition = textPosition;
    }
    else
    {
      var (min, max) = GetTextBounds(text, fontData);
      var scale = fontSize / fontData.UnitsPerEm;

      // This size has no FontStretch applied, unlike GetBoundingRectangle.
      var textSize = new Vector2((max.X - min.X) * scale, (max.Y - min.Y) * scale);
      textStartPosition = MathUtils.GetCenterPosition(textPosition, (PositionTypes)positionType, textDirection, upDirection, textSize)
        - (0.5f * textSize.X + textPosition.X) * textDirection
        - (0.5f * textSize.Y - (textPosition.Y + textSize.Y)) * upDirection;

      // Shifts back by the scaled left edge so the ink, not the pen origin, lines up with the
      // computed position.
      textStartPosition -= min.X * scale * textDirection;

      float lineOffset;
      var lineBreakIndex = text.IndexOf('\n');
      // For one line the two shifts total max.Y times scale downward: -min.Y*scale minus (max.Y -
      // min.Y)*scale.
      if (lineBreakIndex == -1)
      {
        // Only one line of text means we move text baseline down
        // by delta of between text bounding box height and line height
        lineOffset = textSize.Y;

        textStartPosition -= min.Y * scale * upDirection;
      }
      else if (lineBreakIndex == 0 || (lineBreakIndex == 1 && text.IndexOf('\r') == 0))
      {
        lineOffset = fontSize / LineHeight;
      }
      else
      {
        // With several lines only the first line's top decides how far the baseline sits below the
        // computed position.
        var firstLine = text.Substring(0, lineBreakIndex);
        var firstLineBoundingBox = GetTextBounds(firstLine, fontData);
        lineOffset = firstLineBoundingBox.max.Y * scale;
      }

      textStartPosition -= lineOffset * upDirection;
    }

    return textStartPosition;
  }


  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  private (List<PositionedCharacter2> Characters, List<GlyphOutline> FFChars) GetPositionalCharacters(string text, FontData font, TextAlignment textAlignment)
  {
    // Truncation to int means spacing below one font unit has no effect.
    var indent = (int)(_charSpacing * font.UnitsPerEm);
    var rowHeight = (int)(_lineHeight * font.UnitsPerEm);

    int glpyhSize;
    // Space width priority: SpaceSize setting, then the font's own space glyph advance, then a
    // third of the em.
    if (_spaceSize != null)
      glpyhSize = (int)(_spaceSize * font.UnitsPerEm);
    else if (font.TryGetGlyph((uint)' ', out var spaceCharac))
      glpyhSize = spaceCharac.AdvanceWidth;
    else
      glpyhSize = (int)(0.3333f * font.UnitsPerEm);

    var curX = 0;
    var curY = 0;
    var longestLine = 0;

    // Alignment on single-line text has no visible effect, so it is reduced to Left and the width
    // measurements below are skipped.
    if (textAlignment != TextAlignment.Left)
    {
      if (GetNumLines(text) == 1)
         textAlignment = TextAlignment.Left;
    }

    if (textAlignment != TextAlignment.Left)
    {
      // Widest line overall and width of the first line, both in font units including spacing.
      longestLine = GetLineWidth(font, text, 0, indent, glpyhSize, int.MaxValue);
      var firstLine = GetLineWidth(font, text, 0, indent, glpyhSize, 1);

      // Right alignment starts the pen at the difference; widths 3000 and 2000 give 1000, and
      // Center halves it to 500.
      curX = longestLine - firstLine;

      if (textAlignment == TextAlignment.Center)
          curX /= 2;
    }

    var count = text.Length;
    var positionalCharacters = new List<PositionedCharacter2>(count);
    var ffchars = new List<GlyphOutline>(count);
    var indexLookup = _indexLookup;
    if (indexLookup == null)
    {
      indexLookup = new Dictionary<char, int>(count);
      _indexLookup = indexLookup;
    }
    var bezierCurveSegmentsCount = BezierCurveSegmentsCount;

    // The loop index is stored as TextIndex, so skipped spaces and control characters still count
    // in the reported positions.
    for (int i = 0; i < count; i++)
    {
      var characterAi = text[i];
      if (characterAi == ' ')
      {
        curX += glpyhSize;
        continue;
      }

      if (characterAi == '\t')
      {
        curX += glpyhSize * TabSize;
        continue;
      }

      if (characterAi == '\n')
      {
        // Font y grows upward, so each line break moves the pen down one row.
        curY -= rowHeight;

        if (textAlignment != TextAlignment.Left)
        {
          // The next line's width is measured from the character after the break to its own end,
          // to realign it against the widest line.
          var lineWidth = GetLineWidth(font, text, i + 1, indent, glpyhSize, 1);
          curX = longestLine - lineWidth;

          if (textAlignment == TextAlignment.Center)
            curX /= 2;

        }
        else
          curX = 0;

        continue;
      }

      // Other control characters, including '\r', are dropped without moving the pen.
      if (char.IsControl(characterAi))
        continue;

      GlyphInfo glyph;

      if (indexLookup.TryGetValue(characterAi, out var charachterBIndex))
      {
        glyph = ffchars[charachterBIndex].Glyph;
      }
      else
      {
        // Characters absent from the font use the font's missing-glyph shape and advance.
        if (!font.TryGetGlyph((uint)characterAi, out glyph))
          glyph = font.MissingGlyph;

        // Cache hash since a character may appear many times. We want it to exist once in the pool.
        var poly = glyph.Outlines;
        // Outlines are stored on the glyph object itself, one per curve segment count, so they
        // outlive this factory call.
        if (poly == null)
        {
          poly = new List<GlyphOutline>();
          glyph.Outlines = poly;
        }

        GlyphOutline? polyData = null;
        for (int j = 0; j < poly.Count; j++)
        {
          if (poly[j].BezierSegmentsCount == bezierCurveSegmentsCount)
          {
            polyData = poly[j];
            break;
          }
        }

        if (polyData == null)
        {
          // Allocated on first use and then reused for every glyph flattened by this factory.
          if (_tempContours == null)
            _tempContours = new List<Vector2>(256);

          var transformedContours = CreateVectorData(glyph, bezierCurveSegmentsCount, _tempContours);

          polyData = new GlyphOutline(glyph, bezierCurveSegmentsCount, transformedContours);
          poly.Add(polyData);
        }

        // The character's outline index is its position in ffchars, not the glyph id in the font.
        charachterBIndex = ffchars.Count;
        indexLookup.Add(characterAi, charachterBIndex);

        ffchars.Add(polyData);
      }

      // Glyph bounds offset by the pen position, in font units; GetTextBounds unions these.
      var positionalCharacterPosition = new Vector2(curX + glyph.MinX, curY + glyph.MinY);
      var positionalCharacterSize = new Vector2(curX + glyph.MaxX, curY + glyph.MaxY);

      var positionalCharacter = new PositionedCharacter2(characterAi, i, charachterBIndex, curX, curY, positionalCharacterPosition, positionalCharacterSize);
      positionalCharacters.Add(positionalCharacter);
      indexLookup.Clear();

      // Each glyph advances by its font advance plus the CharSpacing indent; spaces and tabs add
      // no indent.
      curX += glyph.AdvanceWidth + indent;
    }

    return new(positionalCharacters, ffchars);
  }

  /// <summary>
  /// Converts the given Glyph data into contour information that can be cached & tesselated
  /// where bezier curves are converted into multiple points to approximate their original shape
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  private static Vector2[][] CreateVectorData(GlyphInfo glyph, int bezierCurveSegmentsCount, List<Vector2> pointCache)
  {
    // Goes around each contour and manipulates the actual number of quadratic bezier segments
    var contourCount = glyph.ContourEndIndexes.Length;
    // One flattened point array per contour; ContourEndIndexes holds each contour's last point
    // index, so contour i spans from the previous end + 1 to its own end.
    var contours = new Vector2[contourCount][];

    // With 8 segments each curve is sampled at t = 0.125, 0.25, ..., 1.0, so the end point is
    // included and the start point is not repeated.
    var bezierIncrementStep = 1f / bezierCurveSegmentsCount;

    var startIndex = 0;

    for (var i = 0; i < contourCount; i++)
    {
      var endIndex = glyph.ContourEndIndexes[i];

      // Now iterate over each point in the contour and convert the bezier component to multiple points along the curve
      var numPoints = endIndex - startIndex + 1;
      var points = glyph.Points.AsSpan(startIndex, numPoints);

      var pointsCount2 = points.Length;

      // Start at the first on-curve point.
      var prev_i = 0;

      // Walking starts at the first on-curve point so every curve has a known on-curve start.
      while (prev_i < pointsCount2 && !points[prev_i].IsOnCurve)
        ++prev_i;

      // Iterating up to prev_i + count with modulo visits every point once and ends back on the
      // start; with 5 points starting at 1, j runs 2..6 and maps to 2,3,4,0,1.
      var i2 = prev_i + pointsCount2; 

      var prevPoint = points[prev_i].GetPoint();
      pointCache.Add(prevPoint);

      for (var j = prev_i + 1; j <= i2; ++j)
      {
        // Remember we are looking at a wrapped array, but need our actual indicies to caclulate
        var currPoint = points[j % pointsCount2];
        var currPointF = currPoint.GetPoint();

        // Always draw a line to - this might be a control point for a following quadratic segment though
        if (currPoint.IsOnCurve)
        {
          // An on-curve point after another on-curve point is a straight segment, so only the
          // point itself is added.
          pointCache.Add(currPointF);

          prevPoint = currPointF;
          continue;
        }

        // Look ahead to the next point, in case it's also an off curve
        // If it is off curve, imply the on-curve point in the middle - see TrueType Spec - https://developer.apple.com/fonts/TrueType-Reference-Manual/RM01/Chap1.html#USINGQD
        // TLDR - bezier curves can plot either a line or multiple points. The straight line is calculated
        // so we don't need to calc a bezier for it, but since it has no concept of 'single points' a bezier
        // curve will always need at least two control points, the second being on the final intended destination

        var nextPoint = points[(j + 1) % pointsCount2];
        Vector2 point2;

        if (nextPoint.IsOnCurve)
        {
          // When the point after the control is on-curve it is the curve's end, and j skips it so
          // it is not added again as a line point.
          j++;
          point2 = nextPoint.GetPoint();
        }
        else
        {
          // Two off-curve points in a row imply an on-curve point halfway between; (0,10) and
          // (10,10) give (5,10), which then starts the next curve.
          point2 = new((currPoint.X + nextPoint.X) * 0.50f, (currPoint.Y + nextPoint.Y) * 0.50f);
        }

        // Now the multi-point bezier - step along the curve
        for (var k = 1; k <= bezierCurveSegmentsCount; k++)
        {
          var interpolatedBezierPoint = BezierInterpolate(prevPoint, point2, currPointF, k * bezierIncrementStep);
          pointCache.Add(interpolatedBezierPoint);
        }

        prevPoint = point2;
      }

      var pointCache2 = pointCache.Count;
      // The point order is reversed while copying, so each stored contour runs opposite to the
      // font's point order.
      var contour = new Vector2[pointCache2];

      for (var j = 0; j < pointCache2; ++j)
      {
        contour[pointCache2 - j - 1] = pointCache[j];
      }

      contours[i] = contour;
      pointCache.Clear();

      startIndex = endIndex + 1;
    }

    return contours;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
  private int GetNumLines(string text)
  {
    // Counts '\n' plus one, so "\r\n" is one break and an empty string is one line.
    var numLines = 1;
    for (int i = 0; i < text.Length; i++)
    {
      if (text[i] == '\n')
      {
        numLines++;
      }
    }

    return numLines;
  }

  // Needed to help with any text that has multiple new lines
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  private int GetLineWidth(FontData font, string text, int startIndex, int indent, int glyphSize, int maxLines = int.MaxValue)
  {
    var dim = 0;
    var max = 0;

    for (int i = startIndex; i < text.Length; i++)
    {
      var character = text[i];
      if (character == ' ')
      {
        dim += glyphSize;
        continue;
      }
      else if (character == '\t')
      {
        dim += glyphSize * TabSize;
        continue;
      }
      else if (character == '\n')
      {
        // new line
        if (maxLines == 1)
          break;

        // A finished line is compared with the widest so far before the running width resets for
        // the next line.
        max = Math.Max(max, dim);

        dim = 0;
        maxLines--;
        continue;
      }
      else if (char.IsControl(character))
        continue;

      int chWidth;
      if (font.TryGetGlyph(character, out var chobj))
      {
        chWidth = chobj.AdvanceWidth;
      }
      else
      {
        chWidth = font.MissingGlyph.AdvanceWidth;
      }

      dim += chWidth + indent;
    }

    // The last line has no trailing newline, so it is compared here.
    max = Math.Max(max, dim);

    return max;
  }

  /// <summary>
  /// Quadratic Bezier by repeated linear interpolation; start (0,0), control (1,2), end (2,0) at t
  /// 0.5 gives (0.5,1) and (1.5,1), then (1,1).
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
  public static Vector2 BezierInterpolate(Vector2 startPoint, Vector2 endPoint, Vector2 controlPoint, float t)
  {
    var p0 = Vector2.Lerp(startPoint, controlPoint, t);
    var p1 = Vector2.Lerp(controlPoint, endPoint, t);
    return Vector2.Lerp(p0, p1, t);
  }

  /// <summary>
  /// One placed visible character: its pen position and ink bounds in font units plus the index of
  /// its outline in the FFChars list.
  /// </summary>
  [DebuggerDisplay("PositionedCharacter('{Character}': {OffsetX} {OffsetY})")]
  internal class PositionedCharacter2
  {
    public readonly char Character;

    /// <summary>
    /// Position of the character in the original string, including skipped characters before it.
    /// </summary>
    public readonly int TextIndex;
    /// <summary>
    /// Index into the FFChars list returned with this character, not a glyph id in the font.
    /// </summary>
    public readonly int GlyphIndex;
    /// <summary>
    /// Pen x and y where the glyph's origin is placed, before any fontSize scaling.
    /// </summary>
    public readonly float OffsetX;
    public readonly float OffsetY;

    /// <summary>
    /// Glyph bounds shifted by the pen position, used to measure the whole text.
    /// </summary>
    public readonly Vector2 MinPosition;
    public readonly Vector2 MaxPosition;

    public PositionedCharacter2(char character, int textIndex, int glyphIndex, float offsetX, float offsetY, Vector2 minPosition, Vector2 maxPosition)
    {
      Character = character;
      TextIndex = textIndex;
      GlyphIndex = glyphIndex;
      OffsetX = offsetX;
      OffsetY = offsetY;
      MinPosition = minPosition;
      MaxPosition = maxPosition;
    }
  }
}
