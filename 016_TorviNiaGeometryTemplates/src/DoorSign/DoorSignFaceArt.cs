/*
 * Immutable record pairing one door-sign face's text and pattern outlines with its content and
 * named measurements.
 */
using System.Numerics;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.DoorSign;

public sealed record DoorSignFaceArt(
    string Face,Vector2[][] Text,Vector2[][] Pattern,
    DoorSignFace Content,IReadOnlyDictionary<string,double> Measures);
