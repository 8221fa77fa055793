/*
 * Checks a NURBS curve parameter object and returns its control-point count. The object must have
 * exactly the five listed keys. Poles, weights, degree, knots and multiplicities are checked in
 * that order, and the first failing check decides the error code.
 */
using System.Linq;
using System.Text.Json;
namespace TorviNia.Core.Procedural;
public static class CadNurbsCurveParameters
{
    public static int Validate(JsonElement parameters)
    {
        string[] required ={"poles","weights","degree","knots","multiplicities"};
        if (parameters.ValueKind!=JsonValueKind.Object||parameters.EnumerateObject().Count()!=required.Length||required.Any(key=>!parameters.TryGetProperty(key,out _))) throw new InvalidDataException("PARAMETERS_INVALID");
        var poles=parameters.GetProperty("poles");if(poles.ValueKind!=JsonValueKind.Array||poles.GetArrayLength()<2||poles.GetArrayLength()>64) throw new InvalidDataException("CURVE_CONTROL_POINT_LIMIT");
        int count=poles.GetArrayLength();foreach(var pole in poles.EnumerateArray()){if(pole.ValueKind!=JsonValueKind.Array||pole.GetArrayLength()!=3) throw new InvalidDataException("CONTROL_POINT_RANGE");foreach(var v in pole.EnumerateArray())Number(v,-10000,10000,"CONTROL_POINT_RANGE");}
        var weights=parameters.GetProperty("weights");if(weights.ValueKind!=JsonValueKind.Array||weights.GetArrayLength()!=count) throw new InvalidDataException("NURBS_WEIGHTS_INVALID");foreach(var v in weights.EnumerateArray())Number(v,1e-6,1e6,"NURBS_WEIGHTS_INVALID");
        // Degree runs from 1 to 8 and must stay below the pole count, so two poles allow only
        // degree 1.
        var degreeProperty=parameters.GetProperty("degree");if(degreeProperty.ValueKind!=JsonValueKind.Number||!degreeProperty.TryGetInt32(out int degree)||degree<1||degree>Math.Min(8,count-1)) throw new InvalidDataException("NURBS_DEGREE_INVALID");
        var knots=parameters.GetProperty("knots");var mults=parameters.GetProperty("multiplicities");if(knots.ValueKind!=JsonValueKind.Array||knots.GetArrayLength()<2||knots.GetArrayLength()>count||mults.ValueKind!=JsonValueKind.Array||mults.GetArrayLength()!=knots.GetArrayLength()) throw new InvalidDataException("NURBS_KNOTS_INVALID");
        // Knots are distinct values that rise strictly from exactly 0 to exactly 1, and repeats
        // are carried in multiplicities. Each end knot must repeat degree+1 times, and each inner
        // knot at most degree times.
        double previous=-1;int total=0;for(int idx=0;idx<knots.GetArrayLength();idx++){bool boundary=idx==0||idx==knots.GetArrayLength()-1;double value=Number(knots[idx],0,1,"NURBS_KNOTS_INVALID");if(value<=previous||(idx==0&&value!=0)||(idx==knots.GetArrayLength()-1&&value!=1)) throw new InvalidDataException("NURBS_KNOTS_INVALID");previous=value;if(mults[idx].ValueKind!=JsonValueKind.Number||!mults[idx].TryGetInt32(out int multiplicity)||multiplicity<1||(boundary?multiplicity!=degree+1:multiplicity>degree)) throw new InvalidDataException("NURBS_MULTIPLICITIES_INVALID");total+=multiplicity;}
        // The expanded knot vector must have poles + degree + 1 entries. Example: five poles of
        // degree 2, with knots [0, 0.5, 1] and multiplicities [3, 2, 3], sum to 8 = 5 + 2 + 1.
        if(total!=count+degree+1) throw new InvalidDataException("NURBS_MULTIPLICITIES_INVALID");
        return count;
    }
    /// <summary>
    /// Rejects non-numbers, NaN, infinity and values outside the inclusive range, throwing the
    /// caller's error code.
    /// </summary>
    static double Number(JsonElement value,double minimum,double maximum,string code){if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out double v)||!double.IsFinite(v)||v<minimum||v>maximum)throw new InvalidDataException(code);return v;}
}
