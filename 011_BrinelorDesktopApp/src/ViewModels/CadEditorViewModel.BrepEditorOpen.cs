/*
 * Keeps the transient bookmark observation state in sync with the document, and runs the lifecycle
 * of the Brep editor's JSON draft. The bookmark methods reset, refresh or sync the observed
 * instance's overlay, bar and viewport dimensions, and build the chips and lines for its plate
 * card. The Brep methods probe the kernel asynchronously on open, load a stored source or a new
 * box into `_brepInput`, and cancel outstanding work while incrementing `_brepInputGeneration`
 * whenever the draft is replaced. `_brepObjectId`, `_brepLoadedFingerprint` and
 * `_brepLoadedSource` record which stored source the draft came from. `CanApplyBrep` and
 * `SynchronizeBrepEditor` use them to detect when the document has moved on.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
private void ResetBookmarkView()
{
// Restores the default observation: whole view, progress 0, layout view "lay", last field group
// "tool", no block source or notice, and no overlay or bar.
_bmkViewMode="whole"; _bmkProgress=0; _bmkSection=""; _bmkLayoutView="lay"; _bmkLastFieldGroup="tool"; _bmkBlockSource=null; _bmkBlockNotice=null; _bmkArtBlockKey=default; BookmarkView.ClearOverlay();
BookmarkView.ClearBar();
}
private void NormalizeBookmarkView()
{
RefreshBookmarkObservation();
SchedulePreviewRefresh(true);
}
private void RefreshBookmarkObservation()
{
var instance=BookmarkObservedInstance(_session.Document); var current=BookmarkDisplayedModel(instance);
// With no edit session, an instance whose displayed model is not yet available is warmed first;
// the bar and overlay are still refreshed with a null current model.
if(_bmkEdit==null&&instance!=null&&current==null)WarmBookmark(instance);
RefreshBookmarkViewBar(instance,current);
RefreshBookmarkViewOverlay(instance,current);
}
// Bookmark is transient: changing documents must not leave its preview or
// pseudo-selection visible anywhere.
private void SyncBookmarkObservation()
{
// An active bookmark edit owns the view, so document changes leave its state untouched.
if(_bmkEdit!=null)return;
if(BookmarkObservedInstance(_session.Document)!=null)RefreshBookmarkObservation();
else if(_bmkViewMode!="whole"||_bmkProgress!=0||BookmarkView.IsOverlay||BookmarkView.IsBar){ResetBookmarkView();SchedulePreviewRefresh(true);RefreshViewportDimensions();}
}
private void BookmarkShowChanged()
{
// Show-key values are copied from the panel into the prior input only when both exist; keys absent
// from the panel values keep their prior entries.
var prior=_bmkPriorInput; if(prior!=null&&_bmkPanel!=null){ var values=BookmarkValues(); foreach(string key in BookmarkTemplateDefinition.ShowKeys) if(values.TryGetValue(key,out var v))prior[key]=v; }
RefreshBookmarkObservation(); RefreshViewportDimensions(); SchedulePreviewRefresh(true); RefreshBookmarkPanel();
}
private void RefreshBookmarkViewBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string,TemplateParameterValue> values,
    BookmarkEvaluation? current, bool pending, BookmarkEvaluation? source, CadPartSetTemplateInstance? shown)
{
    _bmkBlockSource=source;
    _bmkBlockNotice=BookmarkSourceNotice(current,pending,source,shown,"view");
    RefreshBookmarkLiveBlocksOf(vm,source);
}
private IReadOnlyList<DeskPlateChip> BookmarkObservationChips(CadPartSetTemplateInstance instance)
{ bool editing=_bmkEdit==null;
var chips=BookmarkModeChips("Design.Bookmark.Card.View.",editing);
// Path stops appear only in "path" mode with saved relations; each chip sets progress to its
// percent and is marked active when it equals `_bmkProgress`.
if(editing&&_bmkViewMode=="path"&&BookmarkSavedModel(instance)?.Relations is{} rules)
chips.AddRange(BookmarkPathStops(rules).Select(a=>new DeskPlateChip(BookmarkPhaseName(a.Key),a.Percent+"%","Design.Bookmark.Card.Step."+a.Key,new RelayCommand(()=>SetBookmarkProgress(a.Percent)),_bmkProgress==a.Percent)));
// The show chip exists only when the "pg" reference is on; its command toggles to the opposite
// state, and it is null (inert) unless `editing` holds and the formal document can be modified.
if(BookmarkParameterResolver.RefOn(instance.Parameters,"pg")){ bool show=BookmarkParameterResolver.RefShown(instance.Parameters,"pg");
    chips.Add(new DeskPlateChip(BmkT(show?"Design.Bookmark.View.ShowOn":"Design.Bookmark.View.ShowOff"),"","Design.Bookmark.Card.Show",editing&&CanModifyFormalDocument?new AsyncRelayCommand(()=>SetBookmarkShowAsync(instance.InstanceId,!show)):null,show)); }
return chips;
}
private IEnumerable<DeskPlateLine> BookmarkItemObservationLines(CadPartSetTemplateInstance instance)
{
if(_bmkEdit!=null)yield break;
yield return new DeskPlateLine(BmkT("Design.Bookmark.View.Current"),BookmarkViewName(_bmkViewMode),"Design.Bookmark.Card.View.Current");
var saved=BookmarkSavedModel(instance);
// The progress and procedure lines need a saved model that is drawable and has relations;
// otherwise only the current-view line is produced.
if(saved==null||!saved.Drawable||saved.Relations==null)yield break;
// Progress is kept as a whole percent and passed as a fraction, e.g. 40 becomes 0.4.
yield return new DeskPlateLine(BmkF("Design.Bookmark.Card.Now",_bmkProgress),BookmarkArgumentText(saved.PathAtText(_bmkProgress/100d)),"Design.Bookmark.Card.Now");
yield return new DeskPlateLine(BmkT("Design.Bookmark.Proc.Summary"),BookmarkArgumentText(saved.ProcText()),"Design.Bookmark.Card.Proc");
}
private ModelWorkspaceSnapshot? ApplyBookmarkObservation(CadDocument document,ModelWorkspaceSnapshot? snapshot) => ProjectBookmarkObservation(document,snapshot);
private static ViewportDimensionGroupOption[] BookmarkDimensionGroups=>BookmarkGroupsOfLanguage;
private Guid? BookmarkDimensionTarget()=>BookmarkDimensionTargetOf();
private string? BookmarkDimensionBanner()=>BookmarkDimensionBannerOf();
private ViewportDimensionSet BuildBookmarkDimensionSet(CadDocument document,Guid target,string group,bool assembly)
=>BuildBookmarkDimensions(document,target,group,assembly,_bmkViewMode,_bmkProgress,BookmarkCurrentDevice(),BookmarkDraftModel,WarmBookmark,BookmarkShownValues);
/// <summary>
/// Same builder as the dimension set, but always with the "tool" group and `measures:false`.
/// </summary>
private ViewportDimensionSet BuildBookmarkReferenceSet(CadDocument document,Guid target,bool assembly)
=>BuildBookmarkDimensions(document,target,"tool",assembly,_bmkViewMode,_bmkProgress,BookmarkCurrentDevice(),BookmarkDraftModel,WarmBookmark,BookmarkShownValues,measures:false);
/// <summary>
/// True only after this session's probe succeeded and the evaluator still reports itself available.
/// </summary>
public bool BrepKernelAvailable=>_brepRuntimeVerified&&_brepEvaluator.IsAvailable;
/// <summary>
/// A new draft (`_brepObjectId` null) passes the final clause; a loaded draft also needs the stored
/// source's fingerprint to equal the one recorded at load time.
/// </summary>
private bool CanApplyBrep=>IsBrepEditorOpen&&!BrepBusy&&!HasBrepRebinding&&!HasBrepLocalTrimPreview&&!HasPendingBrepSketch&&!HasPendingBrepParameters&&!_brepHasDraftText&&BrepKernelAvailable&&_brepInput!=null
    &&(_brepObjectId==null||CurrentBrepSource?.SourceFingerprint==_brepLoadedFingerprint);
public void SetBrepDraftText(bool pending) { _brepHasDraftText=pending; ApplyBrepCommand.NotifyCanExecuteChanged(); ApplyBrepToolCommand.NotifyCanExecuteChanged(); NotifyBrepEdges(); NotifyBrepLocalTrim(); AddBrepSketchConstraintCommand.NotifyCanExecuteChanged(); RemoveBrepSketchConstraintCommand.NotifyCanExecuteChanged(); }
[RelayCommand]
private async Task OpenBrepEditorAsync()
{
    IsBrepEditorOpen=true;
    _brepRuntimeProbe?.Cancel();
    // Each open cancels any earlier probe and installs its own token source; clearing
    // `_brepRuntimeVerified` keeps `BrepKernelAvailable` false until this probe completes.
    using var probe=new CancellationTokenSource(); _brepRuntimeProbe=probe; _brepRuntimeVerified=false;
    LoadBrepSelection(); BrepStatus=CadTexts["Brep.CheckingKernel"];
    try
    {
        await _brepEvaluator.CheckAvailabilityAsync(probe.Token);
        // Opening a second draft invalidates an older probe before its result
        // can report the wrong kernel for the current model.
        if(!IsBrepEditorOpen||probe.IsCancellationRequested||!ReferenceEquals(_brepRuntimeProbe,probe))return;
        _brepRuntimeVerified=true;
        // Status precedence: no draft gives Unsupported, then a stored load error, then NewReady
        // for an unbound draft or Ready for a loaded one.
        BrepStatus=_brepInput==null?CadTexts["Brep.Unsupported"]:CurrentBrepSource?.Error is {} loadFailure?FormatBrepFailure(loadFailure):CadTexts[_brepObjectId==null?"Brep.NewReady":"Brep.Ready"];
        SynchronizeBrepEditor();
    }
    catch(OperationCanceledException)when(probe.IsCancellationRequested){}
    catch(Exception ex)when(ex is IOException or InvalidDataException or NotSupportedException or JsonException or UnauthorizedAccessException or KeyNotFoundException or InvalidOperationException or FormatException)
    { if(IsBrepEditorOpen&&ReferenceEquals(_brepRuntimeProbe,probe))BrepStatus=CadTexts["Brep.KernelUnavailable"]; }
    finally
    {
        // The field is cleared only if no newer open replaced it; the token source itself is
        // disposed by `using` when the method ends.
        if(ReferenceEquals(_brepRuntimeProbe,probe))_brepRuntimeProbe=null;
        OnPropertyChanged(nameof(BrepKernelAvailable));ApplyBrepCommand.NotifyCanExecuteChanged();ApplyBrepToolCommand.NotifyCanExecuteChanged();NotifyBrepEdges();
    }
}
[RelayCommand]
private void CloseBrepEditor()
{
    // Pending work must not be lost merely by leaving the Brep tab.
    if(HasPendingBrepParameters)
    {
        // Pending parameters keep the editor open without changing the status text, unlike the
        // sketch case below.
        return;
    }
    if(HasPendingBrepSketch)
    {
        BrepStatus=CadTexts["Brep.Sketch.Pending"];
        return;
    }
    _brepRuntimeProbe?.Cancel();
    _brepCancellation?.Cancel();
    // Both the probe and any build are cancelled, and the generation is bumped as every draft
    // replacement here does, before the editor is marked closed.
    _brepInputGeneration++; IsBrepEditorOpen=false; ClearBrepEdges();
    ApplyBrepCommand.NotifyCanExecuteChanged();ApplyBrepToolCommand.NotifyCanExecuteChanged();
}
[RelayCommand]
private void CancelBrepBuild() { _brepCancellation?.Cancel(); }
[RelayCommand(CanExecute=nameof(CanCreateBrepPrimitive))]
private void NewBrepBox()
{
    // Replacing the draft is refused while parameter or sketch edits are pending.
    if(HasPendingBrepParameters||HasPendingBrepSketch)return;
    _brepCancellation?.Cancel();
    _brepInputGeneration++;
    _brepObjectId=null;
    _brepLoadedFingerprint=null;
    _brepLoadedSource=null;
    ClearBrepEdges();
    // The box gets two fresh Guids and no object id, so it is treated as a new, unbound draft.
    _brepInput=JsonNode.Parse(DesktopCadBrepConstruction.Create(Guid.NewGuid(),Guid.NewGuid(),DesktopCadBrepPrimitiveKind.Box))!.AsObject();
    PopulateBrepNodes();
    BrepStatus=CadTexts[BrepKernelAvailable?"Brep.NewReady":"Brep.NoKernel"];
}
[RelayCommand]
private void LoadBrepSelection()
{
    if(HasPendingBrepParameters)return;
    if(HasPendingBrepSketch)
    {
        BrepStatus=CadTexts["Brep.Sketch.Pending"];
        return;
    }
    _brepCancellation?.Cancel();
    _brepInputGeneration++;
    ClearBrepEdges();
    // `Take(2)` is enough to tell exactly one selected source from several; none, several, or a
    // document without Brep data all fall back to a new box.
    var selected=_session.Document.Brep?.Sources.Where(x=>_session.Document.SelectedObjectIds.Contains(x.ObjectId)).Take(2).ToArray();
    if(selected is not { Length:1 })
    {
        NewBrepBox();
        return;
    }
    var source=selected[0];
    LoadBrepSource(source);
}
private void LoadBrepSource(CadBrepObjectSource source)
{
    // The source identity is recorded before parsing, so it is kept even when the content turns
    // out to be unsupported.
    _brepObjectId=source.ObjectId;
    _brepLoadedFingerprint=source.SourceFingerprint;
    _brepLoadedSource=source.SourceJson;
    try
    {
        // Review or repair valid stored intent even when the engine cannot
        // execute it.  A missing kernel must not erase a legitimate saved edit.
        source.ReadProgram();
        _brepInput=JsonNode.Parse(source.SourceJson)!.AsObject();
        PopulateBrepNodes();
        // A missing kernel takes precedence over any stored error in the status shown.
        BrepStatus=!BrepKernelAvailable?CadTexts["Brep.NoKernel"]:source.Error is {} failure?FormatBrepFailure(failure):CadTexts["Brep.Ready"];
    }
    catch(Exception ex)when(ex is NotSupportedException or JsonException or InvalidDataException)
    { _brepInput=null;BrepNodes.Clear();BrepFields.Clear();BrepStatus=CadTexts["Brep.Unsupported"]; }
    ApplyBrepCommand.NotifyCanExecuteChanged();ApplyBrepToolCommand.NotifyCanExecuteChanged();
}
private void SynchronizeBrepEditor()
{
    // Trim previews and rebindings whose scope is no longer current are cancelled and cleared
    // before any other check.
    if(HasBrepLocalTrimPreview&&!LocalTrimScopeCurrent){_brepCancellation?.Cancel();ClearBrepLocalTrim();}
    if(HasBrepRebinding&&!RebindingScopeCurrent){_brepCancellation?.Cancel();ClearBrepEdges();}
    // The remaining steps apply only to an open, idle editor bound to a stored object.
    if(!(IsBrepEditorOpen&&!BrepBusy&&_brepObjectId!=null))return;
    var current=CurrentBrepSource;
    if(current?.SourceFingerprint!=_brepLoadedFingerprint)
    {
        ClearBrepEdges();
        // External rebinding changes the official source fingerprint. If the
        // draft still contains that exact predecessor and there is no local
        // work, adopt the successor rather than leaving the editor mechanically
        // stranded behind a new binding identity.
        if(current!=null&&!_brepHasDraftText&&!HasPendingBrepSketch&&!HasPendingBrepParameters&&_brepLoadedSource!=null
           &&JsonNode.DeepEquals(_brepInput,JsonNode.Parse(_brepLoadedSource)))
        {
            _brepInputGeneration++;
            LoadBrepSource(current);
        }
        else BrepStatus=CadTexts["Brep.ReloadRequired"];
    }
    ApplyBrepCommand.NotifyCanExecuteChanged();ApplyBrepToolCommand.NotifyCanExecuteChanged();NotifyBrepEdges();
}
private void PopulateBrepNodes()
{
    // Current selections are captured before the node list is rebuilt so they can be restored
    // afterwards.
    string? selectedId=SelectedBrepNode?.Value;
    DesktopCadBrepControlPoint? selectedPoint=SelectedBrepControlPoint?.Value;
    DesktopCadBrepPatchPoint? selectedPatchPoint=SelectedBrepPatchPoint?.Value;
    Guid? selectedPatternMember=SelectedBrepPatternMember?.Value;
    BrepNodes.Clear();
    foreach(var node in _brepInput!["nodes"]!.AsArray())
        BrepNodes.Add(new NativeChoice<string>(node!["id"]!.GetValue<string>(),node["id"]!.GetValue<string>()+" · "+node["kind"]!.GetValue<string>()));
    // Preference order is `_brepPreferredNode`, then the previous selection, then the last node;
    // an empty list yields null.
    SelectedBrepNode=BrepNodes.FirstOrDefault(x=>x.Value==_brepPreferredNode)??BrepNodes.FirstOrDefault(x=>x.Value==selectedId)??BrepNodes.LastOrDefault();
    PopulateBrepFields();ApplyBrepCommand.NotifyCanExecuteChanged();ApplyBrepToolCommand.NotifyCanExecuteChanged();
    // Sub-selections are restored only when the same node is reselected, matching control points
    // by node, U and V; otherwise the selection left by `PopulateBrepFields` stays.
    if(selectedPoint!=null&&selectedId==SelectedBrepNode?.Value)SelectedBrepControlPoint=BrepControlPoints.FirstOrDefault(x=>x.Value.Node==selectedPoint.Node&&x.Value.U==selectedPoint.U&&x.Value.V==selectedPoint.V)??SelectedBrepControlPoint;
    if(selectedPatchPoint!=null&&selectedId==SelectedBrepNode?.Value)SelectedBrepPatchPoint=BrepPatchPoints.FirstOrDefault(x=>DesktopCadBrepBoundaryPatch.SameAddress(x.Value,selectedPatchPoint))??SelectedBrepPatchPoint;
    if(selectedPatternMember!=null&&selectedId==SelectedBrepNode?.Value)SelectedBrepPatternMember=BrepPatternMembers.FirstOrDefault(x=>x.Value==selectedPatternMember)??SelectedBrepPatternMember;
}
private void UpdateBrepElapsed(bool busy)
{
    _brepElapsedTimer?.Dispose();_brepElapsedTimer=null;
    // The existing timer is always disposed; the status is cleared only if it still shows the
    // working or elapsed text, so messages set meanwhile survive.
    if(!busy&&(BrepStatus==CadTexts["Brep.Working"]||_brepElapsedStatus!=null&&BrepStatus==_brepElapsedStatus))BrepStatus="";
    _brepElapsedStatus=null;
    if(!busy)return;
    _brepBusyStarted=Stopwatch.GetTimestamp();
    // Ticks arrive on a timer thread every second and are posted to the UI thread.
    _brepElapsedTimer=new Timer(_=>Dispatcher.UIThread.Post(TickBrepElapsed),null,TimeSpan.FromSeconds(1),TimeSpan.FromSeconds(1));
}
private void TickBrepElapsed()
{
    if(!BrepBusy)return;
    var seconds=(int)Stopwatch.GetElapsedTime(_brepBusyStarted).TotalSeconds;
    // For example, at 2 seconds nothing changes and at 3 the status becomes the elapsed text with
    // 3; once another message replaces it, ticks stop overwriting.
    if(seconds<3||BrepStatus!=CadTexts["Brep.Working"]&&BrepStatus!=_brepElapsedStatus)return;
    BrepStatus=_brepElapsedStatus=CadTexts.Format("Brep.WorkingElapsed",seconds);
}
/// <summary>
/// These flags test the kind of the selected node in the draft and are false when there is no draft
/// or no matching node.
/// </summary>
public bool HasBrepSurfaceExtension=>_brepInput?["nodes"]?.AsArray().Any(n=>n?["id"]?.GetValue<string>()==SelectedBrepNode?.Value&&n?["kind"]?.GetValue<string>()=="extendFace")==true;
public bool HasBrepClosedBoundary=>_brepInput?["nodes"]?.AsArray().Any(n=>n?["id"]?.GetValue<string>()==SelectedBrepNode?.Value&&n?["kind"]?.GetValue<string>()=="fillBoundary")==true;
/// <summary>
/// A fillBoundary node with version 2 selects the quadratic help text; any other fill uses the
/// closed-fill help.
/// </summary>
public string BrepClosedBoundaryHelp=>CadTexts[_brepInput?["nodes"]?.AsArray().Any(n=>n?["id"]?.GetValue<string>()==SelectedBrepNode?.Value&&n?["kind"]?.GetValue<string>()=="fillBoundary"&&n?["version"]?.GetValue<int>()==2)==true?"Brep.QuadraticFill.Help":"Brep.ClosedFill.Help"];
public bool HasBrepSurfaceIntersection=>_brepInput?["nodes"]?.AsArray().Any(n=>n?["id"]?.GetValue<string>()==SelectedBrepNode?.Value&&n?["kind"]?.GetValue<string>() is "intersectFaces" or "splitFace")==true;
public bool HasBrepTrimLoops=>_brepInput?["nodes"]?.AsArray().Any(n=>n?["id"]?.GetValue<string>()==SelectedBrepNode?.Value&&n?["kind"]?.GetValue<string>()=="trimFace")==true;
}
