/*
 * Evaluates a plant label template into a PlantLabelModel and keeps a small, thread-safe,
 * least-recently-used cache of finished models. EvaluateCached checks the cache first. On a miss
 * it runs Evaluate and stores the result under CacheGate. Evaluate records every finding through a
 * Collector, which keeps the model's Issues, Contexts and Notes in step. Errors found before text
 * layout stop the solids from being built. A drawable model gets its meshes, then the insertion
 * and soil simulations in InsertPath and SoilEnvironment. Status runs last and grades the model
 * from the codes gathered so far. SlowEvaluationForTests injects a delay through an AsyncLocal
 * value.
 */
using System.Runtime.InteropServices;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.PlantLabelParameterResolver;
namespace TorviNia.Geometry.Templates.PlantLabel;

public static partial class PlantLabelEvaluator
{
    /// <summary>
    /// Eps (1e-7) is the tolerance for gaps and residuals that count as zero. E9 (1e-9) is the
    /// tighter tolerance for strict geometric comparisons, so values within it of a limit count as
    /// meeting that limit.
    /// </summary>
    private const double Eps = 0.0000001, E9 = 0.000000001;
    /// <summary>
    /// Limit on the number of cached models. When a 25th distinct key is stored, the least recently
    /// used entry is evicted.
    /// </summary>
    public const int CacheCapacity = 24;
    /// <summary>
    /// Stores the delay in an AsyncLocal, so only the current async flow and the flows it starts
    /// see it. The returned scope restores the earlier value on dispose, which lets scopes nest.
    /// </summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay){
        var before=SlowEvaluation.Value;
        SlowEvaluation.Value=delay;
        return new Scope(()=>SlowEvaluation.Value=before);
    }
    /// <summary>
    /// Runs the captured action every time Dispose is called. Nothing guards against a second call.
    /// </summary>
    sealed class Scope(Action action):IDisposable
    {
        public void Dispose()=>action();
    }
    /// <summary>
    /// The key joins InputKey of the parameters and the text input's Key with a control-character
    /// separator. The same parameters with different text therefore get separate entries. Returns
    /// null on a miss.
    /// </summary>
    public static PlantLabelModel? TryCached(IReadOnlyDictionary<string,TemplateParameterValue> values,PlantLabelTextInput text){
        var key=PlantLabelParameterResolver.InputKey(values)+"\u001e"+text.Key;
        lock(CacheGate){
            if(!CacheIndex.TryGetValue(key,out var node))return null;
            // Moving the hit to the front of the list is what makes eviction least-recently-used,
            // because the tail is always the entry unused for longest.
            CacheOrder.Remove(node);CacheOrder.AddFirst(node);
            return node.Value.Model;
        }
    }
    public static PlantLabelModel EvaluateCached(IReadOnlyDictionary<string,TemplateParameterValue> values,PlantLabelTextInput text,CancellationToken token=default)
    {
        var cached=TryCached(values,text);
        if(cached!=null)return cached;
        // The wait is on the token's wait handle, so cancelling ends the delay early. The check
        // after Evaluate then throws, which keeps a cancelled run out of the cache.
        if(SlowEvaluation.Value is {} delay)token.WaitHandle.WaitOne(delay);
        // Evaluate runs outside the lock, so two callers with the same key may both compute a
        // model. Only the first to reach the lock stores its result.
        var model=Evaluate(values,text,token);
        token.ThrowIfCancellationRequested();
        var key=PlantLabelParameterResolver.InputKey(values)+"\u001e"+text.Key;
        lock(CacheGate){
            // If another caller stored this key in the meantime, its model is returned instead, so
            // every caller shares one instance. This path does not move the entry to the front.
            if(CacheIndex.TryGetValue(key,out var node))return node.Value.Model;
            CacheIndex[key]=CacheOrder.AddFirst((key,model));
            // Each eviction removes the tail node from both the list and the index so the two
            // never disagree.
            while(CacheOrder.Count>CacheCapacity){
                var last=CacheOrder.Last!;CacheOrder.RemoveLast();CacheIndex.Remove(last.Value.Key);
            }
        }
        return model;
    }
    public static PlantLabelModel Evaluate(IReadOnlyDictionary<string,TemplateParameterValue> values,PlantLabelTextInput text,CancellationToken token=default)
    {
        ArgumentNullException.ThrowIfNull(values);ArgumentNullException.ThrowIfNull(text);
        // A missing "en.src" is the signal to fill in absent source parameters. The work is done
        // on an ordinal copy, so the caller's dictionary is left as it was.
        if(!values.ContainsKey("en.src")){
            var filled=values.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
            PlantLabelTemplateDefinition.FillMissingSources(filled);values=filled;
        }
        double Num(string k)=>N(values,k);
        // Only the codes "unknown", "type", "allowlist" and "finite" are acted on here. A
        // parameter is missing when the definition lists it and values lack it.
        var issues=TemplateParameterValidator.Validate(PlantLabelTemplateDefinition.Definition,values).Issues;
        var unknown=issues.Where(i=>i.Code=="unknown").ToArray();
        var missing=PlantLabelTemplateDefinition.Definition.Parameters.FirstOrDefault(p=>!values.ContainsKey(p.Id));
        var invalid=issues.FirstOrDefault(i=>i.Code is "type" or "allowlist" or "finite");
        // Any of these problems ends evaluation with one "C-PLT-TEMPLATE" issue and no geometry.
        // The style falls back to "S01" unless a known style was given. Unknown parameters take
        // priority in the message over missing or invalid ones.
        if(unknown.Length is>0||missing is not null||invalid is not null){
            var style=values.GetValueOrDefault("style") as TemplateEnumValue;
            var model=new PlantLabelModel{Style=style is not null&&PlantLabelTemplateDefinition.Styles.Contains(style.Value)?style.Value:"S01"};
            if(unknown.Length>0)model.Issues.Add(new TemplateValidationIssue(unknown[0].ParameterId,"C-PLT-TEMPLATE",Phrase("C-PLT-TEMPLATE",unknown.Length,unknown[0].ParameterId)));
            else model.Issues.Add(new TemplateValidationIssue(missing?.Id??invalid!.ParameterId,"C-PLT-TEMPLATE",Phrase("C-PLT-TEMPLATE.2")));
            model.Contexts.Add(new PlantLabelIssueContext(null,null,"shape","main"));
            return model;
        }
        // s3 selects the socket variant, which has a separate insert, and "S02" selects the arrow
        // head. Every later use of chain! sits behind s3.
        var style2=E(values,"style");var s3=style2=="S03";
        var m=new PlantLabelModel{Style=style2};
        var w=new Collector(m);
        // Range errors are added for each field. The dormant note is added before the early
        // return, so it appears even when range errors stop evaluation before any geometry.
        var fieldErrors=FieldErrors(values,null,true);
        foreach(var (field,message) in fieldErrors)w.Error("C-PLT-RANGE",Phrase("C-PLT-RANGE",Label(field),message),field);
        var dormant=DormantErrors(values);
        if(dormant.Count>0)w.Note("info","N-PLT-DORMANT",Phrase("N-PLT-DORMANT",string.Join("、",dormant.Select(Label))),dormant[0]);
        if(fieldErrors.Count>0)return m;
        var stem=new PlantLabelPlanar.Stem(Num("s.L"),Num("s.w"),Num("s.tp"),Num("s.bt"),Num("s.rf"));
        m.Stem=stem;var rootHalf=stem.RootHalf;
        var chain=s3?SocketChain(values):null;
        m.Chain=chain;
        var hW=Num("h.W");var hH=Num("h.H");var hT=Num("h.t");var hR=Num("h.r");var hTip=Num("h.tip");var hTr=Num("h.tr");
        var dir=E(values,"ar.dir")=="left"?"left":"right";
        var iW=Num("i.W");var iH=Num("i.H");var iT=Num("i.T");
        var cW=Num("c.w");var cZ=Num("c.z");var cS=Num("c.s");var cTb=Num("c.tb");var cTf=Num("c.tf");var cB=Num("c.b");var cU=Num("c.u");Num("c.p");var cL=Num("c.l");var cR=Num("c.r");
        var iEw=Num("i.ew");var iEh=Num("i.eh");var sT=Num("s.t");
        // With L=40 and tip width 2, a taper of 39 or more fails the second check. The third check
        // rejects a zero taper when the tip is narrower than the stem, because that would leave a
        // square step.
        if(stem.Tip>stem.W+E9)w.Error("C-PLT-TIP-WIDE",Phrase("C-PLT-TIP-WIDE",R(stem.Tip,2),R(stem.W,2)),"s.bt");
        if(stem.Taper>=stem.L-stem.Tip/2-E9)w.Error("C-PLT-TAPER-LONG",Phrase("C-PLT-TAPER-LONG",R(stem.Taper,2),R(stem.L-stem.Tip/2,2)),"s.tp");
        if(stem.Taper<=E9&&stem.Tip<stem.W-E9)w.Error("C-PLT-TIP-STEP",Phrase("C-PLT-TIP-STEP"),"s.tp");
        // Both of these only warn; thresholds are 3 for stem width and 0.8 for tip width.
        if(stem.W<3)w.Note("warn","N-PLT-STEM-THIN",Phrase("N-PLT-STEM-THIN",R(stem.W,2)),"s.w");
        if(stem.Tip<.8)w.Note("warn","N-PLT-TIP-THIN",Phrase("N-PLT-TIP-THIN",R(stem.Tip,2)),"s.bt");
        // Half of the straight edge the stem root must fit within, with a negative corner radius
        // treated as 0. For a plain head with hW=30 and hR=2 this is 13. For "S02" with hTip=5 it
        // becomes min(13, 10) = 10. A root wider than twice this value is an error.
        var edgeHalf=s3?chain!.OuterWidth/2-Math.Max(0,cR):style2=="S02"?Math.Min(hW/2-Math.Max(0,hR),hW/2-hTip):hW/2-Math.Max(0,hR);
        m.EdgeHalf=edgeHalf;
        if(rootHalf>edgeHalf+E9)w.Error("C-PLT-ROOT-EDGE",Phrase("C-PLT-ROOT-EDGE",R(rootHalf*2,2),Phrase(s3?"place.socket":"place.head"),R(edgeHalf*2,2),Phrase(s3?"cut.socket":style2=="S02"?"cut.arrow":"cut.head")),"s.rf","shape","more",new[]{"s.w"});
        if(!s3){
            // The corner radius may not exceed half the shorter side of the head.
            if(hR>Math.Min(hW,hH)/2+E9)w.Error("C-PLT-HEAD-RADIUS",Phrase("C-PLT-HEAD-RADIUS",R(hR,2)),"h.r");
            if(style2=="S02"){
                // edge is the head width left once the tip is taken away, and it must hold two
                // corner radii. With hW=30, hTip=5 and hR=2, edge is 25, which passes.
                var edge=hW-hTip;
                if(edge<2*hR+E9||hTip>=hW-E9)w.Error("C-PLT-ARROW-TIP",Phrase("C-PLT-ARROW-TIP",R(hTip,2),R(edge,2)),"h.tip");
                else{
                    var head=PlantLabelPlanar.ArrowHead(hW,hH,hTip,hR,hTr);
                    // Length of the slanted side from the tip to a corner. With tip 5 and H 24 it
                    // is sqrt(25+144) = 13, so the third value from ArrowHead must stay within
                    // 11.7.
                    var sideLen=Math.Sqrt(hTip*hTip+hH*hH/4);
                    if(head.Item3>sideLen*.9)w.Error("C-PLT-TIP-ROUND",Phrase("C-PLT-TIP-ROUND",R(hTr,2),R(head.Item3,2),R(sideLen*.9,2)),"h.tr");
                }
            }
        }
        if(s3){
            var c=chain!;
            // The reported field is "c.w" when the width fit is negative, otherwise "c.z".
            if(cW<-1e-09||cZ<-1e-09)w.Error("C-PLT-FIT-NEG",Phrase("C-PLT-FIT-NEG",R(cW,3),R(cZ,3)),cW<0?"c.w":"c.z");
            // Each wall-like thickness follows one pattern: at or below E9 it is an error, and
            // below its threshold (1.2 or 0.8) it is a warning.
            if(cS<=E9)w.Error("C-PLT-WALL-NONE",Phrase("C-PLT-WALL-NONE"),"c.s");else if(cS<1.2)w.Note("warn","N-PLT-WALL-THIN",Phrase("N-PLT-WALL-THIN",R(cS,2)),"c.s");
            if(cTb<=E9)w.Error("C-PLT-BACK-NONE",Phrase("C-PLT-BACK-NONE"),"c.tb");else if(cTb<.8)w.Note("warn","N-PLT-BACK-THIN",Phrase("N-PLT-BACK-THIN",R(cTb,2)),"c.tb");
            if(cTf<=E9)w.Error("C-PLT-LIP-THIN-NONE",Phrase("C-PLT-LIP-THIN-NONE"),"c.tf");else if(cTf<.8)w.Note("warn","N-PLT-LIP-THIN",Phrase("N-PLT-LIP-THIN",R(cTf,2)),"c.tf");
            if(cB<=E9)w.Error("C-PLT-STOP-NONE",Phrase("C-PLT-STOP-NONE"),"c.b");else if(cB<1.2)w.Note("warn","N-PLT-STOP-THIN",Phrase("N-PLT-STOP-THIN",R(cB,2)),"c.b");
            if(c.WindowWidth<=E9)w.Error("C-PLT-WINDOW-NONE",Phrase("C-PLT-WINDOW-NONE",R(c.WindowWidth,2)),"c.p");
            if(c.Cover<=E9)w.Error("C-PLT-LIP-NONE",Phrase("C-PLT-LIP-NONE",R(c.Cover,3)),"c.p");else if(c.Cover<1)w.Note("warn","N-PLT-LIP-COVER",Phrase("N-PLT-LIP-COVER",R(c.Cover,2)),"c.p");
            // A zero radius never triggers this check. A positive radius must stay below the wall
            // thickness.
            if(cR>=cS-E9&&cR>0)w.Error("C-PLT-SOCKET-RADIUS",Phrase("C-PLT-SOCKET-RADIUS",R(cR,2),R(cS,2)),"c.r");
            if(sT>c.Thickness+E9)w.Error("C-PLT-STEM-THICK",Phrase("C-PLT-STEM-THICK",R(sT,2),R(c.Thickness,2)),"s.t");
            if(iEw>iW+E9)w.Error("C-PLT-TAB-WIDE",Phrase("C-PLT-TAB-WIDE",R(iEw,2),R(iW,2)),"i.ew");
            if(c.TabExposed<=E9)w.Error("C-PLT-TAB-HIDDEN",Phrase("C-PLT-TAB-HIDDEN",R(c.TabExposed,2)),"i.eh","fit","fit",new[]{"c.u"});
            else if(c.TabExposed<2)w.Note("warn","N-PLT-TAB-LOW",Phrase("N-PLT-TAB-LOW",R(c.TabExposed,2)),"i.eh");
            // Negative fits were already reported as errors and are skipped. For a non-negative
            // fit, 0.005 gives a "near" note, 0.1 gives a "tight" note, and 0.2 or more gives no
            // note.
            foreach(var (wf,v,zhLabel)in new[]{("c.w",cW,"fit.width"),("c.z",cZ,"fit.depth")}){
                if(v<-1e-09)continue;
                if(Math.Abs(v)<=Eps)w.Note("warn","N-PLT-FIT-ZERO",Phrase("N-PLT-FIT-ZERO",Phrase(zhLabel)),wf);
                else if(v<=.01)w.Note("warn","N-PLT-FIT-NEAR",Phrase("N-PLT-FIT-NEAR",Phrase(zhLabel),R(v,4)),wf);
                else if(v<.2)w.Note("warn","N-PLT-FIT-TIGHT",Phrase("N-PLT-FIT-TIGHT",Phrase(zhLabel),R(v,3)),wf);
            }
        }
        // True once any error has been recorded. Errors recorded after this point, such as text
        // problems, do not affect drawability or the non-socket plate.
        var safe=w.Any;
        token.ThrowIfCancellationRequested();
        var textH=Num("tx.mg");
        var head2=s3?null:SafeHead(style2,dir,hW,hH,hR,hTip,hTr);
        m.Head=head2;
        PlantLabelTextLayout? layout=null;bool textIssue=false;
        List<(double X,double Y)>? plate;List<(double X,double Y)> bx;
        if(s3){
            var code=chain!;
            // The insert plate's corner radius is capped at 0.5 and at a quarter of its shorter
            // side; with iW=20 and iH=12 it is 0.5. The text area is the plate inset by the margin
            // and then clipped to the window above cL, shrunk by the same margin.
            plate=PlantLabelPlanar.RoundRect(iW/2,iH/2,Math.Min(.5,Math.Min(iW/4,iH/4)),0,iH/2);
            var area=PlantLabelPlanar.InsetConvex(plate,textH);
            var window=PlantLabelPlanar.Rect(-code.WindowWidth/2+textH,cL+textH,code.WindowWidth/2-textH,iH-textH);
            // The area stays empty unless the window leaves positive width and height once both
            // margins are taken away.
            bx=code.WindowWidth/2-textH>1e-06&&iH-textH>cL+textH+1e-06?PlantLabelPlanar.ClipConvex(area,window):[];
        }else{
            // The head doubles as the text-containment plate only when no error has been recorded.
            // A failed head leaves the text area empty.
            plate=!safe?head2:null;
            bx=head2==null?[]:PlantLabelPlanar.InsetConvex(head2,textH);
        }
        m.Area=bx;
        // A Frame is set only for a real polygon. For "S02" the side facing the arrow is capped:
        // with hW=30, hTip=5 and margin 1 the limit is 9, so text cannot reach into the tip.
        if(bx.Count>=3){
            var q=PlantLabelPlanar.Bounds(bx);
            var bounds=q;
            if(style2=="S02"){
                var limit=hW/2-hTip-textH;
                bounds=dir=="left"?(-limit,q.Item2,q.Item3,q.Item4):(q.Item1,limit,q.Item3,q.Item4);
            }
            m.Frame=bounds;
        }
        var mOn=MainOn(values);var sOn=SubOn(values);var any=mOn||sOn;
        m.AnyText=any;
        var main=T(values,"tx.m");var sub=T(values,"tx.s");
        if(mOn&&Blank(main))w.Error("C-PLT-TXT-EMPTY",Phrase("C-PLT-TXT-EMPTY"),"tx.m","text","text");
        if(sOn&&Blank(sub))w.Error("C-PLT-TXT-EMPTY",Phrase("C-PLT-TXT-EMPTY.2"),"tx.s","text","text");
        if(any&&bx.Count<3)w.Error("C-PLT-TXT-NO-AREA",Phrase("C-PLT-TXT-NO-AREA",Phrase(s3?"area.socket":"area.plate"),R(textH,2)),"tx.mg","text","size");
        if(any&&bx.Count>=3){
            // Problems are considered only for enabled lines. A font problem is always reported on
            // "tx.f". A shape problem without detail is also reported on "tx.f"; with detail it
            // goes to the line's own field.
            foreach(var (problem,field)in new[]{(mOn?text.MainProblem:(PlantLabelTextProblem?)null,"tx.m"),(sOn?text.SubProblem:null,"tx.s")}){
                if(problem is null)continue;textIssue=true;
                switch(problem.Kind){
                    case "missing":w.Error("C-PLT-TXT-MISSING",Phrase("C-PLT-TXT-MISSING",string.Join("、",problem.Characters),text.FontName),field,"text","text");break;
                    case "font":w.Error("C-PLT-TXT-FONT",problem.Characters.Count>0?Phrase("C-PLT-TXT-FONT",text.FontName,string.Join("、",problem.Characters)):Phrase("C-PLT-TXT-FONT.2",text.FontName),"tx.f","text","text");break;
                    default:w.Error("C-PLT-TXT-SHAPE",Phrase("C-PLT-TXT-SHAPE",problem.Detail??""),problem.Detail==null?"tx.f":field,"text","text");break;
                }
            }
            var glyphReady=new List<(string Role,TemplateTextOutline Outline,double Height)>();
            // An outline is used only when its Text matches the current parameter, so outlines
            // made for other text are ignored.
            if(mOn&&text.Main is {} m2&&m2.Text==main)glyphReady.Add(("main",m2,Num("tx.h")));
            if(sOn&&text.Sub is {} s2&&s2.Text==sub)glyphReady.Add(("sub",s2,Num("tx.sh")));
            if(!textIssue&&glyphReady.Count>0&&m.Frame is {} bounds){
                // Layout needs no text problems, at least one ready outline and a Frame. Any mode
                // other than "manual" is passed as automatic sizing.
                layout=PlantLabelTextLayout.Build(glyphReady,Num("tx.g"),E(values,"tx.al"),E(values,"tx.mode")!="manual",bounds,bx,text.Han,text.Latin);
                m.Layout=layout;
                if(!layout.Empty&&!layout.Fit)w.Error("C-PLT-TXT-OVERFLOW",Phrase("C-PLT-TXT-OVERFLOW",Phrase(E(values,"tx.mode")=="manual"?"overflow.manual":"overflow.auto"),R(-layout.Worst,2),Phrase(s3?"inset.socket":style2=="S02"?"inset.arrow":"inset.head"),Phrase(s3?"place.insert":"place.head"),Phrase(E(values,"tx.mode")=="manual"?"overflow.fixManual":"overflow.fixAuto")),"tx.m","text","size",s3?new[]{"i.W","i.H"}:new[]{"h.W","h.H"});
                if(layout.Fit&&layout.Shrunk)w.Note("info","N-PLT-TXT-SHRUNK",Phrase("N-PLT-TXT-SHRUNK",string.Join("、",layout.Lines.Select(l=>Phrase(l.Role=="main"?"line.main":"line.sub",R(l.Height,2))))),"tx.h","text","size");
                if(layout.Overlap)w.Note("info","N-PLT-TXT-UNION",Phrase("N-PLT-TXT-UNION"),"tx.m","text","text");
            }
        }
        if(any&&text.FontSaved)w.Note("info","N-PLT-FONT-SAVED",Phrase("N-PLT-FONT-SAVED",text.FontName),"tx.f","text","text");
        if(!any)w.Note("info","N-PLT-TXT-BLANK",Phrase("N-PLT-TXT-BLANK"),"tx.on","text","text");
        // Engraved text uses depth "tx.d" and raised text uses height "tx.e". The base thickness
        // is the insert's for sockets and the head's otherwise.
        var engraved=Engraved(values);
        var relief=engraved?Num("tx.d"):Num("tx.e");
        var thickness=s3?iT:hT;
        m.Engraved=engraved;m.Relief=relief;m.Thickness=thickness;
        if(any&&engraved)
        {
            // With thickness 2, an engraving 1.5 deep leaves 0.5, which warns because it is below
            // 0.6. A depth of 2 hits the bottom and a depth of 2.5 cuts through; both are errors.
            var residual=thickness-relief;
            m.Residual=residual;
            if(residual<-1e-07)w.Error("C-PLT-ENG-THROUGH",Phrase("C-PLT-ENG-THROUGH",R(relief,2),R(thickness,2)),"tx.d","text","relief");
            else if(residual<=Eps)w.Error("C-PLT-ENG-BOTTOM",Phrase("C-PLT-ENG-BOTTOM",R(relief,2)),"tx.d","text","relief");
            else if(residual<.6)w.Note("warn","N-PLT-ENG-RESID",Phrase("N-PLT-ENG-RESID",R(residual,2)),"tx.d","text","relief");
        }
        if(any)w.Note("info","N-PLT-TXT-MFG",Phrase("N-PLT-TXT-MFG"),"tx.rel","text","relief");
        // geometryReady holds when there is no text, or when a non-empty fitted layout has no
        // problems. textReady is a diagnostic fallback for a layout that does not fit but whose
        // points all lie inside the plate. The plate is set only for sockets or an error-free
        // head.
        var geometryReady=!any||(layout is{Fit:true,Empty:false}&&!textIssue);
        var textReady=!geometryReady&&any&&layout!=null&&!layout.Empty&&!textIssue&&layout.Glyphs.Count>0&&plate!=null&&layout.Points.All(q=>PlantLabelPlanar.InConvex(q,plate,E9));
        m.TextDiagnostic=textReady;
        // Glyphs are carried into the solids only when one of the two readiness flags holds.
        PlantLabelTextLayout? glyphs=(geometryReady||textReady)&&any&&layout is{Glyphs.Count:>0}?layout:null;
        // Also blocks drawing when engraved text leaves no floor. A Residual that was never set
        // counts as not too thin.
        var drawable=!safe&&(!(any&&engraved)||m.Residual is not<=Eps);
        m.Drawable=drawable;
        var pose=E(values,"o.pb");
        if(drawable)
        {
            token.ThrowIfCancellationRequested();
            if(s3)
            {
                // The body follows the chosen pose, while the insert is always built in the "back"
                // pose.
                m.Body=Member("body",style2,PlantLabelSolid.Build(SocketLayers(chain!,stem,cR,sT),token),pose);
                m.Insert=Member("insert",style2,PlantLabelSolid.Build(InsertLayers(iW,iH,iT,iEw,iEh,glyphs,engraved,relief),token),"back");
            }
            else m.Body=Member("body",style2,PlantLabelSolid.Build(PlateLayers(PlantLabelPlanar.Body(head2!,stem),hT,glyphs,engraved,relief,"part.plate","part.plateEngraved"),token),pose);
            // Each built member is checked for open edges, invalid faces and more than one
            // connected component.
            foreach(var member in new[]{m.Body,m.Insert})
            {
                if(member is null)continue;
                var solid=member.Solid;
                if(!solid.Closed)w.Error("C-PLT-MESH-OPEN",Phrase("C-PLT-MESH-OPEN",member.Name,solid.OpenEdges),"s.L");
                else if(!solid.Valid)w.Error("C-PLT-MESH-INVALID",Phrase("C-PLT-MESH-INVALID",member.Name,string.Join("；",MeshProblems(solid))),"tx.m","text","text");
                if(solid.Components>1)w.Error("C-PLT-DISCONNECTED",Phrase("C-PLT-DISCONNECTED",member.Name,solid.Components,""),"s.L");
            }
            if(s3)
            {
                var c=chain!;
                // The insert sits cB up and at the chain's InsertZ0. The envelope below shifts the
                // insert's bounds by the same offsets before taking the union with the body.
                m.InsertPosition=new CadVector3(0,cB,c.InsertZ0);
                var a=m.Body!.Solid.Bounds;var b=m.Insert!.Solid.Bounds;
                m.Envelope=(new CadVector3(Math.Min(a.Item1.X,b.Item1.X),Math.Min(a.Item1.Y,b.Item1.Y+cB),Math.Min(a.Item1.Z,b.Item1.Z+c.InsertZ0)),new CadVector3(Math.Max(a.Item2.X,b.Item2.X),Math.Max(a.Item2.Y,b.Item2.Y+cB),Math.Max(a.Item2.Z,b.Item2.Z+c.InsertZ0)));
            }else
            {
                m.Envelope=m.Body!.Solid.Bounds;
            }
            // Starts as the seated position. InsertPath replaces it when the path is blocked.
            m.InsertShown=m.InsertPosition;
            // A member counts as big when any dimension exceeds 90. For sockets, the assembled
            // envelope exceeding 90 also clears Default90.
            var big=new[]{m.Body,m.Insert}.Where(static x=>x!=null).Select(static x=>x!).Where(x=>x.Size.Any(v=>v>90+1e-9)).ToList();
            m.Default90=big.Count==0&&!(s3&&m.EnvelopeSize.Any(v=>v>90+1e-9));
            if(!m.Default90)w.Note("info","N-PLT-DEF90",Phrase("N-PLT-DEF90",string.Join("；",big.Select(x=>Phrase("def.member",x.Name,Size(x.Size))).Concat(s3&&m.EnvelopeSize.Any(v=>v>90+1e-9)?new[]{Phrase("def.asm",Size(m.EnvelopeSize))}:Array.Empty<string>()))),s3?"i.W":"h.W","shape","main");
        }
        if(s3&&m.Drawable)
        {
            var code=chain!;
            // Raised glyphs add their height above the insert. The lip check runs only when that
            // surface rises past the guide's upper level.
            var insertSurface=code.InsertZ0+thickness+(!engraved&&glyphs!=null?relief:0);
            var raised=!engraved&&glyphs!=null&&insertSurface>code.GuideZ1+Eps;
            double above=0;double lowest=double.PositiveInfinity;
            // above is the widest glyph point measured from the centre line, and lowest is the
            // lowest glyph point.
            if(glyphs!=null)foreach(var p in glyphs.Points){above=Math.Max(above,Math.Abs(p.X));lowest=Math.Min(lowest,p.Y);}
            // Window half-width minus the glyph reach. With a window 16 wide and glyphs reaching
            // 7.5, the overhang is 0.5. A negative value means raised text passes under the lip.
            var overhang=raised?code.WindowWidth/2-above:(double?)null;
            var gap=raised?cB+lowest-code.WindowBottom:(double?)null;
            m.Lip=(insertSurface,overhang,gap);
            if(overhang is{} ov)
            {
                if(ov<-1e-07)w.Error("C-PLT-TEXT-UNDER-LIP",Phrase("C-PLT-TEXT-UNDER-LIP",R(above,3),R(code.WindowWidth/2,3),R(-ov,3),R(insertSurface,2),R(code.GuideZ1,2)),"tx.m","text","size",new[]{"c.p","tx.mg"});
                else if(ov<=Eps)w.Note("warn","N-PLT-TEXT-LIP-ZERO",Phrase("N-PLT-TEXT-LIP-ZERO",R(above,3)),"tx.m","text","size");
                else if(ov<=.01)w.Note("warn","N-PLT-TEXT-LIP-NEAR",Phrase("N-PLT-TEXT-LIP-NEAR",R(ov,4)),"tx.m","text","size");
            }
        }
        var insertPoints=glyphs==null?[]:glyphs.Glyphs.SelectMany(static g=>g.Contours).ToList();
        if(s3)m.FitSignature=PlantLabelTextLayout.FitSignature(insertPoints,engraved);
        // With the insert obstacle off, its effect is listed as unknown in the model.
        if(s3&&!B(values,"io.use"))m.Unknown.Add(Phrase("unk.insertObstacle"));
        if(s3&&m.Drawable)InsertPath(m,w,values,chain!,iH,cU,cB,token);
        var envUse=B(values,"en.use");
        m.EnvironmentUsed=envUse;
        m.Source=E(values,"en.src");
        // Soil checks run only for drawable models. A drawable model with the environment off
        // records the environment as unknown.
        if(m.Drawable&&envUse)SoilEnvironment(m,w,values,chain,stem,glyphs,cB,token);
        else if(m.Drawable)m.Unknown.Add(Phrase("unk.env"));
        var facts=m.Facts;
        m.PrintRecord=PlantLabelParameterResolver.RecordState(values,facts,"pr");
        m.AssemblyRecord=PlantLabelParameterResolver.RecordState(values,facts,"as");
        m.UseRecord=PlantLabelParameterResolver.RecordState(values,facts,"ev");
        // Every record state is checked; print records note at info level, assembly and use
        // records at warn level.
        foreach(var (r,code,level,group)in new[]{(m.PrintRecord,"PR","info","pr"),(m.AssemblyRecord,"AS","warn","as"),(m.UseRecord,"EV","warn","ev")})
        {
            if(r.State=="stale")w.Note(level,$"N-PLT-{code}-STALE",Phrase($"N-PLT-{code}-STALE",RecordWhy(r)),group+".st","fit",group);
            if(r.State=="incomplete")w.Note(level,$"N-PLT-{code}-INCOMPLETE",Phrase($"N-PLT-{code}-INCOMPLETE",RecordWhy(r)),group+".st","fit",group);
        }
        // This note is added on every successful evaluation.
        w.Note("info","N-PLT-REAL-UNVERIFIED",Phrase("N-PLT-REAL-UNVERIFIED"),"ev.st","fit","ev");
        // Status runs last because it reads every issue and note gathered above.
        m.Status=Status(m,s3,envUse,values);
        return m;
    }
    static string Size(IReadOnlyList<double> size)=>string.Join("×",size.Select(v=>R(v,2)));
    /// <summary>
    /// Returns null when the head has fewer than three points or any non-finite coordinate, or when
    /// building it throws ArgumentException. Other exceptions propagate.
    /// </summary>
    static List<(double X,double Y)>? SafeHead(string style,string dir,double w,double h,double r,double tip,double tr){
        try{var p=PlantLabelPlanar.Head(style,dir,w,h,r,tip,tr);return p.Count>=3&&p.All(q=>double.IsFinite(q.Item1)&&double.IsFinite(q.Item2))?p:null;}
        catch(ArgumentException){return null;}
    }
    /// <summary>
    /// The duplicate-edge count comes first. Then "mesh.touch" and "mesh.self" map to the hole
    /// phrase, and every other problem maps to the crossing phrase.
    /// </summary>
    static IEnumerable<string> MeshProblems(PlantLabelSolid solid){
        if(solid.DuplicateEdges>0)yield return Phrase("mesh.dup",solid.DuplicateEdges);
        foreach(var problem in solid.Problems)yield return problem switch{"mesh.touch"or"mesh.self"=>Phrase("mesh.hole"),"mesh.cross"=>Phrase("mesh.cross"),_=>Phrase("mesh.cross")};
    }
    /// <summary>
    /// Size comes from the solid's own bounds. PrintSize comes from every vertex passed through the
    /// pose frame, so it reflects the printing orientation. With no vertices, each PrintSize entry
    /// is negative infinity.
    /// </summary>
    static PlantLabelMember Member(string role,string style,PlantLabelSolid solid,string pose){
        var bounds=solid.Bounds;var transform=PlantLabelTemplateDefinition.PoseFrame(pose);
        var minX=double.PositiveInfinity;var minY=minX;var minZ=minX;
        var maxX=double.NegativeInfinity;var maxY=maxX;var maxZ=maxX;
        foreach(var vertex in solid.Mesh.Vertices){
            var point=transform.Point(vertex.Position);
            minX=Math.Min(minX,point.X);maxX=Math.Max(maxX,point.X);
            minY=Math.Min(minY,point.Y);maxY=Math.Max(maxY,point.Y);
            minZ=Math.Min(minZ,point.Z);maxZ=Math.Max(maxZ,point.Z);
        }
        return new PlantLabelMember{Role=role,Name=PlantLabelTemplateDefinition.RoleName(role,style),Solid=solid,Fingerprint=PlantLabelGeometry.LocalFingerprint(solid.Mesh),
            Size=[bounds.Item2.X-bounds.Item1.X,bounds.Item2.Y-bounds.Item1.Y,bounds.Item2.Z-bounds.Item1.Z],Pose=pose,PrintSize=[maxX-minX,maxY-minY,maxZ-minZ]};
    }
    /// <summary>
    /// Without glyph regions the result is one slab. Engraved text with t=2 and relief 0.6 gives a
    /// full slab from 0 to 1.4 and a slab from 1.4 to 2 with the text removed. Raised text gives
    /// the full slab from 0 to 2 and the text region from 2 to 2.6.
    /// </summary>
    public static List<PlantLabelLayer> PlateLayers(IReadOnlyList<(double X,double Y)> profile,double t,PlantLabelTextLayout? text,bool engraved,double relief,string baseName,string engravedName){
        var body=new Paths64{PlantLabelPlanar.Path(profile)};
        if(text==null||text.Region.Count==0)return[new PlantLabelLayer(Phrase(baseName),0,t,body)];
        if(engraved)return[new PlantLabelLayer(Phrase(baseName),0,t-relief,body),new PlantLabelLayer(Phrase(engravedName),t-relief,t,Clipper.Difference(body,text.Region,FillRule.NonZero))];
        return[new PlantLabelLayer(Phrase(baseName),0,t,body),new PlantLabelLayer(Phrase("part.raised"),t,t+relief,text.Region)];
    }
    /// <summary>
    /// Same stacking as the plate, using the insert outline with its exposed tab.
    /// </summary>
    public static List<PlantLabelLayer> InsertLayers(double wi,double hi,double ti,double ew,double eh,PlantLabelTextLayout? text,bool engraved,double relief)=>
        PlateLayers(PlantLabelPlanar.Insert(wi,hi,ew,eh),ti,text,engraved,relief,"part.insertBase","part.insertEngraved");
    public static List<PlantLabelLayer> SocketLayers(PlantLabelSocketChain c,PlantLabelPlanar.Stem stem,double rc,double stemThickness)
    {
        // The slab boundaries are the bottom, both guide levels, the top and the stem thickness.
        // They are rounded to 9 decimals, kept within the socket thickness, deduplicated and
        // sorted. For example Thickness 6, guides 1.5 and 4, and stem 2 give 0, 1.5, 2, 4, 6.
        var z=(new double[]{0,c.GuideZ0,c.GuideZ1,c.Thickness,Math.Min(stemThickness,c.Thickness)}).Select(v=>Math.Round(v,9)).Where(v=>v>=-1e-9&&v<=c.Thickness+E9).Distinct().Order().ToList();
        var layers=new List<PlantLabelLayer>();
        // Both cut rectangles run one unit past the head height so the slot and window open
        // through the top edge.
        var over=c.HeadHeight+1d;
        var guideCut=new Paths64{PlantLabelPlanar.Path(PlantLabelPlanar.Rect(-c.GuideWidth/2,c.Stop,c.GuideWidth/2,over))};
        var lipCut=new Paths64{PlantLabelPlanar.Path(PlantLabelPlanar.Rect(-c.WindowWidth/2,c.WindowBottom,c.WindowWidth/2,over))};
        for(var i=0;i+1<z.Count;i++)
        {
            // Boundaries closer than E9 would make empty slabs and are skipped.
            var a=z[i];var b=z[i+1];if(b-a<E9)continue;
            var middle=(a+b)/2;
            // Each slab is classified by its midpoint. Below the stem thickness the outline
            // includes the stem. Between the guide levels the guide slot is cut. Above the upper
            // guide level the window is cut when it lies below the head top. Any other slab stays
            // solid as the back.
            var audit=middle<Math.Min(stemThickness,c.Thickness);
            var outline=new Paths64{PlantLabelPlanar.Path(PlantLabelPlanar.Socket(c.OuterWidth,c.HeadHeight,rc,stem,audit))};
            var guide=middle>c.GuideZ0&&middle<c.GuideZ1;var lip=middle>c.GuideZ1&&middle<c.Thickness;
            var solid=guide?Clipper.Difference(outline,guideCut,FillRule.NonZero):lip&&c.WindowBottom<c.HeadHeight?Clipper.Difference(outline,lipCut,FillRule.NonZero):outline;
            var name=Phrase((audit?"part.socketStem.":"part.socket.")+(guide?"guide":lip?"lip":"back"),R(a,2),R(b,2));
            layers.Add(new(name,a,b,solid));
        }
        return layers;
    }
    /// <summary>
    /// Simulates sliding the seated insert out along Y through a travel of o0 = insert height + u +
    /// 2. The seated insert is tested against boxes for the socket walls, back, lips, ledge, stop
    /// and an optional obstacle. Hits with positive B within the travel are kept. Touches have B
    /// near zero, and near misses lie within 0.01.
    /// </summary>
    static void InsertPath(PlantLabelModel m,Collector w,IReadOnlyDictionary<string,TemplateParameterValue> values,PlantLabelSocketChain c,double hi,double u,double b,CancellationToken token)
    {
        var o0=hi+u+2;
        var parts=PlantLabelPaths.Translate(m.Insert!.Solid.Layers,0,b,c.InsertZ0,null);
        var walls=new List<PlantLabelBox>
        {
            new(Phrase("solid.wallR"),c.GuideWidth/2,c.OuterWidth/2,0,c.HeadHeight,0,c.Thickness,false),
            new(Phrase("solid.wallL"),-c.OuterWidth/2,-c.GuideWidth/2,0,c.HeadHeight,0,c.Thickness,false),
            new(Phrase("solid.back"),-c.OuterWidth/2,c.OuterWidth/2,0,c.HeadHeight,0,c.GuideZ0,false),
            new(Phrase("solid.lipR"),c.WindowWidth/2,c.GuideWidth/2,0,c.HeadHeight,c.GuideZ1,c.Thickness,false),
            new(Phrase("solid.lipL"),-c.GuideWidth/2,-c.WindowWidth/2,0,c.HeadHeight,c.GuideZ1,c.Thickness,false),
            new(Phrase("solid.ledge"),-c.WindowWidth/2,c.WindowWidth/2,0,c.WindowBottom,c.GuideZ1,c.Thickness,false),
            new(Phrase("solid.stop"),-c.GuideWidth/2,c.GuideWidth/2,0,b,c.GuideZ0,c.GuideZ1,false)
        };
        PlantLabelBox? insertObstacle=null;
        if(B(values,"io.use"))
        {
            double v(string k)=>N(values,k);
            var r=new PlantLabelBox(Phrase("solid.insertObstacle"),v("io.x0"),v("io.x1"),v("io.y0"),v("io.y1"),v("io.z0"),v("io.z1"),true);
            walls.Add(r);insertObstacle=r;m.InsertObstacle=r;
        }
        var raw=walls.SelectMany(r=>PlantLabelPaths.Hits(parts,r)).ToList();token.ThrowIfCancellationRequested();
        var hits=raw.Where(h=>h.B>Eps&&h.A<o0-Eps).ToList();
        var touch=raw.Where(h=>Math.Abs(h.B)<=Eps).ToList();
        var near=raw.Where(h=>h.B is<-1e-07 and>=-.01).ToList();
        // top is the largest hit depth capped at o0, starting from 0. The hits that reach top are
        // the first blockers reported.
        var top=hits.Aggregate(0d,(acc,x)=>Math.Max(acc,Math.Min(x.B,o0)));
        var first=hits.Where(x=>Math.Abs(Math.Min(x.B,o0)-top)<E9).ToList();
        // Hits whose start lies below zero already overlap at the seated position and are reported
        // as not seated.
        var atTarget=hits.Where(x=>x.A<-1e-07).ToList();
        string Pairs(IEnumerable<PlantLabelHit> hits)=>string.Join("、",hits.Select(x=>Phrase("pair",x.Part,x.With)).Distinct());
        m.InsertPath=new(){Kind="insert",O0=o0,Intervals=hits,Top=top,First=first,AtTarget=atTarget,Touch=touch,Near=near};
        var blocked=m.InsertPath.Blocked;
        // A blocked insert is shown raised by top along Y.
        m.InsertShown=blocked?new(0,b+top,c.InsertZ0):m.InsertPosition;
        m.BlockedText=blocked?Phrase("diag.blocked",R(top,4),Pairs(first)):"";
        if(blocked)m.Seat=new(false,top,0,"blocked",0,[]);
        else
        {
            var solid=PlantLabelSolid.Build(parts,token);
            var (area,contact)=PlantLabelPaths.Contact(solid,m.Body!.Solid);
            // Only contact patches facing straight along Y count as seating faces. With none, the
            // seat kind is "lineOrPoint".
            var normal=contact.Where(p=>Math.Abs(Math.Abs(p.Normal.Y)-1)<E9).Sum(p=>p.Area);
            m.Seat=new(true,0,normal,normal>E9?"face":"lineOrPoint",area,contact);
            if(insertObstacle!=null)
            {
                // Obstacle contact is measured only when an external box is touching at zero gap.
                var external=touch.Where(h=>h.External).ToList();
                if(external.Count>0)
                {
                    var obstacle=PlantLabelPaths.Contact(solid,PlantLabelPaths.BoxSolid(insertObstacle)).Item1;
                    m.ObstacleContact=obstacle;
                    w.Note("info","N-PLT-OB-TOUCH",Phrase("N-PLT-OB-TOUCH",string.Join("、",external.Select(h=>h.Part).Distinct()),R(obstacle,3)),"io.y0","fit","path");
                }
            }
        }
        if(!blocked&&near.Count>0)
        {
            // The smallest clearance among the near misses, reported only when the path is clear.
            var gap=near.Min(h=>-h.B);m.NearGap=gap;
            w.Note("warn","N-PLT-SEAT-NEAR",Phrase("N-PLT-SEAT-NEAR",R(gap,4),Pairs(near)),"io.y0","fit","path");
        }
        var blocker=first.FirstOrDefault();
        // The error points at "io.y0" for an external blocker, at "tx.mg" when the raised text is
        // the first blocker, and at "c.w" otherwise.
        var (target,tab,group)=blocker is{External:true}?("io.y0","fit","path"):blocker?.Part==Phrase("part.raised")?("tx.mg","text","size"):("c.w","fit","fit");
        if(!blocked){return;}else if(atTarget.Count>0)w.Error("C-PLT-NOT-SEATED",Phrase("C-PLT-NOT-SEATED",string.Join("、",atTarget.Select(x=>Phrase("pair.pen",x.Part,x.With,R(x.B,4))).Distinct()),R(top,4),Pairs(first)),target,tab,group,null,"insert");
        else w.Error("C-PLT-PATH-HIT",Phrase("C-PLT-PATH-HIT",R(m.InsertPath.ProgressIn(top),2),R(top,3),Pairs(first)),target,tab,group,null,"insert");
    }
    /// <summary>
    /// Places the label at soil depth "en.d" and checks buried text, reading height, pot bottom and
    /// an optional soil obstacle. Without a depth value it only marks depth as unknown.
    /// </summary>
    static void SoilEnvironment(PlantLabelModel m,Collector w,IReadOnlyDictionary<string,TemplateParameterValue> values,PlantLabelSocketChain? c,PlantLabelPlanar.Stem stem,PlantLabelTextLayout? glyphs,double b,CancellationToken token)
    {
        double v(string k)=>N(values,k);
        var s3=c!=null;
        if(Optional(values,"en.d") is not{} depth)
        {m.Unknown.Add(Phrase("unk.depth"));return;}
        // Soil level in label coordinates. With L=60 and depth 40, z is -20 and a plain head's top
        // sits 20 above the soil.
        var z=-stem.L+depth;
        var headTop=(s3?c!.WindowBottom:0d)-z;
        // For sockets the glyph points are shifted up by the stop height b to match the assembled
        // insert.
        var lowest=glyphs==null?(double?)null:glyphs.Points.Min(q=>q.Y)+(s3?b:0);
        var where=Phrase(s3?"place.socket":"place.head");
        // Soil above the origin warns about burial, with the extra wording when glyphs also lie
        // below it. Otherwise there is a warning only when glyphs hang below the soil.
        if(z>E9){if(lowest is{} low&&low<z)w.Note("warn","N-PLT-SOIL-BURY",Phrase("N-PLT-SOIL-BURY.2",where,R(z,2),R(z-low,2)),"en.d","fit","env");else w.Note("warn","N-PLT-SOIL-BURY",Phrase("N-PLT-SOIL-BURY",where,R(z,2)),"en.d","fit","env");}
        else if(lowest is{} hangs&&hangs<z)w.Note("warn","N-PLT-SOIL-BURY",Phrase("N-PLT-SOIL-BURY.3",R(z-hangs,2)),"en.d","fit","env");
        var rh=Optional(values,"en.rh");
        if(rh is{} readHeight&&headTop<readHeight-Eps)
            w.Error("C-PLT-READ-SHORT",Phrase("C-PLT-READ-SHORT",Phrase(s3?"place.window":"place.head"),R(headTop,2),R(readHeight,2)),"en.rh","fit","env",new[]{"en.d","s.L"});
        double? pot=null;double? bottom=null;
        if(B(values,"en.Duse")&&Optional(values,"en.D") is{} dep)
        {
            // The gap below the stem tip is pot depth minus soil depth; with D=50 and depth 40 it
            // is 10. Negative is an error, near zero a touch, and up to 0.01 a near warning.
            pot=dep;bottom=dep-depth;
            var margin=bottom.Value;
            if(margin<-1e-07)w.Error("C-PLT-POT-BOTTOM",Phrase("C-PLT-POT-BOTTOM",R(-margin,2),R(dep,2),R(depth,2)),"en.d","fit","env",new[]{"en.D"});
            else if(margin<=Eps)w.Note("warn","N-PLT-POT-TOUCH",Phrase("N-PLT-POT-TOUCH"),"en.d","fit","env");
            else if(margin<=.01)w.Note("warn","N-PLT-POT-NEAR",Phrase("N-PLT-POT-NEAR",R(margin,4)),"en.d","fit","env");
        }
        else{m.Unknown.Add(Phrase("unk.pot"));w.Note("info","N-PLT-POT-UNKNOWN",Phrase("N-PLT-POT-UNKNOWN"),"en.D","fit","env");}
        // The obstacle pass reuses the path test with a travel of depth plus 5. For sockets the
        // assembled insert layers are added.
        double o0=depth+5;
        var parts=new List<PlantLabelLayer>(m.Body!.Solid.Layers);
        if(s3)parts.AddRange(PlantLabelPaths.Translate(m.Insert!.Solid.Layers,0,b,c!.InsertZ0,Phrase("part.assembled","")));
        var hits=new List<PlantLabelHit>();
        PlantLabelBox? obstacle=null;
        double? clearance=null;
        if(B(values,"en.ob"))
        {
            // The soil obstacle's Y span is measured downward from the soil level using its two
            // depths.
            obstacle=new(Phrase("solid.soilObstacle"),v("eo.x0"),v("eo.x1"),z-v("eo.d1"),z-v("eo.d0"),v("eo.z0"),v("eo.z1"),false);
            token.ThrowIfCancellationRequested();
            foreach(var h in PlantLabelPaths.Hits(parts,obstacle))if(h.B>Eps&&h.A<o0-Eps)hits.Add(h);else if(h.B is<-1e-07 and>=-.01)clearance=Math.Min(clearance??double.PositiveInfinity,-h.B);
        }
        if(bottom is{} gap)
        {
            // A pot-bottom penetration becomes a hit starting at negative infinity with depth
            // equal to the overlap.
            if(gap<-1e-07)hits.Add(new("",Phrase("solid.pot"),false,double.NegativeInfinity,-gap,0,0));
        }
        var top=hits.Aggregate(0d,(acc,x)=>Math.Max(acc,Math.Min(x.B,o0)));
        m.SoilPath=new(){Kind="soil",O0=o0,Intervals=hits,Top=top,First=[..hits.Where(x=>Math.Abs(Math.Min(x.B,o0)-top)<E9)]};
        m.Soil=new(depth,z,-z,headTop,lowest,pot,bottom,rh,obstacle,clearance);
        // Only hits against the soil obstacle are reported. The deepest one decides the cut, and a
        // positive start picks the "passed" wording.
        var soilHits=hits.Where(x=>obstacle!=null&&x.With==obstacle.Name).OrderByDescending(x=>x.B).ToList();
        if(soilHits.Count>0)
        {
            var h=soilHits[0];var cut=Math.Min(h.B,o0);
            var parts2=string.Join("、",soilHits.Select(x=>x.Part).Distinct());
            var move=Phrase(h.A>Eps?"final.passed":"final.stuck");
            var code=pot is null?"C-PLT-SOIL-HIT":"C-PLT-SOIL-HIT.2";
            w.Error("C-PLT-SOIL-HIT",Phrase(code,R(46*(1-cut/o0),2),R(cut,2),parts2,move),"eo.d0","fit","env",null,"soil");
        }
        if(soilHits.Count==0&&clearance is double near)w.Note("warn","N-PLT-SOIL-NEAR",Phrase("N-PLT-SOIL-NEAR",R(near,4)),"eo.d0","fit","env");
        if(!B(values,"en.ob"))m.Unknown.Add(Phrase("unk.soilObstacle"));
    }
    /// <summary>
    /// Grades geometry, text, assembly, path, the 90 limit and real-world verification. Each grade
    /// is a level plus its offending codes and supporting phrases. Codes are compared after
    /// stripping their ".N" suffix.
    /// </summary>
    static PlantLabelStatus Status(PlantLabelModel m,bool s3,bool envUse,IReadOnlyDictionary<string,TemplateParameterValue> values)
    {
        var texts=m.Issues.Select(i=>Code(i.Code)).ToList();var notes=m.Notes.Where(n=>n.Level=="warn").Select(n=>Code(n.Code)).ToList();
        var src=E(values,"en.src");
        string Level(string[] errors,string[] warnings)=>Has(texts,errors)?"bad":Has(notes,warnings)?"partial":"ok";
        var geometry=Has(texts,GeometryCodes)?"bad":Has(notes,GeometryWarnCodes)?"partial":"ok";
        var gb=geometry=="bad"?Pick(texts,GeometryCodes):geometry=="partial"?Pick(notes,GeometryWarnCodes):[];
        var ge=geometry=="ok"&&m.Drawable?m.Members.Select(r=>Phrase("why.geom.ok",PlantLabelTemplateDefinition.RoleName(r,m.Style))).ToList():[];
        // Text is partial when text exists and was shrunk, a font was saved, or the text lies at
        // or near the lip edge.
        var text=Has(texts,TextCodes)?"bad":m.AnyText&&(m.Layout?.Shrunk==true||m.Notes.Any(n=>n.Code=="N-PLT-FONT-SAVED")||Has(notes,["N-PLT-TEXT-LIP-NEAR","N-PLT-TEXT-LIP-ZERO"]))?"partial":"ok";
        var textBad=text=="bad"?Pick(texts,TextCodes):[];
        var textEvidence=new List<string>();
        if(text!="bad"&&!m.AnyText)textEvidence.Add(Phrase("why.text.blank"));
        else if(text!="bad"&&m.Layout is {} layout)
        {
            var names=string.Join("、",layout.Lines.Select(l=>Phrase("why.text.height",Phrase(l.Role=="main"?"line.main":"line.sub","").Trim(),R(l.Height,2))));
            textEvidence.Add(Phrase(layout.Shrunk?"why.text.shrunk":"why.text.ok",names));
        }
        var assemblyEvidence=new List<string>();
        // Sockets grade on seating and fit warnings. Other styles grade only on pot and reading
        // errors, or are unknown without environment data.
        var assembly=s3?(Has(texts,AssemblyCodes)?"bad":m.Seat is{Seated:false}||Has(notes,AssemblyWarnCodes)?"partial":"ok")
            :Has(texts,["C-PLT-POT-BOTTOM","C-PLT-READ-SHORT"])?"bad":!envUse?"unknown":m.Soil==null?"unknown":"ok";
        var assemblyBad=assembly=="bad"?(s3?Pick(texts,AssemblyCodes):Pick(texts,["C-PLT-POT-BOTTOM","C-PLT-READ-SHORT"])):[];
        if(s3&&assembly!="bad"&&m.Seat is { } seat&&m.Chain is { } chain)
        {
            double wi=N(values,"c.w")/2,di=N(values,"c.z")/2;
            if(seat.Seated)assemblyEvidence.Add(seat.Kind=="face"?Phrase("why.asm.seated",R(seat.Area,1),R(wi,3),R(di,3),R(chain.Cover,2),R(chain.TabExposed,2)):Phrase("why.asm.line",R(wi,3),R(di,3),R(chain.Cover,2),R(chain.TabExposed,2)));
            else assemblyEvidence.Add(Phrase("why.asm.blocked",m.BlockedText));
            // For a partial socket assembly, the warning codes stand in as its offending codes.
            assemblyBad=assembly=="partial"?Pick(notes,AssemblyWarnCodes):[];
        }
        else if(!s3&&assembly!="bad"&&!envUse)
        {
            assemblyEvidence.Add(Phrase("why.asm.noEnv"));
        }
        if(envUse&&m.Soil is {} soilEvidence&&assembly=="ok"){
            var temperature=Phrase(s3?"place.window":"place.head");
            if(soilEvidence.Pot is null)assemblyEvidence.Add(Phrase("why.asm.soilNoPot",R(soilEvidence.SoilY,2),temperature,R(soilEvidence.ReadClear,2)));
            else assemblyEvidence.Add(Phrase("why.asm.soil",R(soilEvidence.SoilY,2),temperature,R(soilEvidence.ReadClear,2),R(soilEvidence.BottomGap!.Value,2)));
            // Without pot data a soil-checked assembly is at best partial.
            if(soilEvidence.Pot is null)assembly="partial";
        }
        if(envUse){(assembly,assemblyEvidence)=Source(assembly,assemblyEvidence);}
        var hit=Has(texts,PathCodes)||texts.Contains("C-PLT-NOT-SEATED");
        // Path is bad on any path-hit or not-seated error. It is unknown for plain styles without
        // an environment and partial when anything was left unknown.
        var path=hit?"bad":!s3&&!envUse?"unknown":m.Unknown.Count>0?"partial":"ok";
        var pathBad=hit?Pick(texts,[..PathCodes,"C-PLT-NOT-SEATED"]):[];
        var pathEvidence=new List<string>();
        if(!hit)
        {
            if(s3&&m.InsertPath!=null)pathEvidence.Add(Phrase("why.path.insert"));
            if(m.SoilPath is {} soilPath)pathEvidence.Add(Phrase(soilPath.Intervals.Count>0?"why.path.soilHit":"why.path.soilOk"));
            pathEvidence.AddRange(m.Unknown);
        }
        if(envUse&&path=="ok"){(path,pathEvidence)=Source(path,pathEvidence);}
        // Unknown unless a drawable model produced an envelope.
        var defaults=!m.Drawable||m.Envelope==null?"unknown":m.Default90?"ok":"partial";
        var defaultEvidence=defaults=="unknown"?new List<string>():new List<string>{Phrase(m.Default90?"why.def.ok":"why.def.over")};
        return new(new(geometry,gb,ge),new(text,textBad,textEvidence),new(assembly,assemblyBad,assemblyEvidence),new(path,pathBad,pathEvidence),new(defaults,[],defaultEvidence),new("unverified",[],[]));
        (string,List<string>)Source(string level,List<string> texts)=>envUse&&src!="meas"&&level=="ok"?("partial",[..texts,Phrase("why.asm.source",Phrase("src."+src))]):(level,texts);
    }
    /// <summary>
    /// Strips a one-digit variant suffix, so "C-PLT-TXT-FONT.2" becomes "C-PLT-TXT-FONT". A code
    /// like "X.12" stays as it is.
    /// </summary>
    static string Code(string code)=>code.Length>2&&code[^2]=='.'&&char.IsDigit(code[^1])?code[..^2]:code;
    public static IReadOnlyList<string> GeometryCodes{get;}=["C-PLT-MESH-INVALID","C-PLT-TIP-WIDE","C-PLT-TAPER-LONG","C-PLT-TIP-STEP","C-PLT-ROOT-EDGE","C-PLT-HEAD-RADIUS","C-PLT-ARROW-TIP","C-PLT-TIP-ROUND","C-PLT-WALL-NONE","C-PLT-BACK-NONE","C-PLT-LIP-THIN-NONE","C-PLT-STOP-NONE","C-PLT-WINDOW-NONE","C-PLT-SOCKET-RADIUS","C-PLT-STEM-THICK","C-PLT-TAB-WIDE","C-PLT-MESH-OPEN","C-PLT-DISCONNECTED","C-PLT-ENG-THROUGH","C-PLT-ENG-BOTTOM","C-PLT-RANGE","C-PLT-FIT-NEG","C-PLT-TEMPLATE"];
    public static IReadOnlyList<string> GeometryWarnCodes{get;}=["N-PLT-STEM-THIN","N-PLT-TIP-THIN","N-PLT-WALL-THIN","N-PLT-BACK-THIN","N-PLT-LIP-THIN","N-PLT-STOP-THIN","N-PLT-ENG-RESID"];
    public static IReadOnlyList<string> TextCodes{get;}=["C-PLT-TXT-EMPTY","C-PLT-TXT-NO-AREA","C-PLT-TXT-MISSING","C-PLT-TXT-FONT","C-PLT-TXT-SHAPE","C-PLT-TXT-OVERFLOW"];
    public static IReadOnlyList<string> AssemblyCodes{get;}=["C-PLT-LIP-NONE","C-PLT-TAB-HIDDEN","C-PLT-TEXT-UNDER-LIP","C-PLT-NOT-SEATED","C-PLT-POT-BOTTOM","C-PLT-READ-SHORT"];
    static readonly string[] AssemblyWarnCodes=["N-PLT-FIT-ZERO","N-PLT-FIT-NEAR","N-PLT-FIT-TIGHT","N-PLT-LIP-COVER","N-PLT-TAB-LOW","N-PLT-SEAT-NEAR","N-PLT-TEXT-LIP-NEAR","N-PLT-TEXT-LIP-ZERO"];
    public static IReadOnlyList<string> PathCodes{get;}=["C-PLT-PATH-HIT","C-PLT-SOIL-HIT"];

    /// <summary>
    /// CacheGate guards both cache structures. The list runs from most to least recently used, and
    /// the index maps each key to its node.
    /// </summary>
    static readonly object CacheGate=new();
    static readonly LinkedList<(string Key,PlantLabelModel Model)> CacheOrder=new();
    static readonly Dictionary<string,LinkedListNode<(string Key,PlantLabelModel Model)>> CacheIndex=new(StringComparer.Ordinal);
    static readonly AsyncLocal<TimeSpan?> SlowEvaluation=new();

    /// <summary>
    /// Appends findings to the model. Both Error overloads add one issue and one context together,
    /// so Issues and Contexts stay index-aligned. Any is true once an error exists.
    /// </summary>
    sealed class Collector(PlantLabelModel model)
    {
        /// <summary>
        /// The tab and group come from the field's place unless an explicit context is given.
        /// </summary>
        public void Error(string code,string message,string field,PlantLabelIssueContext? context=null)
        {
            model.Issues.Add(new(field,code,message));
            var (placeTab,placeGroup)=PlantLabelParameterResolver.PlaceOf(field);
            model.Contexts.Add(context??new(null,null,placeTab,placeGroup));
        }
        /// <summary>
        /// Takes the tab and group as given, optionally with related fields and a path label.
        /// </summary>
        public void Error(string code,string message,string field,string tab,string group,IReadOnlyList<string>? also=null,string? path=null)
        {
            model.Issues.Add(new(field,code,message));
            model.Contexts.Add(new(also,path,tab,group));
        }
        /// <summary>
        /// Explicit tab or group values override the ones derived from the field.
        /// </summary>
        public void Note(string level,string code,string message,string field,string? tab=null,string? group=null)
        {
            var (placeTab,placeGroup)=PlantLabelParameterResolver.PlaceOf(field);
            model.Notes.Add(new(field,code,message,level,tab??placeTab,group??placeGroup));
        }
        public bool Any=>model.Issues.Count>0;
    }
}
