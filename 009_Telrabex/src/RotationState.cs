/*
 * Holds an indexed position with the cosine of an angle; Angle turns that cosine into radians, and
 * ToString shows it in degrees.
 */
using System;
using System.Numerics;

internal class RotationState
{
    public const float MinCosine = -1f;

    public int Index;
    public Vector3 Position;
        
    public float Cosine;

    public float Angle => MathF.Acos(Cosine);

    public RotationState()
    {
    }

    public RotationState(int index, Vector3 position)
    {
        Index = index;
        Position = position;
            
        // Starts at -1, so Angle reads π (180°) until Cosine is set; the parameterless constructor
        // leaves 0, giving 90°.
        Cosine = MinCosine;
    }

    public override string ToString()
    {
        return $"({Index}): {Position}; angle {Angle * 180/MathF.PI}°";
    }
}
