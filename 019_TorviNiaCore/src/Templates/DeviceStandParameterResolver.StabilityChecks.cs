/*
 * Runs the geometric checks on a resolved stand and records issues, notes and measurements on the
 * shared Work object. CheckContacts builds the device and camera boxes and the back, ledge and lip
 * segment lists, then checks lengths, the slot gap, part penetration, screen cover and camera
 * clearance. CheckConnectivity groups each role's parts with union-find, using Touch as the
 * contact test. CheckStability builds a support polygon from desk-level geometry, or from pad
 * circles, and measures how far the centre of mass lies inside it. CheckContacts fills w.Back,
 * w.Ledge and w.Lip, and CheckStability reads w.Has, so issues raised earlier can change its
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;
public static partial class DeviceStandParameterResolver
{
    /// <summary>
    /// The three axes form a frame rotated by w.Ca and w.Sa. The device box is centred through w.Pw
    /// at half the thickness and half the height, and its half-extents are half of each device
    /// dimension. The camera box is built the same way from the camera rectangle and its depth.
    /// </summary>
    static void CheckContacts(Work w){var p=w.V;var ax=new[]{new CadVector3(1,0,0),new CadVector3(0,w.Ca,w.Sa),new CadVector3(0,-w.Sa,w.Ca)};var dc=w.Pw(w.T/2,w.Dp.S/2);w.DeviceBox=new(new(0,dc.X,dc.Y),new(w.Dp.X/2,w.Dp.S/2,w.T/2),ax);if(B(p,"scr.on"))w.Screen=DeviceStandFrames.Screen(w.Dp,N(p,"scr.b"),N(p,"scr.t"),N(p,"scr.s"));if(B(p,"cam.on")){w.Cam=DeviceStandFrames.Cam(w.Dp,N(p,"cam.x"),N(p,"cam.y"),N(p,"cam.w"),N(p,"cam.h"),N(p,"cam.p"));var r=w.Cam.Rect;var s=w.Pw(-w.Cam.P/2,(r.S0+r.S1)/2);w.CamBox=new(new((r.X0+r.X1)/2,s.X,s.Y),new((r.X1-r.X0)/2,(r.S1-r.S0)/2,w.Cam.P/2),ax);}
        var xr0=-w.Dp.X/2;var xr1=w.Dp.X/2;var b=Bk(w,"back");var ld=Bk(w,"ledge");var lp=Bk(w,"lip");
        // BackLength is capped at the device height, so a longer Ls does not count past the
        // device.
        w.Back.AddRange(b.Select(s=>s.Item1));w.Ledge.AddRange(ld.Select(s=>s.Item1));w.Lip.AddRange(lp.Select(s=>s.Item1));w.BackLength=Math.Min(w.Ls,w.Dp.S);
        // Only template S02 checks side bands. Each band must lie inside ±Dp.X/2 with an Epsilon
        // margin on both ends.
        if(w.S=="S02")foreach(var (a,q,tag) in w.Bands)if(!(a>=xr0+Epsilon&&q<=xr1-Epsilon))w.Issue("cc","C-STAND-SIDE-OUT",Phrase("C-STAND-SIDE-OUT",Fragments["side."+tag],R(a),R(q),R(w.Dp.X/2)),new(Limit:w.Dp.X/2,FixGen:"sideOut"));
        if(b.Count==0)w.Issue(w.S=="S02"?"cc":"Ws","C-STAND-BACK-NONE",Phrase("C-STAND-BACK-NONE"));
        // Below 20 is an issue. For example, with Dp.S 100 a back of 25 passes that test but is
        // still under 30, so it only draws a note.
        if(w.BackLength<20-1e-9)w.Issue("Ls","C-STAND-BACK-SHORT",Phrase("C-STAND-BACK-SHORT",R(w.BackLength),F(20)),new(Value:w.BackLength,Limit:20,FixGen:"backShort"));
        else if(w.BackLength<.3*w.Dp.S-Epsilon)w.Note("Ls","N-STAND-BACK-LOW",Phrase("N-STAND-BACK-LOW",R(w.BackLength/w.Dp.S*100,0),R(30,0)));
        // An issue fires when there is no ledge or the ledge total is under 12. Only when the
        // total passes does a segment shorter than 5 raise the segment issue, and the first such
        // segment is reported.
        w.LedgeTotal=ld.Sum(s=>s.Item1.Length);var sh=ld.Where(s=>s.Item1.Length<5-1e-9).ToList();if(ld.Count==0||w.LedgeTotal<12-1e-9)w.Issue(w.S=="S02"?"ws2":"Ws","C-STAND-LEDGE-SHORT",Phrase("C-STAND-LEDGE-SHORT",R(w.LedgeTotal),F(12)),new(Value:w.LedgeTotal,Limit:12,FixGen:null));else if(sh.Count>0)w.Issue(w.S=="S02"?"ws2":"chg.chc","C-STAND-LEDGE-SEGMENT",Phrase("C-STAND-LEDGE-SEGMENT",R(sh[0].Item1.Length),F(5)),new(Value:sh[0].Item1.Length,Limit:5,FixGen:null));
        if(lp.Any(s=>s.Item1.Length<4-1e-9))w.Note("chg.chc","N-STAND-LIP-SEGMENT",Phrase("N-STAND-LIP-SEGMENT",F(4)));
        if(lp.Count==0)w.Issue("chg.w","C-STAND-LIP-NONE",Phrase("C-STAND-LIP-NONE"));
        // Dot projects a point onto the direction from Pw(0,0) to Pw(1,0), so gaps are measured
        // along the device's thickness axis in world space.
        var o=w.Pw(0,0);var on=w.Pw(1,0);double Dot(CadVector2 q)=>(q.X-o.X)*(on.X-o.X)+(q.Y-o.Y)*(on.Y-o.Y);double mg=double.PositiveInfinity;
        // Outside S02, a pair is skipped unless its X ranges overlap by more than 1e-6. Each
        // pair's gap is the lip's lowest projection minus the back's highest, and the smallest gap
        // is kept.
        foreach(var butt in lp)foreach(var buckle in b){if(Math.Min(butt.Item1.X1,buckle.Item1.X1)-Math.Max(butt.Item1.X0,buckle.Item1.X0)<=1e-6&&w.S!="S02")continue;var bo=butt.Item2.World.Min(Dot);var bb=buckle.Item2.World.Max(Dot);mg=Math.Min(mg,bo-bb);}
        // With no pair measured, mg stays infinite and GMeasured is null, so neither gap check
        // runs.
        w.GMeasured=double.IsFinite(mg)?mg:null;if(w.GMeasured is {} g&&Math.Abs(g-w.G)>.005)w.Issue("gap","C-STAND-SLOT-CLEARANCE",Phrase("C-STAND-SLOT-CLEARANCE",R(g,3),F(w.T),F(w.Gap),R(w.G,3)));if(w.GMeasured is {} g2&&g2<w.T-Epsilon)w.Issue("gap","C-STAND-SLOT-NEGATIVE",Phrase("C-STAND-SLOT-NEGATIVE",R(g2,3),F(w.T)));
        // Penetrations of 0.01 or less are ignored. Every offending part is listed in one issue.
        var box=DeviceStandSolid.FromBox(w.DeviceBox);foreach(var part in w.Parts){var pen=DeviceStandConvex.Penetration(part.WorldSolid(),box);if(pen>.01)w.DevicePen.Add((part.Key,pen));}if(w.DevicePen.Count>0)w.Issue("dT","C-STAND-DEVICE-HIT",Phrase("C-STAND-DEVICE-HIT",string.Join("、",w.DevicePen.Select(d=>Phrase("item.device",Fragments[d.Part],R(d.Pen))))));
        w.ScreenCheck=w.Screen is {} sc?(w.Hl<=sc.S0+Epsilon?"ok":"cover"):"unchecked";if(w.Screen is {} ss&&w.Hl>ss.S0+Epsilon)w.Issue("hl","C-STAND-LIP-SCREEN",Phrase("C-STAND-LIP-SCREEN",F(w.Hl),R(ss.S0)),new(Value:w.Hl,Limit:ss.S0,FixGen:"lipScreen"){Anchor=ss.S0});
        // The back-hit test runs only when the camera lies inside the device, and it only tests
        // parts tagged back.
        if(w.Cam is {} c){var camSolid=DeviceStandSolid.FromBox(w.CamBox);if(!c.Inside)w.Issue("cam.x","C-STAND-CAM-OUT",Phrase("C-STAND-CAM-OUT"));else if(w.Parts.Where(p=>p.Tag=="back").Any(p=>DeviceStandConvex.Penetration(p.WorldSolid(),camSolid)>.01))w.Issue("Ls","C-STAND-CAM-HIT",Phrase("C-STAND-CAM-HIT",R(c.Rect.S0),R(c.Rect.S1)),new(Value:c.Rect.S0,FixGen:"camHit"){Anchor=c.Rect.S0});}
    }
    /// <summary>
    /// Find compresses paths as it recurses. Each pair of members is tested once, and each group
    /// lists distinct part keys.
    /// </summary>
    static void CheckConnectivity(Work w){foreach(var role in DeviceStandTemplateDefinition.Members(w.S)){var members=w.Parts.Where(p=>p.Role==role).ToList();if(members.Count==0){w.Connectivity[role]=[];continue;}var parent=Enumerable.Range(0,members.Count).ToArray();int Find(int i)=>parent[i]==i?i:parent[i]=Find(parent[i]);void Union(int i,int j)=>parent[Find(i)]=Find(j);for(int i=0;i<members.Count;i++)for(int j=i+1;j<members.Count;j++)if(Touch(members[i],members[j]))Union(i,j);var groups=members.Select((m,i)=>(Root:Find(i),m.Key)).GroupBy(g=>g.Root).Select(g=>(IReadOnlyList<string>)g.Select(x=>x.Key).Distinct().ToList()).ToList();
            // More than one group means the role's parts split into disconnected pieces.
            w.Connectivity[role]=groups;if(groups.Count>1)w.Issue(w.C==null?"Ws":"chg.chc","C-STAND-CONNECT",Phrase(w.C?.Exit=="back"?"C-STAND-CONNECT":"C-STAND-CONNECT.2",Fragments["role."+role],groups.Count.ToString(CultureInfo.InvariantCulture),string.Join("；",groups.Select(g=>"［"+string.Join("、",g.Select(k=>Fragments[k]))+"］"))),new(Value:groups.Count,Limit:1,FixGen:"conn")); }
    }
    /// <summary>
    /// When both parts are Xp or both are Zp, o is the overlap of their W ranges. For example, W
    /// ranges [0,10] and [10,20] give o=0, which counts only if the outlines share area, so
    /// end-to-end contact is required.
    /// </summary>
    static bool Touch(PartWork a,PartWork b){if(a.Kind==b.Kind&&a.Kind is DeviceStandSolidKind.Xp or DeviceStandSolidKind.Zp){var o=Math.Min(a.W1,b.W1)-Math.Max(a.W0,b.W0);if(a.Kind==DeviceStandSolidKind.Xp)return o>1e-6?DeviceStandConvex.Touching(a.World,b.World):o>-1e-6&&DeviceStandConvex.OverlapArea(a.World,b.World)>1e-6;return o>-1e-6&&DeviceStandConvex.Touching(a.World,b.World)&&(o>1e-6||DeviceStandConvex.OverlapArea(a.World,b.World)>1e-6);}
        // For other pairs, the Zp outline is clipped to the X range it shares with the other part.
        // Its Y extent, spread over the Zp W range, forms a rectangle that is tested against the
        // other outline.
        var zp=a.Kind==DeviceStandSolidKind.Zp?a:b;var hull=a.Kind==DeviceStandSolidKind.Xp?a:b;var r=DeviceStandConvex.Bounds(zp.World);var x0=Math.Max(hull.W0,r.Item1);var x1=Math.Min(hull.W1,r.Item2);if(x1-x0<=1e-6)return false;var sl=DeviceStandConvex.ClipHalfPlane(DeviceStandConvex.ClipHalfPlane(zp.World,-1,0,-x0),1,0,x1);if(sl.Length<3)return false;var br=DeviceStandConvex.Bounds(sl);return DeviceStandConvex.Touching(hull.World,[new(br.Item3,zp.W0),new(br.Item4,zp.W0),new(br.Item4,zp.W1),new(br.Item3,zp.W1)]);
    }
    static void CheckStability(Work w){var support=new List<CadVector2>();var desk=w.ZOff+1e-6;
        // A Zp part at desk level adds its whole outline. Any other part adds four corners
        // spanning W0..W1 by the X range of its points at desk level.
        foreach(var part in w.Parts){if(part.Kind==DeviceStandSolidKind.Zp){if(part.W0<=desk)support.AddRange(part.World);continue;}var under=part.World.Where(q=>q.Y<=desk).ToList();if(under.Count>0){support.Add(new(part.W0,under.Min(q=>q.X)));support.Add(new(part.W1,under.Max(q=>q.X)));support.Add(new(part.W0,under.Max(q=>q.X)));support.Add(new(part.W1,under.Min(q=>q.X)));}}
        // Pads replace the base support only when there are at least three hosted pockets and no
        // pad placement issues. Each pad becomes a 16-point circle of radius pad.d/2.
        var poles=w.Pockets.Where(k=>k.Host!=null).Select(k=>new CadVector2(k.X,k.Y-w.YMid)).ToList();var hasPads=w.PadUse&&w.PadExp>Epsilon&&poles.Count>=3&&!w.Has("C-STAND-PAD-OUT")&&!w.Has("C-STAND-PAD-OVERLAP");if(hasPads){support.Clear();var rr=N(w.V,"pad.d")/2;foreach(var c in poles)for(int i=0;i<16;i++)support.Add(new(c.X+rr*Math.Cos(i/16.0*2*Math.PI),c.Y+rr*Math.Sin(i/16.0*2*Math.PI)));}
        // The margin is the smallest distance from the centre of mass to an edge line. For
        // example, edge (0,0)–(10,0) and com (3,4) give |3·0−4·10|/10 = 4. The margin is negated
        // when the point is outside, and an empty hull gives negative infinity.
        var poly=DeviceStandConvex.Hull(support);var com=new CadVector2(w.Com.X,w.Com.Y);var inside=poly.Length>=3&&DeviceStandConvex.Contains(poly,com);double min=double.PositiveInfinity;for(int i=0;i<poly.Length;i++){var a=poly[i];var b=poly[(i+1)%poly.Length];var dx=b.X-a.X;var dy=b.Y-a.Y;var n=Math.Sqrt(dx*dx+dy*dy);if(n==0)n=1;min=Math.Min(min,Math.Abs((com.X-a.X)*dy-(com.Y-a.Y)*dx)/n);}w.Stability=new(inside,inside?min:-min,poly.Length==0?-com.Y:poly.Max(q=>q.Y)-com.Y,hasPads,poly);var check=E(w.V,"DbMode")=="manual"?"Db":"mr";var basis=Fragments[hasPads?"basis.pads":"basis.base"];if(!inside)w.Issue(check,"C-STAND-STABILITY",Phrase("C-STAND-STABILITY",basis),new(Value:-min,FixGen:"stab"));else if(min<5-1e-9)w.Note(check,"N-STAND-STABILITY-LOW",Phrase("N-STAND-STABILITY-LOW",basis,R(min),F(5)));
    }
}
