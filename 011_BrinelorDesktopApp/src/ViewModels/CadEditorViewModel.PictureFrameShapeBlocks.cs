/*
 * Builds the picture-frame template's side-panel blocks from the current evaluation result and the
 * parameter values. RefreshPictureFrameIssues fills the "issues" block (errors, a locate action,
 * fix buttons, a geometry failure) and the "tips" block (notes). When a model is still being
 * evaluated, it holds the existing result blocks instead of rebuilding them.
 * RefreshPictureFrameShapeBlocks writes five readout blocks, each taken from PfrBlock by id and
 * cleared by PfrReadout before it is refilled. Every block goes to the settings view model through
 * SetBlock, where null removes that block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;
namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel : ObservableObject{
/// <summary>
/// Holds a recorded failure: the field to point at and a deferred producer of its message text. It
/// is shown only when the model reports itself valid but the edit session is in the Invalid state.
/// </summary>
private (string field,Func<string> lines,IReadOnlyList<string> sorted)?_pfrFailure;
private void RefreshPictureFrameIssues(TemplateSettingsViewModel vm,IReadOnlyDictionary<string,TemplateParameterValue> values,
 PictureFrameModel? model,bool pending,TemplateEditSession<CadPartSetTemplateInstance> edit){
    // Turns a fix action into part of an element id by replacing ':', '=' and ';' with '-', so
    // "w=120;h=80" becomes "w-120-h-80".
    static string Id(string action)=>action.Replace(':','-').Replace('=','-').Replace(';','-');
    // A pending model keeps the previous result blocks on screen and skips the rebuild. Pending
    // with no model falls through and shows only the "evaluating" notice.
    if(pending&&model!=null){
        HoldTemplateResultBlocks(vm);
        return;
    }
    ReleaseTemplateResultBlocks(vm);
    var single=new List<DeskPlateNotice>();
    var plates=new List<DeskPlateAction>();
    // A null model yields an empty error list, so the caption and locate logic below see zero
    // errors.
    var errors=model==null?[]:model.Errors.ToList();
    if(model!=null&&!pending){
        // Only the first three errors get their own notice and the rest are folded into one count.
        // With 5 errors there are 3 notices plus "more" with 2.
        const int passbookKeys=3;
        for(int i=0;i<Math.Min(passbookKeys,errors.Count);i++){
            var e=errors[i];
            // An error with no field is placed at "ph.w", the same fallback the locate action
            // uses.
            single.Add(new(PpNoticeKind.Danger,CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                TemplateFieldPlace(vm,PictureFrameTemplateDefinition.BaseOf(e.Field??"ph.w")),
                PictureFrameIssueText(e.Code,e.Message)),"Design.PictureFrame.Issue."+e.Code));
        }
        if(errors.Count>passbookKeys)single.Add(new(PpNoticeKind.Danger,CadTexts.Format("PictureFrame.Panel.MoreIssues",errors.Count-passbookKeys),"Design.PictureFrame.Issue.More"));
        // Locate always targets the first error's field.
        if(errors.Count>0)plates.Add(new(CadTexts["PenHolder.Panel.Locate"],new RelayCommand(()=>PictureFrameLocate(errors[0].Field??"ph.w")),"Design.PictureFrame.Issue.Locate"));
        // Returns candidate fixes and whether the search for fixes is still running. At most four
        // become buttons, and each is marked with the "soft" tone.
        var(fixes,fixSearching)=PictureFrameFixesFor(values,model);
        foreach(var fix in fixes.Take(4))plates.Add(new(PictureFrameFixLabel(fix),
            new RelayCommand(()=>CorrectPictureFrame(fix.Action)),
            "Design.PictureFrame.Fix."+fix.IssueCode+"."+Id(fix.Action),"soft"));
        // 仍在试算时问题区是计算态而非无问题态。
        if(fixSearching)single.Add(new(PpNoticeKind.Info,CadTexts["PictureFrame.Panel.FixSearching"],"Design.PictureFrame.Issue.FixSearching"));
    }else if(pending)single.Add(new(PpNoticeKind.Info,CadTexts["PictureFrame.Panel.Evaluating"],"Design.PictureFrame.Issue.Evaluating"));
    // A geometry failure is shown only when all of these hold: a model exists, it is not pending,
    // it reports valid, the edit session is Invalid, and a failure is recorded.
    if(model!=null&&!pending&&model.IsValid&&edit.State==TemplateEditState.Invalid&&_pfrFailure is {} shownFailure)
        single.Add(new(PpNoticeKind.Danger,CadTexts.Format("Template.Host.OutputBlock.FieldCause",
            TemplateFieldPlace(vm,shownFailure.field),shownFailure.lines()),"Design.PictureFrame.Issue.Geometry"));
    // Warn notes come before info notes, and the dormant note is left out here. DistinctBy keeps
    // the first note for each code and message pair, so a warn note wins over an identical info
    // note. A null or pending model yields no tips.
    var notePanel=model==null||pending?System.Array.Empty<DeskPlateNotice>():
        model.Notes.Where(n=>n.Level=="warn").Concat(model.Notes.Where(n=>n.Level=="info"&&n.Code!="N-PFR-DORMANT"))
            .DistinctBy(n=>n.Code+"|"+n.Message).Select(n=>new DeskPlateNotice(n.Level=="warn"?PpNoticeKind.Warning:PpNoticeKind.Info,PictureFrameTipText(n,model),"Design.PictureFrame.Tip."+n.Code)).ToArray();
    if(notePanel.Length==0)vm.SetBlock("tips",null);
    else{
        var plate=PfrBlock("tips");
        plate.Notices=notePanel;plate.Actions=[];plate.Caption="";
        vm.SetBlock("tips",plate);
    }
    // The dormant note is raised as a warning in the issues block. It can only appear when a model
    // exists and is not pending, because the pending case returned earlier.
    if(model?.Notes.FirstOrDefault(n=>n.Code=="N-PFR-DORMANT") is {} dormant)
        single.Add(new(PpNoticeKind.Warning,PictureFrameIssueText(dormant.Code,dormant.Message),"Design.PictureFrame.Issue.Dormant"));
    // With no notices and no actions, the issues block is removed rather than left empty.
    if(single.Count==0&&plates.Count==0){
        vm.SetBlock("issues",null);
        return;
    }
    var block=PfrBlock("issues");
    // Only fix buttons carry the "soft" tone, so the locate action alone does not count as a fix.
    var softFix=plates.Any(a=>a.Tone=="soft");
    // The caption is empty without errors. Otherwise it uses the fix caption when any fix button
    // exists and the "no fix" text when none does.
    block.Caption=errors.Count==0?""
        :softFix?CadTexts["PictureFrame.Panel.FixCaption"]:CadTexts["PenHolder.Panel.FixNone"];
    block.Notices=single;block.Actions=plates;
    vm.SetBlock("issues",block);
}
/// <summary>
/// A note whose code is "N-PFR-" plus an evidence kind in upper case plus "-STALE" or "-INCOMPLETE"
/// is shown with that kind's evidence record. This applies only when the model has a record for
/// that kind; otherwise the generic issue text is used.
/// </summary>
private string PictureFrameTipText(PictureFrameIssue note,PictureFrameModel model){
    foreach(var kind in PictureFrameTemplateDefinition.EvidenceKinds){
        var upper=kind.ToUpperInvariant();
        var code=note.Code;
        if((code=="N-PFR-"+upper+"-STALE"||code=="N-PFR-"+upper+"-INCOMPLETE")&&model.Records.TryGetValue(kind,out var record))
            return CadTexts.Format("PictureFrame.Evidence.Tip",PictureFrameEvidenceText(record,true));
    }
    return PictureFrameIssueText(note.Code,note.Message);
}
private string PictureFrameFixLabel(PictureFrameFix fix){
    // A trailing ".digits" is stripped from the fix code, so "F-GAP.2" looks up the same text as
    // "F-GAP".
    var label=PictureFrameIssueText(Regex.Replace(fix.Code,@"\.\d+$",""),fix.Label);
    if(fix.NewWarnings.Count>0)
        label+=CadTexts.Format("PictureFrame.Fix.NewWarnings",
            string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],fix.NewWarnings.Select(c=>CadTexts["PictureFrame.Code."+c])));
    // Appends either the count of issues the fix leaves unresolved or the verified marker, never
    // both.
    return label+(fix.RemainingCount>0?CadTexts.Format("PenHolder.Panel.FixIncomplete",fix.RemainingCount):CadTexts["PictureFrame.Fix.Verified"]);
}
/// <summary>
/// Reuses the block registered under the id and clears it, then replaces its lines, notices and
/// status rows. A null rows argument gives an empty status list.
/// </summary>
private DeskPlateBlockViewModel PfrReadout(string id,IEnumerable<DeskPlateLine> lines,IEnumerable<DeskPlateNotice> notices,IEnumerable<DeskPlateStatusRow>? rows=null){
    var p=PfrBlock(id);
    PfrClear(p);
    p.Lines=[..lines];
    p.Notices=[..notices];
    p.Statuses=rows is null?[]:[..rows];
    return p;
}
/// <summary>
/// Any state outside the listed eight falls back to the "unk" label text.
/// </summary>
static string PictureFrameItemState(string state)=>UiTexts[state switch{
    "hit"or"unk"or"low"or"bad"or"touch"or"clear"or"near"or"ok"=>"PictureFrame.Item.State."+state,_=>"PictureFrame.Item.State.unk"}];
/// <summary>
/// Unknown states, including "unk", get the Notice tone.
/// </summary>
static PpSemanticTone PictureFrameItemTone(string state)=>state switch{
    "hit"or"bad"=>PpSemanticTone.Danger,"low"or"touch"or"near"=>PpSemanticTone.Warning,
    "clear"or"ok"=>PpSemanticTone.Success,_=>PpSemanticTone.Notice};
// 构件逐行：尺寸有值就摆值；没有值就说原因。
static DeskPlateStatusRow PictureFrameItemRow(PictureFrameItem item,string id)
{
    // The row value shows G with the state when G exists. Otherwise it shows the reason with the
    // state when a non-empty reason exists, and otherwise just the state.
    var state=PictureFrameItemState(item.State);
    var value=item.G is {} g?UiTexts.Format("PictureFrame.Item.Value",PfgMm4(g),state)
        :item.Why is {Length:>0} why?UiTexts.Format("PictureFrame.Item.Why",state,PictureFrameArgumentText(why)):state;
    return new DeskPlateStatusRow(PictureFrameArgumentText(item.Name),state,value,PictureFrameItemTone(item.State),id);
}
/// <summary>
/// Row id is prefix, then K, then "." and Src unless Src is "design". For example, prefix "P", K
/// "mask" and Src "s" give "P.mask.s".
/// </summary>
static IEnumerable<DeskPlateStatusRow> PictureFrameItemRows(IEnumerable<PictureFrameItem> items,string prefix)
    =>items.Select(i=>PictureFrameItemRow(i,prefix+"."+i.K+(i.Src=="design"?"":"."+i.Src)));

private void RefreshPictureFrameShapeBlocks(TemplateSettingsViewModel vm,
 IReadOnlyDictionary<string,TemplateParameterValue> values,PictureFrameModel? current,bool pending,
 PictureFrameModel? source,CadPartSetTemplateInstance? shown){
    // The style picks the member roles listed below and the style rule text key.
    string style=PictureFrameParameterResolver.Style(values);
    // The stale notice is appended to the photo, mask, frame and slot blocks, but not to the style
    // block.
    var stale=PictureFrameSourceNotice(current,pending,source,shown,"shape");
    DeskPlateNotice[] stalePanel=stale==null?[]:[stale];
    // Without a source model, each readout keeps only its rule notice and stale notice, with no
    // lines.
    var sizes=source?.Dims;
    var members=PictureFrameTemplateDefinition.Members(style).Select(r=>PictureFrameRoleName(r,style)).ToArray();
    var styleLines=new List<DeskPlateLine>{
        new(CadTexts["PictureFrame.Style.Members"],
            CadTexts.Format("PictureFrame.Style.MembersValue",string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],members),members.Length),
            "Design.PictureFrame.Style.Members")};
    // Width equal to height counts as landscape.
    if(sizes is not null)styleLines.Add(new(CadTexts["PictureFrame.Style.Direction"],
        CadTexts[sizes.W>=sizes.H?"PictureFrame.Style.DirectionLandscape":"PictureFrame.Style.DirectionPortrait"],
        "Design.PictureFrame.Style.Direction"));
    styleLines.Add(new(CadTexts["PictureFrame.Style.Preset"],CadTexts.Format("PictureFrame.Style.PresetValue",PictureFramePresetOf(values)),
        "Design.PictureFrame.Style.Preset"));
    vm.SetBlock("style-note",PfrReadout("style-note",styleLines,
        [new(PpNoticeKind.Info,CadTexts["PictureFrame.Panel.StyleRule."+style],"Design.PictureFrame.Note.style"),
         new(PpNoticeKind.Info,CadTexts["PictureFrame.Panel.RealRule"],"Design.PictureFrame.Note.real")]));
    var photoLines=new List<DeskPlateLine>();
    if(sizes is not null)
    {
        photoLines.Add(new(CadTexts["PictureFrame.Photo.Window"],
            CadTexts.Format("PictureFrame.Photo.WindowValue",PfgMm3(sizes.Win.W),PfgMm3(sizes.Win.H)),
            "Design.PictureFrame.Photo.Window"));
        photoLines.Add(new(CadTexts["PictureFrame.Photo.Slot"],
            CadTexts.Format("PictureFrame.Photo.SlotValue",PfgMm3(sizes.Sw),PfgMm3(sizes.Sh),PfgMm3(sizes.Sd)),
            "Design.PictureFrame.Photo.Slot"));
        photoLines.Add(new(CadTexts["PictureFrame.Photo.Outer"],
            CadTexts.Format(sizes.Desk?"PictureFrame.Photo.OuterDesk":"PictureFrame.Photo.OuterWall",PfgMm3(sizes.Wo),PfgMm3(sizes.Ho)),
            "Design.PictureFrame.Photo.Outer"));
        // The assembly line appears only when the envelope has exactly three entries.
        if(source!.EnvelopeSize.Count==3)photoLines.Add(new(CadTexts["PictureFrame.Photo.Assembly"],
            CadTexts.Format(source.Default90?"PictureFrame.Photo.AssemblyOver":"PictureFrame.Photo.AssemblyValue",PfgT3(source.EnvelopeSize)),
            "Design.PictureFrame.Photo.Assembly"));
    }
    vm.SetBlock("photo-readout",PfrReadout("photo-readout",photoLines,
        new DeskPlateNotice[]{new(PpNoticeKind.Info,CadTexts["PictureFrame.Photo.Rule"],"Design.PictureFrame.Photo.Rule")}.Concat(stalePanel)));
    var maskLines=new List<DeskPlateLine>();
    if(sizes is not null)
    {
        maskLines.Add(new(CadTexts["PictureFrame.Mask.Nominal"],
            CadTexts.Format("PictureFrame.Mask.NominalValue",PfgMm(sizes.Ml),PfgMm(sizes.Mr),PfgMm(sizes.Mb),PfgMm(sizes.Mt)),
            "Design.PictureFrame.Mask.Nominal"));
        if(source!.Cover is {} sweep)
        {
            maskLines.Add(new(CadTexts["PictureFrame.Mask.Shift"],
                CadTexts.Format("PictureFrame.Mask.ShiftValue",PfgMm4(sweep.MinT),PictureFrameArgumentText(sweep.AtT.Name),PfgMm3(sizes.Cx),PfgMm3(sizes.Cy)),
                "Design.PictureFrame.Mask.Shift"));
            // Rotation is listed only when PhiMax exceeds 1e-9. It is converted from radians to
            // degrees, so PI/36 shows as 5.
            if(sweep.PhiMax>1e-9)maskLines.Add(new(CadTexts["PictureFrame.Mask.Rotate"],
                CadTexts.Format("PictureFrame.Mask.RotateValue",PfgMm3(sweep.PhiMax*180/Math.PI),PfgMm4(sweep.MinR)),
                "Design.PictureFrame.Mask.Rotate"));
        }
        // The measured and sheet minimums are checked outside the Cover check, so they can appear
        // without the shift line.
        if(source.CoverPm is {} pmMin)maskLines.Add(new(CadTexts["PictureFrame.Mask.Measured"],PfgMm4(pmMin.Min),
            "Design.PictureFrame.Mask.Measured"));
        if(source.CoverSv is {} svMin)maskLines.Add(new(CadTexts["PictureFrame.Mask.Sheet"],PfgMm4(svMin.Min),
            "Design.PictureFrame.Mask.Sheet"));
    }
    vm.SetBlock("mask-readout",PfrReadout("mask-readout",maskLines,
        new DeskPlateNotice[]{new(PpNoticeKind.Info,CadTexts["PictureFrame.Mask.Rule"],"Design.PictureFrame.Mask.Rule")}.Concat(stalePanel),
        source is null?null:PictureFrameItemRows(source.Hold.Where(i=>i.K=="mask"),"Design.PictureFrame.Mask.Item")));
    var frameLines=new List<DeskPlateLine>();
    if(sizes is not null)
    {
        frameLines.Add(new(CadTexts["PictureFrame.Frame.Outer"],
            CadTexts.Format("PictureFrame.Frame.OuterValue",PfgMm3(sizes.Wo),PfgMm3(sizes.Ho),PfgMm(sizes.E)),
            "Design.PictureFrame.Frame.Outer"));
        // When R falls more than 1e-9 below RRaw, both values are shown. With R 3 and RRaw 5, the
        // radius line shows 3 along with 5.
        frameLines.Add(new(CadTexts["PictureFrame.Frame.Radius"],
            sizes.R<sizes.RRaw-1e-9?CadTexts.Format("PictureFrame.Frame.RadiusClamped",PfgMm3(sizes.R),PfgMm(sizes.RRaw))
                :PfgMm3(sizes.R),"Design.PictureFrame.Frame.Radius"));
        frameLines.Add(new(CadTexts["PictureFrame.Frame.Lip"],
            CadTexts.Format("PictureFrame.Frame.LipValue",PfgMm(sizes.Tf),PfgMm3(sizes.Win.R)),
            "Design.PictureFrame.Frame.Lip"));
        if(source!.Outline is {} material)frameLines.Add(new(CadTexts["PictureFrame.Frame.Material"],
            CadTexts.Format("PictureFrame.Frame.MaterialValue",PfgMm4(material.X),PfgMm4(material.Y)),
            "Design.PictureFrame.Frame.Material"));
        if(source.FastWall is {} fast)frameLines.Add(new(CadTexts["PictureFrame.Frame.FastWall"],
            CadTexts.Format("PictureFrame.Frame.FastWallValue",PfgMm4(fast.Inner),PfgMm4(fast.Act),PfgMm4(fast.HoldD)),
            "Design.PictureFrame.Frame.FastWall"));
        if(source.KeyWall is {} keyWall)frameLines.Add(new(CadTexts["PictureFrame.Frame.KeyWall"],
            PfgMm4(keyWall),"Design.PictureFrame.Frame.KeyWall"));
        // The same Status object is labelled as the "geom" layer here and as the "fit" layer in
        // the slot block.
        if(source.Status is {} geomStatus)frameLines.Add(new(PictureFrameLayerName(geomStatus,"geom"),
            PictureFrameStatusDetail(geomStatus,"geom"),"Design.PictureFrame.Frame.Status"));
    }
    vm.SetBlock("frame-readout",PfrReadout("frame-readout",frameLines,
        new DeskPlateNotice[]{new(PpNoticeKind.Info,CadTexts["PictureFrame.Frame.Rule"],"Design.PictureFrame.Frame.Rule")}.Concat(stalePanel)));
    var slotLines=new List<DeskPlateLine>();
    if(sizes is not null)
    {
        // This repeats the photo readout's slot line under a different element id.
        slotLines.Add(new(CadTexts["PictureFrame.Photo.Slot"],
            CadTexts.Format("PictureFrame.Photo.SlotValue",PfgMm3(sizes.Sw),PfgMm3(sizes.Sh),PfgMm3(sizes.Sd)),
            "Design.PictureFrame.Slot.Size"));
        // A positive Rc shows the relief or round form depending on Rel, and zero or negative
        // shows a square corner.
        slotLines.Add(new(CadTexts["PictureFrame.Slot.Corner"],
            sizes.Rc>0
                ?CadTexts.Format(sizes.Rel?"PictureFrame.Slot.CornerRelief":"PictureFrame.Slot.CornerRound",PfgMm(sizes.Rc),PfgMm(sizes.Rr))
                :CadTexts["PictureFrame.Slot.CornerSquare"],"Design.PictureFrame.Slot.Corner"));
        if(source!.Status is {} fitStatus)slotLines.Add(new(PictureFrameLayerName(fitStatus,"fit"),
            PictureFrameStatusDetail(fitStatus,"fit"),"Design.PictureFrame.Slot.Status"));
    }
    vm.SetBlock("slot-readout",PfrReadout("slot-readout",slotLines,
        new DeskPlateNotice[]{new(PpNoticeKind.Info,CadTexts["PictureFrame.Slot.Rule"],"Design.PictureFrame.Slot.Rule")}.Concat(stalePanel),
        source is null?null:PictureFrameItemRows(
            source.Fit.Where(i=>i.K is "pw" or "ph" or "stack" or "corner"),"Design.PictureFrame.Slot.Item")));
}
}
