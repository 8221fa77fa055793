/*
 * Turns a dictionary of template parameter values into a SpongeRackModel of checked geometry and
 * issues. Evaluate first rejects missing or mistyped input. It then sorts field errors on the keys
 * ActiveKeys marks as relevant from errors on dormant keys. Frame derives the shared dimensions
 * into a Ctx and mirrors them onto the model. The structure and style checks run only if no fatal
 * error was raised. Fixes reads the issue list and its parallel Contexts list by the same index,
 * so both lists must be kept aligned.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class SpongeRackParameterResolver
{
/// <summary>
/// The ternaries nest as fixed ? k.G : (k.T known ? k.T + k.dh : NaN). Frame reports a NaN result
/// as C-SPR-EDGE-NEED-T.
/// </summary>
public static double HookGap(
    IReadOnlyDictionary<string, TemplateParameterValue> values)
    => E(values, "k.gm") == "fixed"
        ? N(values, "k.G") : Known(values, "k.T")
        ? N(values, "k.T") + N(values, "k.dh") : double.NaN;
/// <summary>
/// Returns hole positions symmetric about zero. For example, in "derive" mode with W = 100 and w.e
/// = 10, the spacing is 80 and the result is (-40, 40).
/// </summary>
public static (double ZLow, double ZHigh) HoleXs(
    IReadOnlyDictionary<string, TemplateParameterValue> values)
{
    var dims = ResolveDims(values);
    var spacing = E(values, "w.hb") == "derive"
        ? dims.W - 2 * N(values, "w.e") : N(values, "w.s");
    return (-spacing / 2, spacing / 2);
}
/// <summary>
/// Lists the parameter keys that shape the current style and modes. Evaluate treats errors on these
/// keys as blocking and errors on all other number keys as dormant.
/// </summary>
public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
{
    ArgumentNullException.ThrowIfNull(values);
    var style = E(values, "style"); var output = new List<string> { "s.L","s.W","s.T","s.r","H","r","tw","g.n","g.ws","g.bw","g.m","hF","b.lip" };
    if (style != "S01") output.AddRange(["tf","g.me"]);
    // Net sizing replaces the outer W/D inputs with dL/dT.
    if (E(values, "dimBy") == "net") output.AddRange(["dL","dT"]); else output.AddRange(["W","D"]);
    if (B(values, "b.win")) output.Add("b.fr");
    // The dr.by mode picks exactly one of dr.dh or dr.a. Non-S01 styles consider the dst keys only
    // in "sink" mode.
    if (style == "S01") { output.AddRange(["a.cl","a.gap",E(values, "dr.by") == "rise" ? "dr.dh" : "dr.a","tb","dr.wo","dr.uo","dr.hs","dr.ls"]); if (E(values, "env.mode") == "edge") output.AddRange(["env.x","env.h","env.t"]); }
    else if (E(values, "dst.mode") == "sink") output.AddRange(["dst.n","dst.d"]);
    // The gap key follows the same k.gm test as HookGap, so whichever key that method reads is the
    // one counted as active.
    if (style == "S02") { output.AddRange(["k.T","k.e","k.ew","k.hr","k.ta","k.tbr"]); output.Add(E(values, "k.gm") == "fixed" ? "k.G" : "k.dh"); var shape = E(values, "k.shape"); if (shape == "round") output.Add("k.rr"); if (shape == "lip") output.AddRange(["k.lw","k.lh"]); if (B(values, "k.ob")) output.AddRange(["k.oz","k.op","k.oh"]); }
    if (style == "S03") output.AddRange(["hB",E(values, "w.hb") == "derive" ? "w.e" : "w.s","w.zh","w.d","w.tp","w.rp","w.dk","w.hk","w.tool"]);
    return output;
}
/// <summary>
/// Skips keys that are not Known. Finds each key's definition with First, which throws for an id
/// the definition lacks. At most one issue is reported per key, in this order: non-finite,
/// fractional whole number, then out of range with Eps slack. The range message quotes both bounds.
/// </summary>
static List<(string Key,string Message)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string> keys)
{ var issues=new List<(string,string)>(); foreach(var key in keys){ if(!Known(values,key)) continue; var d=SpongeRackTemplateDefinition.Definition.Parameters.First(p=>p.Id==key); var v=N(values,key); if(!double.IsFinite(v)) issues.Add((key,Phrase("field.nan"))); else if(d.Kind==TemplateParameterKind.WholeNumber && Math.Abs(v-Math.Round(v))>Eps) issues.Add((key,Phrase("field.int"))); else if((d.Minimum is double min && v < min-Eps)||(d.Maximum is double max && v > max+Eps)) issues.Add((key,Phrase("field.range",R(d.Minimum!.Value,2),R(d.Maximum!.Value,2),d.Unit??"")));}
return issues; }
public static SpongeRackModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
{ ArgumentNullException.ThrowIfNull(values);
// The input is treated as generically broken when any defined parameter is absent or the validator
// reports a structural issue. Range issues are not in that list and are left to FieldErrors.
var generic=SpongeRackTemplateDefinition.Definition.Parameters.Any(p=>!values.ContainsKey(p.Id))||TemplateParameterValidator.Validate(SpongeRackTemplateDefinition.Definition,values).Issues.Any(i=>i.Code is "type" or "unknown" or "allowlist" or "required" or "finite");
// Keeps the style only when it is a listed style, otherwise uses S01. Each copied issue gets an
// empty context so Contexts stays index-aligned with Issues. If only range issues existed, a
// single C-SPR-INCOMPLETE issue stands in.
if(generic){var bad=new SpongeRackModel{Style=values.GetValueOrDefault("style") is TemplateEnumValue s && SpongeRackTemplateDefinition.Styles.Contains(s.Value)?s.Value:"S01"};foreach(var g in TemplateParameterValidator.Validate(SpongeRackTemplateDefinition.Definition,values).Issues.Where(i=>i.Code!="range")){bad.Issues.Add(g);bad.Contexts.Add(new(null,null,double.NaN));}if(bad.Issues.Count==0){bad.Issues.Add(new("style","C-SPR-INCOMPLETE",Phrase("C-SPR-INCOMPLETE")));bad.Contexts.Add(new(null,null,double.NaN));}return bad;}
var style=E(values,"style");var model=new SpongeRackModel{Style=style};var collector=new Collector(model);var active=ActiveKeys(values);foreach(var f in FieldErrors(values,active))collector.Error("C-FIELD","「"+Label(f.Key)+"」"+f.Message,f.Key);
// A bad value in an inactive field is stored in model.Dormant and reported as info, so it does not
// block evaluation.
var activeSet=active.ToHashSet(StringComparer.Ordinal);foreach(var f in FieldErrors(values,SpongeRackTemplateDefinition.NumberKeys.Where(k=>!activeSet.Contains(k)))){model.Dormant.Add(new(f.Key,"C-FIELD","「"+Label(f.Key)+"」"+f.Message));collector.Info("N-SPR-DORMANT-FIELD",Phrase("N-SPR-DORMANT-FIELD",Label(f.Key),f.Message),f.Key);}
// Stages run in order with cancellation checks between them: Frame, BuildStructure, a finiteness
// check on every vertex, then the style checks. One non-finite vertex clears all parts and leaves
// a single error. zMin is the lowest Bounds[4] across all pieces. Only S01 flags it when it is
// below -1e-6.
if(collector.Any)return model;token.ThrowIfCancellationRequested();var ctx=Frame(values,model,collector);if(collector.AnyFatal)return model;BuildStructure(values,model,collector,ctx);if(!model.Parts.All(q=>q.Pieces.All(s=>s.Vertices.All(v=>double.IsFinite(v.X)&&double.IsFinite(v.Y)&&double.IsFinite(v.Z))))){model.Parts.Clear();collector.Error("C-SPR-CALC-NAN",Phrase("C-SPR-CALC-NAN"),"H");return model;}var zMin=double.PositiveInfinity;foreach(var p in model.Parts)foreach(var s in p.Pieces)zMin=Math.Min(zMin,s.Bounds[4]);model.ZMin=zMin;if(style=="S01"&&zMin<-1e-6)collector.Error("C-SPR-BELOW-BASE",Phrase("C-SPR-BELOW-BASE",R(zMin,3)),"dr.ls");token.ThrowIfCancellationRequested();CheckSponge(values,model,collector,ctx,token);token.ThrowIfCancellationRequested();if(style=="S02")CheckHook(values,model,collector,ctx,token);if(style=="S03")CheckHoles(values,model,collector,ctx);CheckDestination(values,model,collector,ctx);collector.Info("N-SPR-PASSIVE-HANG",Phrase(style=="S02"?"N-SPR-PASSIVE-HANG.2":style=="S03"?"N-SPR-PASSIVE-HANG.3":"N-SPR-PASSIVE-HANG"),style=="S02"?"k.hr":style=="S03"?"w.d":"H");token.ThrowIfCancellationRequested();CheckConnected(model,collector);Finish(values,model,collector);return model;}
/// <summary>
/// Computes the shared dimensions. In net mode it errors when the derived W/D falls outside the
/// defined W/D bounds, and when s.use is off.
/// </summary>
static Ctx Frame(IReadOnlyDictionary<string, TemplateParameterValue> values, SpongeRackModel m, Collector w)
{ double V(string key)=>N(values,key); var style=m.Style; var c=new Ctx(); var dims=ResolveDims(values); c.W=dims.W;c.D=dims.D;m.W=dims.W;m.D=dims.D; if(E(values,"dimBy")=="net" && (dims.W>Max("W") || dims.D>Max("D") || dims.W < Min("W") || dims.D < Min("D"))) w.Error("C-SPR-DIM-DERIVED",Phrase("C-SPR-DIM-DERIVED",R(dims.W,2),R(dims.D,2)),"dL",new(new[]{"dT"},null,double.NaN)); if(E(values,"dimBy")=="net" && !B(values,"s.use"))w.Error("C-SPR-DIM-NEED-SPONGE",Phrase("C-SPR-DIM-NEED-SPONGE"),"dimBy");
// For S01, the front extends by the collector and one wall. For example, with D = 100, Cl = 20 and
// Tw = 2: Hd = 50, Db = 122, YF0 = -72 and Yc = (-72 + 50) / 2 = -11.
c.H=V("H");c.R=V("r");c.Tw=V("tw");c.Tf=V("tf");c.Hw=c.W/2;c.Hd=c.D/2;m.H=c.H;m.R=c.R;m.Tw=c.Tw;m.Tf=c.Tf;m.Hw=c.Hw;m.Hd=c.Hd;bool sloped=style=="S01";c.Cl=sloped?V("a.cl"):0;c.Db=sloped?c.D+c.Cl+c.Tw:c.D;c.YF0=sloped?-c.Hd-c.Cl-c.Tw:-c.Hd;c.Yc=(c.YF0+c.Hd)/2;m.Collector=c.Cl;m.Db=c.Db;m.YFront=c.YF0;m.Yc=c.Yc;
if(c.R>Math.Min(c.Hw,c.Hd)+Eps)w.Error("C-SPR-R-BIG",Phrase("C-SPR-R-BIG",R(c.R,2),R(Math.Min(c.Hw,c.Hd),2)),"r",new(null,"rBig",double.NaN));
if(c.Tw<1.6-1e-9)w.Error("C-SPR-WALL-THIN",Phrase("C-SPR-WALL-THIN",R(c.Tw,2),R(1.6,2)),"tw");
// The floor thickness is checked only for flat styles; sloped bases are checked through tb further
// down.
if(!sloped && c.Tf<1.6-1e-9)w.Error("C-SPR-FLOOR-THIN",Phrase("C-SPR-FLOOR-THIN",R(c.Tf,2),R(1.6,2)),"tf");
// These are the inner clear sizes. For example, W = 100 and Tw = 2 give Xn = 96. The inner radius
// is clamped at zero.
c.Xn=c.W-2*c.Tw;c.Yn=c.D-2*c.Tw;c.Ri=Math.Max(0,c.R-c.Tw);m.Xn=c.Xn;m.Yn=c.Yn;m.Ri=c.Ri;
if(c.Xn<=1e-6 || c.Yn<=1e-6)w.Error("C-SPR-INNER-NEG",Phrase("C-SPR-INNER-NEG",R(c.Tw,2),R(c.Xn,2),R(c.Yn,2)),"tw",new(new[]{"W","D"},null,double.NaN));
// N slots need N + 1 bars. For example, N = 5, Ws = 6 and Bw = 2 give Field = 30 + 12 = 42, which
// must fit in Xn - 2*Gm. SlotLength is reported as 0 for the sloped style.
c.N=(int)Math.Round(V("g.n"));c.Ws=V("g.ws");c.Bw=V("g.bw");c.Gm=V("g.m");c.Gme=V("g.me");c.Pitch=c.Ws+c.Bw;c.Field=c.N*c.Ws+(c.N+1)*c.Bw;c.Avail=c.Xn-2*c.Gm;c.Sl=c.Yn-2*c.Gme;m.SlotCount=c.N;m.SlotWidth=c.Ws;m.BarWidth=c.Bw;m.Pitch=c.Pitch;m.SlotField=c.Field;m.SlotAvailable=c.Avail;m.SlotLength=sloped?0:c.Sl;
if(c.Bw<1.6-1e-9)w.Error("C-SPR-BAR-THIN",Phrase("C-SPR-BAR-THIN",R(c.Bw,2),R(1.6,2)),"g.bw");
if(c.Field>c.Avail+5e-4)w.Error("C-SPR-SLOTS-OVER",Phrase("C-SPR-SLOTS-OVER",I(c.N),R(c.Ws,2),I(c.N+1),R(c.Bw,2),R(c.Field,2),R(c.Avail,2),R(c.Xn,2),R(c.Gm,2)),"g.n",new(new[]{"g.ws","g.bw"},"slotsOver",double.NaN));
// A slot must be at least 0.5 longer than it is wide.
if(!sloped && c.Sl<c.Ws+0.5)w.Error("C-SPR-SLOT-SHORT",Phrase("C-SPR-SLOT-SHORT",R(c.Sl,2),R(c.Yn,2),R(c.Gme,2)),"g.me",new(null,"slotShort",double.NaN));
// For S01, ZFb is the drain height at the inner back plus a.gap, less 3. The next line adds the 3
// back, so ZFt = ZDb + a.gap.
c.HF=V("hF");if(sloped){c.Slope=SlopeOf(values);c.Tb=V("tb");c.YFi=c.YF0+c.Tw;c.ZDb=c.DrainAt(c.Hd-c.Tw);c.ZFb=c.ZDb+V("a.gap")-3;}
// Only S03 has a separate back rail height (ZFt + hB). Every other style uses H.
c.ZFt=sloped?c.ZFb+3:c.ZFb+c.Tf;c.ZR=c.ZFt+c.HF;c.ZBr=style=="S03"?c.ZFt+V("hB"):c.H;m.Slope=c.Slope;m.Tb=c.Tb;m.YFi=c.YFi;m.ZDrainHigh=c.ZDb;m.ZRailBottom=c.ZFb;m.ZSupport=c.ZFt;m.ZRail=c.ZR;m.ZBackRail=c.ZBr;
string railKey=style=="S03"?"C-SPR-RAIL-HIGH.3":style=="S02"?"C-SPR-RAIL-HIGH.2":"C-SPR-RAIL-HIGH";
// All rail-height failures share one code; only the phrase differs by style.
if(c.ZR>c.H+Eps)w.Error("C-SPR-RAIL-HIGH",Phrase(railKey,R(c.ZR,2),R(c.ZFt,2),R(c.HF,2),R(c.H,2)),"hF",new(new[]{"H"},"railHigh",double.NaN));
if(style=="S03" && c.ZBr>c.H+Eps)w.Error("C-SPR-RAIL-HIGH",Phrase("C-SPR-RAIL-HIGH.4",R(c.ZBr,2),R(c.H,2)),"hB",new(new[]{"H"},"railHigh",double.NaN));
// Styles other than S03 need H at least 3 above the support top.
if(style!="S03" && c.H<c.ZFt+3-Eps)w.Error("C-SPR-RAIL-HIGH",Phrase("C-SPR-RAIL-HIGH.5",R(c.H,2),R(c.ZFt,2)),"H");
if(sloped){if(c.Slope.Length<=1e-6)w.Error("C-SPR-INNER-NEG",Phrase("C-SPR-INNER-NEG.2",R(c.Slope.Length,2)),"D");if(c.Tb<1.6-1e-9)w.Error("C-SPR-BASE-THIN",Phrase("C-SPR-BASE-THIN",R(c.Tb,2),R(1.6,2)),"tb");}
if(style=="S02"){c.Gk=HookGap(values);if(!double.IsFinite(c.Gk))w.Error("C-SPR-EDGE-NEED-T",Phrase("C-SPR-EDGE-NEED-T"),"k.T",new(null,"edgeNeedT",double.NaN));}
// The value is copied for every style, but it is computed only for S02.
m.HookGap=c.Gk;
return c;}
/// <summary>
/// Both helpers use First and .Value, so they throw for an unknown key or an unset bound.
/// </summary>
static double Max(string key)=>SpongeRackTemplateDefinition.Definition.Parameters.First(p=>p.Id==key).Maximum!.Value;
static double Min(string key)=>SpongeRackTemplateDefinition.Definition.Parameters.First(p=>p.Id==key).Minimum!.Value;
/// <summary>
/// Normalizes the outer outline to counter-clockwise and the holes to clockwise. Pieces holds one
/// prism built from the outer outline only. The axis chars 'y' and 'x' map to their kinds, and any
/// other char maps to Zp.
/// </summary>
static SpongeRackPart AddPart(SpongeRackModel m,string tag,string name,char axis,IReadOnlyList<CadVector2> outer,IReadOnlyList<CadVector2[]> holes,double a0,double a1,int index=-1)
{var outerArr=SpongeRackPolygons.CounterClockwise(outer);var part=new SpongeRackPart{Tag=tag,Name=name,Axis=axis,Outer=outerArr,Holes=[..holes.Select(h=>SpongeRackPolygons.Clockwise(h))],A0=a0,A1=a1,Pieces=[SpongeRackSolid.Prism(axis=='y'?SpongeRackSolidKind.Yp:axis=='x'?SpongeRackSolidKind.Xp:SpongeRackSolidKind.Zp,outerArr,a0,a1)],Index=index};m.Parts.Add(part);return part;}
/// <summary>
/// Convex parts use the axis marker 'c' with an empty outline; the solid itself is the only piece.
/// </summary>
static void AddConvex(SpongeRackModel m,string tag,string name,SpongeRackSolid convex,int index=-1,char side='\0')=>m.Parts.Add(new SpongeRackPart{Tag=tag,Name=name,Axis='c',Outer=[],Convex=convex,Pieces=[convex],Index=index,Side=side});
/// <summary>
/// The corners run counter-clockwise when x0 &lt; x1 and y0 &lt; y1.
/// </summary>
static CadVector2[] Rect(double x0,double x1,double y0,double y1)=>[new(x0,y0),new(x1,y0),new(x1,y1),new(x0,y1)];
static SpongeRackSolid Box(double x0,double x1,double y0,double y1,double z0,double z1)=>SpongeRackSolid.Vertical(Rect(x0,x1,y0,y1),z0,z1);
/// <summary>
/// These round to tenths. Up(1.21) = 1.3, Dn(1.29) = 1.2, and F1(0.25) = 0.3. The Eps slack stops a
/// value already on a tenth, such as 1.2 (whose product 12.000000000000002 would otherwise ceil to
/// 13), from moving a step.
/// </summary>
static double Up(double v)=>Math.Ceiling(v*10-Eps)/10;static double Dn(double v)=>Math.Floor(v*10+Eps)/10;static double F1(double v)=>Math.Round(v,1,MidpointRounding.AwayFromZero);
/// <summary>
/// Returns a new ordinal-keyed copy in which later changes overwrite existing keys. The input
/// dictionaries are left unchanged.
/// </summary>
public static Dictionary<string, TemplateParameterValue> Apply(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
{ArgumentNullException.ThrowIfNull(values);ArgumentNullException.ThrowIfNull(changes);var output=new Dictionary<string,TemplateParameterValue>(values,StringComparer.Ordinal);foreach(var(key,value) in changes)output[key]=value;return output;}
/// <summary>
/// Integer keys are rounded to the nearest int; all other keys keep the double as is.
/// </summary>
static TemplateParameterValue Value(string key,double value)=>SpongeRackTemplateDefinition.IntegerKeys.Contains(key)?new TemplateIntegerValue((int)Math.Round(value)):new TemplateNumberValue(value);
/// <summary>
/// Ints go through Value too, so a non-integer key receives a number value. An unsupported value
/// type throws with the key as the message. A duplicate key makes ToDictionary throw.
/// </summary>
static Dictionary<string,TemplateParameterValue> Set(params (string Key,object Value)[] changes)=>changes.ToDictionary(c=>c.Key,c=>c.Value switch{double d=>Value(c.Key,d),int i=>Value(c.Key,i),bool b=>new TemplateBooleanValue(b),string s=>new TemplateEnumValue(s),_=>throw new ArgumentException(c.Key)},StringComparer.Ordinal);
/// <summary>
/// Returns an empty list for an out-of-range index or when the issue's context has no FixGen.
/// Otherwise it delegates using the issue code and parameter id.
/// </summary>
public static IReadOnlyList<SpongeRackFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, SpongeRackModel model, int issueIndex, CancellationToken token = default)
{ArgumentNullException.ThrowIfNull(values);ArgumentNullException.ThrowIfNull(model);if(issueIndex<0||issueIndex>=model.Issues.Count)return [];var issue=model.Issues[issueIndex];var gen=model.Contexts[issueIndex].FixGen;return gen is null?[]:FixesFor(values,model,issue.Code,issue.ParameterId,gen,token);}
/// <summary>
/// Uses the invariant culture so counts are formatted the same way in every locale.
/// </summary>
static string I(int v)=>v.ToString(CultureInfo.InvariantCulture);
}
