/*
 * Turns resolved template parameters into the plaque's derived geometry. Create reads numbers
 * through PhotoPlaqueParameterResolver and computes the plate size from the image size plus
 * borders. It also sets the thickness range for relief ("R") or luminance ("L") mode and the
 * optional base ("B") or holder ("U") mount dimensions. The immutable result answers geometric
 * queries: tone to thickness, the chamfered outer contour, and the contour's horizontal extent at
 * a height. Coordinates put x = 0 at the plate centre and y = 0 at its bottom edge, rising to Hp.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>Model geometrie destiček odvozený z effective parametrů (relief i luminační).</summary>
public sealed class PhotoPlaqueModel
{
    public string Mode { get; private init; } = "R";
    public string Mount { get; private init; } = "N";

    private PhotoPlaqueModel()
    {
    }

    public bool IsRelief => Mode == "R";


    public double Wi {get;private init;}
    public double Hi {get;private init;}
    public double Bs {get;private init;}
    public double Bt {get;private init;}
    public double Bb {get;private init;}
    public double Ch {get;private init;}
    public double Wp {get;private init;}
    public double Hp {get;private init;}
    public double Tb {get;private init;}
    public double A {get;private init;}
    public double Tmin {get;private init;}
    public double Tmax {get;private init;}
    public double ZLo {get;private init;}
    public double ZHi {get;private init;}
    public double Tm {get;private init;}
    public bool TmOn {get;private init;}
    public bool Invert {get;private init;}
    public double Ix0 {get;private init;}
    public double Ix1 {get;private init;}
    public double Iy0 {get;private init;}
    public double Iy1 {get;private init;}
    public double CBL {get;private init;}
    public double CBR {get;private init;}
    public double CTR {get;private init;}
    public double CTL {get;private init;}
    public double Fxc {get;private init;}
    public double Seat {get;private init;}
    public PhotoPlaqueBaseDims Base {get;private init;}
    public PhotoPlaqueHolderDims? Holder {get;private init;}

    /// <summary>
    /// Tloušťka podle normalizovaného tónu l (relief: Tb + A·l; režim L: od Tmax k Tmin).
    /// </summary>
    public double Thickness(double l) => IsRelief ? Tb + A * l : Tmin + (Tmax - Tmin) * (1.0 - l);

    /// <summary>
    /// Flips the normalized tone when Invert is set, so 0.2 becomes 0.8; callers apply this before
    /// Thickness.
    /// </summary>
    public double Signal(double l1) => Invert ? 1.0 - l1 : l1;

    public static PhotoPlaqueModel Create(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        double N(string key) => PhotoPlaqueParameterResolver.N(values, key);
        double wi=N("s.Wi"),hi=N("s.Hi"),bs=N("s.bs"),bt=N("s.bt"),bb=N("s.bb"),ch=N("s.ch");
        bool rel=PhotoPlaqueParameterResolver.IsRelief(values);
        double t1=N("r.tb"),a=N("r.a"),l1=N("l.tmin"),l2=N("l.tmax");
        // Relief spans Tb to Tb + A, so tb = 1 and a = 2 give 1 to 3; L mode spans Tmin to Tmax
        // directly.
        double zlo=rel?t1:l1, zhi=rel?t1+a:l2;
        bool tmOn=PhotoPlaqueParameterResolver.ManualBand(values);
        // The frame band thickness falls back to the upper limit ZHi unless the manual band is on.
        double tm=tmOn?N(rel?"r.tm":"l.tm"):zhi;
        // For example wi = 100 and bs = 5 give wp = 110; the height adds top and bottom borders.
        double wp=wi+2*bs, hp=hi+bt+bb;
        // Cut is 0 when no fixture is current; it only widens the bottom-left chamfer and sets
        // Fxc.
        double cut=PhotoPlaqueTestFixtures.Current?.Cut ?? 0.0;
        string mount=PhotoPlaqueParameterResolver.Mount(values);
        PhotoPlaqueBaseDims? bd=null; PhotoPlaqueHolderDims? hd=null; double seat=0.0;
        // Any mount other than "B" or "U" leaves Base and Holder null and Seat at 0.
        if(mount=="B")
        {
            double cl=N("b.cl"),ct=N("b.ct"),ew=N("b.ew"),bdd=N("b.bd"),bh=N("b.bh"),sd=N("b.sd");
            // The slot grows by the clearances on each side, so wp = 110 and cl = 0.2 give vBl =
            // 110.4.
            double vBl=wp+2*cl, vBh=tm+2*ct, vBw=vBl+2*ew;
            // The last two values span b.bd centred on half the frame thickness tm.
            bd=new(cl,ct,ew,bdd,bh,sd,vBl,vBh,vBw,bh-sd,(bdd-vBh)/2,tm/2-bdd/2,tm/2+bdd/2);
            // Seat is later subtracted from fit-part hole boxes to bring them into plate
            // coordinates.
            seat=bh-sd;
        }
        else if(mount=="U")
        {
            double cl=N("u.cl"),ct=N("u.ct"),sw=N("u.sw"),lt=N("u.lt"),li=N("u.li"),fo=N("u.fo"),
                   fd=N("u.fd"),cc=N("u.fh"),sh=N("u.sh"),ch2=N("u.bl"),te=N("u.te");
            // fbt adds the plate height to the floor height fb and subtracts te.
            double wl=wp+2*cl, wo=wl+2*sw, hod=tm+2*ct, fb=cc+sh, fbt=fb+hp-te;
            hd=new(cl,ct,sw,lt,li,fo,fd,cc,sh,ch2,te,wl,wo,hod,-ct-lt,tm+ct+lt,fb,fbt,
                   wo+2*fo,tm/2-fd/2,tm/2+fd/2,wl-2*li,li-cl);
            seat=fb;
        }
        // The image rectangle is centred on x and starts bb above the bottom edge; only the
        // bottom-left corner takes the cut.
        return new()
        {
            Mode=rel?"R":"L",
            Mount=mount,
            Wi=wi,Hi=hi,Bs=bs,Bt=bt,Bb=bb,Ch=ch,Wp=wp,Hp=hp,
            Tb=t1,A=a,Tmin=l1,Tmax=l2,ZLo=zlo,ZHi=zhi,Tm=tm,TmOn=tmOn,
            Invert=PhotoPlaqueParameterResolver.Invert(values),
            Ix0=-wi/2,Ix1=wi/2,Iy0=bb,Iy1=bb+hi,
            CBL=Math.Max(ch,cut), CBR=ch, CTR=ch, CTL=ch,
            Fxc=cut,
            Seat=seat,
            Base=bd, Holder=hd,
        };
    }

    public IReadOnlyList<PhotoPlaqueVec2> OuterContour()
    {
        double x=Wp/2, y=Hp, xi=Wi/2;
        // Points run counter-clockwise from the bottom-left chamfer; zero chamfers or zero side
        // borders create repeated points that Clean removes.
        var c = Clean([
            new(-x+CBL,0),new(-xi,0),new(xi,0),new(x-CBR,0),new(x,CBR),new(x,Bb),new(x,Bb+Hi),
            new(x,y-CTR),new(x-CTR,y),new(xi,y),new(-xi,y),new(-x+CTL,y),new(-x,y-CTL),new(-x,Bb+Hi),
            new(-x,Bb),new(-x,CBL)
        ], closeRing: true, popAll: true);
        return c;
    }

    public (double Left, double Right)? OuterContourXAt(double y)
    {
        // Heights outside 0 to Hp (with 1e-12 tolerance) return null.
        if(y<-1e-12||y>Hp+1e-12)return null;
        double x=Wp/2, l=-x, r=x;
        // Chamfers are at 45 degrees, so the edge moves in by the remaining depth: CBL = 3 and y =
        // 1 give l = -x + 2.
        if(y<CBL)l=-x+(CBL-y);
        if(y<CBR)r=x-(CBR-y);
        if(y>Hp-CTL)l=-x+(y-(Hp-CTL));
        if(y>Hp-CTR)r=x-(y-(Hp-CTR));
        return (l, r);
    }

    /// <summary>
    /// Drops consecutive points closer than 1e-12 in both axes. For a ring it removes a trailing
    /// point equal to the first: repeatedly with popAll, otherwise once.
    /// </summary>
    internal static List<PhotoPlaqueVec2> Clean(IEnumerable<PhotoPlaqueVec2> points, bool closeRing, bool popAll)
    {
        var list = new List<PhotoPlaqueVec2>();
        foreach(var p in points)
        {
            if(list.Count>0 && Math.Abs(p.X-list[^1].X)<=1e-12 && Math.Abs(p.Y-list[^1].Y)<=1e-12) continue;
            list.Add(p);
        }
        if(!closeRing) return list;
        if(popAll)
        {
            while(list.Count>1 && Math.Abs(list[0].X-list[^1].X)<=1e-12 && Math.Abs(list[0].Y-list[^1].Y)<=1e-12)
                list.RemoveAt(list.Count-1);
        }
        else if(list.Count>1 && Math.Abs(list[0].X-list[^1].X)<=1e-12 && Math.Abs(list[0].Y-list[^1].Y)<=1e-12)
            list.RemoveAt(list.Count-1);
        return list;
    }

    public static double SignedArea(IReadOnlyList<PhotoPlaqueVec2> p)
    {
        ArgumentNullException.ThrowIfNull(p);
        // This is the shoelace sum, positive for counter-clockwise rings such as OuterContour; an
        // empty list gives 0.
        double s=0; for(int i=0;i<p.Count;i++){var a=p[i];var b=p[(i+1)%p.Count];s+=a.X*b.Y-b.X*a.Y;}
        return s/2;
    }
}
