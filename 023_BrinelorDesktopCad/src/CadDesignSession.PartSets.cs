/*
 * Manages whole part-set template instances within the design session: showing a candidate
 * document as a preview, checking and committing it, and deleting, detaching or copying an
 * existing set. The delete, detach and copy operations build their result in a separate item-batch
 * session over the current Document and await that work. Delete and detach then refuse to commit
 * if Document was replaced in the meantime. CommitPartSet accepts a candidate only when
 * _templateCandidateSources maps it to the current Document and its procedural program holds a
 * node with the instance's id and input fingerprint. Copying reuses that path: it derives new
 * parameters, ids and an origin, prepares a candidate, then commits it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Geometry;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>外层新建或显示真实整套候选后建立暂存的精确坐标确认交换预览；提交仍按既有候选校验执行。</summary>
    public void ShowPartSetPreview(CadPartSetTemplateInstance instance, CadDocument candidate)
    {
        // A candidate built for another project is rejected before the preview editor or the
        // proposal state is touched.
        if (candidate.ProjectId != Document.ProjectId)
            throw new InvalidOperationException("模板工程身份已经改变。");
        SetTemplatePreviewEditor(candidate);
        // The definition is chosen by exact string match on TemplateId. Any id not listed here,
        // including an unknown one, falls through to the desk-plate definition instead of failing.
        var definition = instance.TemplateId == "text-signage.door-sign"
            ? (ParametricTemplateDefinition)DoorSignTemplateDefinition.Definition
            : instance.TemplateId == "text-signage.storage-label"
            ? (ParametricTemplateDefinition)StorageLabelTemplateDefinition.Definition
            : instance.TemplateId == "containers.storage-box"
            ? (ParametricTemplateDefinition)StorageBoxTemplateDefinition.Definition
            : instance.TemplateId == "containers.desk-tray"
            ? (ParametricTemplateDefinition)DeskTrayTemplateDefinition.Definition
            : instance.TemplateId == "containers.pen-holder"
            ? (ParametricTemplateDefinition)PenHolderTemplateDefinition.Definition
            : instance.TemplateId == "containers.lidded-box"
            ? (ParametricTemplateDefinition)LiddedBoxTemplateDefinition.Definition
            : instance.TemplateId == "stands-holders.device-stand"
            ? (ParametricTemplateDefinition)DeviceStandTemplateDefinition.Definition
            : instance.TemplateId == "stands-holders.cable-organizer"
            ? (ParametricTemplateDefinition)CableOrganizerTemplateDefinition.Definition
            : instance.TemplateId == "stands-holders.cable-winder"
            ? (ParametricTemplateDefinition)CableWinderTemplateDefinition.Definition
            : instance.TemplateId == "stands-holders.headphone-stand"
            ? (ParametricTemplateDefinition)HeadphoneStandTemplateDefinition.Definition
            : instance.TemplateId == "kitchen-bath.soap-dish"
            ? (ParametricTemplateDefinition)SoapDishTemplateDefinition.Definition
            : instance.TemplateId == "kitchen-bath.sponge-rack"
            ? (ParametricTemplateDefinition)SpongeRackTemplateDefinition.Definition
            : instance.TemplateId == "kitchen-bath.toothbrush-rack"
            ? (ParametricTemplateDefinition)ToothbrushRackTemplateDefinition.Definition
            : instance.TemplateId == "kitchen-bath.bag-clip"
            ? (ParametricTemplateDefinition)BagClipTemplateDefinition.Definition
            : instance.TemplateId == "home-hardware.light-hook"
            ? (ParametricTemplateDefinition)LightHookTemplateDefinition.Definition
            : instance.TemplateId == "home-hardware.furniture-knob-pull"
            ? (ParametricTemplateDefinition)KnobPullTemplateDefinition.Definition
            : instance.TemplateId == "home-hardware.tube-end-cap"
            ? (ParametricTemplateDefinition)TubeCapTemplateDefinition.Definition
            : instance.TemplateId == "home-hardware.shim-wedge"
            ? (ParametricTemplateDefinition)ShimWedgeTemplateDefinition.Definition
            : instance.TemplateId == "garden.plant-label"
            ? (ParametricTemplateDefinition)PlantLabelTemplateDefinition.Definition
            : instance.TemplateId == "garden.planter"
            ? (ParametricTemplateDefinition)PlanterTemplateDefinition.Definition
            : instance.TemplateId == "garden.plant-clip"
            ? (ParametricTemplateDefinition)PlantClipTemplateDefinition.Definition
            : instance.TemplateId == "garden.flower-frog"
            ? (ParametricTemplateDefinition)FlowerFrogTemplateDefinition.Definition
            : instance.TemplateId == "decor.picture-frame"
            ? (ParametricTemplateDefinition)PictureFrameTemplateDefinition.Definition
            : instance.TemplateId == "decor.holiday-pendant"
            ? (ParametricTemplateDefinition)HolidayPendantTemplateDefinition.Definition
            : instance.TemplateId == "decor.pattern-coaster"
            ? (ParametricTemplateDefinition)PatternCoasterTemplateDefinition.Definition
            : instance.TemplateId == "decor.photo-plaque"
            ? (ParametricTemplateDefinition)PhotoPlaqueTemplateDefinition.Definition
            : instance.TemplateId == "craft.cookie-cutter-stamp"
            ? (ParametricTemplateDefinition)CookieCutterTemplateDefinition.Definition
            : instance.TemplateId == "craft.hand-stamp"
            ? (ParametricTemplateDefinition)HandStampTemplateDefinition.Definition
            : instance.TemplateId == "craft.stencil"
            ? (ParametricTemplateDefinition)StencilTemplateDefinition.Definition
            : instance.TemplateId == "craft.emboss-tool"
            ? (ParametricTemplateDefinition)EmbossToolTemplateDefinition.Definition
            : instance.TemplateId == "kitchen-bath.napkin-ring"
            ? (ParametricTemplateDefinition)NapkinRingTemplateDefinition.Definition
            : instance.TemplateId == "engineering-parts.bearing-housing"
            ? (ParametricTemplateDefinition)BearingHousingTemplateDefinition.Definition
            : instance.TemplateId == "engineering-parts.bushing"
            ? (ParametricTemplateDefinition)BushingTemplateDefinition.Definition
            : instance.TemplateId == "engineering-parts.split-collar"
            ? (ParametricTemplateDefinition)SplitCollarTemplateDefinition.Definition
            : instance.TemplateId == "decor.bookmark"
            ? (ParametricTemplateDefinition)BookmarkTemplateDefinition.Definition
            : DeskPlateTemplateDefinition.Definition;
        // This replaces any earlier proposal. The instance's input fingerprint and the UTC time of
        // creation are stored with the candidate.
        _templateProposal = new TemplateGenerationProposal(definition, candidate, instance.InputFingerprint, DateTimeOffset.UtcNow);
        // Every part-set preview resets the insert mode to NewItem, whatever mode an earlier
        // proposal used.
        _templateInsertMode = CadTemplateInsertMode.NewItem;
        // Listeners are notified only after the editor, the proposal and the insert mode have all
        // been updated.
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>保存已预览的整套构造候选。</summary>
    public void CommitPartSet(
        CadPartSetTemplateInstance instance,
        CadDocument candidate,
        Guid editIdentity,
        Func<bool> stillEligible)
    {
        // Both guards run before any candidate check, so a read-only session, or one where
        // ordinary geometry is not allowed, fails through these first.
        EnsureWritable();
        EnsureOrdinaryGeometryAllowed();
        // All of these must hold: the candidate was registered against exactly the current
        // Document object (reference equality, so an equal but replaced document fails); the
        // caller's eligibility callback still returns true; the project matches; and some
        // procedural node carries this instance id with the same input fingerprint. The checks
        // short-circuit in order, so stillEligible is not called when the source lookup fails.
        if (!_templateCandidateSources.TryGetValue(candidate, out var validatedSource)
            || !ReferenceEquals(validatedSource, Document)
            || !stillEligible()
            || candidate.ProjectId != Document.ProjectId
            || !candidate.Procedural.Program.Nodes.Any(n => n.PartSetTemplate?.InstanceId == instance.InstanceId
                && n.PartSetTemplate.InputFingerprint == instance.InputFingerprint))
            throw new InvalidOperationException("整套候选与当前输入不一致。");
        // Geometry edits are detected by comparing the JSON serialization of the two assemblies as
        // ordinal strings; any textual difference counts as a change.
        var geometryChanged = !string.Equals(
            JsonSerializer.Serialize(candidate.Assembly),
            JsonSerializer.Serialize(validatedSource.Assembly),
            StringComparison.Ordinal);
        // An unchanged assembly is recorded as a "template" commit carrying the caller's edit
        // identity. A changed one is attributed to "human" with no edit identity.
        Commit(candidate, null, geometryChanged ? "human" : "template",
            geometryChanged ? null : editIdentity);
    }
    public async Task DeletePartSetAsync(Guid instanceId, CancellationToken token=default)
    {
        // The work happens on a staging session built from the current Document, and the live
        // document is untouched until Commit.
        var stage=CreateItemBatchSession(Document);
        var source=Document;
        await stage.DeleteTemplateSetAsync(instanceId, token);
        // Document may be replaced while the delete is awaited. Comparing by reference then throws
        // away the staged result instead of committing it over the newer document.
        if(!ReferenceEquals(source,Document)) throw new InvalidOperationException("删除期间工程已变化，整套结果未提交。");
        // The set check runs after the concurrency check and before Commit, so a failure here
        // leaves the session's document unchanged.
        EnsurePartSetReady(instanceId);
        Commit(stage.Document, null, "human");
    }
    public async Task DetachPartSetAsync(Guid instanceId, CancellationToken token=default)
    {
        // This follows the same staging pattern as DeletePartSetAsync: detach in a staging
        // session, confirm Document was not replaced during the await, run the set check, then
        // commit as a human edit.
        var stage=CreateItemBatchSession(Document);
        var source=Document;
        await stage.DetachPartSetCoreAsync(instanceId, token);
        if(!ReferenceEquals(source,Document)) throw new InvalidOperationException("解除关联期间工程已变化，结果未提交。");
        EnsurePartSetReady(instanceId);
        Commit(stage.Document, null, "human");
    }
    public async Task DetachPartSetAndDeleteMemberAsync(Guid instanceId, Guid memberItemId, CancellationToken token=default)
    {
        var stage=CreateItemBatchSession(Document);
        var source=Document;
        await stage.DetachPartSetCoreAsync(instanceId, token);
        // After the detach, the member is removed through the procedural path when the staged
        // document has a procedural program, and by plain item deletion otherwise. Both steps act
        // on the same staging session, so they are committed together.
        if(stage.Document.Procedural is not null) await stage.DeleteProceduralItemAsync(memberItemId, token);
        else stage.DeleteItem(memberItemId);
        // This single reference check covers both awaited steps; if Document changed during either
        // one, nothing is committed.
        if(!ReferenceEquals(source,Document)) throw new InvalidOperationException("操作期间工程已变化，结果未提交。");
        EnsurePartSetReady(instanceId);
        Commit(stage.Document, null, "human");
    }
    public async Task<CadPartSetTemplateInstance> CopyPartSetAsync(
        Guid instanceId,string? suiteName,CancellationToken token=default)
    {
        // The source is looked up in PartSets, and a missing instance throws before any staging
        // work starts.
        var found=PartSets.FirstOrDefault(l=>l.Instance.InstanceId==instanceId)
            ?? throw new InvalidOperationException("来源套件已不存在。");
        EnsurePartSetReady(instanceId);
        var source=found.Instance;
        // How the copy's parameters are built depends on the template. Cable organizers and cable
        // winders have their route or clip ids renumbered from the session's next-id sources. Many
        // templates pass through their resolver with copy records. Split collars use a dedicated
        // helper. Every other template reuses the source parameters unchanged.
        var parameters=source.TemplateId=="stands-holders.cable-organizer"
            ? CableOrganizerRoutes.Renumber(source.Parameters,NextCableOrganizerRouteId)
            : source.TemplateId=="stands-holders.cable-winder"
            ? CableWinderTemplateDefinition.Renumber(source.Parameters,NextCableWinderClipId)
            : source.TemplateId=="home-hardware.furniture-knob-pull"
            ? KnobPullParameterResolver.Apply(source.Parameters,
                KnobPullParameterResolver.EvidenceForCopy())
            : source.TemplateId=="home-hardware.tube-end-cap"
            ? TubeCapParameterResolver.Apply(source.Parameters,
                TubeCapParameterResolver.RecordsForCopy())
            : source.TemplateId=="home-hardware.shim-wedge"
            ? ShimWedgeParameterResolver.Apply(source.Parameters,
                ShimWedgeParameterResolver.RecordsForCopy())
            : source.TemplateId=="garden.plant-label"
            ? PlantLabelParameterResolver.Apply(source.Parameters,
                PlantLabelParameterResolver.RecordsForCopy())
            : source.TemplateId=="garden.planter"
            ? PlanterParameterResolver.Apply(source.Parameters,
                PlanterParameterResolver.RecordsForCopy())
            : source.TemplateId=="garden.plant-clip"
            ? PlantClipParameterResolver.Apply(source.Parameters,
                PlantClipParameterResolver.RecordsForCopy())
            : source.TemplateId=="garden.flower-frog"
            ? FlowerFrogParameterResolver.Apply(source.Parameters,
                FlowerFrogParameterResolver.RecordsForCopy())
            : source.TemplateId=="decor.picture-frame"
            ? PictureFrameParameterResolver.Apply(source.Parameters,
                PictureFrameParameterResolver.RecordsForCopy())
            : source.TemplateId=="decor.holiday-pendant"
            ? HolidayPendantParameterResolver.Apply(source.Parameters,
                HolidayPendantParameterResolver.RecordsForCopy())
            : source.TemplateId=="decor.pattern-coaster"
            ? PatternCoasterParameterResolver.Apply(source.Parameters,
                PatternCoasterParameterResolver.RecordsForCopy())
            : source.TemplateId=="decor.photo-plaque"
            ? PhotoPlaqueParameterResolver.Apply(source.Parameters,
                PhotoPlaqueParameterResolver.RecordsForCopy())
            : source.TemplateId=="craft.cookie-cutter-stamp"
            ? CookieCutterParameterResolver.Apply(source.Parameters,
                CookieCutterParameterResolver.RecordsForCopy())
            : source.TemplateId=="craft.hand-stamp"
            ? HandStampParameterResolver.Apply(source.Parameters,
                HandStampParameterResolver.RecordsForCopy())
            : source.TemplateId=="craft.stencil"
            ? StencilParameterResolver.Apply(source.Parameters,
                StencilParameterResolver.RecordsForCopy())
            : source.TemplateId=="craft.emboss-tool"
            ? EmbossToolParameterResolver.Apply(source.Parameters,
                EmbossToolParameterResolver.RecordsForCopy())
            : source.TemplateId=="kitchen-bath.napkin-ring"
            ? NapkinRingParameterResolver.Apply(source.Parameters,
                NapkinRingParameterResolver.RecordsForCopy())
            : source.TemplateId=="decor.bookmark"
            ? BookmarkParameterResolver.Apply(source.Parameters,
                BookmarkParameterResolver.RecordsForCopy())
            : source.TemplateId=="engineering-parts.bearing-housing"
            ? BearingHousingParameterResolver.Apply(source.Parameters,
                BearingHousingParameterResolver.RecordsForCopy())
            : source.TemplateId=="engineering-parts.bushing"
            ? BushingParameterResolver.Apply(source.Parameters,
                BushingParameterResolver.RecordsForCopy())
            : source.TemplateId=="engineering-parts.split-collar"
            ? SplitCollarCopyParameters(source)
            : source.Parameters;
        // The copy is placed beside the source along X, offset by the source's envelope width plus
        // 12. For example, envelope.x = 100 gives an offset of 112, and a missing measurement
        // falls back to 60 + 12 = 72.
        var xOffset=source.Measurements.GetValueOrDefault("envelope.x",60)+12;
        var origin=source.Origin+new CadVector3(xOffset,0,0);
        // Every output gets a fresh item identity so the copy shares no ids with the source.
        var outputs=source.Outputs.Select(o=>o with{ItemId=Guid.NewGuid()}).ToArray();
        // The copy gets a new instance id, resets ResultVersion to 1 and takes the caller's suite
        // name. Its fingerprint is computed from the new parameters, the new output ids and the
        // shifted origin.
        var copy=source with{InstanceId=Guid.NewGuid(),Outputs=outputs,Origin=origin,
            SuiteName=suiteName,ResultVersion=1,Parameters=parameters,
            InputFingerprint=CadPartSetTemplateInstance.ComputeInputFingerprint(source.TemplateId,
                parameters,source.TextOutlines,source.Patterns,source.QrCodes,
                outputs.Select(o=>(o.Role,o.ItemId)),origin,source.LayoutPolicyVersion)};
        // The templates listed here rebuild their copy through a template-specific step, and the
        // three engineering-part steps also receive the source instance. Because the ids are
        // distinct strings, a TemplateId matches at most one of these checks.
        if(copy.TemplateId=="home-hardware.tube-end-cap") copy=RegenerateTubeCapCopy(copy);
        if(copy.TemplateId=="home-hardware.shim-wedge") copy=RegenerateShimWedgeCopy(copy);
        if(copy.TemplateId=="garden.plant-label") copy=RegeneratePlantLabelCopy(copy);
        if(copy.TemplateId=="garden.planter") copy=RegeneratePlanterCopy(copy);
        if(copy.TemplateId=="garden.plant-clip") copy=RegeneratePlantClipCopy(copy);
        if(copy.TemplateId=="garden.flower-frog") copy=RegenerateFlowerFrogCopy(copy);
        if(copy.TemplateId=="decor.picture-frame") copy=RegeneratePictureFrameCopy(copy);
        if(copy.TemplateId=="decor.holiday-pendant") copy=RegenerateHolidayPendantCopy(copy);
        if(copy.TemplateId=="decor.pattern-coaster") copy=RegeneratePatternCoasterCopy(copy);
        if(copy.TemplateId=="decor.photo-plaque") copy=RegeneratePhotoPlaqueCopy(copy);
        if(copy.TemplateId=="craft.cookie-cutter-stamp") copy=RegenerateCookieCutterCopy(copy);
        if(copy.TemplateId=="craft.hand-stamp") copy=RegenerateHandStampCopy(copy);
        if(copy.TemplateId=="craft.stencil") copy=RegenerateStencilCopy(copy);
        if(copy.TemplateId=="craft.emboss-tool") copy=RegenerateEmbossToolCopy(copy);
        if(copy.TemplateId=="kitchen-bath.napkin-ring") copy=RegenerateNapkinRingCopy(copy);
        if(copy.TemplateId=="decor.bookmark") copy=RegenerateBookmarkCopy(copy);
        if(copy.TemplateId=="engineering-parts.bearing-housing") copy=RegenerateBearingHousingCopy(source,copy);
        if(copy.TemplateId=="engineering-parts.bushing") copy=RegenerateBushingCopy(source,copy);
        if(copy.TemplateId=="engineering-parts.split-collar") copy=RegenerateSplitCollarCopy(source,copy);
        // This builds the candidate document for the copy without committing it.
        var staged=await PreparePartSetAsync(copy,token,false);
        // The free-placement search is given the ids of the new outputs. A zero result means the
        // first placement is kept as it is.
        var placementOffset=FindFreePlacementOffset(staged,outputs.Select(o=>o.ItemId).ToArray(),8);
        if(placementOffset!=CadVector3.Zero)
        {
            // The origin is one of the fingerprint inputs, so moving the copy means recomputing
            // the fingerprint and preparing the candidate again. That way the committed candidate
            // and the returned instance both describe the final position.
            origin+=placementOffset;
            copy=copy with{Origin=origin,InputFingerprint=CadPartSetTemplateInstance.ComputeInputFingerprint(
                source.TemplateId,parameters,source.TextOutlines,source.Patterns,source.QrCodes,
                outputs.Select(o=>(o.Role,o.ItemId)),origin,source.LayoutPolicyVersion)};
            staged=await PreparePartSetAsync(copy,token,false);
        }
        // The readiness check on the source set runs again after the awaited preparation, before
        // anything is committed.
        EnsurePartSetReady(instanceId);
        // The copy is committed through the same validation as other candidates, with a new edit
        // identity and an eligibility callback that always passes. CommitPartSet still rejects
        // staged unless it was registered against the current Document and holds a node with the
        // copy's id and fingerprint.
        CommitPartSet(copy,staged,Guid.NewGuid(),()=>true);
        // The returned instance is the one that was committed, including its final origin and
        // fingerprint.
        return copy;
    }
 }
