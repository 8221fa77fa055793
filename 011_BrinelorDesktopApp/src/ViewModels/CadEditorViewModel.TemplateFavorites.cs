/*
 * Supports template editing in the CAD editor: pattern favorites, recent template fonts, finding a
 * font that covers the text, and localized texts for template dialogs and output blocks. The
 * favorites store is created on first access and subscribes to its own Changed event. That event
 * queues a refresh of the open pattern tool panels on the UI thread and passes the store on to
 * TemplateFavoritesChanged listeners. ApplyTemplateFontPreference loads favorites and the accent
 * colour from settings and starts loading recent fonts in the background. Each newly remembered
 * font goes back out through TemplateFontPreferenceChanged as a snapshot of the recent faces.
 */
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel:ObservableObject
{
 /// <summary>
 /// _boxPatternToolsPanel records which panel the box pattern tools were built for, so the refresh
 /// only touches them while that panel is still the current _boxPanel.
 /// </summary>
 private TemplateSettingsViewModel? _boxPanel, _boxPatternToolsPanel;
 private DoorSignPatternToolsViewModel? _boxPatternTools, _libraryPatternTools;
 private Brinelor.Desktop.App.Services.TemplateFavorites? _templateFavoritesStore;

 /// <summary>
 /// Gathers the displayed output item ids of each active soap dish, toothbrush rack or bag clip
 /// draft whose observed instance replaces members and owns at least one id in itemIds. The result
 /// is empty when no such edit is open.
 /// </summary>
 internal IReadOnlyList<Guid> TemplateDraftObjectIds(CadDocument document,IReadOnlyCollection<Guid> itemIds)
 {
  List<Guid> ids=[];
  void Collect(CadPartSetTemplateInstance? instance,Func<CadPartSetTemplateInstance,bool> replacesMembers,Func<CadPartSetTemplateInstance,IEnumerable<CadPartSetTemplateOutput>> displayed)
  {
   if(instance is not null&&replacesMembers(instance)&&instance.Outputs.Any(o=>itemIds.Contains(o.ItemId))) ids.AddRange(displayed(instance).Select(o=>o.ItemId));
  }
  if(_sdhEdit is not null) Collect(SoapDishObservedInstance(document),i=>SoapDishDraftReplacesMembers(i),i=>SoapDishDisplayedOutputs(i));
  if(_tbrEdit is not null) Collect(ToothbrushRackObservedInstance(document),i=>ToothbrushRackDraftReplacesMembers(i),i=>ToothbrushRackDisplayedOutputs(i));
  if(_bgcEdit is not null) Collect(BagClipObservedInstance(document),i=>BagClipDraftReplacesMembers(i),i=>BagClipDisplayedOutputs(i));
  return ids;
 }

	private static IReadOnlyList<string> DoorSignTemplateDefinitionImports=>DoorSignTemplateDefinition.ImportPatternIds;
	/// <summary>
	/// Returns null for unknown patterns, so no action is shown. The label reflects the favorite
	/// state at build time and stays current because each toggle raises Changed, which rebuilds
	/// these actions.
	/// </summary>
	private DeskPlateAction? FavoritePatternAction(string prefix,string face,string current)=>TemplateFavorites.IsKnownPattern(current)? new DeskPlateAction(CadTexts[TemplateFavorites.IsFavoritePattern(current)?"Template.Pattern.Unfavorite":"Template.Pattern.Favorite"], new RelayCommand(()=>TemplateFavorites.ToggleFavoritePattern(current)), $"{prefix}.FavoritePattern.{face}", "ghost", "")  :null;
	public event EventHandler<IReadOnlyList<DesktopTemplateFontPreference>>? TemplateFontPreferenceChanged;

 /// <summary>
 /// Throws on null settings. Recent fonts load without being awaited, and only when the list is
 /// non-empty.
 /// </summary>
 public void ApplyTemplateFontPreference(DesktopApplicationSettings settings) { ArgumentNullException.ThrowIfNull(settings); TemplateFavorites.Load(settings); TemplateAccent.Load(settings.TemplateAccentColorHex); IReadOnlyList<DesktopTemplateFontPreference> recent=settings.RecentTemplateFonts; if(recent is { Count: > 0 }) _=LoadRecentTemplateFontsAsync(recent); }

 public Brinelor.Desktop.App.Services.TemplateFavorites TemplateFavorites=>_templateFavoritesStore??=CreateTemplateFavorites();
 public event EventHandler<Brinelor.Desktop.App.Services.TemplateFavorites>? TemplateFavoritesChanged;

 Brinelor.Desktop.App.Services.TemplateFavorites CreateTemplateFavorites() { var favorites=new Brinelor.Desktop.App.Services.TemplateFavorites(_nameplateFonts); favorites.Changed+=OnTemplateFavoritesChanged; return favorites; }
 /// <summary>
 /// The panel refresh is posted to the UI thread rather than run inline, while external listeners
 /// are invoked at once on the raising thread.
 /// </summary>
 void OnTemplateFavoritesChanged(object? sender,EventArgs e) { Dispatcher.UIThread.Post(RefreshActivePatternTools); TemplateFavoritesChanged?.Invoke(this,TemplateFavorites); }
 /// <summary>
 /// Only the job id is stored; the object id in the selection is ignored.
 /// </summary>
 void RememberTemplatePattern(object? sender,(string ObjectId,string JobId) selection) => TemplateFavorites.RememberPattern(selection.JobId);
 /// <summary>
 /// The active host's pattern field defaults to "none" when nothing is selected, and its actions
 /// get a flag for whether the current pattern is a door sign import. The library, storage box
 /// (same panel only), desk tray and pen holder panels are refreshed after it.
 /// </summary>
 void RefreshActivePatternTools() { var host=ActivePatternHost; if(host is not null) { var values=host.Values(); var face=host.EditFace(values); if(host.Panel.Fields.TryGetValue(host.PatternField(face),out var field)) { var tools=PatternTools(host,face); var current=field.Parameter.SelectedOption??"none"; tools.Actions=PatternToolActions(host,face,current,DoorSignTemplateDefinitionImports.Contains(current)); RefreshPatternOptions(host,face); } } var library=_libraryPatternTools; if(library is not null)RefreshLibraryPatterns(library); if(_boxPanel is {} panel && _boxPatternTools is {} boxTools && ReferenceEquals(_boxPatternToolsPanel,panel)) { boxTools.Actions=StorageBoxPatternActions(panel); RefreshStorageBoxPatternOptions(panel); } RefreshDeskTrayFavoritePatterns(); RefreshPenHolderFavoritePatterns(); }


 /// <summary>
 /// The recent-font notification is posted to the UI thread only after the whole load has finished.
 /// </summary>
 async Task LoadRecentTemplateFontsAsync(IReadOnlyList<DesktopTemplateFontPreference> recent) { await _nameplateFonts.LoadRecentAsync(recent.Select(f=>(f.Family,f.Face,f.Weight,f.Width,f.Slant)).ToArray()); Dispatcher.UIThread.Post(TemplateFavorites.NotifyRecentFontsChanged); }

 /// <summary>
 /// Matches any language code that starts with "zh" in any case, such as "zh-CN" or "ZH-tw".
 /// </summary>
 static bool IsChineseInterface=>ControlLanguageSubscription.ResolveTexts().LanguageCode.StartsWith("zh",StringComparison.OrdinalIgnoreCase);

 /// <summary>
 /// In a Chinese interface a fixed Chinese phrase is appended to the sample and the preferred
 /// Chinese families are passed, so the chosen default can render both scripts.
 /// </summary>
 Task<DesktopTemplateFontFace> ChooseTemplateFontAsync(string sample,CancellationToken token) { var chinese=IsChineseInterface; return _nameplateFonts.ChooseTemplateDefaultAsync(chinese?sample+"圆形收纳盒标签":sample,chinese?DesktopTemplateFontService.PreferredChineseFamilies:null,token); }

 void RememberTemplateFont(DesktopTemplateFontFace face)
 {
  // Returns early when RememberRecent reports no change, so no notifications are raised.
  if(!_nameplateFonts.RememberRecent(face)) return;
  TemplateFavorites.NotifyRecentFontsChanged();
  TemplateFontPreferenceChanged?.Invoke(this,_nameplateFonts.RecentFaces.Select(f=>new DesktopTemplateFontPreference(f.Family,f.Face,f.Weight,f.Width,f.Slant)).ToArray());
 }

 async Task<DesktopTemplateFontFace?> FindCoveringFontAsync(string text,DesktopTemplateFontFace? current,CancellationToken token=default)
 {
  // Treats the text as Chinese if any rune falls in the CJK radical-to-unified-ideograph range,
  // the compatibility ideographs, or the supplementary ideograph planes. For example, "Box" gives
  // false, while any Han character gives true.
  var chinese=text.EnumerateRunes().Any(r=>r.Value is >= 0x2E80 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x3FFFF);
  var catalog=await _nameplateFonts.GetCatalogAsync(token);
  IReadOnlyList<string> preferred=chinese?DesktopTemplateFontService.PreferredChineseFamilies:Array.Empty<string>();
  // Recent faces come first. For Chinese text they are followed by catalog faces from the
  // preferred families, ordered by list position and then by closeness to the current weight (600
  // when there is no current face). With a current weight of 400, a 400 face sorts before a 700
  // one. The current face is excluded, and Distinct keeps the first occurrence.
  var candidates=_nameplateFonts.RecentFaces
   .Concat(catalog.Where(f=>preferred.Contains(f.Family)).OrderBy(f=>preferred.ToList().IndexOf(f.Family)).ThenBy(f=>Math.Abs(f.Weight-(current?.Weight??600))))
   .Where(f=>f!=current)
   .Distinct()
   .ToArray();
  // Each coverage check runs on the thread pool, and the first face that covers the text wins.
  foreach(var face in candidates)
   if(await Task.Run(()=>DesktopTemplateFontService.Covers(face,text),token)) return face;
  // The fallback is dropped when it equals the current face or when the choice throws
  // InvalidOperationException.
  try
  {
   var fallback=await _nameplateFonts.ChooseDefaultAsync(text,token,null);
   return fallback==current?null:fallback;
  }
  catch(InvalidOperationException) { return null; }
 }

 async Task RefreshFontPreviewAsync(TemplateSettingsFieldViewModel field,DesktopTemplateFontFace? face,string text)
 {
  // A null face clears only the geometry; the previous summary text remains.
  if(face is null) { field.FontPreviewGeometry=null; return; }
  field.CurrentFontSummary=face.DisplayName;
  TemplateTextOutline? outline=null;
  // Tries the user's text first and falls back to "Aa" if shaping throws. Blank text tries "Aa"
  // twice. If both attempts fail, the outline stays null and the preview is cleared.
  foreach(var sample in new[]{string.IsNullOrWhiteSpace(text)?"Aa":text,"Aa"})
  {
   try { outline=await _nameplateFonts.ShapeAsync(face,sample,CancellationToken.None); }
   catch(InvalidOperationException) { continue; }
   break;
  }
  // Shaping is asynchronous, so the user may have picked another font by now; a stale result is
  // discarded.
  if(field.SelectedFont!=face) return;
  field.FontPreviewGeometry=outline is null?null:NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion("font-preview",1,outline.Clusters.SelectMany(c=>c.Contours).ToArray(),""));
 }

 /// <summary>
 /// Lists the failure kinds that a different font could resolve, as opposed to errors that no font
 /// change would fix.
 /// </summary>
 static bool IsCoverableFontFailure(TemplateFontException error)=>error.Kind is TemplateFontFailure.MissingGlyph or TemplateFontFailure.TextUnsupported or TemplateFontFailure.NoVectorOutline;

 /// <summary>
 /// The answer is "continue" by default, or "discard-undo" / "discard-redo" from the danger button,
 /// depending on the direction.
 /// </summary>
 Task<string> AskTemplateHistoryDraftAsync(string titleKey,string name,int version,bool undo)=>DeskPlateDialog.AskAsync(CadTexts[titleKey],CadTexts.Format(undo?"Template.Host.HistoryBody.Undo":"Template.Host.HistoryBody.Redo",name,version),"continue",CadTexts["Template.Host.ContinueFix"],[(undo?"discard-undo":"discard-redo",CadTexts[undo?"Template.Host.HistoryDiscard.Undo":"Template.Host.HistoryDiscard.Redo"],"danger")],null,null,true,null);

 Task<string> AskLeaveTemplateAsync(string titleKey,string name,string pending,string kept,string target)=>DeskPlateDialog.AskAsync(CadTexts[titleKey],CadTexts.Format("Template.Host.LeaveBody",name,pending,kept,target),"continue",CadTexts["Template.Host.ContinueFix"],[("discard",CadTexts.Format("Template.Host.DiscardAnd",target),"danger")],null,null,true,null);

 string TemplateKeptText(string keptKey,CadPartSetTemplateInstance? committed)=>committed is null?CadTexts["Template.Host.Kept.FirstPreview"]:CadTexts.Format(keptKey,committed.ResultVersion);

 /// <summary>
 /// Output blocked with a pending pattern gives Both, and output possible with a pending pattern
 /// gives Pattern. Every case without a pending pattern gives Draft.
 /// </summary>
 string TemplatePendingText(TemplateEditSession<CadPartSetTemplateInstance> edit)=>CadTexts[(edit.CanOutput,HasPendingPatternDraft) switch
 {
  (false,true)=>"Template.Host.Pending.Both",
  (true,true)=>"Template.Host.Pending.Pattern",
  _=>"Template.Host.Pending.Draft"
 }];

 string TemplateGenerationText(string code,string message)=>code=="B-SECTION-OPEN"?CadTexts["Template.Host.SectionOpen"]:TemplateIssueText(TemplateSettings,code,message);

 /// <summary>
 /// Falls back to the shared resolver when there is no view model or when it returns null.
 /// </summary>
 static string TemplateIssueText(TemplateSettingsViewModel? vm,string code,string message)=>vm?.LocalizeIssue(code,message)??TemplateSharedText.Resolve(code,message,null);

 static string PartSetBlockText(string reason,string code="B-LOCKED-MEMBER")=>TemplateSharedText.Resolve(code,reason,null);

 /// <summary>
 /// Strips a trailing full-width period, ASCII periods and spaces, so "Too thin。 " becomes "Too
 /// thin".
 /// </summary>
 static string TemplateTrimSentence(string text)=>text.TrimEnd('。','.',' ');

 /// <summary>
 /// An unknown field shows its raw id. A known field shows its label, prefixed by its tab label
 /// when a tab contains it.
 /// </summary>
 string TemplateFieldPlace(TemplateSettingsViewModel? vm,string? field)
 {
  if(field is null) return CadTexts["Template.Host.SettingsPlace"];
  if(vm is null||!vm.Fields.TryGetValue(field,out var entry)) return CadTexts.Format("Template.Host.Place.Field",field);
  var tab=vm.Tabs.FirstOrDefault(t=>t.Groups.Any(g=>g.Fields.Any(f=>f.Parameter.Id==field)))?.Label;
  return tab is not null?CadTexts.Format("Template.Host.Place.TabField",tab,entry.Label):CadTexts.Format("Template.Host.Place.Field",entry.Label);
 }

 TemplateOutputBlock TemplateOutputBlockFor(Guid itemId,string itemName,string kind,int? keptVersion,string cause,string detail,bool placeFirst)
 {
  var place=CadTexts.Format("Template.Host.Place.Field",itemName);
  // Two key schemes are used: host-level keys for the first group of kinds and design-level keys
  // for the second. Any other kind throws ArgumentOutOfRangeException.
  var (headKey,tailKeptKey)=kind switch
  {
   "StorageLabel" or "StorageBox" or "DeskTray" or "PenHolder" or "LiddedBox" or "DeviceStand" or "CableOrganizer" or "CableWinder"
   or "HeadphoneStand" or "SoapDish" or "SpongeRack" or "ToothbrushRack" or "BagClip" or "LightHook" or "KnobPull" or "TubeCap"
   or "ShimWedge" or "PlantLabel" or "Planter" or "PlantClip" or "FlowerFrog" or "PictureFrame" or "HolidayPendant" or "PatternCoaster"
   or "PhotoPlaque" => ($"Template.Host.OutputBlock.Head.{kind}",$"Template.Host.OutputBlock.TailKept.{kind}"),
   "CookieCutter" or "HandStamp" or "Stencil" or "EmbossTool" or "NapkinRing" or "Bookmark" or "BearingHousing"
    => ($"Design.{kind}.OutputBlock.Head",$"Design.{kind}.OutputBlock.TailKept"),
   _ => throw new ArgumentOutOfRangeException(nameof(kind),kind,null)
  };
  // Four kinds format through their own text helpers; all others use CadTexts.
  string KindFormat(string key,object arg)=>kind switch
  {
   "EmbossTool"=>EmtF(key,arg),
   "NapkinRing"=>NkrF(key,arg),
   "Bookmark"=>BmkF(key,arg),
   "BearingHousing"=>BrhF(key,arg),
   _=>CadTexts.Format(key,arg)
  };
  // With no kept version the tail argument is empty. A kept version of 3 formats the kind's
  // kept-tail text with 3.
  var tail=CadTexts.Format("Template.Host.OutputBlock.Tail",keptVersion is int kept?KindFormat(tailKeptKey,kept):"");
  // The summary pairs the place with the cause minus its trailing period. The body is head, detail
  // and tail joined in that order.
  return new TemplateOutputBlock(itemId,CadTexts.Format(placeFirst?"Template.Host.OutputBlock.SummaryPlace":"Template.Host.OutputBlock.Summary",place,TemplateTrimSentence(cause)),KindFormat(headKey,place)+detail+tail);
 }
}
