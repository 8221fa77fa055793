/*
 * Checks a path sweep parameter object and returns a count derived from its section ratios. The
 * path has four control values per axis. The section is set by stations with matching widths,
 * heights and twists, and the frame mode and a reference direction are checked too. Validate then
 * tests the path derivative so it cannot vanish and, in fixed mode, cannot line up with the
 * reference.
 */
using System.Linq;
using System.Text.Json;
namespace TorviNia.Core.Procedural;
public static class CadPathSweepParameters
{
    public static int Validate(JsonElement parameters)
    {
        string[] required ={"controlX","controlY","controlZ","stations","widths","heights","twists","frame","reference"};
        if(parameters.ValueKind!=JsonValueKind.Object||parameters.EnumerateObject().Count()!=required.Length||required.Any(k=>!parameters.TryGetProperty(k,out _))) throw new InvalidDataException("PARAMETERS_INVALID");
        var control=new[]{Numbers(parameters,"controlX",4,4,-10000,10000),Numbers(parameters,"controlY",4,4,-10000,10000),Numbers(parameters,"controlZ",4,4,-10000,10000)};
        // Stations start at 0, end at 1 and rise by at least 0.001 each step.
        var stations=Numbers(parameters,"stations",3,9,0,1);if(stations[0]!=0||stations[^1]!=1||stations.Zip(stations.Skip(1)).Any(p=>p.Second-p.First<.001)) throw new InvalidDataException("SWEEP_STATION_ORDER");
        Numbers(parameters,"widths",stations.Length,stations.Length,.1,100);Numbers(parameters,"heights",stations.Length,stations.Length,.1,100);Numbers(parameters,"twists",stations.Length,stations.Length,-180,180);
        if(parameters.GetProperty("frame").ValueKind!=JsonValueKind.String||parameters.GetProperty("frame").GetString() is not("fixed" or "parallelTransport")) throw new InvalidDataException("SWEEP_FRAME_MODE");
        var reference=Numbers(parameters,"reference",3,3,-10000,10000);var length=Math.Sqrt(reference.Sum(x=>x*x));if(length<1E-10)throw new InvalidDataException("SWEEP_FRAME_DEGENERATE");reference=reference.Select(x=>x/length).ToArray();
        // derivative holds the three points 3*(P[i+1]-P[i]), each with x, y and z. At least one
        // axis must have all three points share a strict sign beyond 1e-6. A blend of them with
        // non-negative weights then keeps that component away from zero.
        var derivative=Enumerable.Range(0,3).Select(i=>control.Select(a=>3*(a[i+1]-a[i])).ToArray()).ToArray();if(!Enumerable.Range(0,3).Any(k=>derivative.All(d=>d[k]>1E-6)||derivative.All(d=>d[k]<-1E-6)))throw new InvalidDataException("SWEEP_PATH_REGULARITY_UNPROVEN");
        // Each of the three points is crossed with the unit reference, and the same rule is
        // applied with a 1e-8 margin.
        if(parameters.GetProperty("frame").GetString()=="fixed"){var vectors=derivative.Select(d=>new[]{reference[1]*d[2]-reference[2]*d[1],reference[2]*d[0]-reference[0]*d[2],reference[0]*d[1]-reference[1]*d[0]}).ToArray();if(!Enumerable.Range(0,3).Any(k=>vectors.All(d=>d[k]>1E-8)||vectors.All(d=>d[k]<-1E-8)))throw new InvalidDataException("SWEEP_FIXED_FRAME_PARALLEL_UNPROVEN");}
        // The ratio count comes from SectionRatios. Example: stations [0, 0.5, 1] all fall on
        // multiples of 1/16, which gives 27 ratios, so the result is 4 + 4*27 = 112.
        return 4+4*SectionRatios(parameters).Count;
    }
    /// <summary>
    /// Merges the stations with the 17 values i/16 and ten values near the ends into a sorted set,
    /// dropping duplicates. Stations are read with GetDouble unchecked, so this relies on Validate
    /// having checked them first.
    /// </summary>
    public static IReadOnlyList<double> SectionRatios(JsonElement parameters)
    { var ratios=new SortedSet<double>(parameters.GetProperty("stations").EnumerateArray().Select(v=>v.GetDouble())); for(int i=0;i<=16;i++) ratios.Add(i/16.0); foreach(var ratio in new[]{.001,.005,.01,.025,.05,.95,.975,.99,.995,.999}) ratios.Add(ratio); return ratios.ToArray(); }
    /// <summary>
    /// A wrong element count throws SWEEP_PARAMETER_COUNT, while a bad value throws
    /// PARAMETER_RANGE. The lazy Select runs at ToArray, so every element is checked before
    /// returning.
    /// </summary>
    static double[] Numbers(JsonElement parameters,string key,int minimumCount,int maximumCount,double minimum,double maximum){var array=parameters.GetProperty(key);if(array.ValueKind!=JsonValueKind.Array||array.GetArrayLength()<minimumCount||array.GetArrayLength()>maximumCount)throw new InvalidDataException("SWEEP_PARAMETER_COUNT");var values=array.EnumerateArray().Select(value=>{if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out double number)||!double.IsFinite(number)||number<minimum||number>maximum)throw new InvalidDataException("PARAMETER_RANGE");return number;}).ToArray();return values;}
}
