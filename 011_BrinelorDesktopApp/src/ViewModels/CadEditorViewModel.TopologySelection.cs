/*
 * Shapes the CAD editor's viewport and tree state for two tasks: showing a toothbrush-rack
 * template draft over the workspace snapshot, and letting shell, fillet and chamfer commands bind
 * picked topology elements. The rack path maps template outputs to document objects by role, then
 * either swaps in draft members or replaces meshes in place. It then applies pose transforms and
 * finally dims the affected members when translucency is on or the draft is blocked. Section
 * meshes come from a per-role cache keyed by mesh fingerprint and cut position. Topology selection
 * changes flow through OnTopologySelectionChanged, which stores per-feature bindings, refreshes
 * dependent properties and schedules a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels
{
public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
/// <summary>
/// Returns the snapshot unchanged unless a rack edit is open and the observed instance uses the
/// rack template.
/// </summary>
private Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot ApplyToothbrushRackObservation(TorviNia.Core.Models.CadDocument document,Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot snapshot){
var edit=_tbrEdit;if(edit==null)return snapshot;
var instance=ToothbrushRackObservedInstance(document);if(instance==null||instance.TemplateId!="kitchen-bath.toothbrush-rack")return snapshot;
// Maps each output role to the ids of document objects carrying that output's item id;
// ToDictionary throws if two outputs share a role.
var roles=instance.Outputs.ToDictionary(o=>o.Role,o=>document.Objects.Where(x=>x.ItemId==o.ItemId).Select(x=>x.Id).ToHashSet(),StringComparer.Ordinal);
var diagnostic=_tbrDiagnostic;
Dictionary<Guid,System.Numerics.Matrix4x4> transforms;
if(ToothbrushRackDraftReplacesMembers(instance)){
var outputs=ToothbrushRackDisplayedOutputs(instance).Select(o=>(o.ItemId,o.Name,Mesh:_tbrViewMode=="section"?ToothbrushRackSectionMesh(instance,o,diagnostic)??o.Mesh:o.Mesh)).ToArray();
var editRoot=roles[TemplateDraftPoseOutput(document,instance).Role].FirstOrDefault();
snapshot=ShowTemplateDraftMembers(snapshot,roles.Values.SelectMany(x=>x).ToHashSet(),editRoot,outputs,instance.Origin);
// Draft members replace the originals, so roles are re-keyed to the draft item ids, letting the
// dimming step below match the new members.
roles=outputs.ToDictionary(x=>x.ItemId.ToString("N"),x=>new HashSet<Guid>{x.ItemId},StringComparer.Ordinal);
}else{
foreach(var output in instance.Outputs){
// Outputs with no matching document objects are skipped, as there is nothing to replace.
var itemIds=roles[output.Role];if(itemIds.Count==0)continue;
// In section mode the cut mesh is used; otherwise the solved draft mesh for the role, if any; a
// null result leaves the existing mesh.
var mesh=_tbrViewMode=="section"
?ToothbrushRackSectionMesh(instance,output,diagnostic)
:diagnostic is({ } model,{ } meshes,_)&&meshes.TryGetValue(output.Role,out var solvedMesh)?solvedMesh
:null;
if(mesh!=null)snapshot=ReplaceCableOrganizerMesh(snapshot,itemIds,output.Mesh,mesh,instance.Origin);
}
}
transforms=ToothbrushRackObservationTransforms(document);
// Transformed output is marked as a final view, not an interaction preview.
if(transforms.Count>0)snapshot=Brinelor.Desktop.Workspace.WorkspaceInteractionSnapshotTransformer.Apply(snapshot,transforms)with{IsInteractionPreview=false};
// Blocked means no solved diagnostic exists and the current result is unusable because of draft
// errors or a stale state.
var blocked=diagnostic==null&&!edit.CanUseCurrentResult&&(edit.DraftErrors.Count>0||edit.State==TorviNia.Core.Templates.TemplateEditState.Stale);
if(!_tbrTranslucent&&!blocked)return snapshot;
// Preview triangles refer to objects by position, so the matching object ids are turned into
// snapshot indices.
var all=roles.Values.SelectMany(x=>x).ToHashSet();var indices=snapshot.Objects.Select((x,i)=>(x.Id,i)).Where(p=>all.Contains(p.Id)).Select(p=>p.i).ToHashSet();
// Matching meshes and triangles get 0.4 opacity, keeping their own color and only filling a grey
// one where none is set.
return snapshot with{RenderMeshes=[.. snapshot.RenderMeshes.Select(m=>all.Contains(m.ObjectId)?m with{Opacity=.4,BaseColorHex=m.BaseColorHex??"#9AA6B4"}:m)],PreviewTriangles=[.. snapshot.PreviewTriangles.Select(t=>indices.Contains(t.ObjectIndex)?t with{Opacity=.4,BaseColorHex=t.BaseColorHex??"#9AA6B4"}:t)]};
}
/// <summary>
/// Returns null when no model is available yet or the cut fails, so callers fall back to the
/// unsectioned mesh.
/// </summary>
private TorviNia.Core.Models.CadMeshData? ToothbrushRackSectionMesh(TorviNia.Core.Templates.CadPartSetTemplateInstance instance,TorviNia.Core.Templates.CadPartSetTemplateOutput output,(TorviNia.Core.Templates.ToothbrushRackModel Model,IReadOnlyDictionary<string,TorviNia.Core.Models.CadMeshData> Meshes,IReadOnlyDictionary<string,TorviNia.Core.Models.CadRigidPose>)? diagnostic){
(TorviNia.Core.Templates.ToothbrushRackModel Model,TorviNia.Core.Models.CadMeshData Mesh,string Fingerprint)source;
// A solved draft mesh wins; its fingerprint is its hash prefixed with "draft:" so it never
// collides with a stored output fingerprint.
if(diagnostic is{} value&&value.Meshes.TryGetValue(output.Role,out var draftMesh))
source=(value.Model,draftMesh,"draft:"+TorviNia.Core.Templates.CadTemplateInstance.Hash(draftMesh));
else if(TorviNia.Core.Templates.ToothbrushRackParameterResolver.TryCached(instance.Parameters) is not{} model)
{WarmToothbrushRack(instance.Parameters);return null;}
else source=(model,output.Mesh,output.MeshFingerprint);
// The key joins fingerprint, cut position in round-trip invariant form and the keep-low flag, so
// any change among them forces a rebuild.
var key=source.Fingerprint+'|'+TorviNia.Geometry.Templates.ToothbrushRack.ToothbrushRackGenerator.SectionX(source.Model,_tbrPosition).ToString("R",System.Globalization.CultureInfo.InvariantCulture)+'|'+TorviNia.Geometry.Templates.ToothbrushRack.ToothbrushRackGenerator.SectionKeepsLow(source.Model);
if(_tbrSectionCache.TryGetValue(output.Role,out var cached)&&cached.Item1==key)return cached.Item2;
try{var mesh=_tbrGenerator.BuildSection(source.Model,output.Role,_tbrPosition,source.Mesh);_tbrSectionCache[output.Role]=(key,mesh);return mesh;}
catch(Exception ex)when(ex is InvalidOperationException or System.IO.InvalidDataException){_tbrSectionCache.Remove(output.Role);return null;}
}
/// <summary>
/// Only shell, fillet and chamfer use topology selection, taken from the open advanced command or
/// the feature being edited.
/// </summary>
public bool HasTopologySelection=>(IsAdvancedCommandOpen?SelectedAdvancedCommand?.Value:IsFeatureEditorOpen?FeatureTopologyDefinition?.Kind:null) is TorviNia.Core.Operations.CadAdvancedGeometryKind.Shell or TorviNia.Core.Operations.CadAdvancedGeometryKind.Fillet or TorviNia.Core.Operations.CadAdvancedGeometryKind.Chamfer;
public bool CanEditTopologySelection=>HasTopologySelection&&!IsBusy;
/// <summary>
/// Picking is off during a manual command unless the topology source preview is showing.
/// </summary>
public bool IsTopologyPicking=>HasAssemblyFacePicking||(CanEditTopologySelection&&_usesTopologySelection&&(!IsManualCommandActive||IsTopologySourcePreview));
/// <summary>
/// Uses the first available snapshot, from local trim preview down to the plain preview.
/// </summary>
public Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot TopologyViewportSnapshot=>BrepLocalTrimViewport??BrepRebindingViewport??BrepToolPreviewViewport??_topologySourcePreview??PreviewSnapshot;
public IReadOnlyList<Brinelor.Desktop.App.Controls.CadTopologySelectionVisual> TopologyVisuals=>HasAssemblyFacePicking?_assemblyFaceVisuals:HasTopologySelection?[.. TopologySelections.Select(item=>new Brinelor.Desktop.App.Controls.CadTopologySelectionVisual(item.Candidate.Binding,item.WorldBoundary,item.IsSelected))]:Array.Empty<Brinelor.Desktop.App.Controls.CadTopologySelectionVisual>();
/// <summary>
/// Storing null for the feature marks it as using rules instead of explicit bindings.
/// </summary>
[CommunityToolkit.Mvvm.Input.RelayCommand]private void UseTopologyRules(){if(!CanEditTopologySelection)return;if(IsFeatureEditorOpen&&SelectedFeature is{} feature)_featureTopologyBindings[feature.Node.Id]=null;ResetTopologySelection();OnTopologySelectionChanged();}
private void ResetTopologySelection(){_usesTopologySelection=false;_topologySourceId=null;TopologySelections.Clear();HideTopologySourcePreview();NotifyTopologyState();}
private void OnTopologySelectionChanged(){
// While bindings are being loaded, writes are suppressed so loading does not overwrite the stored
// selection.
if(IsFeatureEditorOpen&&_usesTopologySelection&&!_loadingFeatureTopology&&SelectedFeature is{} feature)
_featureTopologyBindings[feature.Node.Id]=TopologySelections.Where(item=>item.IsSelected).Select(item=>item.Candidate.Binding).ToArray();
RefreshAdvancedFieldVisibility();InvalidateManualCommandInput();NotifyTopologyState();
if(IsFeatureEditorOpen&&!_loadingFeatureTopology&&!IsBusy)ScheduleFeatureRebuild();
if(!IsBusy)SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Advanced.Topology.Hint",[]),false);
}
private string TopologyLabel(TorviNia.Core.Operations.CadTopologyElementKind kind,int index)=>CadTexts["Advanced.Topology."+kind]+" "+index;
private void RefreshTopologyLanguage(){foreach(var item in TopologySelections)item.RefreshLabel(TopologyLabel(item.Candidate.Binding.Kind,item.Index));}
private void NotifyTopologyState(){OnPropertyChanged(nameof(HasTopologySelection));OnPropertyChanged(nameof(CanEditTopologySelection));OnPropertyChanged(nameof(IsTopologyPicking));OnPropertyChanged(nameof(TopologyVisuals));}
/// <summary>
/// In assembly face mode the binding becomes an anchor instead of a toggle; unknown bindings are
/// ignored.
/// </summary>
public void ToggleTopologySelection(TorviNia.Core.Operations.CadTopologySelectionBinding binding){if(HasAssemblyFacePicking){AddAssemblyFaceAnchor(binding);return;}if(!IsTopologyPicking)return;
var item=TopologySelections.SingleOrDefault(item=>item.Candidate.Binding==binding);if(item is not null)item.IsSelected=!item.IsSelected;}
private TorviNia.Core.Operations.CadAdvancedGeometryDefinition BindTopologySelection(TorviNia.Core.Operations.CadAdvancedGeometryDefinition definition){
if(!_usesTopologySelection)return definition;
// Frozen command targets take precedence over the live selection.
var sources=_session.CommandDraft?.GetSnapshot().FrozenTargetIds??GetOrderedSelectedObjectIds().ToArray();
// Picked elements belong to one source object; a different or multiple source makes the picks
// stale.
if(sources.Count!=1||sources[0]!=_topologySourceId)throw new System.IO.InvalidDataException("CAD_TOPOLOGY_INPUT_STALE");
var selected=TopologySelections.Where(item=>item.IsSelected).Select(item=>item.Candidate.Binding).ToArray();
if(selected.Length==0)throw new System.IO.InvalidDataException(CadTexts["Advanced.Topology.Required"]);
return definition with{SelectionBindings=selected};
}
/// <summary>
/// Item rows need an unlocked item in an editable formal document; object rows need the object to
/// exist in the active item.
/// </summary>
private bool CanToggleTreeVisibility(CadObjectTreeItem? row)=>row is not null&&(row.IsItem
?!row.IsLocked&&CanModifyFormalDocument&&_session.Items.Any(item=>item.Id==row.ItemId)
:row.ObjectId is {} id&&CanEditActiveDocument&&_session.Document.ActiveItemId==row.ItemId&&_session.Document.Objects.Any(item=>item.Id==id));
/// <summary>
/// The current hidden flag is passed as the new visible value, so hidden rows become visible and
/// visible rows hidden.
/// </summary>
[CommunityToolkit.Mvvm.Input.RelayCommand(CanExecute=nameof(CanToggleTreeVisibility))]private void ToggleTreeVisibility(CadObjectTreeItem? row){if(!CanToggleTreeVisibility(row))return;try{if(row!.IsItem)_session.SetItemsVisible([row.ItemId!.Value],row.IsHidden);else _session.SetVisible(row.ObjectId!.Value,row.IsHidden);RefreshObjectTree();NotifySelectedDesignItemProperties();SchedulePreviewRefresh(true);}catch(Exception ex)when(ex is InvalidOperationException or System.IO.InvalidDataException){SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Status.OperationFailed",[Brinelor.Desktop.App.Services.DesktopErrorPresentation.CreateMessage(ex)]),false);}}
/// <summary>
/// Add returns false when the id is already collapsed, in which case removing it expands the item.
/// </summary>
[CommunityToolkit.Mvvm.Input.RelayCommand]private void ToggleDesignItemExpanded(Guid itemId){if(_session.PreviewDocument.Items?.Any(item=>item.Id==itemId)!=true)return;if(!_collapsedDesignItems.Add(itemId))_collapsedDesignItems.Remove(itemId);RefreshObjectTree();}
[CommunityToolkit.Mvvm.Input.RelayCommand]private void ToggleFeatureTreeInputs(CadFeatureTreeEntry entry){if(!_expandedTreeInputs.Add(entry.AutomationId))_expandedTreeInputs.Remove(entry.AutomationId);entry.SetInputsExpanded(_expandedTreeInputs.Contains(entry.AutomationId));}
public bool IsTubeCapOpen=>_tcapEdit is not null;
public Guid? TubeCapInstanceId=>_tcapEdit?.InstanceId;
internal Guid TubeCapItemId=>_tcapItemId;
/// <summary>
/// Unknown preset ids fall back to "F19-A".
/// </summary>
public Task StartTubeCapAsync(string preset,CancellationToken token=default)=>StartTubeCapCoreAsync(TorviNia.Core.Templates.TubeCapTemplateDefinition.CreatePreset(TorviNia.Core.Templates.TubeCapTemplateDefinition.PresetIds.Contains(preset)?preset:"F19-A"),null,token);
public Task EditTubeCapAsync(TorviNia.Core.Templates.CadPartSetTemplateInstance instance,CancellationToken token=default)=>StartTubeCapCoreAsync(null,instance,token);
}
}
