/*
 * Reads a door-sign parameter dictionary through the typed accessors E, N, T and B and derives
 * from it the effective plate shape, face mode, per-face content and geometric limits. Resolve
 * copies the values and runs the template validator. Unless parameters are missing or basic type
 * checks fail, it marks which fields are active for the current mount, shape and edited face,
 * tightens some field maxima, and adds design issues, many paired with a "set:" correction string.
 * Correct applies such a string, or one of a few named actions, to a fresh copy, so neither method
 * changes the caller's dictionary.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;
public static class DoorSignParameterResolver
{
    /// <summary>
    /// Least plate thickness in mm that must remain under engraved text; Resolve flags any depth
    /// that leaves less.
    /// </summary>
    public const double MinimumResidual = 1.2;
    /// <summary>
    /// Tolerance on every limit comparison, so a value exactly at a limit is not reported.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static string EffectiveShape(IReadOnlyDictionary<string,TemplateParameterValue> values) => E(values,"mount")=="knob" ? E(values,"knobShape") : E(values,"shape");
    /// <summary>
    /// A flat mount forces "front" whatever faceMode holds; any other mode means the back carries
    /// content, and only "separate" makes it editable on its own.
    /// </summary>
    public static string EffectiveFaceMode(IReadOnlyDictionary<string,TemplateParameterValue> values) => E(values,"mount")!="flat" ? E(values,"faceMode") : "front";
    public static bool IsBackEditable(IReadOnlyDictionary<string,TemplateParameterValue> values) => EffectiveFaceMode(values)=="separate";
    public static bool HasBackContent(IReadOnlyDictionary<string,TemplateParameterValue> values) => EffectiveFaceMode(values)!="front";
    public static IReadOnlyList<string> ContentFaces(IReadOnlyDictionary<string,TemplateParameterValue> values) => HasBackContent(values) ? new[]{"front","back"} : new[]{"front"};

    public static DoorSignPlate Plate(IReadOnlyDictionary<string,TemplateParameterValue> values)
    {
        var shape = EffectiveShape(values);
        // A capsule knob plate gets radius 0 and ignores knobCorner.
        if (E(values,"mount")=="knob") return new(shape,N(values,"knobWidth"),N(values,"knobHeight"),shape=="capsule"?0:N(values,"knobCorner"));
        if (shape=="circle") return new(shape,N(values,"diameter"),N(values,"diameter"),0);
        // Only these four shapes take the corner radius; every other non-circle shape is
        // square-cornered.
        return new(shape,N(values,"width"),N(values,"height"),shape is "rrect" or "deco" or "arch" or "house" ? N(values,"corner") : 0);
    }
    public static DoorSignFace Face(IReadOnlyDictionary<string,TemplateParameterValue> values,string face)
    {
        // Unless the mode is "separate", the back face reads the "front…" parameters, so it
        // mirrors the front content while keeping its own face name.
        string key=face=="back" && EffectiveFaceMode(values)=="separate" ? "back" : "front";
        // Text is forced on for every purpose except "icon"; only icon signs consult the TextOn
        // toggle.
        bool textOn=E(values,"purpose")!="icon" || B(values,key+"TextOn");
        return new(face,key,textOn,T(values,key+"Title"),B(values,key+"SubOn"),T(values,key+"Subtitle"),E(values,key+"Relief")=="engrave",
            N(values,key+"Raise"),N(values,key+"Depth"),N(values,key+"TextX"),N(values,key+"TextY"),N(values,key+"TitleHeight"),N(values,key+"SubHeight"),
            E(values,key+"Pattern"),E(values,key+"Layout"),N(values,key+"PatternSize"),N(values,key+"PatternRotation"),N(values,key+"PatternX"),N(values,key+"PatternY"),N(values,key+"PatternRaise"));
    }
    public static IReadOnlyList<string> RequiredTextSlots(IReadOnlyDictionary<string,TemplateParameterValue> values)
    {
        var slots=new List<string>();
        foreach (var face in ContentFaces(values).Select(f=>Face(values,f)))
        {
            if (!face.TextOn) continue;
            if (face.Title.Length>0) slots.Add(face.TitleField);
            if (face.HasSubtitle) slots.Add(face.SubtitleField);
        }
        // A mirrored back reuses the front field names, so without Distinct each slot would appear
        // twice.
        return slots.Distinct(StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Deduplicated by pattern field for the same reason: a mirrored back would otherwise list the
    /// front pattern again.
    /// </summary>
    public static IReadOnlyList<(string Field,string Resource)> RequiredPatterns(IReadOnlyDictionary<string,TemplateParameterValue> values)
        => ContentFaces(values).Select(f=>Face(values,f)).Where(f=>f.HasPattern).Select(f=>(f.PatternField,f.Pattern)).DistinctBy(x=>x.PatternField).ToArray();
    /// <summary>
    /// Drops the first three characters of the resource id and prefixes "import"; an id shorter
    /// than three characters throws.
    /// </summary>
    public static string ImportParameter(string resourceId) => "import"+resourceId[3..];
    public static DoorSignPatternSource ImportedSource(IReadOnlyDictionary<string,TemplateParameterValue> values,string resourceId) => DoorSignPatternSource.FromJson(T(values,ImportParameter(resourceId)));
    /// <summary>
    /// Arch radius is capped by half the smaller side and by the straight part below the arch less
    /// 0.5; e.g. W 100, H 60, archRatio 0.3 gives min(30, 41.5) = 30. House takes half of min(W/2,
    /// wall height). Results are never negative.
    /// </summary>
    public static double CornerMaximum(IReadOnlyDictionary<string,TemplateParameterValue> values)
    {
        var p=Plate(values);
        return p.Shape switch
        {
            "arch" => Math.Max(0,Math.Min(Math.Min(p.Width,p.Height)/2,p.Height*(1-N(values,"archRatio"))-.5)),
            "house" => Math.Max(0,Math.Min(p.Width/2,p.Height*(1-N(values,"roofRatio")))/2),
            _ => Math.Min(p.Width,p.Height)/2 };
    }
    /// <summary>
    /// Keeps arch height at most half the width: W 80, H 100 gives min(0.5, 0.4) = 0.4.
    /// </summary>
    public static double ArchRatioMaximum(double width,double height) => Math.Min(.5,width/2/height);
    /// <summary>
    /// Auto mode uses a third of the "height" parameter, not the plate height, so for knob or
    /// circle plates it may differ from Plate's height.
    /// </summary>
    public static double StepHeight(IReadOnlyDictionary<string,TemplateParameterValue> values) => B(values,"stepHeightAuto") ? N(values,"height")/3 : N(values,"stepHeight");
    /// <summary>
    /// A double border takes 2.8 times the line width; unrecognised styles count as a single band.
    /// </summary>
    public static double BorderBand(string border,double width) => border switch
    {
        "none" => 0,
        "double" => width * 2.8,
        _ => width
    };
    public static TemplateParameterResolution Resolve(IReadOnlyDictionary<string,TemplateParameterValue> values,string editFace="front")
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition=DoorSignTemplateDefinition.Definition;
        // Ordinal copy so checks and the returned values do not depend on the caller's dictionary
        // or its comparer.
        var copy=values.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        var issues=TemplateParameterValidator.Validate(definition,copy).Issues.ToList();
        // Every definition parameter starts inactive with the definition's bounds; Activate and
        // SetMaximum later replace entries.
        var fields=definition.Parameters.ToDictionary(p=>p.Id,p=>new TemplateResolvedField(false,p.Minimum,p.Maximum),StringComparer.Ordinal);
        var actions=new Dictionary<string,string>(StringComparer.Ordinal);
        // The accessors below cast and index directly and would throw on a missing key or wrong
        // type, so such input returns early with only validator issues and all fields inactive.
        if (definition.Parameters.Any(p=>!copy.ContainsKey(p.Id)) || issues.Any(i=>i.Code is "type" or "finite" or "allowlist" or "unknown")) return Finish();
        string mount=E(copy,"mount"),purpose=E(copy,"purpose");
        var plate=Plate(copy);var shape=plate.Shape;
        bool knob=mount=="knob",screw=mount=="screw",cord=mount=="cord",editBack=IsBackEditable(copy) && editFace=="back";
        // Replaces the record via "with"; each id must be a definition parameter or the indexer
        // throws.
        void Activate(bool enabled,params string[] ids) { if (enabled) foreach (string id in ids) fields[id]=fields[id] with {IsActive=true}; }
        Activate(true,"purpose","mount","border","thickness","fontMain","fontSub","sizeMode","alignment","tracking"); Activate(mount!="flat","faceMode"); Activate(!knob,"shape"); Activate(knob,"knobShape","knobWidth","knobHeight");
        Activate(knob && shape=="rrect","knobCorner"); Activate(!knob && shape=="circle","diameter"); Activate(!knob && shape!="circle","width","height");
        Activate(!knob && shape is "rrect" or "deco" or "arch" or "house","corner"); Activate(shape=="arch","archRatio"); Activate(shape=="house","roofRatio"); Activate(shape=="ticket","stepInset","stepHeightAuto","stepRound"); Activate(shape=="ticket" && !B(copy,"stepHeightAuto"),"stepHeight");
        Activate(screw,"holeCount","holeMode","holeDiameter","holeMargin");
        // Read for every mount but only used when the mount is "screw".
        bool fourScrew=E(copy,"holeCount")=="4",autoScrew=E(copy,"holeMode")=="auto";
        Activate(screw && !autoScrew,"pitchX");
        Activate(screw && !autoScrew && fourScrew,"pitchY");
        Activate(screw && autoScrew,"autoMarginX");
        Activate(screw && autoScrew && fourScrew,"autoMarginY");
        Activate(cord,"cordType","cordDiameter","cordPitch","holeMargin");
        Activate(cord && E(copy,"cordType")=="inner","cordDrop");
        Activate(cord && E(copy,"cordType")=="ears","earWall","earOverlap");
        Activate(knob,"knobHole","ringWall","ringOverlap","neckMin","knobSection");
        bool deco=shape=="deco"; Activate(deco,"decoTopOn","decoSideOn");
        Activate(deco && B(copy,"decoTopOn"),"decoTopHeight","decoTopWidth"); Activate(deco && B(copy,"decoSideOn"),"decoSideWidth");
        Activate(deco && (B(copy,"decoTopOn")||B(copy,"decoSideOn")),"decoRelief");
        Activate(E(copy,"border")!="none","borderWidth","borderHeight","borderGap");
        // Back fields are activated only when the back is separately editable and editFace is
        // "back"; otherwise editing the back shows the front fields it mirrors.
        string key=editBack ? "back" : "front"; var activeFace=DoorSignParameterResolver.Face(copy,editBack ? "back" : "front");
        Activate(purpose=="icon",key+"TextOn"); Activate(activeFace.TextOn,key+"Title",key+"SubOn",key+"Relief",key+"TextX",key+"TextY");
        Activate(activeFace.TextOn && activeFace.SubOn,key+"Subtitle"); Activate(activeFace.TextOn && !activeFace.Engrave,key+"Raise"); Activate(activeFace.TextOn && activeFace.Engrave,key+"Depth");
        Activate(activeFace.TextOn && E(copy,"sizeMode")=="custom",key+"TitleHeight"); Activate(activeFace.TextOn && activeFace.SubOn && E(copy,"sizeMode")=="custom",key+"SubHeight");
        Activate(true,key+"Pattern"); Activate(activeFace.HasPattern,key+"Layout",key+"PatternSize",key+"PatternRotation",key+"PatternX",key+"PatternY",key+"PatternRaise");
        // lineGap depends on any content face having a subtitle, not only the edited one.
        var faces=ContentFaces(copy).Select(Face).ToArray(); Activate(faces.Any(f=>f.TextOn && f.SubOn),"lineGap");
        // Faces sharing a prefix are checked once; the label marks issues raised on a separate
        // back.
        foreach (var face in faces.DistinctBy(f=>f.Prefix))
        {
            string label=face.Prefix=="back" ? "背面 · " : "";
            // An empty title is reported, and ValidateText still runs on it.
            if (face.TextOn) { if (string.IsNullOrWhiteSpace(face.Title)) AddIssue(face.TitleField,"C-TXT-EMPTY",label+"主标题为空 · 请输入 1–32 个字符，或在图标说明牌中关闭文字。");
                ValidateText(face.TitleField,face.Title,label);
                if (face.SubOn)
                {
                    if (string.IsNullOrWhiteSpace(face.Subtitle)) AddIssue(face.SubtitleField,"C-TXT-SUB-EMPTY",label+"副标题已开启但为空 · 请输入内容或关闭副标题（关闭会保留原值）。");
                    ValidateText(face.SubtitleField,face.Subtitle,label);
                    // Suggests 55 % of the title height, rounded to 3 places and at least 3: title
                    // 10 gives 5.5.
                    if (E(copy,"sizeMode")=="custom" && face.SubHeight>face.TitleHeight+Epsilon) AddIssue(face.Prefix+"SubHeight","C-TXT-SUB-GT-MAIN",label+"副标题字高高于主标题。",$"set:{face.Prefix}SubHeight={Invariant(Math.Max(3,Math.Round(face.TitleHeight*.55,3)))}");
                }
                // Example: thickness 3, depth 2 leaves 1 < 1.2, so the suggestion is floor((3 −
                // 1.2)·10)/10 = 1.8.
                if (face.Engrave && N(copy,"thickness")-face.Depth<MinimumResidual-Epsilon) AddIssue(face.Prefix+"Depth","C-ENGRAVE-RESIDUAL",$"{label}凹刻后剩余厚度 {F(N(copy,"thickness")-face.Depth)} mm，低于 {F(MinimumResidual)} mm（设计检查候选）。",$"set:{face.Prefix}Depth={Invariant(Math.Floor((N(copy,"thickness")-MinimumResidual)*10)/10)}");
            }
            else if (!face.HasPattern) AddIssue(face.Prefix+"TextOn","C-CONTENT-EMPTY",label+"文字与图案不能同时为空：请选择一个图案或开启文字。",$"set:{face.Prefix}TextOn=true");
        }
        // cornerId names the parameter Plate reads the radius from for this mount.
        double W=plate.Width,H=plate.Height;string cornerId=knob ? "knobCorner" : "corner";double cmax=CornerMaximum(copy);
        // The maximum is always updated, but the issue appears only for an active field; the fix
        // floors to 0.1 mm.
        SetMaximum(cornerId,cmax,"C-SHAPE-CORNER","圆角超出当前外形允许值（≤ "+F(cmax)+" mm），未自动缩小。","set:"+cornerId+"="+Invariant(Math.Floor(cmax*10)/10));
        if (shape=="arch")
        {
            double archRatioMax=ArchRatioMaximum(W,H),archHeight=N(copy,"archRatio")*H;
            // The field maximum is floored to 0.001 and never drops below 0.1.
            fields["archRatio"]=fields["archRatio"] with {Maximum=Math.Max(.1,Math.Floor(archRatioMax*1000)/1000)};
            // Example W 80, H 100, archRatio 0.5: arch height 50 > 40, so it suggests archRatio
            // 0.4; if that floored ratio fell under 0.1 it suggests width 2·archHeight rounded up
            // to 0.5 mm instead.
            if (archHeight>W/2+Epsilon) AddIssue("archRatio","C-ARCH-WIDTH",$"拱高 {F(archHeight)} mm 超过主板半宽 {F(W/2)} mm：圆弧顶会超出主板宽 W（W 为实际外形包络）。请把拱高比例降到 ≤ {F(Math.Floor(archRatioMax*100)/100)}，或把主板宽增大到 ≥ {F(Math.Ceiling(2*archHeight*2)/2)} mm；不会静默加宽。",Math.Floor(archRatioMax*100)/100>=.1?"set:archRatio="+Invariant(Math.Floor(archRatioMax*100)/100):"set:width="+Invariant(Math.Ceiling(2*archHeight*2)/2));
        }
        else if (shape=="ticket")
        {
            // Inset limit is the existing maximum (30 if unset), W/2 − 5.5 and (W − 20)/2, floored
            // to 0.5 mm; W 60 gives min(30, 24.5, 20) = 20.
            double inset=N(copy,"stepInset"),stepH=StepHeight(copy),round=N(copy,"stepRound"),insetSide=Math.Floor(Math.Min(fields["stepInset"].Maximum.GetValueOrDefault(30),Math.Min(W/2-5.5,(W-20)/2))*2)/2;
            // The width fallback always evaluates to 22.
            fields["stepInset"]=fields["stepInset"] with {Maximum=Math.Max(1,insetSide)};var insetFix=insetSide>=1 ? "set:stepInset="+Invariant(insetSide) : "set:width="+Invariant(Math.Ceiling(Math.Max(13,22)*2.0)/2);
            // The two inset checks are exclusive; the first takes precedence.
            if (inset>=W/2-5-Epsilon) AddIssue("stepInset","C-TICKET-S","肩部内收须小于 W/2 − 5 = "+F(W/2-5)+" mm。",insetFix);
            else if (W-2*inset<20-Epsilon) AddIssue("stepInset","C-TICKET-NARROW","台阶窄区宽 "+F(W-2*inset)+" mm 过窄（下限 20 mm）。",insetFix);
            // The else branch also runs in auto height mode; the round limit is half of min(inset,
            // stepH, (H − stepH)/2), e.g. inset 10, stepH 20, H 60 gives 5.
            if (!B(copy,"stepHeightAuto") && stepH>=H-Epsilon) AddIssue("stepHeight","C-TICKET-A","中段台阶高须小于主板高 H。","set:stepHeight="+Invariant(Math.Round(H/3,3)));
            else { double sideMaxLocal=Math.Min(inset,Math.Min(stepH,(H-stepH)/2))/2;fields["stepRound"]=fields["stepRound"] with {Maximum=Math.Max(0,Math.Floor(sideMaxLocal*10)/10)}; if (round>sideMaxLocal+Epsilon) AddIssue("stepRound","C-TICKET-ROUND","台阶角圆润超出当前台阶允许值（≤ "+F(sideMaxLocal)+" mm）。","set:stepRound="+Invariant(Math.Floor(sideMaxLocal*10)/10)); }
        }
        if (screw && autoScrew)
        {
            double m=N(copy,"holeMargin");
            // Both auto margins are compared to holeMargin, and the fix sets them equal to it.
            if (N(copy,"autoMarginX")<m-Epsilon) AddIssue("autoMarginX","C-AUTO-MX","水平目标留量不得小于孔边最小余量 m = "+F(m)+" mm。","set:autoMarginX="+Invariant(m));
            if (fourScrew && N(copy,"autoMarginY")<m-Epsilon) AddIssue("autoMarginY","C-AUTO-MY","竖向目标留量不得小于孔边最小余量 m = "+F(m)+" mm。","set:autoMarginY="+Invariant(m));
        }
        // Suggests earWall − 0.5 rounded to 0.1, but at least 1.5.
        if (cord && E(copy,"cordType")=="ears" && N(copy,"earOverlap")>=N(copy,"earWall")-Epsilon)
            AddIssue("earOverlap","C-EAR-OV","耳与主板重叠 "+F(N(copy,"earOverlap"))+" mm 须小于耳圈壁宽 "+F(N(copy,"earWall"))+" mm，否则绳孔被主板填入。","set:earOverlap="+Invariant(Math.Max(1.5,Math.Round(N(copy,"earWall")-.5,1))));
        if (knob)
        { if (N(copy,"ringOverlap")>=N(copy,"ringWall")-Epsilon) AddIssue("ringOverlap","C-RING-G","重叠 g = "+F(N(copy,"ringOverlap"))+" 须小于环壁 wr = "+F(N(copy,"ringWall"))+"，否则下板侵入净孔。","set:ringOverlap="+Invariant(Math.Max(1,Math.Round(N(copy,"ringWall")-1,1))));
          // Suggests knobSection + 2 rounded up to 0.5 mm, capped at 70.
          if (N(copy,"knobHole")<N(copy,"knobSection")+2-Epsilon) AddIssue("knobHole","C-RING-DH","通过孔 Dh "+F(N(copy,"knobHole"))+" mm 小于门把最大截面 "+F(N(copy,"knobSection"))+" mm + 2 mm 余隙；请增大 Dh 或重新测量。","set:knobHole="+Invariant(Math.Min(70,Math.Ceiling((N(copy,"knobSection")+2)*2)/2)));
        }
        return Finish();
        // Local helpers capture copy, fields, issues and actions, so the early exit and the normal
        // path build the same result.
        void SetMaximum(string id,double maximum,string code,string message,string action) { fields[id]=fields[id] with {Maximum=maximum}; if (fields[id].IsActive && N(copy,id)>maximum+Epsilon) AddIssue(id,code,message,action); }
        DoorSignFace Face(string f) => DoorSignParameterResolver.Face(copy,f);
        void ValidateText(string field,string text,string prefix)
        {
            // Rejects control characters, U+2028/U+2029 and unpaired surrogates.
            if (text.Any(ch=>char.IsControl(ch) || ch is '\u2028' or '\u2029') || !ValidUnicode(text)) AddIssue(field,"single-line-unicode",prefix+"请输入有效的单行文字。");
        }
        // TryAdd keeps the first action when several issues hit one field.
        void AddIssue(string id,string code,string message,string? action=null) { issues.Add(new(id,code,message)); if (action is not null) actions.TryAdd(id,action); }
        // Wraps the working collections in read-only views rather than copying them again.
        TemplateParameterResolution Finish() => new(new System.Collections.ObjectModel.ReadOnlyDictionary<string,TemplateParameterValue>(copy),new System.Collections.ObjectModel.ReadOnlyDictionary<string,TemplateResolvedField>(fields),issues.AsReadOnly(),new System.Collections.ObjectModel.ReadOnlyDictionary<string,string>(actions));
    }
    /// <summary>
    /// Returns a modified copy; the input is untouched even when a later assignment throws.
    /// </summary>
    public static IReadOnlyDictionary<string,TemplateParameterValue> Correct(IReadOnlyDictionary<string,TemplateParameterValue> values,string action)
    {
        ArgumentNullException.ThrowIfNull(values);ArgumentException.ThrowIfNullOrWhiteSpace(action);
        var copy=values.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        // Named actions reset size mode or offsets; everything else must be a "set:" string.
        if (action=="auto-size") { copy["sizeMode"]=new TemplateEnumValue("auto"); return copy; }
        if (action is "auto-position-front" or "auto-position-back") { string target=action.EndsWith("back",StringComparison.Ordinal)?"back":"front";
            copy[target+"TextX"]=new TemplateNumberValue(0);copy[target+"TextY"]=new TemplateNumberValue(0);return copy; }
        if (action is "pattern-position-front" or "pattern-position-back") { string target=action.EndsWith("back",StringComparison.Ordinal)?"back":"front";
            copy[target+"PatternX"]=new TemplateNumberValue(0);copy[target+"PatternY"]=new TemplateNumberValue(0);copy[target+"PatternRotation"]=new TemplateNumberValue(0);return copy; }
        if (!action.StartsWith("set:",StringComparison.Ordinal)) throw new NotSupportedException("未注册修正动作。");
        // Example "set:frontDepth=1.8;width=60" assigns in order; each new value keeps the old
        // value's type, so text parameters cannot be set.
        foreach (string assignment in action[4..].Split(';',StringSplitOptions.RemoveEmptyEntries))
        {
            // A position of 0 or less rejects both a missing '=' and an empty id.
            int separator=assignment.IndexOf('=');if (separator<=0) throw new NotSupportedException("修正动作格式无效。");
            string id=assignment[..separator];if (!copy.TryGetValue(id,out var old)) throw new NotSupportedException("修正动作引用了未知参数。");
            string raw=assignment[(separator+1)..];
            copy[id]=old switch
            {
                TemplateNumberValue=>new TemplateNumberValue(double.Parse(raw,CultureInfo.InvariantCulture)),
                TemplateEnumValue=>new TemplateEnumValue(raw),
                TemplateBooleanValue=>new TemplateBooleanValue(bool.Parse(raw)),
                TemplateIntegerValue=>new TemplateIntegerValue(int.Parse(raw,CultureInfo.InvariantCulture)),
                _=>throw new NotSupportedException("修正动作不能改写该类型参数。")
            };
        }
        return copy;
    }
    /// <summary>
    /// Casts throw on a wrong type and the indexer throws on a missing key; Resolve's early exit
    /// guards against both.
    /// </summary>
    public static string E(IReadOnlyDictionary<string,TemplateParameterValue> v,string id) => ((TemplateEnumValue)v[id]).Value;
    /// <summary>
    /// Integer parameters are widened so numeric checks treat both kinds alike.
    /// </summary>
    public static double N(IReadOnlyDictionary<string,TemplateParameterValue> v,string id) => v[id] switch {TemplateNumberValue n=>n.Value,TemplateIntegerValue i=>i.Value,_=>throw new InvalidCastException(id)};
    public static string T(IReadOnlyDictionary<string,TemplateParameterValue> v,string id) => ((TemplateTextValue)v[id]).Value;
    public static bool B(IReadOnlyDictionary<string,TemplateParameterValue> v,string id) => ((TemplateBooleanValue)v[id]).Value;
    /// <summary>
    /// At most two decimals for messages; Invariant uses round-trip form so action strings parse
    /// back exactly.
    /// </summary>
    public static string F(double value) => value.ToString("0.##",CultureInfo.InvariantCulture);
    public static string Invariant(double value) => value.ToString("R",CultureInfo.InvariantCulture);
    /// <summary>
    /// Walks the text rune by rune; any invalid UTF-16 sequence fails the whole string.
    /// </summary>
    private static bool ValidUnicode(string text)
    {
        var span=text.AsSpan();
        while (!span.IsEmpty)
        {
            if (Rune.DecodeFromUtf16(span,out _,out int read)!=OperationStatus.Done) return false;
            span=span[read..];
        }
        return true;
    }
}
