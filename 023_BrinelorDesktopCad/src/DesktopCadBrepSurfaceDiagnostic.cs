/*
 * Checks a face selection against its B-rep source and turns a JSON mesh response into a validated
 * diagnostic record. Freeze re-parses the source and confirms the selection still matches it and
 * can still reach the face. Read rejects any response whose header, limits, array lengths or
 * triangles disagree. For each vertex it then derives a unit normal and an ordered curvature pair
 * from the surface jet, or records a reason when it cannot.
 */
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
namespace Brinelor.Desktop.Cad;
public sealed record DesktopCadBrepSurfaceDiagnostic(string SourceFingerprint, DesktopCadBrepFaceReference Face, IReadOnlyList<DesktopCadBrepDiagnosticVertex> Vertices, IReadOnlyList<int> Indices) {
  /// <summary>
  /// Strict options: a missing required constructor argument or any unknown JSON property makes
  /// deserialization throw, so extra fields are rejected rather than ignored.
  /// </summary>
  static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){RespectRequiredConstructorParameters=true,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
  /// <summary>
  /// The selection is stale if its fingerprint, project, item, revision or output differs from the
  /// parsed source. The face is returned unchanged only if some selectable edge lists it.
  /// </summary>
  internal static DesktopCadBrepFaceReference Freeze(string source,DesktopCadBrepSelection selection,DesktopCadBrepFaceReference face){ArgumentNullException.ThrowIfNull(source);ArgumentNullException.ThrowIfNull(selection);ArgumentNullException.ThrowIfNull(face);if(source.Length>67108864) throw new InvalidDataException("BREP_SOURCE_LIMIT");var p=JsonSerializer.Deserialize<CadBrepProgram>(source,Json)!;p.Validate();if(selection.SourceFingerprint!=CadBrepDocumentState.Fingerprint(source)||selection.Project!=p.Project||selection.Item!=p.Item||selection.Revision!=p.Revision||selection.Output!=p.Output)throw new InvalidDataException("BREP_SELECTION_STALE");if(!selection.Edges.Any(e=>e.Selectable&&e.Faces.Contains(face)))throw new InvalidDataException("RequiresRebinding");return face;}
  /// <summary>
  /// Up to 24576 indices are allowed, three per triangle for the 8192-triangle limit. Every
  /// triangle needs three distinct in-range vertices, and positions, uv, jets and reasons must have
  /// equal lengths.
  /// </summary>
  internal static DesktopCadBrepSurfaceDiagnostic Read(JsonElement value,string fingerprint,DesktopCadBrepFaceReference face){if(value.GetProperty("version").GetInt32()!=1||value.GetProperty("method").GetString()!="native-trimmed-face-mesh-D2"||value.GetProperty("coordinateSpace").GetString()!="source-mm"||value.GetProperty("vertexLimit").GetInt32()!=4096||value.GetProperty("triangleLimit").GetInt32()!=8192||JsonSerializer.Deserialize<DesktopCadBrepFaceReference>(value.GetProperty("face"),Json)!=face)throw new InvalidDataException("SURFACE_DIAGNOSTIC_RESPONSE");int orientation=value.GetProperty("orientation").GetInt32();var positions=value.GetProperty("positions");var coordinates=value.GetProperty("uv");var jets=value.GetProperty("jets");var reasons=value.GetProperty("reasons");int count=positions.GetArrayLength();var indices=value.GetProperty("indices").EnumerateArray().Select(x=>x.GetInt32()).ToArray();if(orientation is not (-1 or 1)||count is<3 or>4096||coordinates.GetArrayLength()!=count||jets.GetArrayLength()!=count||reasons.GetArrayLength()!=count||indices.Length is<3 or>24576)throw new InvalidDataException("SURFACE_DIAGNOSTIC_MESH");if(indices.Length%3!=0||indices.Any(i=>i<0||i>=count))throw new InvalidDataException("SURFACE_DIAGNOSTIC_MESH");for(int i=0;i<indices.Length;i+=3)if(indices[i]==indices[i+1]||indices[i]==indices[i+2]||indices[i+1]==indices[i+2])throw new InvalidDataException("SURFACE_DIAGNOSTIC_TRIANGLE");var vertices=new List<DesktopCadBrepDiagnosticVertex>();
      // Each position axis must be finite and at most 10000 in magnitude; uv only has to be
      // finite.
      for(int i=0;i<count;i++){var p1=positions[i].EnumerateArray().Select(x=>x.GetDouble()).ToArray();var uv=coordinates[i].EnumerateArray().Select(x=>x.GetDouble()).ToArray();if(p1.Length!=3||p1.Any(x=>!double.IsFinite(x)||Math.Abs(x)>10000)||uv.Length!=2||uv.Any(x=>!double.IsFinite(x)))throw new InvalidDataException("SURFACE_DIAGNOSTIC_POSITION");var p=new CadVector3(p1[0],p1[1],p1[2]);var jet=jets[i];
        // A null jet must carry exactly the reason SURFACE_D2_UNAVAILABLE and yields no normal or
        // curvature.
        if(jet.ValueKind==JsonValueKind.Null){if(reasons[i].GetString()!="SURFACE_D2_UNAVAILABLE")throw new InvalidDataException("SURFACE_DIAGNOSTIC_MISSING_REASON");vertices.Add(new(p,uv[0],uv[1],null,null,null,null,"SURFACE_D2_UNAVAILABLE"));continue;}
        // A present jet forbids a reason, and the jet's own position must lie within 1e-4 of the
        // mesh position.
        if(reasons[i].ValueKind!=JsonValueKind.Null)throw new InvalidDataException("SURFACE_DIAGNOSTIC_CONTRADICTORY_REASON");var j=JsonSerializer.Deserialize<CadSurfaceJet>(jets[i],Json)!;if(!new[]{j.Position,j.Du,j.Dv,j.Duu,j.Duv,j.Dvv}.All(Finite)||Length(j.Position-p)>1e-4)throw new InvalidDataException("SURFACE_DIAGNOSTIC_D2");
        // The normal is Du × Dv. If the operator is not three entries long or the normal is
        // shorter than 1e-14, the vertex keeps its jet but takes the comparison's reason.
        var sample=CadSurfaceContinuity.Compare(j,j,j.Du,null);var n=new CadVector3(j.Du.Y*j.Dv.Z-j.Du.Z*j.Dv.Y,j.Du.Z*j.Dv.X-j.Du.X*j.Dv.Z,j.Du.X*j.Dv.Y-j.Du.Y*j.Dv.X);var length=Length(n);if(sample.FirstOperator is not {Length:3}||!double.IsFinite(length)||length<1e-14){vertices.Add(new(p,uv[0],uv[1],j,null,null,null,sample.Reason));continue;}
        // s is read as the symmetric matrix [[s0,s1],[s1,s2]], whose eigenvalues are mean ±
        // radius; s=(3,0,1) gives 1 and 3. Orientation -1 flips them and the normal, and Min/Max
        // reorder the pair to -3 and -1.
        var s=sample.FirstOperator;var mean=(s[0]+s[2])/2;var radius=Math.Sqrt(Math.Pow((s[0]-s[2])/2,2)+s[1]*s[1]);var left=(mean-radius)*orientation;var right=(mean+radius)*orientation;if(!double.IsFinite(left)||!double.IsFinite(right))vertices.Add(new(p,uv[0],uv[1],j,null,null,null,"NONFINITE_CURVATURE"));else vertices.Add(new(p,uv[0],uv[1],j,new(n.X/length*orientation,n.Y/length*orientation,n.Z/length*orientation),Math.Min(left,right),Math.Max(left,right),null));}
      return new(fingerprint,face,vertices.AsReadOnly(),Array.AsReadOnly(indices));}
  static bool Finite(CadVector3 p)=>double.IsFinite(p.X)&&double.IsFinite(p.Y)&&double.IsFinite(p.Z);
  static double Length(CadVector3 p)=>Math.Sqrt(p.X*p.X+p.Y*p.Y+p.Z*p.Z);
}
