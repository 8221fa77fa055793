/*
 * Defines the result objects for one pendant build and a mesh checker.
 * HolidayPendantMeshCheck.Analyze merges a triangle mesh's vertices on a 1e-6 grid, then counts
 * unpaired and repeated directed edges and connected pieces, and sums the signed enclosed volume.
 * HolidayPendantModel holds the inputs, issues, derived geometry, mesh, mesh check and status as
 * settable properties. It recomputes validity, validation entries, envelope size and record facts
 * from them on each read. HolidayPendantStatus pairs fixed key lists with four ordinal string
 * maps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// Analyze fills every count; VerticalDuplicate counts repeated edges whose ends share rounded X
/// and Y, and Valid ignores it.
/// </summary>
public sealed record HolidayPendantMeshCheck(int Open, int Duplicate, int Components, double Volume, int VerticalDuplicate = 0)
{
    public bool Closed => Open == 0;
    public bool Valid => Open == 0 && Duplicate == 0 && Volume > 0;
    public static HolidayPendantMeshCheck Analyze(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // Maps each rounded position to a dense id in first-seen order, so nearby vertices share
        // one id; for example, X values 0.0000004 and 0 both round to key 0.
        var key=new Dictionary<(long,long,long),int>();
        var id=mesh.TriangleIndices.Select(i=>K(mesh.Vertices[i].Position,key)).ToArray();
        // Union-find over the merged ids; F finds a root with path halving.
        int[] parent=Enumerable.Range(0,key.Count).ToArray();
        var edges=new Dictionary<(int,int),int>();double vol=0;
        // Steps over whole triangles only, so one or two trailing indices are ignored.
        for(int i=0;i+2<mesh.TriangleIndices.Length;i+=3){
            int a=id[i],b=id[i+1],c=id[i+2];(int A,int B)[] e={(a,b),(b,c),(c,a)};
            // Edges whose ends merge to one id are skipped, so collapsed triangles add no edges
            // and no unions.
            foreach((int A,int B)ed in e)
                if(ed.A!=ed.B){edges[(ed.A,ed.B)]=edges.GetValueOrDefault((ed.A,ed.B))+1;int u=F(parent,ed.A),v=F(parent,ed.B);if(u!=v)parent[u]=v;}
            // Adds the signed volume of the tetrahedron from the origin to this triangle, using
            // unmerged positions; the total is positive when the winding gives outward right-hand
            // normals.
            var p=mesh.Vertices[mesh.TriangleIndices[i]].Position;var q=mesh.Vertices[mesh.TriangleIndices[i+1]].Position;var r=mesh.Vertices[mesh.TriangleIndices[i+2]].Position;vol+=(p.X*(q.Y*r.Z-q.Z*r.Y)-p.Y*(q.X*r.Z-q.Z*r.X)+p.Z*(q.X*r.Y-q.Y*r.X))/6.0;
        }
        var keys=new(long,long,long)[key.Count];foreach(var kv in key)keys[kv.Value]=kv.Key;
        // In a closed, consistently wound mesh, each directed edge appears once and its reverse
        // appears once. An edge is open when its reverse count differs: a lone (a,b) adds one,
        // while counts 2 and 1 add two. Repeats in one direction are vertical when both ends share
        // rounded X and Y, and are duplicates otherwise.
        int open=0,dup=0,vd=0;foreach(var kv in edges){var (a,b)=kv.Key;int n=kv.Value;if(edges.GetValueOrDefault((b,a))!=n)open++;if(n>1){if(keys[a].Item1==keys[b].Item1&&keys[a].Item2==keys[b].Item2)vd++;else dup++;}}
        // Components counts distinct roots over the merged ids, so a triangle collapsed to a point
        // counts as its own piece unless it shares a vertex with another triangle.
        var unique=new HashSet<int>(id);return new(open,dup,unique.Select(x=>F(parent,x)).Distinct().Count(),vol,vd);int K(CadVector3 p,Dictionary<(long,long,long),int> d){var t=((long)Math.Round(p.X*1e6),(long)Math.Round(p.Y*1e6),(long)Math.Round(p.Z*1e6));if(!d.TryGetValue(t,out var i)){i=d.Count;d[t]=i;}return i;}int F(int[] q,int x){while(q[x]!=x){q[x]=q[q[x]];x=q[x];}return x;}
    }
}
public sealed class HolidayPendantStatus
{
    /// <summary>
    /// LineKeys are the first four Layers entries; Has looks only at Value.
    /// </summary>
    public static IReadOnlyList<string> Layers{get;}=new[]{"geom","struct","fit","path","mfg","real"};
    public static IReadOnlyList<string> LineKeys{get;}=new[]{"geom","struct","fit","path"};
    public Dictionary<string,string> Value{get;}=new(StringComparer.Ordinal);
    public Dictionary<string,string> Word{get;}=new(StringComparer.Ordinal);
    public Dictionary<string,string> Why{get;}=new(StringComparer.Ordinal);
    public Dictionary<string,string> Lim{get;}=new(StringComparer.Ordinal);
    public bool Has(string key)=>Value.ContainsKey(key);
}
public sealed class HolidayPendantModel
{
    public required IReadOnlyDictionary<string,TemplateParameterValue> Values{get;init;}
    public IReadOnlyDictionary<string,string>Raw{get;init;}
    public required string Style{get;init;}
    public int Rule{get;init;}=1;
    public List<HolidayPendantIssue>Issues{get;}=[];
    /// <summary>
    /// Levels are compared ordinally, so only the exact level "error" makes the model invalid; all
    /// other levels are returned by Notes.
    /// </summary>
    public bool IsValid=>!Issues.Any(i=>i.Level=="error");public bool GeometryFieldsBad{get;internal set;}public bool Drawable{get;internal set;}
    public HolidayPendantBody? Body{get;internal set;}public HolidayPendantDomainSet?Domain{get;internal set;}
    public double Dp{get;internal set;}public double Hh{get;internal set;}public double MaterialArea{get;internal set;}
    public int BasePlanRegions=>Material.Count;
    public int Links{get;internal set;}
    public IReadOnlyList<string>Members{get;}=new[]{"body"};
    public IReadOnlyList<HolidayPendantContent>Content{get;internal set;}=[];
    public IReadOnlyList<HolidayPendantHole>Holes{get;internal set;}=[];
    public IReadOnlyList<HolidayPendantBridgeShape>Bridges{get;internal set;}=[];
    public IReadOnlyList<HolidayPendantPrim>EngravePrims{get;internal set;}=[];
    public IReadOnlyList<HolidayPendantPrim>EmbossPrims{get;internal set;}=[];
    public HolidayPendantFloor?Floor{get;internal set;}
    public HolidayPendantSvgInfo? Svg{get;internal set;}
    public IReadOnlyList<HolidayPendantRegion>Material{get;internal set;}=[];
    public IReadOnlyList<HolidayPendantLayer>Layers{get;internal set;}=[];
    public IReadOnlyList<HolidayPendantComponent>Components{get;internal set;}=[];
    public IReadOnlyList<HolidayPendantHoleCheck>HoleChecks{get;internal set;}=[];
    public IReadOnlyList<HolidayPendantConnCheck>ConnChecks{get;internal set;}=[];
    public IReadOnlyList<HolidayPendantEmboss>EmbossChecks{get;internal set;}=[];
    public HolidayPendantTextLayout? Text{get;internal set;}
    public bool TextFromSnapshot{get;internal set;}
    public string? GlyphDigest{get;internal set;}
    public CadRigidPose Placement{get;internal set;}=CadRigidPose.Identity;
    public PlanterSolid?Solid{get;internal set;}
    public CadMeshData? Mesh{get;internal set;}
    public HolidayPendantMeshCheck?MeshCheck{get;internal set;}
    public string? Signature{get;internal set;}
    public (CadVector3 Min,CadVector3 Max) Envelope{get;internal set;}
    /// <summary>
    /// Computes per-axis extents from Envelope on each read.
    /// </summary>
    public IReadOnlyList<double> EnvelopeSize=>[Envelope.Max.X-Envelope.Min.X,Envelope.Max.Y-Envelope.Min.Y,Envelope.Max.Z-Envelope.Min.Z];
    public bool Default90{get;internal set;}
    public HolidayPendantRope?Rope{get;internal set;}
    public HolidayPendantFit?Fit{get;internal set;}
    public HolidayPendantPath?Path{get;internal set;}
    public HolidayPendantStatus Status{get;}=new();
    public IReadOnlyList<double> OutputSize{get;internal set;}
    public IEnumerable<HolidayPendantIssue>Errors=>Issues.Where(i=>i.Level=="error");
    /// <summary>
    /// Builds a new list from the error issues on every read; an issue without a field gets "b.L".
    /// </summary>
    public IReadOnlyList<TemplateValidationIssue>Validation{get{var x=new List<TemplateValidationIssue>();x.AddRange(Errors.Select(i=>new TemplateValidationIssue(i.Field??"b.L",i.Code,i.Message)));return x;}}
    public string CheckSummary=>HolidayPendantStatusBuilder.CheckSummary(this);
    public IEnumerable<HolidayPendantIssue>Notes=>Issues.Where(i=>i.Level!="error");
    public HolidayPendantDevice Device{get;internal set;}=HolidayPendantDevice.Default;
    public Dictionary<string,HolidayPendantEvidence>Evidence{get;}=new(StringComparer.Ordinal);
    public HolidayPendantRecordFacts Facts
    {get{string?s=Signature;bool v=IsValid&&Mesh is not null;var assets=new List<string>();assets.AddRange(Holes.Where(h=>h.Source=="asset").Select(h=>h.Id));return new(s,v,assets,GlyphDigest);}}
    /// <summary>
    /// Only the "body" role, the single entry in Members, returns a mesh.
    /// </summary>
    public CadMeshData? Member(string role)=>role=="body"?Mesh:null;
}
