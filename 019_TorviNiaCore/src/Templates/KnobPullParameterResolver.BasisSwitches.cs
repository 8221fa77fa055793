/*
 * Turns an evaluated knob-pull model into per-area status ratings with reason phrases, renders
 * them as a status line, and computes the value edits for switching between alternate parameter
 * bases. Finish reads the model's issues, notes, chain, path and evidence, rates each area as bad,
 * partial, ok or unknown, and stores the result on the model for StatusLine to read. SyncDerived,
 * Apply and StyleSwitch build new dictionaries from copies of their input. The basis switches
 * return a change record holding only the keys to overwrite, plus a message code and its
 * arguments. All user-facing text goes through Phrase by key.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

/// <summary>
/// 旋鈕拉桿的參數解析層。
/// </summary>
public static partial class KnobPullParameterResolver
{
    private static void Finish(IReadOnlyDictionary<string,TemplateParameterValue> values,KnobPullModel m,Collector w)
    {
        // Default90 is true when every envelope dimension is at most 90 within 1e-9, so
        // 90.0000000005 still passes; an empty envelope also yields true.
        m.Default90=m.EnvelopeSize.All(v=>v<=90.0+1e-9);string env=string.Join("×",m.EnvelopeSize.Select(v=>R(v,1)));
        w.Info("N-KNP-DEF90",Phrase(m.Default90?"N-KNP-DEF90":"N-KNP-DEF90.2",env),m.Knob?"k.D":"u.P");
        // The evidence state is recomputed and stored on the model before rating; a stale or
        // incomplete state each adds its own warning with the reason text.
        var ev=EvidenceState(values,m,null);m.Evidence=ev;if(ev.State=="stale") w.Warn("N-KNP-EV-STALE",Phrase("N-KNP-EV-STALE",EvidenceWhy(ev)),"ev.st");if(ev.State=="incomplete") w.Warn("N-KNP-EV-INCOMPLETE",Phrase("N-KNP-EV-INCOMPLETE",EvidenceWhy(ev)),"ev.st");
        var any=new HashSet<string>(FitCodes.Concat(ChainCodes).Concat(PathCodes).Concat(GripCodes),StringComparer.Ordinal);var set=m.Issues;var warns=m.Notes.Where(n=>n.Level=="warn").ToList();
        // seen merges codes from both notes and issues, so each overlap check below fires whether
        // a code was raised as a note or as an issue.
        var seen=new HashSet<string>(m.Notes.Select(n=>n.Code).Concat(set.Select(i=>i.Code)),StringComparer.Ordinal);
        bool knownBad=set.Any(i=>any.Contains(i.Code));
        // Structure is bad only for issues whose code is in one of the four known sets, but
        // Drawable turns false for any issue at all, including unlisted codes.
        string envS=knownBad?"bad":"ok";m.Drawable=!set.Any();
        // fit
        string fitS;List<string> fitW=new();
        // Fit is rated only with the hardware layer on; otherwise it is unknown. It is ok only
        // when there is no fit issue, none of the three caution codes is seen, the board layer is
        // on, Spec.Item4 is true, Spec.Item3 has a value and the nut is not nominal.
        if(m.HardwareUse)
        {
            bool anyBad=set.Any(i=>FitCodes.Contains(i.Code));
            fitS=anyBad?"bad":!seen.Overlaps(new[]{"N-KNP-NUT-SNUG","N-KNP-ROT-LOOSE","N-KNP-HOLE-OFFSET"}) && m.BoardUse&&m.Spec.Item4&&m.Spec.Item3.HasValue&&!m.Nut.Nominal?"ok":"partial";
        }
        else fitS="unknown";
        // Reasons are gathered only for partial fit; bad fit gets none.
        if(fitS=="partial"){if(seen.Overlaps(new[]{"N-KNP-HOLE-OFFSET"}))fitW.Add(Phrase("why.fit.offset"));
            if(seen.Overlaps(new[]{"N-KNP-NUT-SNUG"}))fitW.Add(Phrase("why.fit.snug"));if(seen.Overlaps(new[]{"N-KNP-ROT-LOOSE"}))fitW.Add(Phrase("why.fit.rot"));
            // A missing spec value is reported in place of the unpaired reason, never alongside
            // it.
            if(!m.BoardUse)fitW.Add(Phrase("why.fit.board"));if(m.Spec.Item3==null)fitW.Add(Phrase("why.fit.spec"));else if(!m.Spec.Item4)fitW.Add(Phrase("why.fit.paired"));
            if(m.Nut!=null&&m.Nut.Nominal)fitW.Add(Phrase("why.fit.nominal"));}
        // chain
        var a=m.Chain;var chainIssues=set.Where(i=>ChainCodes.Contains(i.Code)).ToList();
        // Precedence is any chain issue → bad, unknown axial chain → unknown, then any caution
        // code or unknown entry → partial, else ok.
        string chainS=chainIssues.Count>0?"bad":!a.Known?"unknown":(seen.Overlaps(new[]{"N-KNP-TIP-NEAR","N-KNP-BEAR-LOW","N-KNP-BEAR-RANGE","N-KNP-HEAD-SEAT-THIN","N-KNP-BOARD-LOW"})|| a.Unknown.Count>0)?"partial":"ok";
        // Chain issue codes are deduplicated, each mapped to its why.chain.<code> phrase, and
        // joined with 、 into a single reason.
        var chainW=new List<string>();if(chainIssues.Count>0)chainW.Add(string.Join("、",chainIssues.Select(i=>i.Code).Distinct().Select(c=>Phrase("why.chain."+c))));
        // Unknown clauses are turned into headings by UnknownHead and deduplicated after mapping,
        // so two clauses with the same heading show once.
        if(!a.Known) chainW.Add(Phrase("why.chain.axial",string.Join("、",a.Why)));if(a.Unknown.Count>0)chainW.Add(string.Join("、",a.Unknown.Select(UnknownHead).Distinct()));
        if(seen.Overlaps(new[]{"N-KNP-TIP-NEAR"}))chainW.Add(Phrase("why.chain.tipNear"));if(seen.Overlaps(new[]{"N-KNP-BEAR-LOW","N-KNP-BEAR-RANGE"}))chainW.Add(Phrase("why.chain.bear"));
        if(seen.Overlaps(new[]{"N-KNP-HEAD-SEAT-THIN"}))chainW.Add(Phrase("why.chain.headThin"));if(seen.Overlaps(new[]{"N-KNP-BOARD-LOW"}))chainW.Add(Phrase("why.chain.boardLow"));
        var pp=m.Path;
        // Path is bad on a path issue or any hit; partial on a maybe, a close item, hardware off
        // or an unknown entry; otherwise ok.
        string pathS=set.Any(i=>PathCodes.Contains(i.Code))||pp.Hits.Count>0?"bad":pp.Maybes.Count>0||pp.Close!=null||!m.HardwareUse||pp.Unknown.Count>0?"partial":"ok";
        // Unknown path entries are appended as their own text, without a phrase lookup.
        var pathW=new List<string>();if(pathS=="partial"){if(!m.HardwareUse) pathW.Add(Phrase("why.path.hw"));if(pp.Maybes.Count>0)pathW.Add(Phrase("why.path.maybe"));if(pp.Close!=null)pathW.Add(Phrase("why.path.close"));pathW.AddRange(pp.Unknown);}
        // grip
        bool g=set.Any(i=>GripCodes.Contains(i.Code));
        // With finger use off, grip is partial rather than unknown.
        string gripS=g?"bad":!m.FingerUse?"partial":seen.Contains("N-KNP-GRIP-CLOSE")?"partial":"ok";
        var gripW=new List<string>();if(gripS=="partial") gripW.Add(Phrase(m.FingerUse?"why.grip.close":"why.grip.off"));
        // The evidence state computed above is passed through as the last status field.
        m.Status=new KnobPullStatus(envS,fitS,fitW,chainS,chainW,pathS,pathW,gripS,gripW,ev.State);
        // The unverified note is added after every status, whatever the ratings.
        w.Info("N-KNP-REAL-UNVERIFIED",Phrase("N-KNP-REAL-UNVERIFIED"),"ev.st");
    }

    /// <summary>
    /// 把未知條目換成對應的標題短句;無對應時原樣回傳。
    /// </summary>
    private static string UnknownHead(string clause)
        => new[]{"thread","washerInner","washerOuterHead","washerOuter","washerInner2"}
           .Where(c=>clause==Phrase("unk."+c)).Select(c=>Phrase("unkh."+c)).FirstOrDefault()?? clause;


    // ---------------------------------------------------------- §11.5 入口
    /// <summary>
    /// 依模型狀態組出狀態列文字;尚無狀態時回傳空字串。
    /// </summary>
    public static string StatusLine(KnobPullModel m)
    {
        // A model not yet finished has no status and yields an empty line.
        ArgumentNullException.ThrowIfNull(m);var s=m.Status;if(s==null)return"";
        // N2 maps a rating word such as "ok" to the phrase key status.ok.
        string N2(string st)=>Phrase("status."+st);
        // The evidence label is used when evidence exists; otherwise the "unverified" rating
        // phrase stands in its place.
        return Phrase("status.line",N2(s.Structure),N2(s.Fit),N2(s.Chain),N2(s.Path),N2(s.Grip),m.Evidence is{}?EvidenceLabel(m.Evidence,false):N2("unverified"));
    }

    /// <summary>
    /// 衍生值同步（§2.5、§2.6）。
    /// 螺帽口尺寸與餘隙互相換算 / S03 突片跟隨主面。
    /// 只回傳新的值集合,不改動傳入內容。
    /// </summary>
    public static Dictionary<string,TemplateParameterValue> SyncDerived(IReadOnlyDictionary<string,TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var next=new Dictionary<string,TemplateParameterValue>(values,StringComparer.Ordinal);
        // Put writes a value only when it is finite and within the field range widened by Eps;
        // otherwise the copied value stays.
        void Put(string key,double value){var (lo,hi)=KnobPullTemplateDefinition.FieldRange(key);if(double.IsFinite(value)&&value>=lo-Eps&&value<=hi+Eps)next[key]=new TemplateNumberValue(value);}
        try
        {
            if(B(values,"h.use"))
            {
                double sf=N(values,"h.sf"),m=N(values,"h.m");
                // In margin mode the size follows from the hardware plus the margin, e.g. sf=10,
                // gf=0.3 gives n.W=10.3. In size mode the margin follows from the size, e.g.
                // n.W=10.5 gives gf=0.5.
                if(E(values,"n.by")=="margin"){Put("n.W",sf+N(values,"n.gf"));Put("n.H",m+N(values,"n.ga"));}
                else{Put("n.gf",N(values,"n.W")-sf);Put("n.ga",N(values,"n.H")-m);}
            }
            // For S03 with the hole matching the board, the hole position copies b.P0.
            if(E(values,"style")=="S03"&&E(values,"u.by")=="match")Put("u.P",N(values,"b.P0"));
        }
        catch(Exception ex) when(ex is KeyNotFoundException or InvalidCastException){}
        return next;
    }

    /// <summary>
    /// 部分套用:只覆寫傳入的欄位,其餘保持原值。
    /// </summary>
    public static Dictionary<string,TemplateParameterValue> Apply(IReadOnlyDictionary<string,TemplateParameterValue> values,IReadOnlyDictionary<string,TemplateParameterValue> changes)
    {
        var next=new Dictionary<string,TemplateParameterValue>(values,StringComparer.Ordinal);
        // Entries in changes win on key clashes; keys absent from changes keep their old values.
        foreach(var kv in changes)next[kv.Key]=kv.Value;
        return next;
    }

    /// <summary>
    /// 換主面型錄(S9)：先把新型錄填到既有值上、再同步衍生量,並比較前後評估結果。
    /// </summary>
    public static KnobPullStyleChange StyleSwitch(IReadOnlyDictionary<string,TemplateParameterValue> values,string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        string from=E(values,"style");
        // Only the style is swapped before the sync, so derived values follow the new style, e.g.
        // an S03 match hole takes b.P0.
        var proposed=new Dictionary<string,TemplateParameterValue>(values,StringComparer.Ordinal){["style"]=new TemplateEnumValue(to)};
        proposed=SyncDerived(proposed);
        // Both the current and proposed sets are evaluated so the change record can compare
        // envelopes.
        var before=EvaluateCached(values);var fresh=EvaluateCached(proposed);
        // Envelopes are reported only when they have three components; only the first two issues
        // are kept, and dormant parameter ids are deduplicated.
        return new(proposed,from,to,fresh.IsValid,before.EnvelopeSize.Length==3?before.EnvelopeSize:null,fresh.EnvelopeSize.Length==3?fresh.EnvelopeSize:null,
            [..fresh.Issues.Take(2)],[..fresh.Dormant.Select(d=>d.ParameterId).Distinct()]);
    }

    // ---------------------------------------------------------- §2.6 兩處聯動
    private static double Q10(double v)=>double.Parse(v.ToString("F10",CultureInfo.InvariantCulture),CultureInfo.InvariantCulture);
    /// <summary>
    /// A rejection carries no changes and a false success flag; code and args describe the reason.
    /// </summary>
    private static KnobPullBasisChange Reject(string code,params string[] args)=>new(false,new Dictionary<string,TemplateParameterValue>(),code,args,false,false,"");
    /// <summary>
    /// Already on the requested basis: success with no changes and an empty code.
    /// </summary>
    private static KnobPullBasisChange Same()=>new(true,new Dictionary<string,TemplateParameterValue>(),"",Array.Empty<string>(),false,false,"");

    /// <summary>
    /// 切換螺帽口基準(S9)：在絕對尺寸與餘隙兩種表法之間換算。
    /// </summary>
    public static KnobPullBasisChange PocketBasisSwitch(IReadOnlyDictionary<string,TemplateParameterValue> values,string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Same when the pocket is already on the target basis.
        if(E(values,"n.by")==to)return Same();
        double sf=N(values,"h.sf"),m=N(values,"h.m");
        // Any target other than "size" is handled as the margin basis.
        if(to=="size")
        {
            if(!B(values,"h.use"))return Reject("S-KNP-POCKET-REJECT");
            double W=sf+N(values,"n.gf"),H=m+N(values,"n.ga");
            if(!double.IsFinite(W)||!double.IsFinite(H))return Reject("S-KNP-POCKET-REJECT.3");
            // Results are rounded to ten decimals through an invariant-culture string, e.g.
            // 10.300000000000001 becomes 10.3.
            double wq=Q10(W),hq=Q10(H);
            return new(true,new Dictionary<string,TemplateParameterValue>{["n.by"]=new TemplateEnumValue("size"),["n.W"]=new TemplateNumberValue(wq),["n.H"]=new TemplateNumberValue(hq)},
                "S-KNP-POCKET-SIZE",new[]{R(wq,3),R(hq,3)},false,false,"");
        }
        if(!B(values,"h.use"))return Reject("S-KNP-POCKET-REJECT.2");
        double dW=N(values,"n.W")-sf,dH=N(values,"n.H")-m;
        if(!double.IsFinite(dW)||!double.IsFinite(dH))return Reject("S-KNP-POCKET-REJECT.3");
        // A margin below −Eps means the pocket is smaller than the hardware; the rejection reports
        // both sizes and both hardware dimensions.
        if(dW<-Eps||dH<-Eps)return Reject("S-KNP-POCKET-REJECT.4",R(N(values,"n.W"),3),R(N(values,"n.H"),3),R(sf,3),R(m,3));
        // Only the upper field bound is checked here; the lower side is handled by the negative
        // check above and the clamp below.
        if(dW>KnobPullTemplateDefinition.FieldRange("n.gf").Item2+Eps||dH>KnobPullTemplateDefinition.FieldRange("n.ga").Item2+Eps)return Reject("S-KNP-POCKET-REJECT.5",R(dW,3),R(dH,3));
        // Small negatives within Eps are clamped to zero before rounding.
        double gf=Q10(Math.Max(0.0,dW)),ga=Q10(Math.Max(0.0,dH));
        return new(true,new Dictionary<string,TemplateParameterValue>{["n.by"]=new TemplateEnumValue("margin"),["n.gf"]=new TemplateNumberValue(gf),["n.ga"]=new TemplateNumberValue(ga)},
            "S-KNP-POCKET-MARGIN",new[]{R(gf,3),R(ga,3)},false,false,"");
    }

    /// <summary>
    /// 切換孔位基準(S9、S10)：自由定位或跟隨主面。
    /// </summary>
    /// <param name="to">free = 與主面無關的自由定位;否則跟隨主面。</param>
    public static KnobPullBasisChange HoleBasisSwitch(IReadOnlyDictionary<string,TemplateParameterValue> values,string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        if(E(values,"u.by")==to)return Same();
        double P0=N(values,"b.P0");
        // Going free copies b.P0 into u.P, so the hole stays where the board put it.
        if(to=="free")
        {
            if(!double.IsFinite(P0))return Reject("S-KNP-HOLE-REJECT.2");
            double pq=Q10(P0);
            return new(true,new Dictionary<string,TemplateParameterValue>{["u.by"]=new TemplateEnumValue("free"),["u.P"]=new TemplateNumberValue(pq)},
                "S-KNP-HOLE-FREE",new[]{R(pq,3)},false,false,"");
        }
        // Matching needs the board layer on and a finite b.P0.
        if(!B(values,"b.use"))return Reject("S-KNP-HOLE-REJECT");
        if(!double.IsFinite(P0))return Reject("S-KNP-HOLE-REJECT.2");
        double P=N(values,"u.P");
        var changes=new Dictionary<string,TemplateParameterValue>{["u.by"]=new TemplateEnumValue("match"),["u.P"]=new TemplateNumberValue(P0)};
        // A shift of at most 0.0005 counts as unchanged; a larger one uses the .2 code with old
        // and new positions and sets the first flag.
        if(Math.Abs(P0-P)<=0.0005)return new(true,changes,"S-KNP-HOLE-MATCH",new[]{R(P0,3)},false,false,"");
        return new(true,changes,"S-KNP-HOLE-MATCH.2",new[]{R(P,3),R(P0,3)},true,false,"");
    }

    /// <summary>
    /// 螺帽/螺絲頭裁切層 開或關(S10)。
    /// 關、且螺帽口是「餘隙」式 → 把螺帽口換成絕對尺寸,使值維持不變。
    /// </summary>
    public static KnobPullBasisChange HardwareUseSwitch(IReadOnlyDictionary<string,TemplateParameterValue> values,bool on)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Turning the layer on only sets the flag; values are left as they are.
        if(on)return new(true,new Dictionary<string,TemplateParameterValue>{["h.use"]=new TemplateBooleanValue(true)},"S-KNP-HW-ON",Array.Empty<string>(),false,false,"");
        // Margins depend on h.sf and h.m, so before switching off they are turned into an absolute
        // size. A size outside the n.W or n.H range is rejected. The result sets the second flag
        // and an extra message code.
        if(E(values,"n.by")=="margin")
        {
            double W=N(values,"h.sf")+N(values,"n.gf"),H=N(values,"h.m")+N(values,"n.ga");
            var (wLo,wHi)=KnobPullTemplateDefinition.FieldRange("n.W");var (hLo,hHi)=KnobPullTemplateDefinition.FieldRange("n.H");
            if(!double.IsFinite(W)||!double.IsFinite(H)||W<wLo-Eps||W>wHi+Eps||H<hLo-Eps||H>hHi+Eps)
                return Reject("S-KNP-HW-REJECT");
            double Wq=Q10(W),hq=Q10(H);
            return new(true,new Dictionary<string,TemplateParameterValue>{["h.use"]=new TemplateBooleanValue(false),["n.by"]=new TemplateEnumValue("size"),["n.W"]=new TemplateNumberValue(Wq),["n.H"]=new TemplateNumberValue(hq)},
                "S-KNP-HW-OFF.2",new[]{R(Wq,3),R(hq,3)},false,true,"S-KNP-HW-OFF.3");
        }
        // On the size basis only the flag changes.
        return new(true,new Dictionary<string,TemplateParameterValue>{["h.use"]=new TemplateBooleanValue(false)},"S-KNP-HW-OFF",Array.Empty<string>(),false,false,"");
    }

    /// <summary>
    /// 主面層開或關 → b.use；S03 且孔位跟隨主面(match)時一併
    /// 轉為自由定位(S-KNP-BD-OFF.2/.3)。
    /// </summary>
    public static KnobPullBasisChange BoardUseSwitch(IReadOnlyDictionary<string,TemplateParameterValue> values,bool on)
    {
        ArgumentNullException.ThrowIfNull(values);
        if(on)return new(true,new Dictionary<string,TemplateParameterValue>{["b.use"]=new TemplateBooleanValue(true)},"S-KNP-BD-ON",Array.Empty<string>(),false,false,"");
        // An S03 hole that matches the board is switched to free at the current b.P0 so its
        // position is kept; other cases only clear b.use.
        if(E(values,"style")=="S03"&&E(values,"u.by")=="match")
        {
            double P=N(values,"b.P0");
            if(!double.IsFinite(P))return Reject("S-KNP-HOLE-REJECT.2");
            double pq=Q10(P);
            return new(true,new Dictionary<string,TemplateParameterValue>{["b.use"]=new TemplateBooleanValue(false),["u.by"]=new TemplateEnumValue("free"),["u.P"]=new TemplateNumberValue(pq)},
                "S-KNP-BD-OFF.2",new[]{R(pq,3)},false,true,"S-KNP-BD-OFF.3");
        }
        return new(true,new Dictionary<string,TemplateParameterValue>{["b.use"]=new TemplateBooleanValue(false)},"S-KNP-BD-OFF",Array.Empty<string>(),false,false,"");
    }

    // ---------------------------------------------------- 自含的繁中短句(§11.1)
    /// <summary>
    /// 依鍵取短句:先查 Phrases、再查 FixPhrases,皆無則回傳鍵本身;
    /// 有參數時以不變文化格式化。
    /// </summary>
    public static string Phrase(string key,params object[] args)
    {
        // Lookup order is Phrases, then FixPhrases, then the key itself, so an unknown key shows
        // as its own text.
        var p=Phrases.TryGetValue(key,out var a)?a:FixPhrases.TryGetValue(key,out var b)?b:key;
        // Without arguments the text is returned without formatting, so literal braces in it are
        // left untouched.
        try{return args.Length==0?p:string.Format(CultureInfo.InvariantCulture,p,args);}
        catch(FormatException){return p;} // 短句含未逸脫之大括號 → 原樣
    }
}
