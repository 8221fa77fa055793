/*
 * Packs an object id into the high 16 bits of a uint and two normal components, each quantized to
 * a byte, into the low 16 bits. Unpacking shifts out the id and looks the low half up in a
 * 65,536-entry table built once, which rebuilds z as the non-negative root of 1 − x² − y².
 */
using System.Numerics;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Packed material id and camera-space normal for highlight lookup only.</summary>
internal static class SoftwarePixelAttribute
{
    internal const int MaximumObjects=0xFFFE;
    private static readonly Vector3[] NormalTable=BuildNormalTable();
    internal static uint Pack(int objectId,float normalX,float normalY)
        => (uint)(objectId<<16) | ((uint)Quantize(normalX)<<8) | Quantize(normalY);
    internal static int ObjectId(uint attribute) => (int)(attribute>>>16);
    internal static Vector3 Normal(uint attribute) => NormalTable[attribute & 0xFFFFu];

    private static Vector3[] BuildNormalTable()
    {
        var table=new Vector3[1<<16];
        for(var index=0;index<table.Length;index++)
        {
            var normalX=((index>>8) & 0xFF)/127.5f-1f;
            var normalY=(index & 0xFF)/127.5f-1f;
            table[index]=new(normalX,normalY,MathF.Sqrt(MathF.Max(0,1f-normalX*normalX-normalY*normalY)));
        }
        return table;
    }

    private static byte Quantize(float value)
        => (byte)Math.Clamp((int)MathF.Round((Math.Clamp(value,-1f,1f)+1f)*127.5f),0,255);
}
