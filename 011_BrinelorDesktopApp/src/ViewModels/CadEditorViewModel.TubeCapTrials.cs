/*
 * Generates fit trials from a committed tube-cap instance, describes the stored trials in the
 * design tree and the right-hand card, and writes a chosen trial's fit change back into the
 * source's draft. Generation starts from the parameterless GenerateTubeCapTrialsAsync, which first
 * brings an unfinished draft back in line with the committed result. It then passes the session's
 * instance to the overload that runs the generator on a background task and stores the pieces as
 * fit coupons. The card's apply action opens the source in the editor when needed, then
 * ApplyTubeCapTrialAsync derives the parameter change, evaluates it in the background, confirms it
 * with the user, and either migrates or records a step. Several awaits are followed by checks that
 * _tcapEdit or the project owner is still the one captured earlier, so late results are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.TubeCap;

namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel : ObservableObject
{
    internal string TubeCapTrialStateText(CadAuxiliaryItemInfo coupon)             // 试修版块版本行与右栏试修卡共用
    {
        var (changed, geometryChanged, source) = TubeCapTrialSource(coupon);        // 顶匹配要先取源件，它可能已被删
        // Any state other than "deleted" or "same" falls to the default arm, which shows the
        // recorded version beside the source's current ResultVersion (0 when the source is gone)
        // and uses the geometry wording when geometryChanged is set.
        return changed switch
        {
            "deleted" => CadTexts.Format("TubeCap.Trial.Source.Deleted", coupon.SourceName, coupon.SourceVersion),
            "same" => CadTexts.Format("TubeCap.Trial.Source.Same", coupon.SourceVersion),
            _ => CadTexts.Format(geometryChanged ? "TubeCap.Trial.Source.ChangedGeometry" : "TubeCap.Trial.Source.Changed", coupon.SourceVersion, source?.ResultVersion ?? 0)
        };
    }
    (string Changed, bool GeometryChanged, CadPartSetTemplateInstance? Source) TubeCapTrialSource(CadAuxiliaryItemInfo coupon)  // 试修判定要源件图纸真相
    {
        // The source is found by instance id among the session's part sets and is null once it has
        // been removed.
        var source = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == coupon.SourceInstanceId)?.Instance;
        // The resolver compares the coupon's recorded version and fit fingerprint with the current
        // result version and the body output's geometry fingerprint; a missing source passes false
        // and 0, and a missing body passes a null fingerprint.
        var result = TubeCapParameterResolver.TrialSourceState(source is not null, coupon.SourceVersion, coupon.SourceFitFingerprint,
            source?.ResultVersion ?? 0, source?.Output("body")?.GeometryFingerprint);
        // The instance is returned with the state so that callers such as the card do not repeat
        // the lookup.
        return (result.Item1, result.Item2, source);
    }
    /// <summary>
    /// A null FitValues is treated as an empty map, which yields the free-only label with a signed
    /// delta of 0.
    /// </summary>
    internal string TubeCapTrialShort(CadAuxiliaryItemInfo coupon) =>                            // 设计树副标题用
        TubeCapTrialLabel(coupon.FitValues ?? new Dictionary<string, double>());
    string TubeCapTrialLabel(IReadOnlyDictionary<string, double> fit)                           // 试修卡标题用：判定表达式看开关 by，不看派生值
    {
        // "by" below 0.5 counts as off, and a missing key reads as 0, so it is off. Only then, and
        // only when "c" exists, does the label show the derived clearance rounded to two places;
        // by = 1 always takes the free form.
        if (fit.GetValueOrDefault("by") < 0.5 && fit.TryGetValue("c", out var clr))
            return CadTexts.Format("TubeCap.Trial.LabelDerived", TubeCapParameterResolver.R(clr, 2));
        // The free form always shows the signed delta and appends the "clr" margin only when that
        // key is present.
        var delta = TcSigned(fit.GetValueOrDefault("delta"));
        return fit.TryGetValue("clr", out var marginClr)
            ? CadTexts.Format("TubeCap.Trial.LabelFree", delta, TubeCapParameterResolver.R(marginClr, 2))
            : CadTexts.Format("TubeCap.Trial.LabelFreeOnly", delta);
    }
    static string TubeCapTrialSection(IReadOnlyDictionary<string, double> fit)  // 试修横截面
    {
        // "style" is rounded to an int and used as a 1-based index into Styles; a missing style
        // reads 0, which returns the dash just as a missing "fitM" does.
        var style = (int)Math.Round(fit.GetValueOrDefault("style"));
        if (style < 1 || style > TubeCapTemplateDefinition.Styles.Count || !fit.TryGetValue("fitM", out var fitM))
            return "—";
        // Square styles get a rounded profile from half of fitM with corner radius fitR (0 when
        // missing); every other style gets a circle of radius fitM / 2.
        return TubeCapTemplateDefinition.IsSquare(TubeCapTemplateDefinition.Styles[style - 1])
            ? TubeCapProfile.Rounded(fitM / 2, fit.GetValueOrDefault("fitR")).Text()
            : TubeCapProfile.Circle(fitM / 2).Text();
    }
    DeskPlateItemCardViewModel TubeCapTrialCard(CadDesignItem item, CadAuxiliaryItemInfo coupon)  // 试修右栏：只放词条辅件没承载的版本与内孔测量
    {
        var fit = coupon.FitValues ?? new Dictionary<string, double>();
        var (changed, _, source) = TubeCapTrialSource(coupon);
        // Any piece value other than "cap-ring" is shown as "plug-stub", so the localized keys
        // built from it stay within two known names.
        var piece = coupon.Piece == "cap-ring" ? "cap-ring" : "plug-stub";
        var delta = fit.GetValueOrDefault("delta");
        // This uses the same by/c switch as the label, but with three decimals. In the free form,
        // a missing "clr" shows the unchecked text instead of a number.
        var margin = fit.GetValueOrDefault("by") < 0.5 && fit.TryGetValue("c", out var clr)
            ? CadTexts.Format("TubeCap.TrialCard.MarginDerived", TcMm3(clr), TcSigned(delta))
            : CadTexts.Format("TubeCap.TrialCard.MarginFree", TcSigned(delta), fit.TryGetValue("clr", out var m) ? TcMm3(m) : CadTexts["TubeCap.Panel.Unchecked"]);
        // The short-length notice is always present; "changed" adds a warning and "deleted" adds
        // an info notice, while "same" adds nothing.
        var notices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts.Format("TubeCap.TrialCard.ShortNotice", TcMm(fit.GetValueOrDefault("L"))), "Design.TubeCap.TrialCard.Short") };
        if (changed == "changed") notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["TubeCap.TrialCard.ChangedNotice"], "Design.TubeCap.TrialCard.Changed"));
        if (changed == "deleted") notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["TubeCap.TrialCard.DeletedNotice"], "Design.TubeCap.TrialCard.Deleted"));
        // Apply needs a live source and a modifiable document. While template settings are open,
        // it is allowed only when the open editor is this source; otherwise the action gets a null
        // command and its hint explains why.
        var canEditSource = source is not null && CanModifyFormalDocument
            && (!IsTemplateSettingsOpen || _tcapEdit?.InstanceId == source.InstanceId);
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts["TubeCap.TrialCard.Title"],
            Lines = new[]
            {
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("DeskPlate.CouponCard.SourceValue", coupon.SourceName, coupon.SourceVersion, CadTexts["TubeCap.Trial.Piece." + piece]), "Design.TubeCap.TrialCard.Source"),
                new DeskPlateLine(CadTexts["DeskPlate.CouponCard.State"], TubeCapTrialStateText(coupon), "Design.TubeCap.TrialCard.State"),
                new DeskPlateLine(CadTexts["TubeCap.TrialCard.Section"], TubeCapTrialSection(fit), "Design.TubeCap.TrialCard.Section"),
                new DeskPlateLine(CadTexts["TubeCap.TrialCard.Margin"], margin, "Design.TubeCap.TrialCard.Margin"),
                new DeskPlateLine(CadTexts["TubeCap.TrialCard.Length"], CadTexts.Format("TubeCap.TrialCard.LengthValue", TcMm(fit.GetValueOrDefault("Lt")), TcMm(fit.GetValueOrDefault("tt")), (int)Math.Round(fit.GetValueOrDefault("mark"))), "Design.TubeCap.TrialCard.Length"),
                new DeskPlateLine(CadTexts["DeskPlate.CouponCard.Direction"], CadTexts[piece == "cap-ring" ? "TubeCap.Trial.Direction.cap" : "TubeCap.Trial.Direction.plug"], "Design.TubeCap.TrialCard.Direction"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.TubeCap.TrialCard.ItemId"),
            },
            Notices = notices,
            PrimaryActions = new[]
            {
                new DeskPlateAction(CadTexts["TubeCap.TrialCard.Apply"],
                    canEditSource ? new AsyncRelayCommand(() => ApplyTubeCapTrialFromCardAsync(source!, item.Id)) : null,
                    "Design.TubeCap.TrialCard.Apply", "soft",
                    CadTexts[source is null ? "TubeCap.TrialCard.ApplyDeleted" : "Template.Card.FinishSessionFirst"]),
                new DeskPlateAction(CadTexts["TubeCap.TrialCard.Delete"],
                    CanModifyFormalDocument ? RequestDeleteDesignItemCommand : null,
                    "Design.TubeCap.TrialCard.Delete", "soft", ""),
            },
        };
    }
    async Task GenerateTubeCapTrialsAsync()    // 入口：草稿态先完成或弃草稿换成真值，再生成试修
    {
        // Nothing happens unless the editor holds a committed result and the panel exists.
        if (_tcapEdit is not { Committed: not null } edit || _tcapPanel is not { } vm) return;
        try
        {
            // The dialog appears only when the current values differ from the committed inputs or
            // the editor cannot output.
            if (!TubeCapSameInput(TubeCapValues(), edit.Committed) || !edit.CanOutput)
            {
                var answer = await DeskPlateDialog.AskAsync(CadTexts["TubeCap.Trial.DraftTitle"], CadTexts["TubeCap.Trial.DraftBody"],
                    "finish", CadTexts["TubeCap.Trial.DraftFinish"],
                    [("revert", CadTexts.Format("TubeCap.Trial.DraftRevert", edit.Committed.ResultVersion), "danger")]);
                if (!ReferenceEquals(edit, _tcapEdit)) return;            // 弹窗期间切了件或关了
                if (answer == "finish")
                {
                    // Choosing finish while draft errors exist jumps to the first error and stops
                    // without generating.
                    if (edit.DraftErrors.Count > 0) { TubeCapLocate(edit.DraftErrors.Keys.First()); return; }
                    if (!edit.CanUseCurrentResult) await RebuildTubeCapAsync();         // 回真值预览，参数未改但换过草稿时保险
                    // After a possible rebuild, the editor identity, output ability and inputs are
                    // checked again; if they still differ from the committed result, the status
                    // reports the unfinished draft.
                    if (!ReferenceEquals(edit, _tcapEdit) || !edit.CanOutput || !TubeCapSameInput(TubeCapValues(), edit.Committed))
                    { vm.SetLocalizedStatus(() => CadTexts["TubeCap.Trial.DraftNotFinished"]); return; }
                }
                else if (answer == "revert") RevertTubeCapToCommitted();
                else return;                                                            // 取消或关了：什么都不做
            }
            // Committed is read again here instead of reusing the value from the first check,
            // because the dialog path awaits in between.
            if (!ReferenceEquals(edit, _tcapEdit) || edit.Committed is not { } committed) return;
            // The session's live instance with the same id is preferred, with the committed
            // snapshot as the fallback.
            var source = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == committed.InstanceId)?.Instance ?? committed;
            await GenerateTubeCapTrialsAsync(source);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException) { _tcapPanel?.SetFailureStatus(exception); }
    }
    async Task GenerateTubeCapTrialsAsync(CadPartSetTemplateInstance source)
    {
        // Parameters and the project owner are read on the calling thread before the background
        // run; the owner is compared afterwards.
        var parameters = source.Parameters;
        var owner = CadProjectOwner;
        var (pieces, skipped) = await Task.Run(() => _tcapGenerator.GenerateTrials(parameters));
        if (owner != CadProjectOwner) return;                      // 后台生成期间换过工程：旧工程的辅件不加进新工程
        // Skipped variants are grouped by message, and each group lists its signed deltas followed
        // by one argument text. For example, -0.1 and +0.1 rejected for the same reason become a
        // single entry naming both.
        var skippedText = string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], skipped.GroupBy(v => v.Message).Select(g =>
            CadTexts.Format("TubeCap.Trial.Skipped", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], g.Select(v => TcSigned(v.Delta))), TubeCapArgumentText(g.Key))));
        // With nothing generated, the message goes to the panel if it is showing this source, and
        // to the global display status otherwise.
        if (pieces.Count == 0)
        {
            var text = CadTexts.Format("TubeCap.Trial.NoneGenerated", skippedText);
            if (_tcapPanel is not null && _tcapEdit?.InstanceId == source.InstanceId) _tcapPanel.SetLocalizedStatus(() => text);
            else SetCadDisplayStatus(DesktopDisplayMessage.Raw(text));
            return;
        }
        // A missing body fingerprint throws InvalidOperationException, which the parameterless
        // entry point turns into a failure status.
        var content = source.Output("body")?.GeometryFingerprint
            ?? throw new InvalidOperationException(CadTexts["TubeCap.Host.CopyNoBody"]);
        // Each piece becomes a tuple of the piece kind from the source's style, a label built from
        // its own fit values, its mesh, "top-down", and the fit values themselves.
        var items = pieces.Select(p => (TubeCapParameterResolver.TrialPiece(TubeCapStyleOf(source)), TubeCapTrialLabel(p.Variant.FitValues), p.Mesh, "top-down", (IReadOnlyDictionary<string, double>)p.Variant.FitValues)).ToArray();
        await _session.CreateFitCouponBatchAsync(source, content, items, default);
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        // The summary states the count, suite and version, and appends the skipped list only when
        // something was skipped.
        var done = CadTexts.Format("TubeCap.Trial.Generated", items.Length, source.SuiteName, source.ResultVersion)
            + (skipped.Count > 0 ? CadTexts.Format("TubeCap.Trial.GeneratedSkipped", skippedText) : "");
        if (_tcapPanel is not null && _tcapEdit?.InstanceId == source.InstanceId)
        {
            _tcapPanel.SetLocalizedStatus(() => done); RefreshTubeCapPanel();
        }
        else SetCadDisplayStatus(DesktopDisplayMessage.Raw(done));
    }
    async Task ApplyTubeCapTrialFromCardAsync(CadPartSetTemplateInstance source, Guid trialItemId)
    {
        if (_tcapEdit?.InstanceId != source.InstanceId) await EditTubeCapAsync(source);   // 编辑器没开这件就顺手打开
        if (_tcapEdit?.InstanceId != source.InstanceId) return;                            // 没打开成：EditTubeCapAsync 自已上报状态
        await ApplyTubeCapTrialAsync(trialItemId);
    }
    public async Task ApplyTubeCapTrialAsync(Guid trialItemId)                // 试修一键改：就地改源件草稿
    {
        // Apply needs an editor with a committed result and an open panel; without them it returns
        // quietly.
        if (_tcapEdit is not { Committed: { } committed } edit || _tcapPanel is not { } vm) return;
        var card = _session.Document.Items?.FirstOrDefault(i => i.Id == trialItemId)?.Auxiliary;
        // Items without an auxiliary part, or from another template, are ignored without a status.
        if (card is null || card.SourceTemplateId != "home-hardware.tube-end-cap") return;
        // A trial made from a different source than the one being edited is reported with the same
        // text as a deleted source.
        if (card.SourceInstanceId != edit.InstanceId) { vm.SetLocalizedStatus(() => CadTexts["TubeCap.TrialCard.ApplyDeleted"]); return; }
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["TubeCap.Host.EvidenceDraft"]);
            TubeCapLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // These values drive the decision and are compared again after the dialog to detect edits
        // made meanwhile.
        var before = TubeCapValues();
        // Only a decision that is neither "mismatch" nor "same" reaches the point where its
        // Changes are applied.
        var decision = TubeCapParameterResolver.TrialApply(before, card.FitValues ?? new Dictionary<string, double>());
        if (decision.Kind == "mismatch") { vm.SetLocalizedStatus(() => CadTexts["TubeCap.TrialCard.ApplyMismatch"]); return; }
        if (decision.Kind == "same") { vm.SetLocalizedStatus(() => CadTexts["TubeCap.TrialCard.ApplySame"]); return; }
        var next = TubeCapParameterResolver.Apply(before, decision.Changes);
        // Evaluation runs off the UI thread, and its result fills the fit, size, clearance and
        // issue lines.
        var model = await Task.Run(() => TubeCapParameterResolver.EvaluateCached(next));
        if (edit != _tcapEdit) return;                                         // 评估期间关了：静默退出，什么都不写
        var identity = TubeCapIdentityOf(committed);
        var migrate = TubeCapNeedsMigration(identity);
        // The plan receives the current result version, the body revision (1 when there is no
        // body), whether the new inputs differ from the committed ones, true, and the migration
        // flag; its from/to values fill the versions line.
        var version = TubeCapParameterResolver.VersionPlan(
            committed.ResultVersion, committed.Output("body")?.Revision ?? 1,
            !TubeCapSameInput(next, committed), true, migrate);
        var measurements = committed.Measurements;
        // A missing measurement reads as 0. This current envelope is shown beside the new one only
        // when the model returns exactly three values.
        var currentSize = new[]
        {
            measurements.GetValueOrDefault("env.x"),
            measurements.GetValueOrDefault("env.y"),
            measurements.GetValueOrDefault("env.z"),
        };
        var lines = new List<DeskPlateLine>
        {
            new(TubeCapFieldLabel(decision.Field),
                CadTexts.Format("TubeCap.TrialCard.ApplyChange", decision.From, decision.To), "Design.TubeCap.Apply.Change"),
            new(CadTexts["TubeCap.TrialCard.ApplyFit"], model.Fit is { } fitResult ? fitResult.Text() : CadTexts["TubeCap.Panel.Unchecked"], "Design.TubeCap.Apply.Fit"),
            new(CadTexts["TubeCap.TrialCard.ApplySize"], model.EnvelopeSize is { Length: 3 } size
                ? CadTexts.Format("TubeCap.StyleChange.SizeValue", TcT3(currentSize), TcT3(size)) : CadTexts["TubeCap.Panel.Unchecked"], "Design.TubeCap.Apply.Size"),
            new(CadTexts["TubeCap.Fit.Clearance"], model.Clearance is { } clearance ? TcMm3(clearance.Value) + " mm" : CadTexts["TubeCap.Fit.ClearanceUnknown"], "Design.TubeCap.Apply.Clearance"),
            new(CadTexts["TubeCap.Identity.Confirm.Versions"],
                CadTexts.Format("TubeCap.Identity.Confirm.VersionsValue", version.InstanceFrom, version.InstanceTo, TubeCapRoleName(TubeCapStyleOf(committed)), version.BodyFrom, version.BodyTo), "Design.TubeCap.Apply.Versions"),
            new(CadTexts["TubeCap.Identity.Confirm.Records"], CadTexts["TubeCap.TrialCard.ApplyRecords"], "Design.TubeCap.Apply.Records"),
        };
        if (migrate) lines.Add(new(CadTexts["TubeCap.Identity.Label"], CadTexts["TubeCap.TrialCard.ApplyMigration"], "Design.TubeCap.Apply.Migration"));
        // Only the first issue of an invalid model is listed.
        if (!model.IsValid) lines.Add(new(CadTexts["TubeCap.TrialCard.ApplyIssues"], TubeCapIssueText(model.Issues[0].Code, model.Issues[0].Message), "Design.TubeCap.Apply.Issues"));
        var answer = await AskTubeCapAsync(CadTexts["TubeCap.TrialCard.ApplyTitle"], CadTexts.Format("TubeCap.TrialCard.ApplyBody", _tcapName),
            "apply", CadTexts["TubeCap.TrialCard.ApplyConfirm"], [], lines);
        // Any answer other than "apply", or a change of editor during the dialog, ends without
        // writing.
        if (answer != "apply" || edit != _tcapEdit) return;
        // Values edited while the dialog was open make the trial stale, so nothing is applied.
        if (!TubeCapSameValues(TubeCapValues(), before)) { vm.SetLocalizedStatus(() => CadTexts["TubeCap.Identity.Confirm.Stale"]); return; }
        SetTubeCapValues(next);
        vm.RefreshResolution();
        // The from/to note is assigned before the migration or step call below.
        _tcapNote = () => CadTexts.Format("TubeCap.Host.TrialApplied", decision.From, decision.To);
        // When the identity needs migration, the new values go through migration; otherwise the
        // change is recorded as an "applyTrial" step against the earlier values.
        if (migrate) await MigrateTubeCapAsync(next, true, "applyTrial");
        else TubeCapStepChanged("applyTrial", before);
    }
}
