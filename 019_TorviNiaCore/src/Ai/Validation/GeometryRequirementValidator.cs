/*
 * Checks a compiled triangle mesh, and sometimes the document it came from, against a list of
 * requirements. It returns one check per requirement, each with a status of pass, fail or unknown,
 * a measured value and an error code. ValidateTargetsAsync splits the requirements into two paths.
 * Print-unit requirements are measured per object by MeasurePrintUnitsAsync; the rest are grouped
 * by target, and each group goes through Validate on a mesh compiled for that target. ValidateCore
 * checks the requirement contract, then dispatches each requirement by its Measure string to a
 * measurer, most of which slice the mesh with horizontal sections or cast rays before calling
 * Compare. Measurers throw MeasurementException codes that ValidateCore turns into checks in one
 * place, and CreatePrintOutputsAsync reuses the same pieces to place each object inside a print
 * box and validate it there.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Exporting;
using System.Text.RegularExpressions;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Ai.Validation;

public static class GeometryRequirementValidator
{
    /// <summary>
    /// Absolute tolerance, in mesh units, used for coordinate equality, face-plane tests and
    /// contour matching, and as the measurement error floor for most Compare calls.
    /// </summary>
    private const double NumericError = 0.00001;
    /// <summary>
    /// Upper limit on the number of distinct Z levels Slabs may keep before it gives up with
    /// MEASUREMENT_SECTION_BUDGET.
    /// </summary>
    private const int MaximumSections = 256;

    /// <summary>
    /// Checks the three parametric "advanced_" shapes. It computes each shape's exact volume from
    /// the parameters, requires the measured solid volume to match it, and confirms the Z extent
    /// and sampled cross-sections. Parameters are read with the indexer, so a missing key raises
    /// KeyNotFoundException, which ValidateCore reports as REQUIREMENT_PARAMETER_MISSING.
    /// </summary>
    private static CadEnhancedCheck ValidateAdvanced(CadMeshData mesh, CadEnhancedRequirement requirement, CancellationToken token)
    {
        var p = requirement.Parameters;
        // Without parameters the shape cannot be reconstructed, so the check is unknown rather
        // than fail.
        if (p is null) return Check(requirement, "unknown", null, "ADVANCED_REQUIREMENT_MISSING");
        // Volume is only trusted when the mesh measures as free of self-intersection; otherwise
        // the check is unknown.
        var measured = GeometryMeshMeasurements.Measure(mesh, token);
        if (measured.SelfIntersectionStatus != "pass" || measured.Volume is not double volume)
            return Check(requirement, "unknown", null, "VALID_SOLID_VOLUME_UNPROVEN");
        // ok is combined with &= afterwards, so each later test can only turn a pass into a fail.
        bool ok;double expected;
        if (requirement.Measure=="advanced_rect_loft")
        {
            double width=p["width"], depth=p["depth"], topWidth=p["topWidth"], topDepth=p["topDepth"], height=p["height"];
            // Exact volume of a loft between a width by depth rectangle and a topWidth by topDepth
            // rectangle whose sides change linearly with height; the section area is quadratic in
            // height and is integrated term by term. Example: width 4, depth 2, topWidth 2,
            // topDepth 1 and height 3 give 3*(8 + (-4-4)/2 + 2/3) = 14.
            expected=height*(width*depth+(width*(topDepth-depth)+depth*(topWidth-width))/2+(topWidth-width)*(topDepth-depth)/3);
            // The bottom must sit at Z 0 and the top at height, each within 0.05.
            ok=WithinAdvancedTolerance(measured.Bbox.Minimum.Z,0)&&WithinAdvancedTolerance(measured.Bbox.Maximum.Z,height);
            foreach(var sample in new[]{0.1,0.5,0.9})
            {
                var section=GeometryMeshMeasurements.Section(mesh, height*sample, token);
                // Expected section size at this fraction, by linear interpolation; at sample 0.5
                // with width 4 and topWidth 2 the section must be 3 wide.
                double xr=width+(topWidth-width)*sample,yr=depth+(topDepth-depth)*sample;
                // Each sampled section must be exactly one contour forming a rectangle centered on
                // the Z axis.
                ok&=section.Status=="measured"&&section.Contours.Length==1&&IsCenteredRectangle(section.Contours[0],xr,yr);
            }
        }
        else if (requirement.Measure=="advanced_arc_sweep")
        {
            // The angle parameter is in degrees and is converted to radians here.
            double radius=p["radius"],angle=p["angle"]*Math.PI/180,width=p["width"],height=p["height"],innerWidth=p["innerWidth"],innerHeight=p["innerHeight"];
            // Volume of a rectangular frame profile, outer minus inner rectangle, swept along an
            // arc of the given radius. Example: a 4 by 2 outer, a 2 by 1 inner, radius 10 and 90
            // degrees give 6*10*π/2 ≈ 94.25.
            expected=(width*height-innerWidth*innerHeight)*radius*angle;
            // Keeping the angle below π puts each cutting plane's opposite half, 180 degrees away,
            // outside an arc from 0 to angle, so a section meets one profile. A non-positive
            // volume, or an inner rectangle not smaller than the outer, also fails.
            ok=expected>0&&innerWidth<width&&innerHeight<height&&angle>0&&angle<Math.PI;
            foreach(var sample in new[]{0.25,0.5,0.75})
            {
                // Transform the mesh into the requirement's straight centerline frame
                // before measuring its cross-section.
                double t=angle*sample,c=Math.Cos(t),s=Math.Sin(t);
                // Rotates by -t about Z, shifts X by the radius and swaps Y with Z. Local X
                // becomes the radial offset from the centerline, local Y the original height, and
                // local Z the distance off the plane at angle t; triangle indices are reused
                // unchanged.
                var local=new CadMeshData(mesh.Vertices.Select(v=>v with{Position=new(v.Position.X*c+v.Position.Y*s-radius,v.Position.Z,-v.Position.X*s+v.Position.Y*c)}).ToArray(),mesh.TriangleIndices);
                // Sectioning at local Z 0 cuts the original mesh along the vertical plane through
                // the Z axis at angle t.
                var section=GeometryMeshMeasurements.Section(local, 0, token);
                // Sorting by absolute area puts the outer profile first and the inner opening
                // second, whatever the contour winding.
                var contours=section.Contours.OrderByDescending(x=>Math.Abs(x.Area)).ToArray();
                ok&=section.Status=="measured"&&contours.Length==2
                    && IsCenteredRectangle(contours[0],width,height)&&IsCenteredRectangle(contours[1],innerWidth,innerHeight);
            }
            // A wedge passes every Z section but has a different centerline profile.
            bool verticalExtent=WithinAdvancedTolerance(measured.Bbox.Minimum.Z,-height/2)&&WithinAdvancedTolerance(measured.Bbox.Maximum.Z,height/2);
            ok&=verticalExtent;
        }
        else if (requirement.Measure=="advanced_stepped_revolve")
        {
            // The lower tier has diameter and height; the upper tier, topDiameter by topHeight,
            // starts at Z lowerHeight.
            double lower=p["diameter"],lowerHeight=p["height"],upper=p["topDiameter"],upperHeight=p["topHeight"];
            // Sum of two cylinder volumes, π/4·d²·h. Example: diameter 10 height 4 and topDiameter
            // 6 topHeight 2 give π/4*(400+72) ≈ 370.7.
            expected=Math.PI/4*(lower*lower*lowerHeight+upper*upper*upperHeight);
            ok=WithinAdvancedTolerance(measured.Bbox.Minimum.Z,0)&&WithinAdvancedTolerance(measured.Bbox.Maximum.Z,lowerHeight+upperHeight);
            // One section at mid-height of each tier, paired with that tier's expected diameter.
            foreach(var sample in new[]{(lowerHeight/2,lower),(lowerHeight+upperHeight/2,upper)})
            {
                var section=GeometryMeshMeasurements.Section(mesh, sample.Item1, token);
                // Each tier's section must be one circular contour centered on the Z axis with the
                // expected diameter, all within 0.05.
                ok&=section.Status=="measured"&&section.Contours.Length==1&&section.Contours[0].Circle is {} circle&&WithinAdvancedTolerance(circle.Diameter, sample.Item2)&&WithinAdvancedTolerance(circle.Center.X,0)&&WithinAdvancedTolerance(circle.Center.Y,0);
            }
        }
        else return Check(requirement, "unknown", null, "ADVANCED_MEASUREMENT_UNAVAILABLE");
        // The volume test applies to every shape and allows 0.5 percent of the expected volume,
        // never less than 0.02; for the 370.7 example that is about 1.85.
        ok&=Math.Abs(volume-expected)<=Math.Max(0.02,Math.Abs(expected)*0.005);
        // The boolean outcome is reported as 1 or 0 and judged by Compare against the
        // requirement's Expected and Tolerance, with no extra measurement error.
        return Compare(requirement,ok?1:0,0);
    }

    /// <summary>
    /// Counts open-top compartments in a mesh of vertical walls by slicing between every pair of
    /// adjacent vertex Z levels. Going up, sections must first show a closed floor with no holes,
    /// then the same set of holes to the top; a hole-free section after holes appeared means a lid.
    /// The number of holes in that uniform set is compared against Expected.
    /// </summary>
    private static CadEnhancedCheck ValidateOpenCompartments(CadMeshData mesh, CadEnhancedRequirement requirement, CancellationToken token)
    {
        // Every distinct vertex height can carry a horizontal face, so only the gaps between these
        // heights are sampled.
        var levels=mesh.Vertices.Select(v=>v.Position.Z).Distinct().Order().ToArray();
        // A floor followed by an open layer needs at least three levels; more than 128 are refused
        // to bound the number of sections.
        if(levels.Length<3||levels.Length>128) return Check(requirement,"unknown",null,"COMPARTMENT_SECTION_DOMAIN");
        // openings keeps the hole set from the first section that had holes, outline the first
        // outer contour, and hasBottom records that a hole-free section was seen below.
        SectionContour[]? openings=null;SectionContour? outline=null;bool hasBottom=false;
        for(int i=0;i<levels.Length-1;i++)
            // Sample both side faces. A hole circle is a projection of the two sloped
            // inner wall faces, so a single section gives the envelope circle instead
            // of the empty opening.
            foreach(double fraction in new[]{0.25,0.75})
            {
                token.ThrowIfCancellationRequested();
                // Example: levels 0 and 2 are sampled at Z 0.5 and 1.5.
                var section=GeometryMeshMeasurements.Section(mesh,levels[i]+(levels[i+1]-levels[i])*fraction,token);
                RequireComplete(section);
                var contours=section.Contours.Where(c=>!c.IsHole).ToArray();
                // Holes are sorted by lower-left corner so the same compartment lands at the same
                // index in every section for the element-wise comparison below.
                var holes=section.Contours.Where(c=>c.IsHole).OrderBy(c=>c.Minimum.X).ThenBy(c=>c.Minimum.Y).ToArray();
                // Exactly one outer boundary per section; two separate pieces make the count
                // ambiguous.
                if(contours.Length!=1)return Check(requirement,"unknown",null,"COMPARTMENT_OUTLINE_AMBIGUOUS");
                // Each section's outer contour must match the first, so the outline may not taper
                // or step.
                outline??=contours[0];if(!SameVerticalContour(outline,contours[0]))return Check(requirement,"unknown",null,"COMPARTMENT_NON_VERTICAL_OUTLINE");
                // A hole-free section before any opening is floor; one after an opening means the
                // compartments are closed over.
                if(holes.Length==0){if(openings!=null)return Check(requirement,"fail",0,"COMPARTMENT_TOP_CLOSED");hasBottom=true;}
                else
                {
                    // Holes appearing before any floor section mean the compartments run through
                    // the bottom.
                    if(!hasBottom)return Check(requirement,"fail",0,"COMPARTMENT_BOTTOM_OPEN");
                    openings??=holes;
                    // Holes must keep their count, and each must match its counterpart from the
                    // first open section.
                    if(holes.Length!=openings.Length||holes.Where((hole,index)=>!SameVerticalContour(hole,openings[index])).Any())
                        return Check(requirement,"unknown",null,"COMPARTMENT_NON_UNIFORM_SECTIONS");
                }
            }
        // A mesh where no section had holes reports zero compartments.
        return Compare(requirement,openings?.Length??0,0);
    }

    /// <summary>
    /// Two contours match when their area and bounding box agree within NumericError and every
    /// vertex of a lies on some edge of b. Only a's points are tested against b, so b may carry
    /// extra vertices along its edges.
    /// </summary>
    internal static bool SameVerticalContour(SectionContour a,SectionContour b)=>Math.Abs(a.Area-b.Area)<NumericError
        &&Math.Abs(a.Minimum.X-b.Minimum.X)<NumericError&&Math.Abs(a.Minimum.Y-b.Minimum.Y)<NumericError
        &&Math.Abs(a.Maximum.X-b.Maximum.X)<NumericError&&Math.Abs(a.Maximum.Y-b.Maximum.Y)<NumericError
        &&a.Polygon.All(p=>Enumerable.Range(0,b.Polygon.Length).Any(i=>PointOnSegment(p,b.Polygon[i],b.Polygon[(i+1)%b.Polygon.Length])));
    /// <summary>
    /// Tests whether a point lies on segment ab within NumericError of perpendicular distance.
    /// </summary>
    internal static bool PointOnSegment(CadVector2 point,CadVector2 a,CadVector2 b)
    {var direction=new CadVector2(b.X-a.X,b.Y-a.Y);double length=direction.X*direction.X+direction.Y*direction.Y;
        // A zero-length segment degenerates to a point comparison.
        if(length<1e-20)return Math.Abs(point.X-a.X)<NumericError&&Math.Abs(point.Y-a.Y)<NumericError;
        // amount is the projection parameter along ab, 0 at a and 1 at b; a slack of 1e-8 is
        // allowed at either end.
        var amount=((point.X-a.X)*direction.X+(point.Y-a.Y)*direction.Y)/length;
        // The cross product divided by the segment length is the perpendicular distance; the limit
        // is multiplied by the length instead of dividing.
        return amount>=-1e-8&&amount<=1.00000001&&Math.Abs((point.X-a.X)*direction.Y-(point.Y-a.Y)*direction.X)<=NumericError*Math.Sqrt(length);}

    /// <summary>
    /// Fixed absolute tolerance of 0.05, used by the advanced shape checks.
    /// </summary>
    internal static bool WithinAdvancedTolerance(double actual,double expected)=>Math.Abs(actual-expected)<=0.05;
    /// <summary>
    /// A contour matches when its bounding box is x by y centered on the origin and its area equals
    /// x*y within 0.5 percent or 0.02. Example: x 4 and y 2 need area 8 within 0.04. The area test
    /// rejects an outline that only partly fills the box, such as a triangle.
    /// </summary>
    internal static bool IsCenteredRectangle(SectionContour contour,double x,double y)
        =>WithinAdvancedTolerance(contour.Minimum.X,-x/2)&&WithinAdvancedTolerance(contour.Maximum.X,x/2)
        &&WithinAdvancedTolerance(contour.Minimum.Y,-y/2)&&WithinAdvancedTolerance(contour.Maximum.Y,y/2)
        &&Math.Abs(Math.Abs(contour.Area)-x*y)<=Math.Max(0.02,x*y*0.005);

    /// <summary>
    /// True when a triangle's three coordinates on one axis are equal and lie on that axis's lower
    /// or upper bound, so the triangle sits in a bounding-box face plane.
    /// </summary>
    internal static bool IsBoundingFace(double a,double b,double c,double lo,double hi)
        =>Math.Abs(a-b)<NumericError&&Math.Abs(b-c)<NumericError&&(Math.Abs(a-lo)<NumericError||Math.Abs(a-hi)<NumericError);
    /// <summary>
    /// True when a triangle is flat along one axis and its plane coordinate is one of the allowed
    /// values.
    /// </summary>
    internal static bool IsAxisAlignedFace(double x,double y,double z,params double[] allowed)
        =>Math.Abs(x-y)<=NumericError&&Math.Abs(x-z)<=NumericError&&allowed.Any(v=>Math.Abs(v-x)<=NumericError);

    /// <summary>
    /// Proves a cylinder of clear space around a vertical axis: no triangle may reach into it, and
    /// a ray from its middle must not report material there. Radius and Z range are shrunk by 1e-3,
    /// so material that only touches the cylinder boundary is allowed. An invalid region throws
    /// InvalidDataException, which ValidateCore reports as MEASUREMENT_AMBIGUOUS.
    /// </summary>
    private static CadEnhancedCheck ValidateClearanceCylinder(CadMeshData mesh,CadEnhancedRequirement r,CancellationToken token)
    {
        var p=r.Parameters??throw new InvalidDataException("REGION_MISSING");
        // Example: radius 5 with minZ 0 and maxZ 10 tests radius 4.999 between Z 0.001 and 9.999.
        double cx=Get(p,"centerX"),cy=Get(p,"centerY"),radius=Get(p,"radius")-1e-3,z0=Get(p,"minZ")+1e-3,z1=Get(p,"maxZ")-1e-3;
        if(radius<=0||z1<=z0)throw new InvalidDataException("REGION_INVALID");
        // Clip every triangle to the cylinder's axial extent; the remaining material
        // may neither come within the radius nor enclose the axis.
        for(int index=0;index<mesh.TriangleIndices.Length;index+=3)
        {
            token.ThrowIfCancellationRequested();
            // Each triangle becomes a list so clipping can add vertices.
            var polygon=Enumerable.Range(0,3).Select(k=>mesh.Vertices[mesh.TriangleIndices[index+k]].Position).ToList();
            // The first pass keeps the part at or above z0, the second the part at or below z1; an
            // emptied polygon stops early.
            for(int cap=0;cap<2&&polygon.Count>0;cap++)
            {
                double limit=cap==0?z0:z1;
                // sign flips the second pass so the kept side gives non-negative values in both
                // passes.
                double sign=cap==0?1:-1;
                var clipped=new List<CadVector3>();
                for(int i=0;i<polygon.Count;i++)
                {
                    var a=polygon[i];var b=polygon[(i+1)%polygon.Count];
                    double av=(a.Z-limit)*sign,bv=(b.Z-limit)*sign;
                    if(av>=0)clipped.Add(a);
                    // An edge crossing the plane adds its intersection point. Example: a at Z 0, b
                    // at Z 10 and limit 2 give av -2, bv 8 and amount 0.2, a point at Z 2.
                    if((av>=0)!=(bv>=0))
                    {
                        double amount=av/(av-bv);
                        clipped.Add(new CadVector3(a.X+(b.X-a.X)*amount,a.Y+(b.Y-a.Y)*amount,limit));
                    }
                }
                polygon=clipped;
            }
            // Fewer than three points leaves no polygon to test, as when the triangle lies wholly
            // above or below the range.
            if(polygon.Count<3)continue;
            // Working in XY relative to the axis: signedArea sums edge cross products, positive
            // and negative record which way each edge passes the axis, and nearest holds the
            // smallest squared distance from the axis to any edge.
            bool positive=false,negative=false;double signedArea=0,nearest=double.PositiveInfinity;
            for(int index2=0;index2<polygon.Count;index2++)
            {
                var a=polygon[index2];var b=polygon[(index2+1)%polygon.Count];
                double ax=a.X-cx,ay=a.Y-cy,bx=b.X-cx,by=b.Y-cy,dx=bx-ax,dy=by-ay,cross=ax*by-ay*bx;
                signedArea+=cross;positive|=cross>1e-10;negative|=cross<-1e-10;
                // t is the closest-point parameter on the edge, clamped to the segment; a
                // zero-length edge uses its start point.
                double length=dx*dx+dy*dy,t=length>1e-20?Math.Clamp(-(ax*dx+ay*dy)/length,0,1):0;
                nearest=Math.Min(nearest,(ax+t*dx)*(ax+t*dx)+(ay+t*dy)*(ay+t*dy));
            }
            // Fails if any edge comes closer than the radius. It also fails if the projected
            // polygon has area and all its edges turn the same way around the axis, which puts the
            // axis inside the polygon, as with a cap across the cylinder.
            if(nearest<radius*radius||(Math.Abs(signedArea)>1e-10&&!(positive&&negative)))
                return Check(r,"fail",0,"CYLINDER_INTERSECTS_MATERIAL_BOUNDARY");
        }
        // A ray in a fixed oblique direction from the cylinder's center point is treated as
        // blocked when some material interval along it starts before parameter 0 and ends after
        // it.
        var axial=GeometryMeshMeasurements.AxialMaterialIntervals(mesh, new CadVector3(cx,cy,(z0+z1)/2), Normalize(new CadVector3(1,0.371,0.193)), token);
        bool blocked=axial.Any(v=>v.Start<0&&v.End>0);
        return Check(r,blocked?"fail":"pass",blocked?0:1,blocked?"CLEARANCE_BLOCKED":null);
    }

    /// <summary>
    /// Handles connected-component counting and the three axis-aligned box measures. print_region
    /// only checks that every vertex lies in the box grown by 1e-3. clearance_box and material_box
    /// shrink the box by 1e-3 and fail if any triangle has area inside it, then decide by a ray
    /// test at the box center.
    /// </summary>
    private static CadEnhancedCheck ValidateDesignRegion(CadMeshData mesh,CadEnhancedRequirement r,CancellationToken token)
    {
        CancellationToken cancellationToken=token;
        if(r.Measure=="connected_components")
        {
            // The component count from the read-only analysis is compared directly against
            // Expected.
            var analysis=StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, cancellationToken);
            return Compare(r,analysis.ConnectedComponentCount,0);
        }
        var p=r.Parameters??throw new InvalidDataException("REGION_MISSING");
        double Axis(CadVector3 v,int axis)=>axis==0?v.X:axis==1?v.Y:v.Z;
        double X0=Get(p,"minX"),Y0=Get(p,"minY"),Z0=Get(p,"minZ"),X1=Get(p,"maxX"),Y1=Get(p,"maxY"),Z1=Get(p,"maxZ");
        // Each maximum must exceed its minimum; equal bounds describe an empty box.
        CadVector3 lo,hi;if(X1<=X0||Y1<=Y0||Z1<=Z0)throw new InvalidDataException("REGION_INVALID");
        if(r.Measure=="print_region")
        {
            // Print envelopes may share a boundary with a unit on the opposite side of
            // a gap. Boundary contact is therefore legal here.
            bool inside=mesh.Vertices.All(v=>v.Position.X>=X0-1e-3&&v.Position.X<=X1+1e-3&&v.Position.Y>=Y0-1e-3&&v.Position.Y<=Y1+1e-3&&v.Position.Z>=Z0-1e-3&&v.Position.Z<=Z1+1e-3);
            return Check(r,inside?"pass":"fail",inside?1:0,inside?null:"PRINT_REGION_EXCEEDED");
        }
        // The 1e-3 inset lets material touch the box faces without counting as crossing into it.
        lo=new CadVector3(X0+1e-3,Y0+1e-3,Z0+1e-3);hi=new CadVector3(X1-1e-3,Y1-1e-3,Z1-1e-3);
        // Example: a box 0.002 wide or less keeps no interior after the inset and is refused.
        if(hi.X<=lo.X||hi.Y<=lo.Y||hi.Z<=lo.Z)throw new InvalidDataException("REGION_TOO_SMALL");
        bool crosses=false;
        // A coordinate that lies exactly on a face plane is still outside the
        // closed collision domain. Build each triangle's area-bearing volume
        // intersection with that eps-offset domain; do not mutate coordinates
        // to manufacture an equality.
        for(int i=0;i<mesh.TriangleIndices.Length&&!crosses;i+=3)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The triangle is clipped against the lower and upper plane of each axis in turn,
            // keeping only the part inside the inset box.
            var polygon=Enumerable.Range(0,3).Select(k=>mesh.Vertices[mesh.TriangleIndices[i+k]].Position).ToList();
            for(int axis=0;axis<3&&polygon.Count>0;axis++)
            {
                for(int side=0;side<2&&polygon.Count>0;side++)
                {
                    // sign makes the kept side non-negative for both the lower and the upper
                    // plane.
                    double limit=Axis(side==0?lo:hi,axis),sign=side==0?1:-1;
                    var clipped=new List<CadVector3>();
                    for(int v=0;v<polygon.Count;v++)
                    {
                        var a=polygon[v];var b=polygon[(v+1)%polygon.Count];
                        double av=(Axis(a,axis)-limit)*sign,bv=(Axis(b,axis)-limit)*sign;
                        if(av>=0)clipped.Add(a);
                        if((av>=0)!=(bv>=0))
                        {
                            double f=av/(av-bv);
                            // All three coordinates are interpolated, since the clipping axis
                            // changes between passes.
                            clipped.Add(new CadVector3(a.X+(b.X-a.X)*f,a.Y+(b.Y-a.Y)*f,a.Z+(b.Z-a.Z)*f));
                        }
                    }
                    polygon=clipped;
                }
            }
            // The clipped polygon is split into a fan of triangles from its first vertex.
            if(polygon.Count<3)continue;var apex=polygon[0];
            for(int v=1;v+1<polygon.Count&&!crosses;v++)
            {
                var normal=Cross(new CadVector3(polygon[v].X-apex.X,polygon[v].Y-apex.Y,polygon[v].Z-apex.Z),
                    new CadVector3(polygon[v+1].X-apex.X,polygon[v+1].Y-apex.Y,polygon[v+1].Z-apex.Z));
                // A fan triangle whose normal has squared length above 1e-16 means a piece with
                // real area lies inside the box; zero-area slivers are ignored.
                crosses=Dot(normal,normal)>1e-16;
            }
        }
        if(crosses)return Check(r,"fail",0,"REGION_INTERSECTS_MATERIAL_BOUNDARY");
        // The test point is the center of the inset box, which is also the center of the original
        // box.
        var target=new CadVector3((lo.X+hi.X)/2,(lo.Y+hi.Y)/2,(lo.Z+hi.Z)/2);
        var axial=GeometryMeshMeasurements.AxialMaterialIntervals(mesh, target, Normalize(new CadVector3(1,0.371,0.193)), token);
        bool blocked=axial.Any(v=>v.Start<0&&v.End>0);
        // A material box passes only when its center lies inside material; any
        // other box passes only when its center is clear.
        bool pass = r.Measure=="material_box" ? blocked : !blocked;
        // The error code depends on which kind of box failed.
        return Check(r,pass?"pass":"fail",pass?1:0,pass?null:(r.Measure=="material_box"?"SUPPORT_MATERIAL_MISSING":"CLEARANCE_BLOCKED"));
    }

    /// <summary>
    /// Overload that uses the checked document itself as the provenance document.
    /// </summary>
    public static Task<CadEnhancedCheck[]> ValidateTargetsAsync(CadMeshData mesh, CadDocument document,
        IReadOnlyList<CadEnhancedRequirement> requirements,
        Func<CadDocument,CancellationToken,Task<CadMeshData>> compile,
        CancellationToken cancellationToken = default)
        => ValidateTargetsAsync(mesh,document,requirements,compile,document,cancellationToken);

    /// <summary>
    /// Runs all requirements against the document. Print-unit requirements are measured from
    /// provenanceDocument. Every other group is measured on a mesh compiled for its target object
    /// or, without a target, on the given mesh. Results come out as print-unit checks first, then
    /// per group the plain checks, print_region checks and editable_source checks, not in input
    /// order.
    /// </summary>
    public static async Task<CadEnhancedCheck[]> ValidateTargetsAsync(CadMeshData mesh, CadDocument document,
        IReadOnlyList<CadEnhancedRequirement> requirements,
        Func<CadDocument,CancellationToken,Task<CadMeshData>> compile,
        CadDocument provenanceDocument,CancellationToken cancellationToken = default)
    {
        var result=new List<CadEnhancedCheck>();
        // Requirements named print_units or print_units.<suffix> are handled here and excluded
        // from the grouped path below.
        var printUnitRequirements=requirements.Where(r=>r.Measure=="print_units"||r.Measure.StartsWith("print_units.",StringComparison.Ordinal)).ToArray();
        if(printUnitRequirements.Length!=0)
        {
            // The bounds are measurements of the side-by-side printable units, not a
            // proof that the units assemble into one connected part.
            var units=await MeasurePrintUnitsAsync(provenanceDocument,compile,cancellationToken).ConfigureAwait(false);
            // print_units.max_height compares the tallest unit's height; any other print_units.*
            // name compares the largest single dimension of any unit.
            foreach(var requirement in printUnitRequirements)
            {
                // An empty object list fails every print-unit requirement.
                if(units.Count==0) result.Add(Check(requirement,"fail",0,"PRINT_UNITS_EMPTY"));
                else if(requirement.Measure=="print_units")
                {
                    var limits=requirement.Parameters;
                    // Each unit must be valid and fit the box spans without rotation, with
                    // NumericError of slack; null parameters make the check fail. Example: spans
                    // of 200 by 200 by 150 accept a unit of 180 by 120 by 150.
                    bool inside=limits is not null&&units.All(u=>u.Valid&&u.Width<=limits["maxX"]-limits["minX"]+NumericError&&u.Depth<=limits["maxY"]-limits["minY"]+NumericError&&u.Height<=limits["maxZ"]-limits["minZ"]+NumericError);
                    result.Add(Compare(requirement,inside?1:0,0));
                }
                else result.Add(Compare(requirement,requirement.Measure=="print_units.max_height"?units.Max(u=>u.Height):units.Max(u=>Math.Max(u.Width,Math.Max(u.Depth,u.Height))),NumericError));
            }
        }
        // The remaining requirements are grouped by TargetRef so each target is compiled once; the
        // null key holds untargeted requirements.
        foreach(var group in requirements.Except(printUnitRequirements).GroupBy(r=>r.TargetRef))
        {
            var targetDocument=document;
            var targetMesh=mesh;
            // Prefer the compiler's stable output identity. Legacy signed Guid
            // strings remain accepted, but simplification outputs use a
            // non-GUID binding key and would otherwise make a valid requirement unresolvable.
            var key=group.Key;
            if(key is not null)
            {
                // A key of the form "object:<guid>" names the object directly, skipping the
                // seven-character prefix; any other key is looked up in the provenance document's
                // output bindings.
                Guid id=key.StartsWith("object:",StringComparison.Ordinal)&&Guid.TryParse(key[7..],out var parsed)
                    ? parsed
                    : provenanceDocument.Procedural?.OutputBindings.GetValueOrDefault(key)??Guid.Empty;
                // The object is resolved in the checked document, even though the bindings come
                // from provenance.
                var item=document.Objects.SingleOrDefault(o=>o.Id==id);
                // An unresolved target makes every requirement in the group unknown and skips the
                // rest of the group.
                if(item==null){result.AddRange(group.Select(r=>Check(r,"unknown",null,"INTENT_TARGET_UNAVAILABLE")));continue;}
                // The target document keeps only the resolved object, so object_count and
                // text_content see exactly one object.
                targetDocument=document with{Objects=[item]};
                targetMesh=await compile(targetDocument,cancellationToken).ConfigureAwait(false);
            }
            // editable_source and print_region are held back: the first needs the provenance
            // comparison below, the second the full provenance mesh.
            result.AddRange(Validate(targetMesh,group.Where(r=>r.Measure is not "editable_source" and not "print_region").ToArray(),targetDocument,cancellationToken));
            var printRegions=group.Where(r=>r.Measure=="print_region").ToArray();
            if(printRegions.Length!=0)
            {
                // When the document and provenance compare equal, the mesh already passed in is
                // reused instead of compiling again.
                var regionMesh=document==provenanceDocument?mesh
                    : await compile(provenanceDocument,cancellationToken).ConfigureAwait(false);
                result.AddRange(Validate(regionMesh,printRegions,provenanceDocument,cancellationToken));
            }
            foreach(var requirement in group.Where(r=>r.Measure=="editable_source"))
            {
                // Every target object must be a bound procedural output that is
                // identical to its object in the provenance document.
                var provenance=provenanceDocument;
                // Provenance must carry a procedural program with nodes and output bindings. The
                // target must have objects, each bound as an output and hashing the same as the
                // same-id object in provenance.
                bool nonempty=provenance.Procedural is {Program.Nodes.Count:>0,OutputBindings.Count:>0} state
                    && targetDocument.Objects.Count>0
                    && targetDocument.Objects.All(item=>state.OutputBindings.Values.Contains(item.Id)
                        && provenance.Objects.Any(actual=>actual.Id==item.Id
                            && Procedural.CadProceduralGraph.HashJson(actual)==
                              Procedural.CadProceduralGraph.HashJson(item)));
                bool exact=nonempty;
                if(exact)
                {
                    // Only InvalidOperationException from EnsureEditable counts as not editable;
                    // other exceptions propagate.
                    try{Procedural.CadProceduralEvaluator.EnsureEditable(provenance.Procedural!,provenance);}
                    catch(InvalidOperationException){exact=false;}
                }
                result.Add(Compare(requirement,exact?1:0,0));
            }
        }
        return result.ToArray();
    }
    /// <summary>
    /// Compiles each object of the document on its own and records its bounding-box size, the
    /// offset that would move it to the origin, and whether it is a usable solid. The document's
    /// procedural program is first checked with EnsureEditable, and any failure there propagates.
    /// </summary>
    public static async Task<IReadOnlyList<CadPrintUnitMeasurement>> MeasurePrintUnitsAsync(
        CadDocument document,
        Func<CadDocument, CancellationToken, Task<CadMeshData>> compile,
        CancellationToken token)
    {
        if (document.Procedural is {} possibleProcedural)
            Procedural.CadProceduralEvaluator.EnsureEditable(possibleProcedural,document);
        var result = new List<CadPrintUnitMeasurement>();
        foreach (var item in document.Objects)
        {
            token.ThrowIfCancellationRequested();
            // Groups, selection and procedural state are cleared so the compile sees only this
            // object.
            var mesh = await compile(document with { Objects=[item], Groups=[], SelectedObjectIds=new HashSet<Guid>(), Procedural=null }, token).ConfigureAwait(false);
            var local = GeometryMeshMeasurements.Measure(mesh, token);
            var min = local.Bbox.Minimum;
            var max = local.Bbox.Maximum;
            // Connectivity is judged through Validate with one inline connected_components
            // requirement, and the unit's validity depends on that check passing.
            var connectivity=Validate(mesh,[
                new("unit-connected","单个打印单元","hard","connected_components",1,"count",0)
            ],cancellationToken:token);
            // The offset centers the unit in X and Y and moves its lowest point to Z 0. Example:
            // bounds (2,4,1) to (6,8,5) give offset (-4,-6,-1). Validity also needs a finite,
            // watertight mesh free of self-intersection.
            result.Add(new CadPrintUnitMeasurement(
                item.Id,
                item.Name,
                max.X-min.X,
                max.Y-min.Y,
                max.Z-min.Z,
                new CadVector3(-(min.X + max.X) / 2.0, -(min.Y + max.Y) / 2.0, -min.Z),
                local.Finite&&local.Watertight&&local.SelfIntersectionStatus=="pass"&&connectivity.All(c=>c.Status=="pass")));
        }
        return result;
    }

    /// <summary>
    /// Places each object of the document inside the print box of a print_units requirement and
    /// returns the shifted mesh with its checks. The requirement must carry all six finite bounds
    /// and the procedural program must be editable. Every object must be a visible solid, and no
    /// groups may be present; each violation throws.
    /// </summary>
    public static async Task<IReadOnlyList<CadPrintUnitOutput>> CreatePrintOutputsAsync(
        CadDocument document,CadEnhancedRequirement requirement,
        Func<CadDocument,CancellationToken,Task<CadMeshData>> compile,
        CancellationToken token = default)
    {
        if(requirement.Measure!="print_units"||requirement.Parameters is not {} p||
            PrintBoundsKeys.Any(k=>!p.TryGetValue(k,out double v)||!double.IsFinite(v)))
            throw new InvalidDataException("PRINT_UNITS_CONTRACT_INVALID");
        if (document.Procedural is {} evaluatedProcedural)
            Procedural.CadProceduralEvaluator.EnsureEditable(evaluatedProcedural,document);
        // This complete cardinality proof is only valid for an immutable source
        // document. Solid-v2 splits already present in a snapshot are deliberately
        // not accepted as a substitute for the task-pack manifest.
        if(document.Objects.Count==0
            || document.Objects.Any(o=>!o.IsVisible||o.Role!=CadObjectRole.Solid)
            || document.Groups.Count>0)
            throw new InvalidDataException("PRINT_UNITS_REQUIRE_EXPLICIT_SOLID_OUTPUTS");
        var outputs=new List<CadPrintUnitOutput>();
        foreach(var item in document.Objects)
        {
            var mesh=await compile(document with{Objects=[item],Groups=[],SelectedObjectIds=new HashSet<Guid>(),Procedural=null},token).ConfigureAwait(false);
            var measured=GeometryMeshMeasurements.Measure(mesh,token);
            var min=measured.Bbox.Minimum;var max=measured.Bbox.Maximum;
            // The shift centers the unit's bounding box on the print box in X and Y and sets its
            // bottom on minZ. Example: a box X 0 to 100 and a unit X 10 to 30 give shift 30,
            // placing the unit at 40 to 60.
            var shift=new CadVector3((p["minX"]+p["maxX"]-min.X-max.X)/2,(p["minY"]+p["maxY"]-min.Y-max.Y)/2,p["minZ"]-min.Z);
            var placed=mesh with{Vertices=mesh.Vertices.Select(v=>v with{Position=new(v.Position.X+shift.X,v.Position.Y+shift.Y,v.Position.Z+shift.Z)}).ToArray()};
            // The placed mesh is checked against the same bounds as a print_region, which allows
            // 1e-3 of overshoot, together with a connectivity requirement.
            var geometryChecks=Validate(placed,[requirement with{Measure="print_region"},
                new("unit-connected","单件打印连通性","hard","connected_components",1,"count",0)],cancellationToken:token);
            var geometry=GeometryMeshMeasurements.Measure(placed,token);
            // The solid checks are measured again after the shift, on the placed mesh.
            bool valid=geometry.Finite&&geometry.Watertight&&geometry.SelfIntersectionStatus=="pass"&&geometryChecks.All(c=>c.Status=="pass");
            // Output numbers are 1-based and follow document object order.
            outputs.Add(new CadPrintUnitOutput(item.Id,item.Name,outputs.Count+1,shift,placed,valid,geometryChecks));
        }
        return outputs;
    }
    /// <summary>
    /// The object count is passed explicitly and no document is given, so editable_source and
    /// text_content come back unknown.
    /// </summary>
    public static CadEnhancedCheck[] Validate(CadMeshData mesh,IReadOnlyList<CadEnhancedRequirement> requirements,
        int? objectCount=null,CancellationToken cancellationToken=default)
        => ValidateCore(mesh,requirements,objectCount,null,cancellationToken);
    /// <summary>
    /// Document-backed overload; the object count is taken from the document.
    /// </summary>
    public static CadEnhancedCheck[] Validate(CadMeshData mesh,IReadOnlyList<CadEnhancedRequirement> requirements,
        CadDocument document,CancellationToken cancellationToken=default)
        => ValidateCore(mesh,requirements,document.Objects.Count,document,cancellationToken);

    /// <summary>
    /// Validates the request as a whole, checks the mesh once with StlMeshValidator, then maps each
    /// requirement to one check in input order. A violation of the whole-request contract throws,
    /// while a bad single requirement only yields an unknown check.
    /// </summary>
    private static CadEnhancedCheck[] ValidateCore(CadMeshData mesh,IReadOnlyList<CadEnhancedRequirement> requirements,
        int? objectCount,CadDocument? document,CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(requirements);
        // At most 128 requirements, none null, with ids unique under ordinal comparison.
        if(requirements.Count>128||requirements.Any(x=>x==null)||requirements.Select(x=>x.Id).Distinct(StringComparer.Ordinal).Count()!=requirements.Count)throw new InvalidDataException("REQUIREMENT_CONTRACT_INVALID");
        // Exceptions from mesh.Validate propagate to the caller.
        mesh.Validate(cancellationToken);
        bool valid;
        try
        {
            // An InvalidDataException here does not abort; it marks the geometry invalid, so only
            // measures that need no solid still run.
            StlMeshValidator.Validate(mesh);
            valid=true;
        }
        catch(InvalidDataException){valid=false;}
        // basics is filled on first use by volume or outer_shape_box and reused by later
        // requirements in the same call.
        GeometryMeshMeasurement? basics=null;
        // ToArray below runs the lazy Select at once, so each check is produced exactly once, in
        // order, before returning.
        return requirements.Select(requirement=>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A non-finite Expected, Tolerance or parameter value, or a negative tolerance, makes
            // only this requirement unknown.
            if((requirement.Expected is double expectedValue && !double.IsFinite(expectedValue))
                 || (requirement.Tolerance is double toleranceValue && (!double.IsFinite(toleranceValue) || toleranceValue<0))
                 || (requirement.Parameters?.Values.Any(value=>!double.IsFinite(value))??false))
                return Check(requirement,"unknown",null,"REQUIREMENT_CONTRACT_INVALID");
            try
            {
                // With invalid geometry, every measure fails with GEOMETRY_INVALID except
                // object_count, text_content, editable_source and bbox.*, which use only the
                // document or raw vertex extents.
                if(!valid&&requirement.Measure!="object_count"&&requirement.Measure!="text_content"
                    &&requirement.Measure!="editable_source"
                   &&!requirement.Measure.StartsWith("bbox.",StringComparison.Ordinal))
                    return Check(requirement,"fail",null,"GEOMETRY_INVALID");
                if(requirement.Measure=="clearance_cylinder")return ValidateClearanceCylinder(mesh,requirement,cancellationToken);
                if(requirement.Measure=="open_compartment_count")return ValidateOpenCompartments(mesh,requirement,cancellationToken);
                if(requirement.Measure is "print_region" or "clearance_box" or "material_box" or "connected_components")
                    return ValidateDesignRegion(mesh,requirement,cancellationToken);
                if(requirement.Measure.StartsWith("advanced_",StringComparison.Ordinal))
                    return ValidateAdvanced(mesh,requirement,cancellationToken);
                if(requirement.Measure=="editable_source")
                {
                    if(document is null)return Check(requirement,"unknown",null,"DOCUMENT_UNAVAILABLE");
                    // Only the document's own procedural program is checked here, for nodes and
                    // output bindings; the provenance comparison lives in ValidateTargetsAsync.
                    return Compare(requirement,document.Procedural is {Program.Nodes.Count:>0} procedural
                        && procedural.OutputBindings.Count>0?1:0,0);
                }
                if(requirement.Measure=="text_content")
                {
                    // The source text must be one of two fixed prefixes, optional whitespace, then
                    // 1 to 32 characters in curly or straight double quotes with no line breaks;
                    // matching is limited to one second.
                    var literal=Regex.Match(requirement.SourceText,
                        "^(?:文字|文本)\\s*(?:“(?<text>[^“”\\r\\n]{1,32})”|\"(?<text>[^\"\\r\\n]{1,32})\")$",
                        RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));
                    if(!literal.Success||document is null) return Check(requirement,"unknown",null,"TEXT_TARGET_UNAVAILABLE");
                    // Passes only for a document holding a single text object whose text equals
                    // the quoted literal exactly.
                    bool exact=document.Objects.Count==1&&document.Objects[0].ShapeKind==CadShapeKind.Text
                        &&document.Objects[0].Text==literal.Groups["text"].Value;
                    return Compare(requirement,exact?1:0,0);
                }
                // The count is compared with zero measurement error; without a count the check is
                // unknown.
                if(requirement.Measure=="object_count")return objectCount is int exactCount?Compare(requirement,exactCount,0):
                    Check(requirement,"unknown",null,"DOCUMENT_OBJECT_COUNT_UNAVAILABLE");
                if(requirement.Measure=="volume")
                {
                    basics??=GeometryMeshMeasurements.Measure(mesh,cancellationToken);
                    // A null volume means the mesh was not proven a valid solid, so the check is
                    // unknown.
                    return basics.Volume is double measuredVolume
                        ? Compare(requirement,measuredVolume,NumericError)
                        : Check(requirement,"unknown",null,"VALID_SOLID_VOLUME_UNPROVEN");
                }
                // Largest extent over the three axes, from raw vertex coordinates. Example:
                // extents 10, 20 and 5 give 20.
                if(requirement.Measure=="bbox.max_span")
                    return Compare(requirement,Math.Max(mesh.Vertices.Max(v=>v.Position.X)-mesh.Vertices.Min(v=>v.Position.X),
                        Math.Max(mesh.Vertices.Max(v=>v.Position.Y)-mesh.Vertices.Min(v=>v.Position.Y),
                        mesh.Vertices.Max(v=>v.Position.Z)-mesh.Vertices.Min(v=>v.Position.Z))),NumericError);
                // The larger or smaller of the X and Y extents; Z is ignored.
                if(requirement.Measure is "bbox.planar_long" or "bbox.planar_short")return Compare(requirement,
                    requirement.Measure=="bbox.planar_long"
                        ? Math.Max(mesh.Vertices.Max(v=>v.Position.X)-mesh.Vertices.Min(v=>v.Position.X),mesh.Vertices.Max(v=>v.Position.Y)-mesh.Vertices.Min(v=>v.Position.Y))
                        : Math.Min(mesh.Vertices.Max(v=>v.Position.X)-mesh.Vertices.Min(v=>v.Position.X),mesh.Vertices.Max(v=>v.Position.Y)-mesh.Vertices.Min(v=>v.Position.Y)),NumericError);
                if(requirement.Measure is "bbox.x" or "bbox.y" or "bbox.z"
                    or "bbox.min.x" or "bbox.max.x" or "bbox.min.y" or "bbox.max.y" or "bbox.min.z" or "bbox.max.z")
                {
                    // With parameters, the mesh is first moved into the requirement's local frame,
                    // so the axes refer to that frame.
                    var local=requirement.Parameters is null?mesh:LocalMesh(mesh,requirement.Parameters);
                    // The axis is chosen by the name's suffix, so bbox.min.y and bbox.y both read
                    // Y.
                    Func<CadMeshVertex,double> axis=v=>requirement.Measure.EndsWith(".x",StringComparison.Ordinal)?v.Position.X:requirement.Measure.EndsWith(".y",StringComparison.Ordinal)?v.Position.Y:v.Position.Z;
                    double min=local.Vertices.Min(axis),max=local.Vertices.Max(axis);
                    // bbox.min.* reports the minimum, bbox.max.* the maximum, and bbox.x, bbox.y
                    // and bbox.z the span.
                    return Compare(requirement,requirement.Measure.StartsWith("bbox.min.",StringComparison.Ordinal)?min:requirement.Measure.StartsWith("bbox.max.",StringComparison.Ordinal)?max:max-min,NumericError);
                }
                if(requirement.Measure=="outer_shape_box")
                {
                    basics??=GeometryMeshMeasurements.Measure(mesh,cancellationToken);
                    if(basics.SelfIntersectionStatus!="pass"||basics.Volume is not double volume)return Check(requirement,"unknown",null,"VALID_SOLID_VOLUME_UNPROVEN");
                    var min=basics.Bbox.Minimum;var max=basics.Bbox.Maximum;
                    // Every triangle must lie in one of the six bounding-box face planes.
                    bool face=Enumerable.Range(0,mesh.TriangleIndices.Length/3).All(index=>
                    {
                        var a=mesh.Vertices[mesh.TriangleIndices[index*3]];var b=mesh.Vertices[mesh.TriangleIndices[index*3+1]];var c=mesh.Vertices[mesh.TriangleIndices[index*3+2]];
                        return IsBoundingFace(a.Position.X,b.Position.X,c.Position.X,min.X,max.X)||IsBoundingFace(a.Position.Y,b.Position.Y,c.Position.Y,min.Y,max.Y)||IsBoundingFace(a.Position.Z,b.Position.Z,c.Position.Z,min.Z,max.Z);
                    });
                    // The result is 1 only when every face lies on the box and the solid volume
                    // equals the box volume within NumericError.
                    double expected=(max.X-min.X)*(max.Y-min.Y)*(max.Z-min.Z);
                    return Compare(requirement,face&&Math.Abs(volume-expected)<=NumericError?1:0,0);
                }
                // Section measures without centerX run on the raw mesh. Every other measure goes
                // through LocalMesh, which throws TARGET_FRAME_MISSING when parameters are absent.
                var measurementMesh=requirement.Measure.StartsWith("section_",StringComparison.Ordinal)
                    &&requirement.Parameters?.ContainsKey("centerX")!=true
                    ? mesh : LocalMesh(mesh,requirement.Parameters);
                return Evaluate(measurementMesh,requirement,cancellationToken);
            }
            catch(MeasurementException ex){bool octave=ex.Code=="TARGET_RANGE_EXTENT_MISMATCH"||ex.Code=="TARGET_SURFACE_EXTENT_MISMATCH";
                return Check(requirement,octave?"fail":"unknown",null,ex.Code);}
            catch(InvalidDataException)
            {
                // This also catches the REGION_* errors thrown by the box and cylinder checks.
                return Check(requirement,"unknown",null,"MEASUREMENT_AMBIGUOUS");
            }
            catch(KeyNotFoundException)
            {
                // KeyNotFoundException comes from indexer reads of missing parameters, as in the
                // advanced shapes.
                return Check(requirement,"unknown",null,"REQUIREMENT_PARAMETER_MISSING");
            }
        }).ToArray();
    }

    /// <summary>
    /// Dispatches the remaining measures, on a mesh already moved into the requirement's frame, to
    /// section queries or shape checks; an unrecognised measure name gives MEASUREMENT_UNSUPPORTED.
    /// </summary>
    private static CadEnhancedCheck Evaluate(CadMeshData mesh,CadEnhancedRequirement requirement,CancellationToken token)
    {
        var p=requirement.Parameters;
        switch(requirement.Measure)
        {
            case "section_outer_width":case "section_outer_height":case "section_hole_count":case "section_hole_diameter":case "section_area":
                // The section height comes from the "section" parameter; a null parameter set
                // throws TARGET_PARAMETER_MISSING:section.
                var section=GeometryMeshMeasurements.Section(mesh,Get(p??throw new MeasurementException("TARGET_PARAMETER_MISSING:section"),"section"),token);
                RequireComplete(section);
                var outer=section.Contours.Where(x=>!x.IsHole).ToArray();
                var holes=section.Contours.Where(x=>x.IsHole).ToArray();
                if(requirement.Measure=="section_hole_count")return Compare(requirement,holes.Length,0);
                // Net area sums the outer contour areas and subtracts the hole contour areas.
                if(requirement.Measure=="section_area")return Compare(requirement,outer.Sum(x=>x.Area)-holes.Sum(x=>x.Area),NumericError);
                // Every hole must be a full circle; a hole with a flat offset fails. The diameter
                // farthest from Expected is judged, using twice the largest chord error as
                // measurement error.
                if(requirement.Measure=="section_hole_diameter")
                    return holes.Length==0
                        ? Check(requirement,"fail",null,"HOLE_NOT_FOUND")
                        : holes.Any(x=>x.Circle is not {FlatOffset:null})
                            ? Check(requirement,"fail",null,"HOLE_NOT_CIRCULAR")
                            : CompareWorst(requirement,holes.Select(x=>x.Circle!.Diameter).ToArray(),holes.Max(x=>x.Circle!.ArcChordError*2));
                // Width and height need exactly one outer contour.
                if(outer.Length!=1)return Check(requirement,"unknown",null,"SECTION_TARGET_AMBIGUOUS");
                // Width is that contour's X extent and height its Y extent.
                return Compare(requirement,requirement.Measure=="section_outer_width"?outer[0].Maximum.X-outer[0].Minimum.X:outer[0].Maximum.Y-outer[0].Minimum.Y,NumericError);
            case "local_box_round_hole":
                return LocalBoxRoundHole(mesh,requirement,token);
            case "rectangular_linear_array":
                return RectangularArray(mesh,requirement,token);
            case "rectangular_cavity":
                return RectangularCavity(mesh,requirement,token);
            case "d_hole_flat_offset":case "d_hole_diameter":case "d_hole_direction":
                // DHole returns null when no flat-sided hole lies near the axis and throws when
                // there are several.
                var hole=DHole(mesh,Get(p,"section"),token);
                if(hole is null)return Check(requirement,"fail",null,"D_HOLE_NOT_FOUND");
                double measured=requirement.Measure=="d_hole_diameter"?hole.Diameter:requirement.Measure=="d_hole_flat_offset"?hole.FlatOffset!.Value:hole.FlatNormalDegrees!.Value;
                // The diameter carries twice the chord error; offset and direction use
                // NumericError.
                double error=requirement.Measure=="d_hole_diameter"?hole.ArcChordError*2:NumericError;
                // Direction compares angles modulo 360 degrees, which Compare allows only with an
                // equal comparison.
                return Compare(requirement,measured,error,angular:requirement.Measure=="d_hole_direction");
            case "d_hole_through":
                return Through(mesh,requirement,token);
            case "top_dimple_open_diameter":case "top_dimple_count":case "top_dimple_depth":case "top_dimple_radius":case "top_dimple_distribution":case "top_dimple_flat_bottom":
                return Dimples(mesh,requirement,token);
            case "cup_bottom":case "cup_wall":case "cup_open":
                return Cup(mesh,requirement,token);
            case "outer_shape_cylinder":case "outer_diameter":
                return Cylinder(mesh,requirement,token);
            case "material_connection":
                // Material connection is not measured here, so this measure is always unknown.
                return Check(requirement,"unknown",null,"MATERIAL_CONNECTIVITY_NOT_PROVEN");
            default:return Check(requirement,"unknown",null,"MEASUREMENT_UNSUPPORTED");
        }
    }

    /// <summary>
    /// Checks a width by depth by height box centered on the Z axis for a straight round through
    /// hole of the given diameter along Z. Every triangle must lie on the bottom, on the top or on
    /// a vertical face. Three sections confirm the outer rectangle and the hole, and the top and
    /// bottom face areas confirm the hole is not capped.
    /// </summary>
    private static CadEnhancedCheck LocalBoxRoundHole(CadMeshData mesh,CadEnhancedRequirement requirement,CancellationToken token)
    {
        var p=requirement.Parameters!;
        double width=Get(p,"width"),depth=Get(p,"depth"),height=Get(p,"height"),diameter=Get(p,"diameter"),tolerance=Get(p,"measurementTolerance");
        // A tolerance below NumericError cannot be resolved, so the result is unknown.
        if(tolerance<NumericError)return Check(requirement,"unknown",null,"MEASUREMENT_RESOLUTION_INSUFFICIENT");
        // The hole must be narrower than both sides of the box.
        if(diameter<=0||diameter>=Math.Min(width,depth))return Check(requirement,"fail",0,"HOLE_DIMENSION_CONFLICT");
        // The mesh must span exactly Z 0 to height, otherwise TARGET_RANGE_EXTENT_MISMATCH is
        // thrown.
        RequireExtent(mesh,0,height);
        double topArea=0,bottomArea=0;
        for(int i=0;i<mesh.TriangleIndices.Length;i+=3)
        {
            token.ThrowIfCancellationRequested();
            var a=mesh.Vertices[mesh.TriangleIndices[i]].Position;var b=mesh.Vertices[mesh.TriangleIndices[i+1]].Position;var c=mesh.Vertices[mesh.TriangleIndices[i+2]].Position;
            // Area of the triangle projected onto XY; vertical faces project to zero.
            double area=Math.Abs((b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X))/2;
            // Flat triangles at Z 0 or at height add to the bottom or top area. Any other triangle
            // whose projected area exceeds NumericError times its XY edge extents is not vertical,
            // so the hole is not a straight bore.
            if(Math.Abs(a.Z)<=NumericError&&Math.Abs(b.Z)<=NumericError&&Math.Abs(c.Z)<=NumericError)bottomArea+=area;
            else if(Math.Abs(a.Z-height)<=NumericError&&Math.Abs(b.Z-height)<=NumericError&&Math.Abs(c.Z-height)<=NumericError)topArea+=area;
            else if(area>NumericError*(Math.Abs(b.X-a.X)+Math.Abs(b.Y-a.Y)+Math.Abs(c.X-a.X)+Math.Abs(c.Y-a.Y)))
                return Check(requirement,"fail",0,"HOLE_NOT_STRAIGHT_THROUGH");
        }
        // A single top-to-bottom slice cannot distinguish a real through hole from
        // a floor transition continuing under the top, or a hole ending in the middle.
        // Sample near the exposed faces and through the body; the original rectangle must
        // remain the one outer boundary and the circle must remain a symmetric inner one.
        foreach(double sampleAmount in new[]{0.1,0.5,0.9})
        {
            var section=GeometryMeshMeasurements.Section(mesh,height*sampleAmount,token);
            RequireComplete(section);
            var outer=section.Contours.Where(contour=>!contour.IsHole).ToArray();
            var holes=section.Contours.Where(contour=>contour.IsHole).ToArray();
            // The outer contour must be the width by depth rectangle centered at the origin within
            // 4e-5, with area matching within a relative NumericError.
            bool boundary=outer.Length==1
                &&Math.Abs(outer[0].Minimum.X+width/2)<=4e-5&&Math.Abs(outer[0].Maximum.X-width/2)<=4e-5
                &&Math.Abs(outer[0].Minimum.Y+depth/2)<=4e-5&&Math.Abs(outer[0].Maximum.Y-depth/2)<=4e-5
                &&Math.Abs(outer[0].Area-width*depth)<=NumericError*width*depth;
            if(!boundary)return Check(requirement,"fail",0,"ORIGINAL_BOX_ENVELOPE_CHANGED");
            // Exactly one hole, a full circle, centered within tolerance and with the given
            // diameter within tolerance.
            bool ok=holes.Length==1
                &&holes[0].Circle is {FlatOffset:null} circle
                &&Radius(circle.Center)<=tolerance
                &&Math.Abs(circle.Diameter-diameter)<=tolerance;
            if(!ok)return Check(requirement,"fail",0,"ROUND_HOLE_POSITION_OR_DIAMETER_MISMATCH");
            // A pass on a polygonal circle is proven only when twice its chord error fits within
            // the tolerance.
            if(holes[0].Circle is {} measuredCircle&&measuredCircle.ArcChordError*2>tolerance)
                return Check(requirement,"unknown",null,"MEASUREMENT_RESOLUTION_INSUFFICIENT");
            // A cap over the hole would add material to the top or bottom face. Both
            // faces must have exactly the area of the ring section.
            double ringArea=outer[0].Area-holes[0].Area;
            // Example: width 10, depth 10 and hole diameter 4 give a ring of about 100 − 12.57 =
            // 87.43 on each face, allowed to differ by 0.001.
            if(Math.Abs(topArea-ringArea)>NumericError*width*depth||Math.Abs(bottomArea-ringArea)>NumericError*width*depth)
                return Check(requirement,"fail",0,"ROUND_HOLE_END_CAPPED");
        }
        return Compare(requirement,1,0);
    }

    /// <summary>
    /// Checks a single row of count identical boxes along X, each width by depth by height and
    /// centered in Y, with the first box centered on X 0 and the rest spaced pitch apart.
    /// </summary>
    private static CadEnhancedCheck RectangularArray(CadMeshData mesh,CadEnhancedRequirement requirement,CancellationToken token)
    {
        var parameters=requirement.Parameters!;
        double width=Get(parameters,"width"),depth=Get(parameters,"depth"),height=Get(parameters,"height"),pitch=Get(parameters,"pitch"),count=Get(parameters,"count");
        // count must be a whole number from 1 to 100, and pitch must exceed width so neighbours
        // never touch.
        if(count<1||count>100||count!=Math.Truncate(count)||width<=0||depth<=0||height<=0||pitch<=width)
            return Check(requirement,"fail",0,"ARRAY_RELATION_CONFLICT");
        RequireExtent(mesh,0,height);
        for(int index=0;index<mesh.TriangleIndices.Length;index+=3)
        {
            var a=mesh.Vertices[mesh.TriangleIndices[index]].Position;
            var b=mesh.Vertices[mesh.TriangleIndices[index+1]].Position;
            var c=mesh.Vertices[mesh.TriangleIndices[index+2]].Position;
            // Only axis-aligned faces: constant x, constant y, or the top/bottom z.
            bool xFace=Math.Abs(a.X-b.X)<=NumericError&&Math.Abs(a.X-c.X)<=NumericError;
            bool yFace=Math.Abs(a.Y-b.Y)<=NumericError&&Math.Abs(a.Y-c.Y)<=NumericError;
            bool horizontal=Math.Abs(a.Z-b.Z)<=NumericError&&Math.Abs(a.Z-c.Z)<=NumericError
                &&(Math.Abs(a.Z)<=NumericError||Math.Abs(a.Z-height)<=NumericError);
            // A face in any other plane means a sloped surface.
            if(!xFace&&!yFace&&!horizontal)return Check(requirement,"fail",0,"ARRAY_SURFACE_MISMATCH");
        }
        // Each slab between neighbouring vertex Z levels is sampled at 10 and 90 percent of its
        // height.
        foreach(var interval in Slabs(mesh,0,height))foreach(double sampleAmount in new[]{0.1,0.9})
        {
            var section=GeometryMeshMeasurements.Section(mesh,interval.Start+sampleAmount*(interval.End-interval.Start),token);
            RequireComplete(section);
            // Sorting by minimum X assigns contours to slots from left to right.
            var contours=section.Contours.OrderBy(contour=>contour.Minimum.X).ToArray();
            if(contours.Length!=count)return Check(requirement,"fail",0,"ARRAY_COUNT_MISMATCH");
            for(int slot=0;slot<contours.Length;slot++)
            {
                var contour=contours[slot];
                // Slot k must span k*pitch ± width/2 in X and ±depth/2 in Y, with full rectangle
                // area. Example: pitch 10 and width 4 put slot 2 at X 18 to 22.
                if(contour.IsHole||Math.Abs(contour.Minimum.X-(slot*pitch-width/2))>NumericError
                    ||Math.Abs(contour.Maximum.X-(slot*pitch+width/2))>NumericError
                    ||Math.Abs(contour.Minimum.Y+depth/2)>NumericError||Math.Abs(contour.Maximum.Y-depth/2)>NumericError
                    ||Math.Abs(contour.Area-width*depth)>NumericError*Math.Max(width*depth,1))
                    return Check(requirement,"fail",0,"ARRAY_DIMENSION_OR_SPACING_MISMATCH");
            }
        }
        return Compare(requirement,1,0);
    }

    /// <summary>
    /// Checks an open rectangular box centered on the Z axis: outer width by depth, walls of
    /// thickness wall, a solid floor of thickness bottom, and an opening up to height.
    /// </summary>
    private static CadEnhancedCheck RectangularCavity(CadMeshData mesh,CadEnhancedRequirement requirement,CancellationToken token)
    {
        double width=Get(requirement.Parameters!,"width"),depth=Get(requirement.Parameters!,"depth"),height=Get(requirement.Parameters!,"height"),wall=Get(requirement.Parameters!,"wall"),bottom=Get(requirement.Parameters!,"bottom");
        // The walls must leave a cavity, the floor must be lower than the top, and both
        // thicknesses must be positive.
        if(width<=2*wall||depth<=2*wall||height<=bottom||wall<=0||bottom<=0)return Check(requirement,"fail",0,"DIMENSION_RELATION_CONFLICT");
        RequireExtent(mesh,0,height);
        for(int index=0;index<mesh.TriangleIndices.Length;index+=3)
        {
            token.ThrowIfCancellationRequested();
            var a=mesh.Vertices[mesh.TriangleIndices[index]].Position;var b=mesh.Vertices[mesh.TriangleIndices[index+1]].Position;var c=mesh.Vertices[mesh.TriangleIndices[index+2]].Position;
            // Faces may only lie on the outer or inner wall planes in X or Y, or at Z 0, bottom or
            // height. Example: width 20 and wall 2 allow X planes at ±10 and ±8.
            if(!IsAxisAlignedFace(a.X,b.X,c.X,-width/2,width/2,-width/2+wall,width/2-wall)&&!IsAxisAlignedFace(a.Y,b.Y,c.Y,-depth/2,depth/2,-depth/2+wall,depth/2-wall)&&!IsAxisAlignedFace(a.Z,b.Z,c.Z,0,bottom,height))return Check(requirement,"fail",0,"RECTANGULAR_CAVITY_SURFACE_MISMATCH");
        }
        foreach(var interval in Slabs(mesh,0,height))foreach(double amount in new[]{0.1,0.9})
        {
            double z=interval.Start+amount*(interval.End-interval.Start);
            var section=GeometryMeshMeasurements.Section(mesh,z,token);
            RequireComplete(section);
            var outer=section.Contours.Where(contour=>!contour.IsHole).ToArray();var holes=section.Contours.Where(contour=>contour.IsHole).ToArray();
            // Local rectangle test: a bounding box of x by y centered on the origin and an area
            // equal to x*y within a relative NumericError, at least NumericError absolute.
            bool rectangle(SectionContour contour,double x,double y)=>Math.Abs(contour.Minimum.X+x/2)<=NumericError&&Math.Abs(contour.Maximum.X-x/2)<=NumericError&&Math.Abs(contour.Minimum.Y+y/2)<=NumericError&&Math.Abs(contour.Maximum.Y-y/2)<=NumericError&&Math.Abs(contour.Area-x*y)<=NumericError*Math.Max(x*y,1);
            // Below the floor top a section must be solid; above it there must be exactly one hole
            // of width-2*wall by depth-2*wall.
            if(outer.Length!=1||!rectangle(outer[0],width,depth)||(z<bottom?holes.Length!=0:holes.Length!=1||!rectangle(holes[0],width-2*wall,depth-2*wall)))
                return Check(requirement,"fail",0,"RECTANGULAR_CAVITY_SECTION_MISMATCH");
        }
        return Compare(requirement,1,0);
    }

    /// <summary>
    /// Checks that a flat-sided hole runs from minimum to maximum in Z, with the same diameter,
    /// flat offset and flat direction in every slab.
    /// </summary>
    private static CadEnhancedCheck Through(CadMeshData mesh,CadEnhancedRequirement requirement,CancellationToken token)
    {
        var p=requirement.Parameters!;
        double expectedRadius=Get(p,"featureRadius"),flat=Get(p,"featureFlatOffset"),direction=Get(p,"featureDirection"),tolerance=Get(p,"measurementTolerance"),directionTolerance=Get(p,"directionTolerance");
        // Thrown rather than returned, so ValidateCore reports it as unknown.
        if(expectedRadius<=0||tolerance<NumericError||directionTolerance<NumericError)throw new MeasurementException("MEASUREMENT_RESOLUTION_INSUFFICIENT");
        double minimum=Get(p,"minimum"),maximum=Get(p,"maximum");
        RequireExtent(mesh,minimum,maximum);
        foreach(var interval in Slabs(mesh,minimum,maximum))foreach(double amount in new[]{0.1,0.9})
        {
            // A section with no flat-sided hole means the hole is interrupted at that height.
            var hole=DHole(mesh,interval.Start+amount*(interval.End-interval.Start),token);
            if(hole is null)return Check(requirement,"fail",0,"D_HOLE_BLOCKED");
            // The diameter must match twice featureRadius within tolerance plus twice the chord
            // error. The offset must match within tolerance, and the direction within
            // directionTolerance modulo 360 degrees.
            if(Math.Abs(hole.Diameter-expectedRadius*2)>tolerance+hole.ArcChordError*2||
                Math.Abs(hole.FlatOffset!.Value-flat)>tolerance||AngularError(hole.FlatNormalDegrees!.Value,direction)>directionTolerance)
                return Check(requirement,"fail",0,"D_HOLE_SECTION_MISMATCH");
            // A chord error beyond the tolerance cannot prove the diameter, so
            // report an inconclusive measurement.
            if(hole.ArcChordError*2>tolerance)return Check(requirement,"unknown",null,"MEASUREMENT_RESOLUTION_INSUFFICIENT");
        }
        return Compare(requirement,1,0);
    }

    /// <summary>
    /// Measures dimples that open into a horizontal top surface at Z equal to surface. It can
    /// report their count, opening diameter, distance from the Z axis, depth, angular spacing or
    /// flat floors. Openings are read from one section just below the surface, and only full
    /// circles off the axis count.
    /// </summary>
    private static CadEnhancedCheck Dimples(CadMeshData mesh,CadEnhancedRequirement requirement,CancellationToken token)
    {
        var p=requirement.Parameters!;double surface=Get(p,"surface");
        // In source units, tolerance 0.00005 and mandatory coordinate sampling
        // 0.00001 require at least 0.00004. Never report below that limit.
        double lowest=mesh.Vertices.Max(vertex=>vertex.Position.Z);
        if(Math.Abs(lowest-surface)>NumericError)throw new MeasurementException("TARGET_SURFACE_EXTENT_MISMATCH");
        // A vertex less than 0.00004 below the surface would lie inside the sampling band.
        if(mesh.Vertices.Select(vertex=>surface-vertex.Position.Z).ToArray().Any(depth=>depth>0&&depth<0.00004))throw new MeasurementException("MEASUREMENT_RESOLUTION_INSUFFICIENT");
        double[] lowerLevels=mesh.Vertices.Select(vertex=>vertex.Position.Z).Where(z=>z<surface).ToArray();
        if(lowerLevels.Length==0)throw new MeasurementException("SURFACE_MEASUREMENT_AMBIGUOUS");
        // depthSpan is the gap from the surface down to the next vertex level below it.
        double depthSpan=surface-lowerLevels.Max();
        if(depthSpan<0.00004)throw new MeasurementException("MEASUREMENT_RESOLUTION_INSUFFICIENT");
        // The exact surface contains valid border coincidences at polygon vertices.
        // Inspect the local non-degenerate opening slab just below the surface.
        double inset = Math.Min(Math.Max(0.0001,Math.Abs(surface)*0.0000001),depthSpan/2);
        var localSection=GeometryMeshMeasurements.Section(mesh,surface-inset,token);
        RequireComplete(localSection);
        // Circular holes centered within NumericError of the Z axis are excluded, so a hole on the
        // axis is not counted.
        var wells=localSection.Contours.Where(x=>x.IsHole&&x.Circle is {FlatOffset:null}&&Radius(x.Circle!.Center)>NumericError).ToArray();
        var circles=wells.Select(x=>x.Circle!).ToArray();
        if(requirement.Measure=="top_dimple_count")return Compare(requirement,circles.Length,0);
        // Apart from the count, every measure needs at least one opening.
        if(circles.Length==0)return Check(requirement,"fail",null,"SURFACE_OPENING_NOT_FOUND");
        if(requirement.Measure=="top_dimple_flat_bottom")
        {
            foreach(var well in wells)
            {
                // Validate each well's floor on its own; a shared global Min/Max
                // would mask a slanted floor in one of them.
                var floor=GeometryDimpleFloorValidator.Validate(mesh,well,surface,token);
                // The first well whose floor does not pass decides the result, keeping the floor
                // validator's status and error code; a fail carries 0.
                if(floor.Status!="pass")
                    return Check(requirement,floor.Status,floor.Status=="fail"?0:null,floor.ErrorCode);
            }
            return Compare(requirement,1,0);
        }
        if(requirement.Measure=="top_dimple_distribution")
        {
            // Only a full circular distribution of 360 degrees is supported.
            if(requirement.Expected!=360.0)return Check(requirement,"unknown",null,"PARTIAL_ARC_ENDPOINT_POLICY_REQUIRED");
            if(circles.Length<3)return Check(requirement,"fail",0,"CIRCULAR_DISTRIBUTION_NOT_FOUND");
            // Opening angles around the Z axis, in degrees, sorted.
            var angles=circles.Select(hole=>Math.Atan2(hole.Center.Y,hole.Center.X)*180/Math.PI).Order().ToArray();
            double gap=360.0/angles.Length;
            // Gaps wrap through 360. Example: wells at 0, 90, 180 and 270 give gap 90, the last
            // pair gives (0-270+360)%360 = 90, and the error is 0.
            double maximumError=Enumerable.Range(0,angles.Length).Max(i=>Math.Abs((angles[(i+1)%angles.Length]-angles[i]+360)%360-gap));
            double acceptedError = requirement.Tolerance ?? throw new MeasurementException("MEASUREMENT_TOLERANCE_MISSING");
            // The reported value is 360 minus the largest gap error, while pass or fail compares
            // that error with Tolerance directly.
            return Check(requirement,maximumError<=acceptedError?"pass":"fail",360-maximumError,
                maximumError<=acceptedError?null:"ANGULAR_DISTRIBUTION_MISMATCH");
        }
        // areaError stays at NumericError except for opening diameters, where it grows to twice
        // the largest chord error.
        var values=new List<double>();double areaError=NumericError;
        foreach(var hole in circles)
        {
            // The radius is the distance of the opening center from the Z axis.
            if(requirement.Measure=="top_dimple_radius")values.Add(Radius(hole.Center));
            else if(requirement.Measure=="top_dimple_open_diameter"){values.Add(hole.Diameter);areaError=Math.Max(areaError,hole.ArcChordError*2);}
            else
            {
                // Cast along Z through the measured opening center. The opening must be
                // free of material, and the highest material end below it is the bottom.
                var axial=GeometryMeshMeasurements.AxialMaterialIntervals(mesh,new CadVector3(hole.Center.X,hole.Center.Y,0),new CadVector3(0,0,1),token);
                // Material covering the sampling height means the opening is blocked.
                bool blocked=axial.Any(interval=>interval.Start<surface-inset&&interval.End>=surface-inset);
                if(blocked)return Check(requirement,"fail",0,"SURFACE_OPENING_BLOCKED");
                var below=axial.Where(interval=>interval.End<surface-inset).ToArray();
                if(below.Length==0)return Check(requirement,"fail",null,"DIMPLE_BOTTOM_NOT_FOUND");
                // Depth is the surface minus the highest material end below the opening. Example:
                // surface 10 and a floor ending at 7 give depth 3.
                values.Add(surface-below.Max(interval=>interval.End));
            }
        }
        // The worst value across all dimples is judged.
        return CompareWorst(requirement,values,areaError);
    }
    /// <summary>
    /// Checks a cylindrical cup on the Z axis between minimum and maximum: a constant outer circle,
    /// a solid floor, then a constant circular cavity that stays open to the top. It reports
    /// whether the cup is open, its floor thickness, or the worst wall thickness.
    /// </summary>
    private static CadEnhancedCheck Cup(CadMeshData mesh,CadEnhancedRequirement requirement,CancellationToken token)
    {
        var p=requirement.Parameters!;double min=Get(p,"minimum"),max=Get(p,"maximum");
        RequireExtent(mesh,min,max);
        var regions=Slabs(mesh,min,max);
        double? bottom=null;
        double? outerRadius=null;
        double? innerRadius=null;
        double areaError=0;
        var walls=new List<double>();bool foundOpen=false;
        foreach(var region in regions)foreach(double amount in new[]{0.1,0.9})
        {
            var section=GeometryMeshMeasurements.Section(mesh,region.Start+amount*(region.End-region.Start),token);
            RequireComplete(section);
            var outer=section.Contours.Where(x=>!x.IsHole).ToArray();var holes=section.Contours.Where(x=>x.IsHole).ToArray();
            // Every section needs exactly one full outer circle centered on the axis; anything
            // else is outside what this check can judge.
            if(outer.Length!=1||outer[0].Circle is not {FlatOffset:null}outerCircle||Radius(outerCircle.Center)>NumericError)
                return Check(requirement,"unknown",null,"CYLINDRICAL_CUP_DOMAIN_REQUIRED");
            // The first outer radius becomes the reference, and later sections may differ from it
            // by at most 0.00004.
            outerRadius??=outerCircle.Diameter/2;
            if(Math.Abs(outerCircle.Diameter/2-outerRadius.Value)>0.00004)
                return Check(requirement,"unknown",null,"VARIABLE_WALL_DOMAIN_UNSUPPORTED");
            if(holes.Length==0)
            {
                // A solid section after the cavity has started means the cavity closes before the
                // top.
                if(foundOpen)return Check(requirement,"fail",requirement.Measure=="cup_open"?0:null,"CUP_CAVITY_CLOSED");
                continue;
            }
            if(holes.Length!=1||holes[0].Circle is not {FlatOffset:null}innerCircle||Radius(innerCircle.Center)>NumericError)
                return Check(requirement,"unknown",null,"CYLINDRICAL_CUP_DOMAIN_REQUIRED");
            innerRadius??=innerCircle.Diameter/2;
            if(Math.Abs(innerCircle.Diameter/2-innerRadius.Value)>0.00004)return Check(requirement,"unknown",null,"VARIABLE_WALL_DOMAIN_UNSUPPORTED");
            // The bottom thickness is the height of the first slab that has a cavity.
            if(!foundOpen){bottom=region.Start-min;foundOpen=true;}
            // The wall error adds the inner and outer chord errors.
            areaError=Math.Max(areaError,innerCircle.ArcChordError+outerCircle.ArcChordError);
            // Wall thickness is the difference of the radii. Example: diameters 20 and 16 give 2.
            walls.Add((outerCircle.Diameter-innerCircle.Diameter)/2);
        }
        if(!foundOpen)return Check(requirement,"fail",requirement.Measure=="cup_open"?0:null,"CUP_OPENING_NOT_FOUND");
        return requirement.Measure switch
        {
            "cup_open"=>Compare(requirement,1,0),
            "cup_bottom"=>Compare(requirement,bottom!.Value,NumericError),
            _=>CompareWorst(requirement,walls,areaError)
        };
    }

    /// <summary>
    /// Checks that the mesh between minimum and maximum is a single circular cylinder on the Z axis
    /// with constant radius; outer_diameter also compares the diameter.
    /// </summary>
    private static CadEnhancedCheck Cylinder(CadMeshData mesh,CadEnhancedRequirement requirement,CancellationToken token)
    {
        double? diameter=null;double areaError=NumericError;
        var p=requirement.Parameters!;double min=Get(p,"minimum"),max=Get(p,"maximum");
        RequireExtent(mesh,min,max);
        foreach(var interval in Slabs(mesh,min,max))foreach(double amount in new[]{0.1,0.9})
        {
            var section=GeometryMeshMeasurements.Section(mesh,interval.Start+amount*(interval.End-interval.Start),token);
            RequireComplete(section);
            var outer=section.Contours.Where(x=>!x.IsHole).ToArray();if(outer.Length!=1||outer[0].Circle is not {FlatOffset:null}circle)return Check(requirement,"fail",0,"CYLINDER_OUTER_SHAPE_MISMATCH");
            // The variable holds half the first measured diameter and is doubled when reported;
            // areaError keeps twice the largest chord error.
            diameter??=circle.Diameter/2;areaError=Math.Max(areaError,circle.ArcChordError*2);
            // The radius may drift by at most 0.00004, and the center by at most NumericError from
            // the axis.
            if(Math.Abs(circle.Diameter/2-diameter.Value)>0.00004||Radius(circle.Center)>NumericError)return Check(requirement,"fail",0,"CYLINDER_OUTER_SHAPE_MISMATCH");
        }
        // outer_shape_cylinder reports 1 once every section matches.
        return requirement.Measure=="outer_diameter"&&diameter is {} measured?Compare(requirement,measured*2,areaError):Compare(requirement,1,0);
    }
    /// <summary>
    /// Finds the one flat-sided hole, a circle with a flat offset, centered within 0.00004 of the Z
    /// axis at height z. It returns null when there is none and throws when there are several.
    /// </summary>
    private static SectionCircle? DHole(CadMeshData mesh,double z,CancellationToken token)
    {
        var section=GeometryMeshMeasurements.Section(mesh,z,token);
        RequireComplete(section);
        var holes=section.Contours.Where(x=>x.IsHole&&x.Circle is {FlatOffset:not null}).Select(x=>x.Circle!).Where(circle=>Radius(circle.Center)<=0.00004).ToArray();if(holes.Length>1)throw new MeasurementException("TARGET_FEATURE_AMBIGUOUS");
        return holes.SingleOrDefault();
    }
    /// <summary>
    /// The mesh's Z extent must equal the given range within NumericError.
    /// </summary>
    private static void RequireExtent(CadMeshData mesh,double minimum,double maximum)
    {double low=mesh.Vertices.Min(vertex=>vertex.Position.Z),high=mesh.Vertices.Max(vertex=>vertex.Position.Z);
        if(Math.Abs(low-minimum)>NumericError||Math.Abs(high-maximum)>NumericError)throw new MeasurementException("TARGET_RANGE_EXTENT_MISMATCH");}
    /// <summary>
    /// Splits minimum to maximum into slabs bounded by the vertex Z levels inside it, so each slab
    /// can be sampled away from horizontal faces. Example: range 0 to 10 with levels 5 and
    /// 5.0000005 merges the tiny step and yields slabs 0–5 and 5–10; a level at 5.00002 throws.
    /// </summary>
    private static MaterialInterval[] Slabs(CadMeshData mesh,double minimum,double maximum)
    {
        if(maximum-minimum<NumericError)throw new MeasurementException("TARGET_RANGE_INVALID");
        // Levels within NumericError of either end are dropped and replaced by the exact ends.
        double[] levels=mesh.Vertices.Select(vertex=>vertex.Position.Z).Where(value=>value>minimum+NumericError&&value<maximum-NumericError).Append(minimum).Append(maximum).Order().ToArray();
        var chronological=new List<double>();
        // Steps up to one nanometre are merged into the previous level; steps up to
        // 0.04 um are below the sampler's resolution and cannot be measured.
        foreach(double level in levels)
        {
            if(chronological.Count==0){chronological.Add(level);continue;}
            double delta=level-chronological[^1];
            if(delta<=1.0000000000000002e-6)continue;
            if(delta<=0.00004)throw new MeasurementException("MEASUREMENT_RESOLUTION_INSUFFICIENT");
            chronological.Add(level);
        }
        // More than MaximumSections levels throws.
        if(chronological.Count>MaximumSections)throw new MeasurementException("MEASUREMENT_SECTION_BUDGET");
        return Enumerable.Range(0,chronological.Count-1).Select(i=>new MaterialInterval(chronological[i],chronological[i+1])).ToArray();
    }
    /// <summary>
    /// Re-expresses the mesh in a frame centered at centerX, centerY and centerZ, with its Z along
    /// the axis vector and its Y toward the up vector. Positions are translated and then projected;
    /// normals are only projected.
    /// </summary>
    private static CadMeshData LocalMesh(CadMeshData mesh,IReadOnlyDictionary<string,double>? parameters)
    {
        if(parameters is null)throw new MeasurementException("TARGET_FRAME_MISSING");
        var origin=new CadVector3(Get(parameters,"centerX"),Get(parameters,"centerY"),Get(parameters,"centerZ"));
        // The axis defaults to +Z and up to +Y, which with the cross products below keeps the
        // orientation, so only a translation applies.
        var axis=Normalize(new(parameters.GetValueOrDefault("axisX"),parameters.GetValueOrDefault("axisY"),parameters.GetValueOrDefault("axisZ",1)));
        var up=Normalize(new(parameters.GetValueOrDefault("upX"),parameters.GetValueOrDefault("upY",1),parameters.GetValueOrDefault("upZ")));
        // x = up × axis is normalized, and y = axis × x completes a right-handed unit frame. An up
        // vector parallel to the axis gives a zero x, and Normalize throws TARGET_FRAME_INVALID.
        var x=Normalize(Cross(up,axis));var y=Cross(axis,x);
        CadVector3 Local(CadVector3 v)=>new(Dot(v,x),Dot(v,y),Dot(v,axis));
        return new CadMeshData(mesh.Vertices.Select(vertex=>vertex with{Position=Local(new(vertex.Position.X-origin.X,vertex.Position.Y-origin.Y,vertex.Position.Z-origin.Z)),Normal=Local(vertex.Normal)}).ToArray(),mesh.TriangleIndices);
    }
    /// <summary>
    /// Judges only the value farthest from Expected. Example: expected 5 with values 4.9 and 5.2
    /// judges 5.2.
    /// </summary>
    private static CadEnhancedCheck CompareWorst(CadEnhancedRequirement requirement,IReadOnlyList<double> values,double error)
    {
        double expected=requirement.Expected ?? throw new MeasurementException("MEASUREMENT_TARGET_MISSING");
        // Worst-case judgement: compare the value farthest from the expected one.
        return Compare(requirement,values.MaxBy(value=>Math.Abs(value-expected)),error);
    }
    /// <summary>
    /// Judges a measured value against Expected with Tolerance; for equal comparisons the
    /// measurement error widens the fail limit. Missing Expected or Tolerance throws.
    /// </summary>
    private static CadEnhancedCheck Compare(CadEnhancedRequirement requirement,double actual,double error,bool angular=false)
    {
        if(requirement.Expected is not {} expected||requirement.Tolerance is not {} tolerance)
            throw new MeasurementException("MEASUREMENT_TARGET_MISSING");
        // Only equal, minimum and maximum are supported, and angular values allow only equal.
        if(requirement.Comparison is not "equal" and not "minimum" and not "maximum"||
            (angular&&requirement.Comparison!="equal"))
            return Check(requirement,"unknown",actual,"MEASUREMENT_COMPARISON_INVALID");
        if(requirement.Comparison!="equal")
        {
            // Bound comparisons accept values within the tolerance band.
            bool ok=requirement.Comparison=="minimum"?actual+tolerance>=expected:actual-tolerance<=expected;
            return Check(requirement,ok?"pass":"fail",actual,ok?null:"REQUIREMENT_NOT_MET");
        }
        double difference=angular?AngularError(actual,expected):Math.Abs(actual-expected);
        // Example: expected 10, tolerance 0.1 and error 0.02 fail 10.15 here; 10.11 gets past this
        // test but fails below; 10.05 passes. With tolerance 0.01 and error 0.02, 10.025 gets past
        // this test and is reported unknown.
        if(difference>tolerance+error)return Check(requirement,"fail",actual,"REQUIREMENT_NOT_MET");
        // A tolerance below the measurement error cannot be resolved. Never infer
        // pass/fail from inadequate evidence.
        if(tolerance<error)return Check(requirement,"unknown",actual,"MEASUREMENT_RESOLUTION_INSUFFICIENT");
        bool pass=difference<=tolerance;return Check(requirement,pass?"pass":"fail",actual,pass?null:"REQUIREMENT_NOT_MET");
    }
    /// <summary>
    /// Builds the check. The method tag is chosen by measure (document-based, volume integral,
    /// vertex bounds or section) and is followed by the measure name.
    /// </summary>
    private static CadEnhancedCheck Check(CadEnhancedRequirement requirement,string status,double? actual,string? error)
        => new(requirement.Id,status,(requirement.Measure is "object_count" or "text_content"?"rebuilt-document-v1:":requirement.Measure=="volume"?"triangle-integral-v1:":requirement.Measure.StartsWith("bbox.",StringComparison.Ordinal)?"triangle-bounds-v1:":"triangle-section-v1:")+requirement.Measure,
            requirement.Expected,actual,requirement.Units,requirement.Tolerance,error);
    /// <summary>
    /// Throwing lets a nested measurer abort from any depth; ValidateCore turns the code into an
    /// unknown check.
    /// </summary>
    private static void RequireComplete(GeometrySection section)
    {
        // Holes, tapers, and cylinders require occupied/emptiness evidence inside
        // each measured contour.
        if(section.Status!="measured")
            throw new MeasurementException("SECTION_TOPOLOGY_AMBIGUOUS");
    }
    /// <summary>
    /// A missing or non-finite parameter throws with the key name appended to the code.
    /// </summary>
    private static double Get(IReadOnlyDictionary<string,double> parameters,string key)
    {
        if(!parameters.TryGetValue(key,out double value)||!double.IsFinite(value))throw new MeasurementException("TARGET_PARAMETER_MISSING:"+key);
        return value;
    }
    /// <summary>
    /// Example: 350 against 10 gives IEEERemainder(340, 360) = -20, an error of 20.
    /// </summary>
    private static double AngularError(double actual,double expected)=>Math.Abs(Math.IEEERemainder(actual-expected,360));
    private static double Radius(CadVector2 point)=>Math.Sqrt(point.X*point.X+point.Y*point.Y);
    private static double Dot(CadVector3 a,CadVector3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
    private static CadVector3 Cross(CadVector3 a,CadVector3 b)=>new(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);
    /// <summary>
    /// Zero, very short or non-finite vectors throw TARGET_FRAME_INVALID, which also covers a
    /// degenerate frame in LocalMesh.
    /// </summary>
    private static CadVector3 Normalize(CadVector3 vector)
    {
        double length=Math.Sqrt(Dot(vector,vector));
        if(!double.IsFinite(length)||length<NumericError)throw new MeasurementException("TARGET_FRAME_INVALID");
        return new CadVector3(vector.X/length,vector.Y/length,vector.Z/length);
    }
    /// <summary>
    /// Carries a measurement code out of nested checks to ValidateCore's handler.
    /// </summary>
    private sealed class MeasurementException(string code):Exception
    {
        internal string Code{get;}=code;
    }
    /// <summary>
    /// The six bounds that every print_units requirement must supply as finite numbers.
    /// </summary>
    private static readonly string[] PrintBoundsKeys=["minX","maxX","minY","maxY","minZ","maxZ"];
}
