/*
 * Checks a NURBS surface parameter object and throws on the first rule it breaks. Poles form a
 * rectangular grid of u rows by v columns, each between 2 and 16, holding 3-number points, and
 * weights must have the same shape. Direction then applies the curve rules for degree, knots and
 * multiplicities to the u and v directions separately, each against its own pole count.
 */
using System.Linq;
using System.Text.Json;
namespace TorviNia.Core.Procedural;
public static class CadNurbsSurfaceParameters
{
    public static void Validate(JsonElement parameters)
    {
        string[] required ={"poles","weights","uDegree","vDegree","uKnots","vKnots","uMultiplicities","vMultiplicities"};
        if (parameters.ValueKind!=JsonValueKind.Object||parameters.EnumerateObject().Count()!=required.Length||required.Any(key=>!parameters.TryGetProperty(key,out _))) throw new InvalidDataException("PARAMETERS_INVALID");
        // Only the first row is checked here, so a non-array first row is reported as
        // CONTROL_NET_LIMIT. Later rows are checked in the next loop.
        var poles=parameters.GetProperty("poles");if(poles.ValueKind!=JsonValueKind.Array||poles.GetArrayLength()<2||poles.GetArrayLength()>16||poles[0].ValueKind!=JsonValueKind.Array||poles[0].GetArrayLength()<2||poles[0].GetArrayLength()>16) throw new InvalidDataException("CONTROL_NET_LIMIT");
        // vCount is taken from the first row and every row must match it, so a ragged net throws
        // CONTROL_NET_RECTANGULAR.
        int uCount=poles.GetArrayLength(),vCount=poles[0].GetArrayLength();foreach(var row in poles.EnumerateArray()){if(row.ValueKind!=JsonValueKind.Array||row.GetArrayLength()!=vCount) throw new InvalidDataException("CONTROL_NET_RECTANGULAR");foreach(var point in row.EnumerateArray()){if(point.ValueKind!=JsonValueKind.Array||point.GetArrayLength()!=3) throw new InvalidDataException("CONTROL_POINT_RANGE");foreach(var v in point.EnumerateArray())Number(v,-10000,10000,"CONTROL_POINT_RANGE");}}
        // Weights mirror the pole grid row for row, and each weight must lie between 1e-6 and 1e6.
        var weights=parameters.GetProperty("weights");if(weights.ValueKind!=JsonValueKind.Array||weights.GetArrayLength()!=uCount) throw new InvalidDataException("NURBS_WEIGHTS_INVALID");foreach(var row in weights.EnumerateArray()){if(row.ValueKind!=JsonValueKind.Array||row.GetArrayLength()!=vCount)throw new InvalidDataException("NURBS_WEIGHTS_INVALID");foreach(var v in row.EnumerateArray())Number(v,1e-6,1e6,"NURBS_WEIGHTS_INVALID");}
        Direction(parameters,"u",uCount);Direction(parameters,"v",vCount);
    }
    static void Direction(JsonElement parameters,string direction,int count)
    { var d=parameters.GetProperty(direction+"Degree");if(d.ValueKind!=JsonValueKind.Number||!d.TryGetInt32(out int degree)||degree<1||degree>Math.Min(8,count-1)) throw new InvalidDataException("NURBS_DEGREE_INVALID");var knots=parameters.GetProperty(direction+"Knots");var mults=parameters.GetProperty(direction+"Multiplicities");if(knots.ValueKind!=JsonValueKind.Array||knots.GetArrayLength()<2||knots.GetArrayLength()>count||mults.ValueKind!=JsonValueKind.Array||mults.GetArrayLength()!=knots.GetArrayLength()) throw new InvalidDataException("NURBS_KNOTS_INVALID");double previous=-1;int total=0;for(int idx=0;idx<knots.GetArrayLength();idx++){bool boundary=idx==0||idx==knots.GetArrayLength()-1;double value=Number(knots[idx],0,1,"NURBS_KNOTS_INVALID");if(value<=previous||(idx==0&&value!=0)||(idx==knots.GetArrayLength()-1&&value!=1)) throw new InvalidDataException("NURBS_KNOTS_INVALID");previous=value;if(mults[idx].ValueKind!=JsonValueKind.Number||!mults[idx].TryGetInt32(out int multiplicity)||multiplicity<1||(boundary?multiplicity!=degree+1:multiplicity>degree)) throw new InvalidDataException("NURBS_MULTIPLICITIES_INVALID");total+=multiplicity;}if(total!=count+degree+1) throw new InvalidDataException("NURBS_MULTIPLICITIES_INVALID");}
    /// <summary>
    /// This is the same bounds check as in the curve validator: a non-number, non-finite or
    /// out-of-range value throws the given code.
    /// </summary>
    static double Number(JsonElement value,double minimum,double maximum,string code){if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out double v)||!double.IsFinite(v)||v<minimum||v>maximum)throw new InvalidDataException(code);return v;}
}
