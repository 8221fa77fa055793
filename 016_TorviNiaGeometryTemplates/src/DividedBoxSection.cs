/*
 * Validates the box dimensions and grid counts, then builds a 2D section: an outer rounded
 * outline, an inner cavity inset by the wall, and one rectangle per cell clipped to that cavity in
 * Clipper's integer space. The cells are subtracted from the outer outline to get the wall ring.
 * The ring must form one section with one hole per cell. The floor is extruded from the outer
 * outline to Bottom. The ring is extruded and lifted so the walls sit on the floor with a small
 * overlap.
 */
using System.Numerics;
using TorviNia.Core.Models;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates;
public sealed record DividedBoxParameters(double Width=80,double Depth=60,double Height=40,double Wall=2,double Bottom=2,double CornerRadius=3,int Columns=1,int Rows=1,double DividerThickness=2);
/// <summary>水密截面：底板与侧壁两个实体，列表恒为内部格区域。</summary>
public sealed record DividedBoxSectionResult(CadMeshData Bottom,CadMeshData Walls,double InnerWidth,double InnerDepth,double InnerHeight,double CellWidth,double CellDepth,IReadOnlyList<Vector2[]> CellContours);
/// <summary>F05唯一截面构造管线。Clipper2布尔运算只在此内环边界上执行。</summary>
public static class DividedBoxSectionBuilder
{
 /// <summary>
 /// Units converts millimetres to Clipper integer coordinates at 0.00001 mm; ToPath and ToPoints
 /// must use the same factor.
 /// </summary>
 public const int Version=1;private const double Units=100000.0;
 public static DividedBoxSectionResult Build(DividedBoxParameters input,CancellationToken cancellationToken=default)
 {
  ArgumentNullException.ThrowIfNull(input);cancellationToken.ThrowIfCancellationRequested();
  Check(input.Width,30,200,"F05_SIZE_INVALID");Check(input.Depth,30,200,"F05_SIZE_INVALID");Check(input.Height,15,150,"F05_SIZE_INVALID");
  Check(input.Wall,1.2,4,"F05_WALL_DOMAIN");Check(input.Bottom,1.2,4,"F05_BOTTOM_DOMAIN");Check(input.CornerRadius,0,Math.Min(input.Width,input.Depth)/2,"F05_RADIUS_DOMAIN");
  if(input.Columns<1||input.Columns>6||input.Rows<1||input.Rows>6)throw new ArgumentOutOfRangeException(nameof(input),"F05_CELL_COUNT：行列必须是1至6的格数。");
  // DividerThickness must be finite even for a single cell, where it is otherwise replaced by
  // zero.
  bool multiple=input.Columns>1||input.Rows>1;if(!double.IsFinite(input.DividerThickness))throw new ArgumentOutOfRangeException(nameof(input),"F05_DIVIDER_DOMAIN：休眠字段也必须是有限数值。");
  if(multiple)Check(input.DividerThickness,1.2,4,"F05_DIVIDER_DOMAIN");
  double divider=multiple?input.DividerThickness:0;double innerW=input.Width-2*input.Wall,innerD=input.Depth-2*input.Wall;
  // Cells share the inner span minus the dividers between them, e.g. Width 80, Wall 2, three
  // columns, divider 2: innerW 76, cellW (76-4)/3 = 24.
  double cellW=(innerW-(input.Columns-1)*divider)/input.Columns,cellD=(innerD-(input.Rows-1)*divider)/input.Rows;
  if(cellW<8||cellD<8)throw new InvalidDataException("F05_CELL_TOO_SMALL：独立净格公式不足8mm。");
  // The cavity radius is CornerRadius minus Wall, floored at zero, e.g. 3 and 2 give 1, so a
  // radius no larger than the wall leaves square inner corners.
  double taper=Math.Max(0,input.CornerRadius-input.Wall);var outer=RoundedRectangle(0,0,input.Width,input.Depth,input.CornerRadius);var cavity=RoundedRectangle(input.Wall,input.Wall,innerW,innerD,taper);var cells=new List<Vector2[]>();var union=new Paths64();
  for(int row=0;row<input.Rows;row++)for(int col=0;col<input.Columns;col++)
  {
   cancellationToken.ThrowIfCancellationRequested();
   // 按索引直接计算坐标，避免逐格累加的浮点残差。
   double x=input.Wall+col*(cellW+divider),y=input.Wall+row*(cellD+divider);
   double cx=x+cellW/2,cy=y+cellD/2;
   // The four points ±4 around the cell centre form an 8 mm square gauge that must fit inside the
   // rounded cavity, which mainly catches corner cells.
   foreach(double px in new[]{cx-4,cx+4})foreach(double py in new[]{cy-4,cy+4})
    if(!InsideRoundedCavity(px,py,input.Wall,innerW,innerD,taper))throw new InvalidDataException("F05_CELL_TOO_SMALL：圆角侵入角格的8mm中心量规。");
   var raw=RoundedRectangle(x,y,cellW,cellD,0);
   // Intersecting with the cavity trims corner cells to its rounded corners; any result other than
   // one path means the cell vanished or split.
   var cavities=new Paths64{ToPath(cavity)};var rectangle=new Paths64{ToPath(raw)};var clipped=Clipper.Intersect(cavities,rectangle,FillRule.NonZero);
   if(clipped.Count!=1)throw new InvalidDataException("F05_RADIUS_DOMAIN：净格被圆角截断或分裂。");union.Add(clipped[0]);cells.Add(ToPoints(clipped[0]));
  }
  // The difference leaves the outer outline with each cell as a hole, so a valid grid yields one
  // section of 1 + Columns*Rows contours.
  var outerPaths=new Paths64{ToPath(outer)};var ringStack=Clipper.Difference(outerPaths,union,FillRule.NonZero).Select(ToPoints).ToArray();
  var sections=CadContourExtruder.ExtractSections(ringStack,SvgFillRule.NonZero,cancellationToken);
  if(sections.Count!=1||sections[0].Count!=1+input.Columns*input.Rows)throw new InvalidDataException("F05_CELL_TOPOLOGY：实际净格数量与输入不一致。");
  var floor=CadContourExtruder.Extrude(new[]{outer},input.Bottom,SvgFillRule.NonZero,cancellationToken);
  // 侧壁向下延伸0.02，与底板重叠。
  var wallsOnly=CadContourExtruder.Extrude(ringStack,input.Height-input.Bottom+0.02,SvgFillRule.NonZero,cancellationToken);
  // Lifting by Bottom-0.02 makes the walls span from 0.02 below the floor top to Height, e.g.
  // Bottom 2, Height 40: extrude 38.02, z from 1.98 to 40.
  wallsOnly=new CadMeshData(wallsOnly.Vertices.Select(v=>{var z=v.Position with{Z=v.Position.Z+input.Bottom-0.02};return v with{Position=z};}).ToArray(),wallsOnly.TriangleIndices);
  return new(floor,wallsOnly,innerW,innerD,input.Height-input.Bottom,cellW,cellD,cells);
 }
 private static bool InsideRoundedCavity(double x,double y,double margin,double width,double depth,double radius)
 {
  if(x<margin||x>margin+width||y<margin||y>margin+depth)return false;
  // The point is pulled onto the rectangle shrunk by radius; it is inside when within radius of
  // that clamped point, so radius 0 relies on the bounds test alone.
  double dx=x-Math.Clamp(x,margin+radius,margin+width-radius),dy=y-Math.Clamp(y,margin+radius,margin+depth-radius);
  return dx*dx+dy*dy<=radius*radius;
 }
 private static Vector2[] RoundedRectangle(double x,double y,double width,double depth,double radius)
 {
  if(radius==0)return new[]{new Vector2((float)x,(float)y),new Vector2((float)(x+width),(float)y),new Vector2((float)(x+width),(float)(y+depth)),new Vector2((float)x,(float)(y+depth))};
  // Each quarter arc gets enough samples for a chord deviation of at most 0.01, e.g. radius 3:
  // half-angle acos(1-0.00333)≈0.0817, 1.5708/0.163≈9.6, so 10, minimum 2.
  int samples=Math.Max(2,(int)Math.Ceiling((Math.PI/2)/(2*Math.Acos(1-Math.Min(0.01/radius,1)))));var list=new List<Vector2>();
  // Arcs run counter-clockwise from the bottom-right corner at -90°; points closer than 1e-5 to
  // the previous one are skipped.
  foreach(var(cx,cy,start) in new[]{(x+width-radius,y+radius,-90),(x+width-radius,y+depth-radius,0),(x+radius,y+depth-radius,90),(x+radius,y+radius,180)})
   for(int index=0;index<=samples;index++){double a=(start+90.0*index/samples)*Math.PI/180;var p=new Vector2((float)(cx+radius*Math.Cos(a)),(float)(cy+radius*Math.Sin(a)));if(list.Count==0||Vector2.DistanceSquared(list[^1],p)>1e-10)list.Add(p);}
  if(Vector2.DistanceSquared(list[0],list[^1])<1e-10)list.RemoveAt(list.Count-1);return list.ToArray();
 }
 private static Path64 ToPath(Vector2[] ring)=>new(ring.Select(p=>new Point64((long)Math.Round(p.X*Units),(long)Math.Round(p.Y*Units))));
 private static Vector2[] ToPoints(Path64 path)=>path.Select(p=>new Vector2((float)(p.X/Units),(float)(p.Y/Units))).ToArray();
 /// <summary>
 /// NaN and infinities fail as well as values outside the inclusive range; the message starts with
 /// the given code.
 /// </summary>
 private static void Check(double value,double minimum,double maximum,string code){if(!double.IsFinite(value)||value<minimum||value>maximum)throw new ArgumentOutOfRangeException(nameof(value),$"{code}：数值必须在{minimum}至{maximum}之间。");}
}
