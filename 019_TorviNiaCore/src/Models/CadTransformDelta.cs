/*
 * Represents a change between two transforms as added position and rotation offsets plus per-axis
 * size factors, and applies that change back to a transform. A delta is checked by reusing
 * CadTransform validation, so factors must be finite and positive.
 */
namespace TorviNia.Core.Models;

/// <summary>UI-neutral “move / rotate / size” deltas. Position / rotation are
/// additive offsets, <see cref="SizeFactor"/> is a relative-size multiplier.</summary>
public sealed record CadTransformDelta(
    CadVector3 Position,
    CadVector3 Rotation,
    CadVector3 SizeFactor)
{
    /// <summary>
    /// Divides sizes per axis, for example 2 to 3 gives a factor of 1.5. A zero size before the
    /// change yields an infinite or NaN factor, which Validate rejects.
    /// </summary>
    public static CadTransformDelta Between(CadTransform before, CadTransform after) => new(
        after.Position - before.Position,
        after.RotationDegrees - before.RotationDegrees,
        new CadVector3(
            after.Size.X / before.Size.X,
            after.Size.Y / before.Size.Y,
            after.Size.Z / before.Size.Z));

    /// <summary>
    /// Treats the size factors as a size, so they must be finite and positive, and the offsets must
    /// be finite.
    /// </summary>
    public void Validate()
    {
        new CadTransform(Position, Rotation, SizeFactor).Validate();
    }

    /// <summary>
    /// Checks the delta before applying it and the result after; the with expression carries
    /// MirrorScale over unchanged.
    /// </summary>
    public CadTransform Apply(CadTransform transform)
    {
        Validate();
        var result = transform with
        {
            Position = transform.Position + Position,
            RotationDegrees = transform.RotationDegrees + Rotation,
            Size = new CadVector3(
                transform.Size.X * SizeFactor.X,
                transform.Size.Y * SizeFactor.Y,
                transform.Size.Z * SizeFactor.Z)
        };
        result.Validate();
        return result;
    }
}
