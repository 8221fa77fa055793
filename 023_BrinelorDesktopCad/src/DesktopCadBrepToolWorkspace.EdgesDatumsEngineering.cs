/*
 * Answers B-rep tool calls about edges, datum planes and engineering or export checks, all against
 * the workspace's current source text and its fingerprint. Edge queries filter the selectable
 * edges of a selection catalog and store the matching keys under a new selection id, tagged with
 * the fingerprint so that a later SelectionKeys call rejects them once the source changes. Receipt
 * data are read back newest first, and the Current* properties stop at the first failed or stale
 * receipt. Tool arguments pass through Arguments<T>, which checks the argument type the catalog
 * expects and turns parse errors into schema-bearing exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;
public sealed partial class DesktopCadBrepToolWorkspace {
 /// <summary>
 /// SingleOrDefault throws if two corners share the same ordered pair, and no match reports a stale
 /// selection; first and second are matched in order, so swapping them selects a different corner
 /// or none.
 /// </summary>
 private DesktopCadBrepSketchCornerChoice ResolveSketchCorner(Guid first,Guid second)=>DesktopCadBrepSketchCorner.List(_source).SingleOrDefault(c=>c.First==first&&c.Second==second)??throw new InvalidOperationException("SKETCH_CORNER_SELECTION_STALE");
 /// <summary>
 /// A selection is valid only while its stored fingerprint equals the current SourceFingerprint, so
 /// any source edit after the query makes every older selection id fail here.
 /// </summary>
 private string[] SelectionKeys(string id){ if(id==null||!_selections.TryGetValue(id,out var value)||value.Source!=SourceFingerprint) throw new InvalidOperationException("BREP_SELECTION_STALE"); return value.Keys; }
 /// <summary>
 /// The face's Node id is matched against program node Ids and replaced by that node's Instance;
 /// the role must be non-blank and at most 64 characters.
 /// </summary>
 private static DesktopCadBrepFaceReference Resolve(CadBrepProgram program,Face face){ var node=face==null?null:program.Nodes.SingleOrDefault(n=>n.Id==face.Node); if(node==null||string.IsNullOrWhiteSpace(face.Role)||face.Role.Length>64) throw new InvalidDataException("BREP_SELECTION_SOURCE"); return new DesktopCadBrepFaceReference(node.Instance,face.Role); }
 private static CadVector3 Vector(double[] values){ if(values==null||values.Length!=3) throw new InvalidDataException("BREP_TOOL_VECTOR"); return new(values[0],values[1],values[2]); }
 private static CadBrepProgram ReadProgram(string source)=>JsonSerializer.Deserialize<CadBrepProgram>(source,Json)??throw new InvalidDataException("BREP_SOURCE_EMPTY");
 /// <summary>
 /// Requested tool and catalog must agree on T before any parsing. For the NURBS and path-sweep
 /// tools the "parameters" object is validated first, and its errors are wrapped with the tool's
 /// argument schema. A JsonException whose path starts with $.parameters becomes PARAMETERS_INVALID
 /// for those tools; a null result throws InvalidDataException without the schema wrapper.
 /// </summary>
 private static T Arguments<T>(DesktopCadBrepToolRequest request){ if(ArgumentType(request.Tool,request.Catalog)!=typeof(T)) throw new InvalidOperationException("BREP_TOOL_ARGUMENT_CONTRACT_MISMATCH"); if(request.Arguments.ValueKind==JsonValueKind.Object&&request.Arguments.TryGetProperty("parameters",out var values)) try{ if(request.Tool is "set_nurbs_surface" or "register_nurbs_asset")CadNurbsSurfaceParameters.Validate(values);else if(request.Tool=="set_path_sweep")CadPathSweepParameters.Validate(values); }catch(InvalidDataException error){throw new DesktopCadBrepArgumentsException(ArgumentSchema(request.Tool,request.Catalog),error,error.Message);} try{return JsonSerializer.Deserialize<T>(request.Arguments,Json)??throw new InvalidDataException("BREP_TOOL_ARGUMENTS");}catch(JsonException error){throw new DesktopCadBrepArgumentsException(ArgumentSchema(request.Tool,request.Catalog),error,request.Tool is "set_nurbs_surface" or "set_path_sweep" or "register_nurbs_asset"&&error.Path?.StartsWith("$.parameters",StringComparison.Ordinal)==true?"PARAMETERS_INVALID":"BREP_TOOL_ARGUMENTS");} }
 /// <summary>
 /// The receipt records the fingerprint current at the time of the call, which is what the Current*
 /// properties later compare against.
 /// </summary>
 private DesktopCadBrepToolReceipt Receipt(DesktopCadBrepToolRequest request,string status,string code,string node,object data)=>new(request.CallId,status,code,SourceFingerprint,node,JsonSerializer.SerializeToElement(data,Json));
 /// <summary>
 /// The result must carry the fingerprint of the new source, and its selection must name the same
 /// project, item, output and revision as the parsed program. When a previous source exists, the
 /// evidence must hold a rebuildProof linking the previous and new fingerprints; a first evaluation
 /// needs none.
 /// </summary>
 private static void ValidateResult(string source,string previous,DesktopCadBrepResult result){ var program=ReadProgram(source); var fingerprint=CadBrepDocumentState.Fingerprint(source); var selection=result.Selection; if(result.SourceFingerprint!=fingerprint||selection==null||selection.SourceFingerprint!=fingerprint||selection.Project!=program.Project||selection.Item!=program.Item||selection.Output!=program.Output||selection.Revision!=program.Revision) throw new InvalidDataException("BREP_TOOL_RESULT_IDENTITY"); if(previous!=null&&(result.Evidence.ValueKind!=JsonValueKind.Object||!result.Evidence.TryGetProperty("rebuildProof",out var proof)||proof.GetProperty("previousSourceFingerprint").GetString()!=CadBrepDocumentState.Fingerprint(previous)||proof.GetProperty("sourceFingerprint").GetString()!=fingerprint)) throw new InvalidDataException("BREP_REBUILD_PROOF_REQUIRED"); }
 /// <summary>
 /// Walks objects and arrays recursively; names are compared ordinally, so "a" and "A" count as
 /// different properties.
 /// </summary>
 private static void CheckDuplicateProperties(JsonElement value){ if(value.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var property in value.EnumerateObject()){if(!names.Add(property.Name))throw new InvalidDataException("BREP_TOOL_DUPLICATE_PROPERTY");CheckDuplicateProperties(property.Value);}}else if(value.ValueKind==JsonValueKind.Array){foreach(var v in value.EnumerateArray())CheckDuplicateProperties(v);} }
 private static bool IsDatumMutation(string tool)=>tool is "add_datum_plane" or "set_datum_plane" or "bind_sketch_datum" or "unbind_sketch_datum";
 /// <summary>
 /// Datum edits are accepted only for the four listed catalog versions; each branch returns the new
 /// source text produced by DesktopCadBrepDatums rather than changing _source here.
 /// </summary>
 private string ChangeDatum(DesktopCadBrepToolRequest request){ if(CatalogVersion is not ("desktop-brep-tools-v45"or"desktop-brep-tools-v44"or"desktop-brep-tools-v43"or"desktop-brep-tools-v42"))throw new NotSupportedException("BREP_TOOL_VERSION"); switch(request.Tool){case "add_datum_plane":return DesktopCadBrepDatums.Add(_source,Arguments<AddDatumInput>(request).Definition);case "set_datum_plane":{var v=Arguments<SetDatumInput>(request);return DesktopCadBrepDatums.Change(_source,v.Node,v.Definition);}case "bind_sketch_datum":{var v=Arguments<BindDatumInput>(request);return DesktopCadBrepDatums.BindPreservingWorld(_source,v.Sketch,v.Datum);}case "unbind_sketch_datum":return DesktopCadBrepDatums.UnbindPreservingWorld(_source,Arguments<UnbindDatumInput>(request).Sketch);default:throw new NotSupportedException("BREP_TOOL_UNKNOWN");} }
 /// <summary>
 /// ExpectedCount must be 1 to 64, at least one filter must be given, at most two faces may be
 /// named, and curve must be null, line, circle or other.
 /// </summary>
 private object FindEdges(CadBrepProgram program,DesktopCadBrepSelection catalog,EdgeQueryInput query){ if(query.ExpectedCount is < 1 or > 64)throw new InvalidDataException("BREP_EDGE_QUERY_RANGE"); if((query.Faces==null||query.Faces.Length==0)&&query.Node==null&&query.Curve==null&&query.Direction==null&&query.Within==null&&query.Radius==null&&query.Length==null)throw new InvalidDataException("BREP_EDGE_QUERY_EMPTY"); if(query.Faces is {Length:>2}||query.Curve is not (null or "line" or "circle" or "other"))throw new InvalidDataException("BREP_EDGE_QUERY_RANGE");
 // The direction is normalised and the tolerance turned into a cosine bound; for example (0,0,2)
 // with 10 degrees gives (0,0,1) and about 0.9848, lowered by 1e-12 so an edge exactly on the
 // limit still passes.
 var faces=(query.Faces??Array.Empty<Face>()).Select(f=>Resolve(program,f)).ToArray(); Guid? node=null; if(query.Node!=null)node=program.Nodes.SingleOrDefault(x=>x.Id==query.Node)?.Instance??throw new InvalidDataException("BREP_SELECTION_SOURCE"); CadVector3? direction=null; double cosine=0; if(query.Direction is {} d){ if(d.Vector is not {Length:3}||!double.IsFinite(d.ToleranceDegrees)||d.ToleranceDegrees<0||d.ToleranceDegrees>45)throw new InvalidDataException("BREP_EDGE_QUERY_RANGE"); var length=Math.Sqrt(d.Vector.Sum(v=>v*v)); if(!double.IsFinite(length)||length<1e-9)throw new InvalidDataException("BREP_EDGE_QUERY_RANGE"); direction=new CadVector3(d.Vector[0]/length,d.Vector[1]/length,d.Vector[2]/length); cosine=Math.Cos(d.ToleranceDegrees*Math.PI/180)-1e-12;}
 // Box corners need three finite values with min not above max on each axis; radius and length
 // ranges need finite, non-negative bounds with min not above max.
 var box=query.Within; if(box!=null&&(box.Min is not {Length:3}||box.Max is not {Length:3}||box.Min.Concat(box.Max).Any(v=>!double.IsFinite(v))||Enumerable.Range(0,3).Any(i=>box.Min[i]>box.Max[i])))throw new InvalidDataException("BREP_EDGE_QUERY_RANGE"); foreach(var range in new[]{query.Radius,query.Length})if(range!=null&&(!double.IsFinite(range.Min)||!double.IsFinite(range.Max)||range.Min<0||range.Min>range.Max))throw new InvalidDataException("BREP_EDGE_QUERY_RANGE");
 // Only selectable edges are searched, and if any of them lacks geometry the whole query fails
 // instead of skipping it, so the geometry dereferences below cannot hit null.
 var selectable=catalog.Edges.Where(e=>e.Selectable).ToArray(); if(selectable.Length!=0 && selectable.Any(e=>e.Geometry==null))throw new InvalidOperationException("BREP_EDGE_GEOMETRY_UNAVAILABLE");
 // An edge matches only if it touches every named face and passes each given filter. The direction
 // test uses the absolute dot product, so reversed edges match too. The box must contain the whole
 // edge bounds, and a radius or length filter rejects edges with no such value.
 var matches=selectable.Where(e=>faces.All(f=>e.Faces.Contains(f))&&(query.Curve==null||e.Geometry!.Kind==query.Curve)&&(node==null||e.Faces.Any(f=>f.Instance==node))&&(direction==null||e.Geometry!.Direction is {} along&&Math.Abs(along.X*direction.Value.X+along.Y*direction.Value.Y+along.Z*direction.Value.Z)>=cosine)&&(box==null||e.Geometry!.BoundsMin.X>=box.Min[0]&&e.Geometry.BoundsMax.X<=box.Max[0]&&e.Geometry.BoundsMin.Y>=box.Min[1]&&e.Geometry.BoundsMax.Y<=box.Max[1]&&e.Geometry.BoundsMin.Z>=box.Min[2]&&e.Geometry.BoundsMax.Z<=box.Max[2])&&(query.Radius==null||e.Geometry!.Radius is {} radius&&radius>=query.Radius.Min&&radius<=query.Radius.Max)&&(query.Length==null||e.Geometry!.Length is {} length&&length>=query.Length.Min&&length<=query.Length.Max)).ToArray();
 // The node map throws if two nodes share an Instance. A count mismatch is classed by comparison,
 // not by a plain count: zero matches give NONE, too many AMBIGUOUS, too few but nonzero
 // COUNT_MISMATCH. For example, five matches when two are expected is AMBIGUOUS, and only the
 // first MaximumQueryCandidates are described, with the rest counted.
 var names=program.Nodes.ToDictionary(x=>x.Instance,x=>x.Id); object Describe(DesktopCadBrepEdge e)=>new{key=e.Key,owners=e.Faces.Select(f=>names[f.Instance]).Distinct().ToArray(),roles=e.Faces.Select(f=>f.Role).ToArray(),curve=e.Geometry!.Kind,center=e.Geometry.Center,direction=e.Geometry.Direction,radius=e.Geometry.Radius,length=e.Geometry.Length,bounds=new[]{e.Geometry.BoundsMin,e.Geometry.BoundsMax},sharedFaceCount=e.Faces.Count}; if(matches.Length!=query.ExpectedCount)throw new DesktopCadBrepSelectionMismatchException(matches.Length==0?"BREP_SELECTION_NONE":matches.Length>query.ExpectedCount?"BREP_SELECTION_AMBIGUOUS":"BREP_SELECTION_COUNT_MISMATCH",matches.Length,query.ExpectedCount,matches.Take(MaximumQueryCandidates).Select(Describe).ToArray(),Math.Max(matches.Length-MaximumQueryCandidates,0));
 // The store holds at most 64 selections and this method never evicts, so the 65th query fails
 // until entries are removed elsewhere.
 if(_selections.Count>=64)throw new InvalidOperationException("BREP_SELECTION_SET_LIMIT"); var selectionId=Guid.NewGuid().ToString("N");_selections.Add(selectionId,(SourceFingerprint,matches.Select(e=>e.Key).ToArray()));return new{selectionId,selectedCount=matches.Length,sourceFingerprint=SourceFingerprint,value=matches.Select(Describe).ToArray()}; }
 /// <summary>
 /// Receipts are scanned from last to first and scanning stops at the first failed or stale one, so
 /// measurements from before a later failure are hidden; the newest receipt carrying "measurements"
 /// wins.
 /// </summary>
 public IReadOnlyList<DesktopCadBrepEdgeMeasurement> CurrentEdgeMeasurements=>
  IsEmpty?Array.Empty<DesktopCadBrepEdgeMeasurement>():_calls.Values.Reverse().Select(entry=>entry.Receipt).TakeWhile(receipt=>receipt.Status=="success"&&receipt.SourceFingerprint==SourceFingerprint).Where(receipt=>receipt.Data.TryGetProperty("measurements",out _)).Select(receipt=>receipt.Data.GetProperty("measurements")).Select(value=>(IReadOnlyList<DesktopCadBrepEdgeMeasurement>)Array.AsReadOnly(JsonSerializer.Deserialize<DesktopCadBrepEdgeMeasurement[]>(value,Json)??throw new InvalidDataException("BREP_MEASUREMENT_CONTRACT"))).FirstOrDefault()??Array.Empty<DesktopCadBrepEdgeMeasurement>();
 /// <summary>
 /// Returns null for catalog versions outside the list or an empty workspace; otherwise reads the
 /// value that DispatchEngineeringAsync stored under "engineeringRequest" and freezes it against
 /// the current source before returning it.
 /// </summary>
 public DesktopCadBrepEngineeringRequest? CurrentEngineeringRequest=>CatalogVersion is not("desktop-brep-tools-v45" or "desktop-brep-tools-v35"or"desktop-brep-tools-v44"or"desktop-brep-tools-v34"or"desktop-brep-tools-v43"or"desktop-brep-tools-v42"or"desktop-brep-tools-v41"or"desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36")||IsEmpty?null:_calls.Values.Reverse().Select(entry=>entry.Receipt).TakeWhile(receipt=>receipt.Status=="success"&&receipt.SourceFingerprint==SourceFingerprint).Where(receipt=>receipt.Data.TryGetProperty("engineeringRequest",out _)).Select(receipt=>DesktopCadBrepEngineeringRequest.Read(receipt.Data.GetProperty("engineeringRequest").GetString()??throw new InvalidDataException("ENGINEERING_REQUEST_SCHEMA"))).Select(request=>{request.Freeze(_source);return request;}).FirstOrDefault();
 /// <summary>
 /// _regionEvaluator is set only by OpenNewItemsAsync, so workspaces built through OpenNewItemsCore
 /// alone report ENGINEERING_UNAVAILABLE. Both face lists need 1 to 16 entries. The preview is
 /// inspected as a mesh item under the program's item id, and the string returned by Freeze is what
 /// CurrentEngineeringRequest later reads back.
 /// </summary>
 private async Task<object> DispatchEngineeringAsync(DesktopCadBrepToolRequest request,CancellationToken token){ if(_regionEvaluator==null)throw new NotSupportedException("ENGINEERING_UNAVAILABLE"); var input=Arguments<EngineeringInput>(request); var program=ReadProgram(_source); if(input.OuterFaces is not{Length:>=1 and<=16}||input.InnerFaces is not{Length:>=1 and<=16})throw new InvalidDataException("ENGINEERING_FACE_LIMIT"); var engineeringRequest=new DesktopCadBrepEngineeringRequest(1,input.MinimumThickness,input.OuterFaces.Select(f=>Resolve(program,f)).ToArray(),input.InnerFaces.Select(f=>Resolve(program,f)).ToArray(), input.Direction,input.Section); var requestFingerprint=engineeringRequest.Freeze(_source); var item=CadAdvancedGeometryExecutor.FromWorld(_result.Preview,"Engineering preview") with{ItemId=program.Item};var source=new CadBrepObjectSource(item.Id,program.Item,_source,SourceFingerprint,_source,SourceFingerprint,CadQuerySource.GeometryHash(item.MeshData),null,item.Transform); var inspection=await DesktopCadBrepEngineeringInspection.InspectAsync(_regionEvaluator,source,item,engineeringRequest,token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); return new{sourceFingerprint=SourceFingerprint,engineeringRequest=requestFingerprint,space="source-mm",findings=inspection.Inspection.Findings,requestState="Unknown"}; }
 /// <summary>
 /// Same newest-first scan as above; a stored threshold outside 0.0001 to 10 throws instead of
 /// being skipped, matching the range DispatchExportInspectionAsync enforces.
 /// </summary>
 public double? CurrentExportThreshold=>CatalogVersion is not("desktop-brep-tools-v45" or"desktop-brep-tools-v35"or"desktop-brep-tools-v44"or"desktop-brep-tools-v43"or"desktop-brep-tools-v42"or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36")||IsEmpty?null:_calls.Values.Reverse().Select(entry=>entry.Receipt).TakeWhile(receipt=>receipt.Status=="success"&&receipt.SourceFingerprint==SourceFingerprint).Where(receipt=>receipt.Data.TryGetProperty("exportThreshold",out _)).Select(receipt=>receipt.Data.GetProperty("exportThreshold").GetDouble()).Select(value=>!double.IsFinite(value)||value<.0001||value>10?throw new InvalidDataException("EXPORT_INSPECTION_SCHEMA"):(double?)value).FirstOrDefault();
 /// <summary>
 /// STL bytes are produced by the evaluator from the preview and inspected in memory, and
 /// cancellation is checked again after both awaits before the result is built.
 /// </summary>
 private async Task<object> DispatchExportInspectionAsync(DesktopCadBrepToolRequest request,CancellationToken token){ if(_regionEvaluator==null)throw new NotSupportedException("EXPORT_INSPECTION_UNAVAILABLE");var input=Arguments<ExportInspectionInput>(request); if(!double.IsFinite(input.Threshold)||input.Threshold<0.0001||input.Threshold>10)throw new InvalidDataException("EXPORT_INSPECTION_SCHEMA");var program=ReadProgram(_source);var item=CadAdvancedGeometryExecutor.FromWorld(_result.Preview,"Candidate STL inspection") with{ItemId=program.Item};var source=new CadBrepObjectSource(item.Id,program.Item,_source,SourceFingerprint,_source,SourceFingerprint,CadQuerySource.GeometryHash(item.MeshData),null,item.Transform);var bytes=await _regionEvaluator.CreateStlInspectionArtifactAsync(source,item,token).ConfigureAwait(false);var inspection=await DesktopCadBrepActualExportInspection.InspectAsync(_regionEvaluator,source,item,bytes,input.Threshold,token).ConfigureAwait(false);token.ThrowIfCancellationRequested();return new{sourceFingerprint=SourceFingerprint,threshold=input.Threshold,result=inspection.ReadData(),excludedFromProject="actual candidate STL bytes; no external file written; final placed draft is re-exported and rechecked before adoption",requestState="Unknown"}; }
 public bool IsItemSet=>_creation?.IndependentItems==true;
 /// <summary>
 /// Returns an empty list unless the creation authority marks independent items and the workspace
 /// has content.
 /// </summary>
 public IReadOnlyList<DesktopCadBrepItemOutput> ItemOutputs=>IsItemSet&&!IsEmpty?ReadItemSet(_source,_creation).Items.ToArray():Array.Empty<DesktopCadBrepItemOutput>();
 /// <summary>
 /// Availability is checked before the workspace is built. The delegate calls EvaluateAsync when
 /// there is no previous source and RebuildAsync otherwise, which is the case where ValidateResult
 /// demands a rebuild proof.
 /// </summary>
 public static async Task<DesktopCadBrepToolWorkspace> OpenNewItemsAsync(IDesktopCadBrepEvaluator evaluator,Guid project,Guid anchorItem,CancellationToken cancellationToken=default){ArgumentNullException.ThrowIfNull(evaluator);await evaluator.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);var result=OpenNewItemsCore(project,anchorItem,(next,previous,token)=>previous==null?evaluator.EvaluateAsync(next,token):evaluator.RebuildAsync(next,previous,token));result._regionEvaluator=evaluator;result._inspectContinuity=evaluator.InspectContinuityAsync;return result; }
 /// <summary>
 /// Builds the workspace without a region evaluator or continuity inspector, so engineering and
 /// export tools are unavailable on workspaces made only through this path.
 /// </summary>
 internal static DesktopCadBrepToolWorkspace OpenNewItemsCore(Guid project,Guid anchorItem,Func<string,string,CancellationToken,Task<DesktopCadBrepResult>> evaluate)=>new(new DesktopCadBrepCreationAuthority(project,anchorItem,true),evaluate);
}
