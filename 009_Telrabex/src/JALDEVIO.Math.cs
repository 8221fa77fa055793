/*
 * Declares a mapper that accepts pushed 2D vectors, maps points into 3D and keeps a highlight
 * flag.
 */
using Telrabex.SharpEngine.Common;
using System.Numerics;

internal interface IPointMapper
{
    void Push(Vector2 vector);
    void Reset();
    Vector3 Map(Vector2 point);
    bool IsHighlighted { get; set; }
}
