/*
 * Builds wireframe outlines of hex prisms, boxes, cylinders, tubes and cable winder tails, and
 * turns the inspector's current field values into edit operations for one object. Each outline
 * method yields closed end loops at both ends of a shape, plus open two-point segments that join
 * the loops. RefPrim and CableWinderTailOutlines return (polyline, closed) pairs, while BoxOutline
 * returns BookmarkPageShape values that carry a label, tone and layer.
 * BuildInspectorEditOperationsAsync may await scale resolution or mesh measurement. After those
 * awaits it checks that the inspector inputs and the command source are unchanged, and only then
 * returns its operations.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Shared;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
/// <summary>
/// Every shape is extruded along Z. A hex prism gets hexagons at A0 and A1 with one edge per
/// vertex. A box gets rectangles at Z1 and Z0 with four vertical edges. Any other shape gets
/// 24-point circles of Radius around (U, V), with inner circles as well for a tube.
/// </summary>
private static IEnumerable<(Vector3[] Polyline,bool Closed)> RefPrim(BearingHousingReferencePrimitive p){
Vector3 q(double x,double y,double z)=>new((float)x,(float)y,(float)z);
// Each step of i turns the angle by 2π/24, which is 15 degrees, so i = 6 gives 90 degrees and the
// point (U, V + radius).
Vector3 ring(double radius,double z,int i){var a=i*Math.PI*2/24;return q(p.U+Math.Cos(a)*radius,p.V+Math.Sin(a)*radius,z);}
if(p.Shape==BearingHousingReferenceShape.HexPrism){
var pts=BearingHousingHardwareLayout.HexagonRing(p.U,p.V,p.AcrossFlats,p.Rotation);
yield return(pts.Select(v=>q(v.X,v.Y,p.A0)).ToArray(),true);
yield return(pts.Select(v=>q(v.X,v.Y,p.A1)).ToArray(),true);
foreach(var v in pts)yield return(new[]{q(v.X,v.Y,p.A0),q(v.X,v.Y,p.A1)},false);}
else if(p.Shape==BearingHousingReferenceShape.Box){
var b=p.Bounds;
Vector3[] rect(double z)=>new[]{new Vector3((float)b.X0,(float)b.Y0,(float)z),new Vector3((float)b.X1,(float)b.Y0,(float)z),new Vector3((float)b.X1,(float)b.Y1,(float)z),new Vector3((float)b.X0,(float)b.Y1,(float)z)};
yield return(rect(b.Z1),true);
yield return(rect(b.Z0),true);
foreach(var (x,y) in new[]{(b.X0,b.Y0),(b.X1,b.Y0),(b.X1,b.Y1),(b.X0,b.Y1)})yield return(new[]{new Vector3((float)x,(float)y,(float)b.Z0),new Vector3((float)x,(float)y,(float)b.Z1)},false);}
else{
yield return(Enumerable.Range(0,24).Select(i=>ring(p.Radius,p.A0,i)).ToArray(),true);
yield return(Enumerable.Range(0,24).Select(i=>ring(p.Radius,p.A1,i)).ToArray(),true);
// An inner radius at or below the tolerance draws no inner circles, so the tube is outlined like a
// solid cylinder.
if(p.Shape==BearingHousingReferenceShape.Tube&&p.InnerRadius>SplitCollarAxisRotationTolerance){
yield return(Enumerable.Range(0,24).Select(i=>ring(p.InnerRadius,p.A0,i)).ToArray(),true);
yield return(Enumerable.Range(0,24).Select(i=>ring(p.InnerRadius,p.A1,i)).ToArray(),true);}
// With i = 0, 6, 12 and 18, this draws four side lines at 0, 90, 180 and 270 degrees, all on the
// outer radius.
for(var i=0;i<24;i+=6)yield return(new[]{ring(p.Radius,p.A0,i),ring(p.Radius,p.A1,i)},false);}}

/// <summary>
/// Only the top rectangle at z1 carries the label; the bottom rectangle and the four vertical edges
/// pass null. The z1 and z0 parameters are not adjacent in the signature, so callers must pass them
/// in that order.
/// </summary>
private static IEnumerable<BookmarkPageShape> BoxOutline(double x0,double y0,double x1,double y1,double z1,string? label,string tone,string layer,double z0){
CadVector3[] rect(double z)=>new[]{new CadVector3(x0,y0,z),new CadVector3(x1,y0,z),new CadVector3(x1,y1,z),new CadVector3(x0,y1,z)};
yield return new BookmarkPageShape(rect(z1),true,label,tone,layer);
yield return new BookmarkPageShape(rect(z0),true,null,tone,layer);
foreach(var (x,y) in new[]{(x0,y0),(x1,y0),(x1,y1),(x0,y1)})yield return new BookmarkPageShape(new[]{new CadVector3(x,y,z0),new CadVector3(x,y,z1)},false,null,tone,layer);}

private static IEnumerable<(CadVector3[] Polyline,bool Closed)> CableWinderTailOutlines(string end,IReadOnlyDictionary<string,TemplateParameterValue> values,CableWinderTail tail,CadVector3 offset){
// The parameter keys take the form "j" + end + "." followed by a suffix.
var prefix="j"+end+".";
var barrelDiameter=CableWinderParameterResolver.N(values,prefix+"bd");
var barrelLength=CableWinderParameterResolver.N(values,prefix+"bl");
var width=CableWinderParameterResolver.N(values,prefix+"w");
var height=CableWinderParameterResolver.N(values,prefix+"h");
var length=CableWinderParameterResolver.N(values,prefix+"l");
var t=tail.Direction;
var magnitude=Math.Sqrt(t.X*t.X+t.Y*t.Y+t.Z*t.Z);
// A zero-length direction cannot be normalized, so the tail yields no outlines at all.
if(magnitude<SplitCollarAxisRotationTolerance)yield break;
t=new CadVector3(t.X/magnitude,t.Y/magnitude,t.Z/magnitude);
// u is t turned 90 degrees about Z within the XY plane. When t is almost vertical, ul is near zero
// and u falls back to the X axis.
var ux=-t.Y;var uy=t.X;var ul=Math.Sqrt(ux*ux+uy*uy);
var u=ul<SplitCollarAxisRotationTolerance?new CadVector3(1,0,0):new CadVector3(ux/ul,uy/ul,0);
// v is the cross product t × u, which completes a unit right-handed frame. For example, t =
// (1,0,0) gives u = (0,1,0) and v = (0,0,1).
var v=new CadVector3(t.Y*u.Z-t.Z*u.Y,t.Z*u.X-t.X*u.Z,t.X*u.Y-t.Y*u.X);
var start=new CadVector3(tail.Tip.X+offset.X,tail.Tip.Y+offset.Y,tail.Tip.Z+offset.Z);
CadVector3 at(CadVector3 origin,double along,double side,double up)=>new(origin.X+t.X*along+u.X*side+v.X*up,origin.Y+t.Y*along+u.Y*side+v.Y*up,origin.Z+t.Z*along+u.Z*side+v.Z*up);
// The barrel is drawn only when its diameter and length are both positive. The start point is then
// moved to the barrel's far end, so the box begins where the barrel stops.
if(barrelDiameter>0&&barrelLength>0){
var r=barrelDiameter/2;
CadVector3[] circle(double along)=>Enumerable.Range(0,24).Select(i=>{var angle=i*Math.PI*2/24;return at(start,along,Math.Cos(angle)*r,Math.Sin(angle)*r);}).ToArray();
yield return(circle(0),true);
yield return(circle(barrelLength),true);
foreach(var (side,up) in new[]{(r,0d),(-r,0d),(0d,r),(0d,-r)})yield return(new[]{at(start,0,side,up),at(start,barrelLength,side,up)},false);
start=at(start,barrelLength,0,0);}
// If any box dimension is not positive, only the barrel (if one was drawn) is output.
if(width<=0||height<=0||length<=0)yield break;
// The corners are centred on the tail axis; width 4 and height 2 give side offsets of ±2 and up
// offsets of ±1.
var corners=new[]{(-width/2,-height/2),(width/2,-height/2),(width/2,height/2),(-width/2,height/2)};
yield return(corners.Select(c=>at(start,0,c.Item1,c.Item2)).ToArray(),true);
yield return(corners.Select(c=>at(start,length,c.Item1,c.Item2)).ToArray(),true);
foreach(var c in corners)yield return(new[]{at(start,0,c.Item1,c.Item2),at(start,length,c.Item1,c.Item2)},false);}

async Task<IReadOnlyList<CadOperation>> BuildInspectorEditOperationsAsync(CadObject source,CancellationToken token)
{
// The signature is captured before any await and compared again afterwards, to detect edits that
// happened in the meantime.
var signature=InspectorInputSignature();
var requestedSize=new CadVector3(SizeX,SizeY,SizeZ);
// Combined objects use an empty parameter set and are never given a parameters operation.
var primitive=source.ShapeKind==CadShapeKind.Combined?new CadPrimitiveParameters():BuildPrimitiveParameters(source.PrimitiveParameters??CadPrimitiveParameters.ForShape(source.ShapeKind));
var position=new CadVector3(PositionX,PositionY,PositionZ);
var rotation=new CadVector3(RotationX,RotationY,RotationZ);
var size=source.ShapeKind==CadShapeKind.Combined?await ResolveActualInspectorScaleAsync(source,primitive,requestedSize,token).ConfigureAwait(false):
IsSizeAspectLocked?ResolveAspectLockedSize(source.Transform.Size,requestedSize):requestedSize;
var transform=new CadTransform(position,rotation,size) { MirrorScale=source.Transform.MirrorScale };
// Auto-drop runs only when the rotation or size changed. It raises or lowers the object so its
// lowest point sits at Z = 0. For example, a minimum Z of -3 with position Z 5 moves the position
// to 8.
if(IsSimpleEditor&&IsSimpleAutoDropEnabled&&(transform.RotationDegrees!=source.Transform.RotationDegrees||transform.Size!=source.Transform.Size))
{
var preDropMinZ=source.ShapeKind==CadShapeKind.Combined?(await _meshCompiler.MeasureObjectDimensionsAsync(source with{Transform=transform,PrimitiveParameters=primitive},token).ConfigureAwait(false)).WorldBounds.MinZ:transform.MinimumZ;
transform=transform with{Position=transform.Position with{Z=transform.Position.Z-preDropMinZ}};
}
token.ThrowIfCancellationRequested();
// A changed input or a different command source makes the computed operations stale, so the method
// cancels instead of returning them.
if(signature!=InspectorInputSignature()||(_inspectorCommandSource??SelectedObject)!=source)throw new OperationCanceledException("CAD_INSPECTOR_INPUT_CHANGED",token);
var name=string.IsNullOrWhiteSpace(ObjectName)?source.Name:ObjectName.Trim();
// A blank name falls back to the source name, and the result is capped at 80 UTF-16 units.
name=PortableFileName.LimitUtf16(name,80);
// In the simple editor, the role is chosen from IsHoleRole; otherwise the source role is kept.
// Opacity is converted from a percentage and clamped to the range 0–1.
var operations=new List<CadOperation> {
 new() { Id="transform", Kind=CadOperationKind.SetTransform, Transform=transform },
 new() { Id="name", Kind=CadOperationKind.Rename, Name=name },
 new() { Id="role", Kind=CadOperationKind.SetRole, Role=IsSimpleEditor ? IsHoleRole ? CadObjectRole.Hole : CadObjectRole.Solid : source.Role },
 new() { Id="appearance", Kind=CadOperationKind.SetAppearance, Appearance=source.Appearance with { BaseColorHex=ColorHex, Opacity=Math.Clamp(NumericParameterPresentation.FromPercent(OpacityPercent),0,1) } }};
if(source.ShapeKind!=CadShapeKind.Combined)operations.Add(new() { Id="parameters", Kind=CadOperationKind.SetPrimitiveParameters, PrimitiveParameters=primitive });
// Blank text keeps the source text, and the selected font is always sent with it.
if(source.ShapeKind==CadShapeKind.Text)operations.Add(new() { Id="text", Kind=CadOperationKind.SetText, Text=string.IsNullOrWhiteSpace(TextContent)?source.Text:TextContent.Trim(),TextFontFamily=SelectedFont });
// A transform, parameter set or text identical to the current one is dropped so no redundant
// operation is emitted (the object-edit command takes no parameter or text kind); the other
// operations are always kept.
operations.RemoveAll(operation=>operation.Kind==CadOperationKind.SetTransform&&Equals(source.Transform, operation.Transform)
 ||operation.Kind==CadOperationKind.SetPrimitiveParameters&&Equals(source.PrimitiveParameters??CadPrimitiveParameters.ForShape(source.ShapeKind),operation.PrimitiveParameters)
 ||operation.Kind==CadOperationKind.SetText&&operation.Text==source.Text&&operation.TextFontFamily==source.TextFontFamily);
return operations;
}
}
