/*
 * Measures a generated soap dish by casting rays against its tray or support meshes and turning
 * the first hits into widths and heights. Points are built in model coordinates and mapped through
 * m.ToUse before casting. Span adds the first hits in two opposite directions, and First returns a
 * single hit. Each check returns null when the style or flags rule the feature out or when a ray
 * misses, so callers can tell an absent feature from a measured one. CavityVolume instead
 * subtracts the meshes from a basin box with the boolean kernel and reads the volume that remains.
 */
using TorviNia.Core.Models; using TorviNia.Core.Templates; using TorviNia.Geometry.Templates.HeadphoneStand; using TorviNia.Geometry.Templates.DeskPlate;
namespace TorviNia.Geometry.Templates.SoapDish;
public static class SoapDishMeasures
{
    private static CadVector3 U(SoapDishModel m,double u,double v,double z) => m.ToUse(new CadVector3(u,v,z));
    private static CadVector3 D(SoapDishModel m,double u,double v,double z) => m.ToUse(new CadVector3(u,v,z));
    /// <summary>
    /// Returns null unless both opposite casts hit; otherwise the two first values are summed,
    /// giving the full extent through center.
    /// </summary>
    static double? Span(CadMeshData mesh,CadVector3 center,CadVector3 direction)
    {
        var a=HeadphoneStandMeasures.Cast(mesh,center,direction);
        var b=HeadphoneStandMeasures.Cast(mesh,center,new CadVector3(-direction.X,-direction.Y,-direction.Z));
        return a.Count>0 && b.Count>0 ? a[0]+b[0] : null;
    }
    static double? First(CadMeshData mesh,CadVector3 origin,CadVector3 direction)
    {
        var values=HeadphoneStandMeasures.Cast(mesh,origin,direction);
        return values.Count>0 ? values[0] : null;
    }
    public static (double? Width,double? Depth) Slot(SoapDishModel m,CadMeshData support,int index)
    {
        ArgumentNullException.ThrowIfNull(m); ArgumentNullException.ThrowIfNull(support);
        var slot=m.Slots[index];
        // The ray origin is the average of the slot's points, at mid-height between Zs and ZTop;
        // Width is cast along Y and Depth along X.
        double u=slot.Average(p=>p.X),v=slot.Average(p=>p.Y),z=(m.Zs+m.ZTop)/2;
        var center=U(m,u,v,z);
        return (Span(support,center,new CadVector3(0,1,0)),Span(support,center,new CadVector3(1,0,0)));
    }
    public static double? Sill(SoapDishModel m,CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Style S03 widens the probe by SeatWidth and probes between sill and window; other styles
        // drop from 1 above H.
        double width=m.Style=="S03" ? m.Tw+m.SeatWidth : m.Tw;
        double z=m.Style=="S03" ? (m.ZSill+m.ZWindow)/2 : m.H+1;
        var hit=First(mesh,U(m,m.Uo,-m.Hd+width/2,z),new CadVector3(0,0,-1));
        // Start height minus the cast value is the height of the first surface below the origin.
        return hit is not {} value ? null : z-value;
    }
    public static double? WindowTop(SoapDishModel m,CadMeshData tray)
    {
        ArgumentNullException.ThrowIfNull(m);
        if(m.Style!="S03") return null;
        double z=(m.ZSill+m.ZWindow)/2;
        double x=m.Uo,y=-m.Hd+(m.Tw+m.SeatWidth)/2;
        var hit=First(tray,U(m,x,y,z),new CadVector3(0,0,1));
        return hit is not {} value ? null : z+value;
    }
    public static double? OutletWidth(SoapDishModel m,CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        double width=m.Style=="S03" ? m.Tw+m.SeatWidth : m.Tw;
        double z=m.Style=="S03" ? (m.ZSill+m.ZWindow)/2 : (m.ZSill+m.H)/2;
        return Span(mesh,U(m,m.Uo,-m.Hd+width/2,z),D(m,1,0,0));
    }
    public static double? SpoutTip(SoapDishModel m,CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(m);
        if(m.Spout is not {} spout) return null;
        double top=m.H+5;
        var hit=First(mesh,U(m,m.Uo,spout.VTip+.001,top),new CadVector3(0,0,-1));
        // The ray starts .001 beyond VTip, so the slope over that offset is taken back out; with
        // Slope.Tan 0.5 the result drops by .0005.
        return hit is not {} value ? null : top-value-.001*m.Slope.Tan;
    }
    public static double? SeatStep(SoapDishModel m,CadMeshData tray)
    {
        ArgumentNullException.ThrowIfNull(m);
        if(!m.Two) return null;
        var axis=D(m,1,0,0);
        var deep=First(tray,U(m,0,0,m.Zs-.05),axis);
        var high=First(tray,U(m,0,0,m.Zs+.25),axis);
        // The step is the difference between the casts .25 above and .05 below Zs; if either ray
        // misses, the result is null.
        return deep is {} low && high is {} raised ? raised-low : null;
    }
    public static (double? X,double? Z) Foot(SoapDishModel m,CadMeshData support,int index)
    {
        ArgumentNullException.ThrowIfNull(m);
        var foot=m.Feet[index];
        // The width ray sits midway between the foot bottom and Zs-.5, and the drop ray starts at
        // Zs-.6.
        double z=(foot.Bottom+m.Zs-.5)/2, top=m.Zs-.6;
        var x=Span(support,U(m,foot.U,foot.V,z),D(m,1,0,0));
        var bottom=First(support,U(m,foot.U,foot.V,top),new CadVector3(0,0,-1));
        // Gives the distance from Zs down to the hit; with Zs 10, top 9.4 and value 2 the hit is
        // at 7.4 and the result is 2.6.
        return (x,bottom is {} value ? m.Zs-(top-value) : null);
    }
    public static (double? NotchWidth,double? NotchDepth) Notch(SoapDishModel m,CadMeshData tray)
    {
        ArgumentNullException.ThrowIfNull(m);
        if(!m.Two || !m.Notch) return (null,null);
        // The probe sits at Hw-Tw/2, and the depth ray starts 1 above H.
        double x=m.Hw-m.Tw/2; double top=m.H+1;
        var width=Span(tray,U(m,x,0,(m.ZNotchBottom+m.H)/2),D(m,0,1,0));
        var bottom=First(tray,U(m,x,0,top),new CadVector3(0,0,-1));
        return (width,bottom is {} value ? top-value : null);
    }
    public static double CavityVolume(SoapDishModel m,CadMeshData tray,CadMeshData? support,double h,DeskPlateBooleanKernel kernel,System.Threading.CancellationToken token=default)
    {
        ArgumentNullException.ThrowIfNull(m); ArgumentNullException.ThrowIfNull(kernel);
        var low=m.ToUse(new CadVector3(-m.Lhw,-m.Lhd,0));
        var high=m.ToUse(new CadVector3(m.Lhw,m.Lhd,0));
        // Min and Max reorder the corners, because ToUse may flip an axis, so the box spans the
        // footprint from 0 to h whatever the mapping.
        var basin=DeskPlateGeometryKit.Box(Math.Min(low.X,high.X),Math.Min(low.Y,high.Y),0,Math.Max(low.X,high.X),Math.Max(low.Y,high.Y),h,token);
        IReadOnlyList<CadMeshData> negative=support is null ? [tray] : [tray,support];
        // The support is subtracted only when one is given; the SignedVolume of what is left of
        // the basin is the cavity.
        return Core.Exporting.StlMeshAdvancedRepair.AnalyzeReadOnly(kernel.Subtract(basin,negative,token),cancellationToken:token).SignedVolume;
    }
}
