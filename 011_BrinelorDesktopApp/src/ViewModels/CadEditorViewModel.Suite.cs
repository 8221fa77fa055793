/*
 * Builds the property card for a bookmark suite member, guards bookmark actions against an
 * unfinished bookmark edit, turns deletion of bookmark members into deletion of whole suites, and
 * composes the output note for a bookmark item. The card, the delete interceptor and the identity
 * confirmation all work against the shared `_bmkEdit` session. That session may be opened,
 * reverted or closed along the way, so callers re-check it after each await.
 * `PrepareBookmarkOutputFits` stores a build-volume fit per item in `_cadOutputBookmarkFits`.
 * `BookmarkOutputStatusLine` reuses those fits only while `BookmarkOutputFitKey` still matches the
 * document and output settings.
 */
using CommunityToolkit.Mvvm.Input;
using TorviNia.Geometry;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Geometry.Templates.DeskPlate;
using System.IO;
using TorviNia.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Cache pair of the fit key it was computed for and each bookmark item's fit result; null
    /// until `PrepareBookmarkOutputFits` first runs.
    /// </summary>
    private (string, IReadOnlyDictionary<Guid, BookmarkOutputFit>)? _cadOutputBookmarkFits;

    /// <summary>
    /// Assembles the card as lines, notices and primary and suite actions; a null command leaves
    /// the matching action without anything to run.
    /// </summary>
    private DeskPlateItemCardViewModel BookmarkItemCard(
        CadDesignItem item,
        CadPartSetTemplateInstance instance)
    {
        // A block reason from the session becomes warning text; its presence also clears `ready`
        // below and replaces the finish-session hint on gated actions.
        var partSetBlock = _session.GetPartSetBlockReason(instance.InstanceId) is { } reason
            ? PartSetBlockText(reason, "B-LOCKED-MEMBER")
            : null;
        // `Single` requires the item to be exactly one output of this instance and throws
        // otherwise.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = BookmarkIdentityOf(instance);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                BmkF("Design.Bookmark.Card.SourceValue", BookmarkDetail(instance)),
                "Design.Bookmark.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                BmkF("Design.Bookmark.Card.RoleValue",
                    item.Id.ToString("N")[..8], BookmarkRoleName(output.Role), output.Revision ?? 1),
                "Design.Bookmark.Card.Role")
        };
        // Only the most recent migration is shown; a null `RuleFrom` is shown as rule 0.
        var migration = BookmarkParameterResolver.MigrationLog(instance.Parameters).Migrations;
        if (migration is { Count: > 0 })
        {
            var last = migration[^1];
            lines.Add(new(
                BmkT("Design.Bookmark.Card.Migration"),
                BmkF("Design.Bookmark.Card.MigrationValue",
                    BookmarkRuleName(last.RuleFrom ?? 0),
                    BookmarkRuleName(last.RuleTo),
                    last.InstanceFrom!, last.InstanceTo!),
                "Design.Bookmark.Card.Migration"));
        }
        // When no saved model exists, warming starts here, but the card lines below are still
        // built in this same pass.
        if (BookmarkSavedModel(instance) is null)
        {
            WarmBookmark(instance);
        }
        lines.AddRange(BookmarkCardContentLines(instance));
        lines.AddRange(BookmarkSummaryLines(instance));
        lines.AddRange(BookmarkItemObservationLines(instance));
        if (BookmarkLastOutput(instance.InstanceId, item.Id) is { } lastOutput)
        {
            lines.Add(new(BmkT("Design.Bookmark.Card.LastOutput"), lastOutput, "Design.Bookmark.Card.LastOutput"));
        }
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.Bookmark.Card.ItemId"));
        // `ready` gates only editing and identity confirmation; output and the suite actions
        // depend on `CanModifyFormalDocument` alone.
        var ready = partSetBlock is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (partSetBlock is not null)
        {
            notices.Add(new(PpNoticeKind.Warning, partSetBlock, "Design.Bookmark.Card.Blocked"));
        }
        if (!identity.Ready)
        {
            // A current problem text, when there is one, is preferred over the generic identity
            // text; an "invalid" identity state raises the notice to Danger.
            var blocked = BookmarkCurrentProblemText(instance);
            notices.Add(new(
                identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                blocked ?? BookmarkIdentityText(identity),
                "Design.Bookmark.Card.Identity"));
        }
        // These two info notices are added unconditionally, so every card carries at least two
        // notices.
        notices.Add(new(
            PpNoticeKind.Info,
            BookmarkPhraseText("realUnverified", []),
            "Design.Bookmark.Card.RealUnverified"));
        notices.Add(new(
            PpNoticeKind.Info,
            BmkT("Design.Bookmark.Card.Layer"),
            "Design.Bookmark.Card.Layer"));
        // The block text, or else the finish-session text, is passed with the edit action
        // alongside its possibly null command.
        var primary = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                ready ? new AsyncRelayCommand(() => EditBookmarkAsync(instance)) : null,
                "Design.Bookmark.Card.EditTemplate", "soft",
                partSetBlock ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(BmkT("Design.Bookmark.Card.Output"),
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id]))
                    : null,
                "Output.Pick.All", "soft")
        };
        if (BookmarkNeedsMigration(identity))
        {
            // Inserting at index 0 makes identity confirmation the first primary action when
            // migration is needed.
            primary.Insert(0, new(
                BmkT("Design.Bookmark.Identity.ConfirmAction"),
                ready && CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => ConfirmBookmarkIdentityFromCardAsync(instance))
                    : null,
                "Design.Bookmark.Card.ConfirmIdentity", "soft",
                partSetBlock ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }
        // Each suite action passes an action name string and the item id to
        // `RunBookmarkActionAsync`.
        var suite = new List<DeskPlateAction>
        {
            new(BmkT("Design.Bookmark.Card.Copy"),
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunBookmarkActionAsync("copy", instance, item.Id))
                    : null, "Design.Bookmark.Card.Copy", "ghost"),
            new(CadTexts["DeskPlate.Card.CopyMemberConfirm"],
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() =>
                        RunBookmarkActionAsync("copy-geometry", instance, item.Id))
                    : null, "Design.Bookmark.Card.CopyGeometry", "ghost"),
            new(CadTexts["DeskPlate.Card.Detach"],
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunBookmarkActionAsync("detach", instance, item.Id))
                    : null, "Design.Bookmark.Card.Detach", "ghost"),
            new(BmkT("Design.Bookmark.Card.Delete"),
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunBookmarkActionAsync("delete", instance, item.Id))
                    : null, "Design.Bookmark.Card.Delete", "danger")
        };
        return new DeskPlateItemCardViewModel
        {
            Title = BmkF("Design.Bookmark.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = BookmarkObservationChips(instance),
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions = suite
        };
    }

    /// <summary>
    /// Opens the editor for this instance when it isn't already open for it. It then re-checks,
    /// because the open may not take effect, and confirming is only done on this instance's own
    /// edit session.
    /// </summary>
    private async Task ConfirmBookmarkIdentityFromCardAsync(
        CadPartSetTemplateInstance instance)
    {
        if (_bmkEdit?.InstanceId != instance.InstanceId)
        {
            await EditBookmarkAsync(instance);
        }
        if (_bmkEdit?.InstanceId != instance.InstanceId)
        {
            return;
        }
        await ConfirmBookmarkIdentityAsync();
    }

    /// <summary>
    /// Returns true when the caller may go on with `action`; with no edit open for this instance
    /// there is nothing to guard and it returns true at once.
    /// </summary>
    private async Task<bool> EnsureBookmarkReadyAsync(Guid instanceId, string action)
    {
        var edit = _bmkEdit;
        if (edit is null || edit.InstanceId != instanceId)
        {
            return true;
        }
        // The `edit != _bmkEdit` check catches the edit session being replaced or closed while the
        // lifecycle gate was awaited.
        if (!await PassBookmarkLifecycleGateAsync(action) || edit != _bmkEdit)
        {
            return false;
        }
        if (edit.CanOutput)
        {
            return true;
        }
        // The running build is stopped before the question is shown.
        StopBookmarkBuildForAsk(edit);
        var choice = await AskBookmarkAsync(
            BmkT("Design.Bookmark.Card.NotReadyTitle"),
            BmkF("Design.Bookmark.Card.NotReadyBody", action),
            "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed is null
                    ? CadTexts["Template.Host.DiscardPreview"]
                    : CadTexts.Format(
                        "DoorSign.Card.RevertAndContinue",
                        edit.Committed.ResultVersion),
                "danger")]);
        // Only the "revert" answer can let the action proceed; the default "continue" answer and a
        // dismissed dialog both return false.
        if (choice != "revert")
        {
            return false;
        }
        // With nothing committed, reverting means discarding the preview: the edit is closed and
        // the action is still not performed.
        if (edit.Committed is null)
        {
            CloseBookmark();
            return false;
        }
        RevertBookmarkToCommitted();
        // After reverting, the action proceeds only if the reverted edit can output; if no edit
        // remains, it proceeds.
        return _bmkEdit?.CanOutput ?? true;
    }

    /// <summary>
    /// Returns false when no bookmark suite is involved, so the caller handles the delete itself;
    /// otherwise it returns true and the deletion is handled here.
    /// </summary>
    private async Task<bool> InterceptBookmarkMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Items outside a part set drop out through `OfType`, and `DistinctBy` asks once per suite
        // even when several of its members are selected.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "decor.bookmark")
            .DistinctBy(i => i.InstanceId).ToArray();
        if (suites.Length == 0)
        {
            return false;
        }
        foreach (var suite in suites)
        {
            if (!await EnsureBookmarkReadyAsync(
                    suite.InstanceId, BmkT("Design.Bookmark.Card.Action.Delete")))
            {
                // A refused readiness check ends the loop at once, leaving later suites untouched
                // and skipping the refreshes below.
                return true;
            }
            // Only the "suite" answer deletes; any other answer skips this suite and moves on to
            // the next one.
            if (await DeskPlateDialog.AskAsync(
                BmkT("Design.Bookmark.Card.DeleteTitle"),
                BmkF("Design.Bookmark.Card.DeleteBody", suite.SuiteName),
                "suite", BmkT("Design.Bookmark.Card.Delete"),
                [], BookmarkDeleteDetails(suite)) != "suite")
            {
                continue;
            }
            try
            {
                // An open edit of this suite is closed before the suite itself is deleted.
                if (_bmkEdit?.InstanceId == suite.InstanceId)
                {
                    CloseBookmark();
                }
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                    BmkT("Design.Bookmark.Card.Deleted")), false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                // Only these two exception types are caught; the failure is shown as status and
                // the loop continues with the next suite.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)), false);
            }
        }
        // The refreshes run once, after all suites are processed, whether or not any were actually
        // deleted.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>
    /// Combines the pose name, the `out.rot` parameter rounded to 2 places, and the measured
    /// `body.print` x/y/z extents; an absent measurement falls back to its default value.
    /// </summary>
    internal string BookmarkPoseText(CadPartSetTemplateInstance instance)
    {
        var measured = instance.Measurements;
        const string key = "body";
        return BmkF("Design.Bookmark.Pose.Value",
            BookmarkPoseName(BookmarkParameterResolver.Pose(instance.Parameters)),
            BookmarkParameterResolver.R(
                BookmarkParameterResolver.N(instance.Parameters, "out.rot"),
                2),
            BmkT3([measured.GetValueOrDefault(key + ".print.x"),
                measured.GetValueOrDefault(key + ".print.y"),
                measured.GetValueOrDefault(key + ".print.z")]));
    }

    internal string BookmarkOutputNote(CadDocument document, Guid itemId)
    {
        // Historically invalid geometry short-circuits into its own text before any suite lookup
        // is made.
        if (BookmarkHistoricGeometryInvalid(document, itemId))
        {
            return BookmarkHistoricText();
        }
        var instance = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "decor.bookmark"
                && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        // Null means the item is not an output of any bookmark suite.
        if (instance is null)
        {
            return null;
        }
        var output = instance.Outputs.First(o => o.ItemId == itemId);
        // Uses the first 8 characters of the geometry fingerprint when it has at least 8.
        // Otherwise it uses up to 8 of the mesh fingerprint: a 3-character geometry fingerprint
        // and mesh "0123456789" give "01234567".
        var fingerprint = output.GeometryFingerprint is { Length: >= 8 } fp
            ? fp[..8] : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        var device = BookmarkOutputDevice();
        // On a cache miss, warming is started and both status and file evidence show the pending
        // text instead.
        var model = BookmarkEvaluator.TryCached(BookmarkSavedInputs(instance), device);
        if (model is null)
        {
            WarmBookmark(instance, device);
        }
        var evidence = BmkT("Design.Bookmark.Output.EvidencePending");
        var status = model?.Status is { } modelStatus
            ? BookmarkOutputStatusLine(document, modelStatus, itemId)
            : evidence;
        // Evidence follows the order of `EvidenceKinds`; kinds with no record are skipped rather
        // than shown empty.
        var fileEvidence = model is null ? evidence : string.Join(BmkT("Design.Bookmark.Arg.ClauseSeparator"),
            BookmarkTemplateDefinition.EvidenceKinds
                .Select(k => model.Evidence.GetValueOrDefault(k))
                .Where(r => r is not null)
                .Select(r => BookmarkEvidenceText(r, true)));
        // The recommended pose is described only when it is in use for manufacturing; otherwise
        // the text names the pose source actually used.
        var assist = UseRecommendedPrintPose
                     && ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? BookmarkPoseText(instance)
            : BmkF("Design.Bookmark.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
                    ? "Design.Item.Pose.Assembly"
                    : "Design.Item.Pose.Edit"],
                BookmarkPoseName(BookmarkParameterResolver.Pose(instance.Parameters)));
        var text = BmkF("Design.Bookmark.Output.Member",
            BookmarkRoleName(output.Role), output.Revision ?? 1,
            fingerprint, BookmarkRuleName(instance.GeneratorVersion), assist, status, fileEvidence);
        // Advice is appended only for a drawable model that has a recommended option.
        if (model is { Drawable: true } &&
            BookmarkAdviceText(model) is { } advice)
        {
            text += BmkT("Design.Bookmark.Arg.ClauseSeparator") + advice;
        }
        text += BmkT("Design.Bookmark.Arg.ClauseSeparator") + BookmarkDetail(instance)
                + BmkT("Design.Bookmark.Arg.ClauseSeparator")
                + BookmarkArgumentText(BookmarkStatusText.T("bmo.refs"));
        // The last-output text, when present, is always appended last.
        return BookmarkLastOutput(instance.InstanceId, itemId) is { } last
            ? text + BmkT("Design.Bookmark.Arg.ClauseSeparator") + last
            : text;
    }

    /// <summary>
    /// Uses the first recommended advice entry and formats its overhang and bed values in
    /// millimetres; null when none is recommended.
    /// </summary>
    internal string BookmarkAdviceText(BookmarkEvaluation model)
    {
        var advice = BookmarkOutput.Advice(model);
        var recommended = advice.FirstOrDefault(a => a.Recommended);
        return recommended is null ? null : BmkF("Design.Bookmark.Output.Advice",
            BookmarkArgumentText(BookmarkOutput.AdviceText(advice)),
            BmkMm(recommended.Overhang), BmkMm(recommended.Bed));
    }

    private string BookmarkOutputStatusLine(
        CadDocument document, BookmarkStatus status, Guid itemId)
    {
        // A cached fit is used only if its key equals the current key and it holds this item; any
        // settings or revision change makes it stale.
        var fit = _cadOutputBookmarkFits is
                  ({ Item1: var key, Item2: var fits })
                  && key == BookmarkOutputFitKey(document)
                  && fits.TryGetValue(itemId, out var known)
            ? known
            : null;
        string packValue;
        if (fit is not null)
        {
            // When the model's "mfg" state already agrees with the fit, the layer value is shown;
            // otherwise the fit wins. For example, a fitting item whose model says "out" shows the
            // "ok" word.
            packValue = status.Of("mfg") == (fit.Fits ? "ok" : "out")
                ? BookmarkLayerValue(status, "mfg")
                : BookmarkResolve(
                    BookmarkParameterResolver.ResourceKey(fit.Fits ? "st.ok" : "st.out"),
                    BookmarkParameterResolver.StateWord(fit.Fits ? "ok" : "out"));
        }
        else
        {
            // Without a fit, the pack state is "unknown" unless the recommended pose is used for
            // manufacturing, in which case the model's mfg layer value is shown.
            var packOverride = !UseRecommendedPrintPose
                               || ItemOutputUse != DesktopItemOutputUse.Manufacturing;
            packValue = packOverride
                ? BookmarkResolve(
                    BookmarkParameterResolver.ResourceKey("st.unknown"),
                    BookmarkParameterResolver.StateWord("unknown"))
                : BookmarkLayerValue(status, "mfg");
        }
        return BookmarkStatusLine(status)
               + BmkT("Design.Bookmark.Arg.ReadingSeparator") + BmkF("Design.Bookmark.Status.Item",
                   BookmarkResolve(
                       BookmarkParameterResolver.ResourceKey("lay.short.mfg"),
                       BookmarkParameterResolver.LayerName("mfg", true)),
                   packValue);
    }

    /// <summary>
    /// Joins project id, revision, pose settings, output use, pose source and build volume
    /// dimensions. Round-trip "R" formatting with invariant culture makes any dimension change
    /// produce a different key.
    /// </summary>
    private string BookmarkOutputFitKey(CadDocument document) =>
        string.Join("|", document.ProjectId.ToString("N"),
            document.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            UseRecommendedPrintPose, ItemOutputUse, SelectedCadItemPoseSource?.Source,
            CadOutputBuildVolume.Width.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            CadOutputBuildVolume.Depth.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            CadOutputBuildVolume.Height.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Computes the fit of each projected bookmark output mesh and replaces the cache with the
    /// result.
    /// </summary>
    private IReadOnlyDictionary<Guid, BookmarkOutputFit> PrepareBookmarkOutputFits(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> projected,
        BuildVolume volume)
    {
        // Set of every item id that is an output of a bookmark suite; other projected items are
        // ignored.
        var suited = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "decor.bookmark")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId))
            .ToHashSet();
        var fits = new Dictionary<Guid, BookmarkOutputFit>();
        foreach (var item in projected)
        {
            // Empty meshes get no entry, so their status falls back to the no-fit branch.
            if (!suited.Contains(item.ItemId) || item.Mesh.Vertices.Length == 0)
            {
                continue;
            }
            var (min, max) = DeskPlateGeometryKit.Bounds(item.Mesh);
            var size = new[] { max.X - min.X, max.Y - min.Y, max.Z - min.Z };
            // Height must fit, and the footprint may fit either way round, with a 1e-6 tolerance.
            // For example, 200×50×3 fails a 60-wide, 220-deep, 100-high volume as placed, but fits
            // when swapped (200 ≤ 220, 50 ≤ 60).
            var fit = (size[2] <= volume.Height + 1e-6)
                      && ((size[0] <= volume.Width + 1e-6 && size[1] <= volume.Depth + 1e-6)
                          || (size[0] <= volume.Depth + 1e-6 && size[1] <= volume.Width + 1e-6));
            fits[item.ItemId] = new BookmarkOutputFit(item.Name, size, fit);
        }
        // Stores the key alongside the fits so that `BookmarkOutputStatusLine` can tell whether
        // they are still current.
        _cadOutputBookmarkFits = (BookmarkOutputFitKey(document), fits);
        return fits;
    }
}
