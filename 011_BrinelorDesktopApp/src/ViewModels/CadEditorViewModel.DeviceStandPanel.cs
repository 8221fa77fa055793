/*
 * Builds the text for the device stand template panel: the card detail line, the summary lines,
 * the header with its member chips, and the issues block with its fix actions.
 * RefreshDeviceStandPanel is the entry point. It evaluates the current parameter values, takes the
 * newest result or else the committed one, fills the shared header, and then hands the same values
 * and models to each block refresher in turn. Sizes come from the result's measurements, while
 * clearance, angle, stability and charging come from evaluating parameters. Fix actions are
 * strings of the form "prefix:key=value;key=value", which are parsed into readable labels.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Geometry;
using TorviNia.Core.Templates;
using TorviNia.Core.Importing;
using Telrabex.SharpEngine.Core;
using Microsoft.Win32;
using SkiaSharp;
using AbSceneNode = Telrabex.SharpEngine.SceneNodes.SceneNode;
using AbTransform = Telrabex.SharpEngine.Transformations.Transform;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary> 설정되어 있으면 판 상태를 막힘으로 보인다. </summary>
    private string? _standBlocked;

    /// <summary>
    /// Each output is listed as its role name plus a revision, and outputs without a revision show
    /// as v1. For example, one output at revision 2 and one with none give "… v2 / … v1".
    /// </summary>
    internal static string DeviceStandDetail(CadPartSetTemplateInstance instance)
    {
        var values = instance.Parameters;
        var pieces = string.Join(" / ", instance.Outputs.Select(o => $"{DeviceStandRoleName(o.Role)} v{o.Revision ?? 1}"));
        // The struct value is passed twice, once raw and once as its display name, so the format
        // string can show both.
        return UiTexts.Format(
            "DeviceStand.Card.Detail",
            DeviceStandParameterResolver.E(values, "struct"),
            DeviceStandStructureName(DeviceStandParameterResolver.E(values, "struct")),
            DeviceStandChoiceName("usage", DeviceStandParameterResolver.E(values, "usage")),
            DeviceStandChoiceName("orient", DeviceStandParameterResolver.E(values, "orient")),
            pieces,
            instance.ResultVersion);
    }

    /// <summary>
    /// Joins the print pose text with a support note. That note depends on the measured overhang
    /// for this output's role in that pose.
    /// </summary>
    private string DeviceStandPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        // A missing pose counts as base-down. Any unrecognised pose also shows the base-down text,
        // but the measurement lookup still uses the raw pose string.
        var pose = output.PrintPose ?? "base-down";
        var poseText = CadTexts[pose switch
        {
            "side-down" => "Design.Output.Pose.SideDown",
            "back-down" => "Design.Output.Pose.BackDown",
            _ => "Design.Output.Pose.BaseDown",
        }];
        // A missing overhang measurement reads as 0, so it produces the no-support text.
        var overhang = instance.Measurements.GetValueOrDefault(output.Role + ".overhang." + pose);
        // The threshold is inclusive. An overhang of 5 asks for support and shows 5 with no
        // decimals, while 4.9 reads as no support needed.
        return poseText + (overhang >= 5 ? CadTexts.Format("DeviceStand.Panel.NeedsSupport", DsNumber(overhang, 0)) : CadTexts["DeviceStand.Panel.NoSupport"]);
    }

    /// <summary> 고른 판의 전체·조각 크기, 장치 외형, 여유, 안정, 충전, 용도, 판정과 개수를 한 줄씩 모은다. </summary>
    internal IReadOnlyList<DeskPlateLine> DeviceStandSummaryLines(CadPartSetTemplateInstance shown)
    {
        var m = shown.Measurements;
        // Missing measurements read as zero here, as they do in the device text.
        double M(string key) => m.GetValueOrDefault(key);
        // Clearance, angle, stability, charging and usage come from evaluating the instance's
        // parameters, while the sizes below come from its measurements.
        var m0 = DeviceStandParameterResolver.Evaluate(shown.Parameters);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeviceStand.Panel.Whole"], CadTexts.Format("DeviceStand.Panel.WholeValue", DsT3(M("env.x"), M("env.y"), M("env.z")), shown.ResultVersion), "Design.DeviceStand.Summary.Whole"),
        };
        // Adds one line per output in output order, each with its measured size, its revision (v1
        // when missing) and its pose text.
        foreach (var piece in shown.Outputs)
            lines.Add(new(DeviceStandRoleName(piece.Role), CadTexts.Format("DeviceStand.Panel.PieceValue", DsT3(M(piece.Role + ".x"), M(piece.Role + ".y"), M(piece.Role + ".z")), piece.Revision ?? 1, DeviceStandPoseText(shown, piece)), "Design.DeviceStand.Summary.Piece." + piece.Role));
        // The device envelope line is added only when the model gives exactly three extents.
        if (m0.DeviceEnvelope is { Length: 3 } env)
            lines.Add(new(CadTexts["DeviceStand.Panel.DeviceEnvelope"], DsT3(env[0], env[1], env[2]), "Design.DeviceStand.Summary.Device"));
        // Shows the computed clearance, the measured clearance (or a dash when "g.measured" is
        // absent), and the angle with its complement. An angle of 65 shows as 65 and 25.
        lines.Add(new(CadTexts["DeviceStand.Panel.Clearance"], CadTexts.Format("DeviceStand.Panel.ClearanceValue", DsMm(m0.G), m.TryGetValue("g.measured", out var gMeasured) ? DsMm(gMeasured) : "—", DsNumber(m0.Angle, 2), DsNumber(90 - m0.Angle, 2)), "Design.DeviceStand.Summary.Clearance"));
        // The stability text changes when the centre falls outside the support, and its basis
        // reads as pads or base.
        if (m0.Stability is { } stab)
            lines.Add(new(CadTexts["DeviceStand.Panel.Stability"], CadTexts.Format(stab.Inside ? "DeviceStand.Panel.StabilityValue" : "DeviceStand.Panel.StabilityOut", UiTexts[stab.Pads ? "DeviceStand.Arg.basis.pads" : "DeviceStand.Arg.basis.base"], DsMm(stab.Margin)), "Design.DeviceStand.Summary.Stability"));
        lines.Add(new(CadTexts["DeviceStand.Panel.Charging"], CadTexts["DeviceStand.Panel.ChargingState." + m0.ChargingState], "Design.DeviceStand.Summary.Charging"));
        // Any usage other than "tablet" is shown as phone.
        lines.Add(new(CadTexts["DeviceStand.Panel.UsageState"], CadTexts[m0.Usage == "tablet" ? "DeviceStand.Panel.UsageTablet" : "DeviceStand.Panel.UsagePhone"], "Design.DeviceStand.Summary.Usage"));
        // The model verdict is always the yes text here.
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Model"], CadTexts["DeviceStand.Panel.Judge.ModelYes"], "Design.DeviceStand.Summary.Model"));
        // The default-size verdict holds only when the whole envelope and every part's three sizes
        // were measured and none of them exceeds 90.
        bool fine = new[] { "env.x", "env.y", "env.z" }
            .Concat(shown.Outputs.SelectMany(o => new[] { o.Role + ".x", o.Role + ".y", o.Role + ".z" })).All(k => m.TryGetValue(k, out var size) && size <= 90);
        // For example, an env.z of 91, or any part missing its z measurement, gives the over-limit
        // text.
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Default"], fine ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes", DeviceStandParameterResolver.F(90)) : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver", DeviceStandParameterResolver.F(90)), "Design.DeviceStand.Summary.Default"));
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Device"], DeviceStandDeviceText(shown), "Design.DeviceStand.Summary.Target"));
        lines.Add(new(CadTexts["DeskPlate.Summary.Count"], CadTexts.Format("DeviceStand.Summary.CountValue", shown.Outputs.Count), "Design.DeviceStand.Summary.Count"));
        return lines;
    }

    /// <summary>
    /// Lists the preview printer and its build volume next to each piece's measured size, with
    /// missing sizes reading as 0.
    /// </summary>
    private string DeviceStandDeviceText(CadPartSetTemplateInstance shown)
    {
        var volume = _previewBuildVolume;
        var m = shown.Measurements;
        return CadTexts.Format(
            "LiddedBox.Panel.Judge.DeviceValue",
            PreviewPrinterDisplayName,
            DeviceStandParameterResolver.F(volume.Width),
            DeviceStandParameterResolver.F(volume.Depth),
            DeviceStandParameterResolver.F(volume.Height),
            string.Join(
                CadTexts["Template.Host.ListSeparator"],
                shown.Outputs.Select(o => CadTexts.Format(
                    "DeviceStand.Panel.TargetPiece",
                    DeviceStandRoleName(o.Role),
                    DsT3(m.GetValueOrDefault(o.Role + ".x"), m.GetValueOrDefault(o.Role + ".y"), m.GetValueOrDefault(o.Role + ".z"))))));
    }

    /// <summary> 판의 머리와 블록 전체를 다시 그린다. </summary>
    private void RefreshDeviceStandPanel()
    {
        // Does nothing unless the stand panel exists, is the settings view currently shown, and
        // has an edit session.
        if (_standPanel is not { } vm || !ReferenceEquals(vm, TemplateSettings) || _standEdit is not { } edit) return;

        var values = DeviceStandValues();
        var model = DeviceStandParameterResolver.Evaluate(values);
        // The newest build result wins; otherwise the committed instance is used, and this may be
        // null.
        var result = _standResult ?? edit.Committed;
        // The live model is drawn only when it is valid and has geometry. Otherwise the result's
        // parameters are drawn, and only with no result at all does an invalid live model get
        // shown.
        var shownModel = model.IsValid && model.HasGeometry ? model : result is null ? model : DeviceStandParameterResolver.Evaluate(result.Parameters);

        // A block reason overrides every edit state. A draft with errors reads as uncommitted,
        // while a clean draft or a stale session reads as pending. All other states depend on
        // whether the current result can be used.
        string state = CadTexts[_standBlocked is not null
            ? "DeskPlate.State.Blocked"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            }];

        _standHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        // The suite line follows the live, possibly unbuilt values. The summary line below
        // describes the built result instead.
        _standHeader.SuiteLine = CadTexts.Format("DeviceStand.Panel.SuiteLine", _standName, DeviceStandStructureName(model.Structure), DeviceStandChoiceName("usage", model.Usage), DeviceStandChoiceName("orient", model.Orient));
        if (result is null)
        {
            _standHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", state);
        }
        else
        {
            var m = result.Measurements;
            // The header reads both the measurements and the re-evaluated parameters from the
            // result, so unapplied edits do not change what it reports as built.
            var resultModel = DeviceStandParameterResolver.Evaluate(result.Parameters);
            _standHeader.SummaryLine = CadTexts.Format(
                "DeviceStand.Panel.Header",
                DsT3(m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")),
                DsMm(resultModel.G),
                DeviceStandAngleText(resultModel, result.Parameters),
                CadTexts["DeviceStand.Panel.ChargingState." + resultModel.ChargingState],
                result.ResultVersion,
                state);
        }

        // Chips are rebuilt from scratch on every refresh, which keeps removed roles from
        // lingering.
        _standHeader.Members.Clear();
        var members = DeviceStandTemplateDefinition.Members(model.Structure);
        // With a result, chips follow its outputs. Without one, they follow the members of the
        // current structure.
        var shownRoles = result?.Outputs.Select(o => o.Role).ToArray() ?? members.ToArray();
        foreach (var role in shownRoles)
        {
            int revision = result?.Outputs.FirstOrDefault(o => o.Role == role)?.Revision ?? 1;
            // A built role that the current structure no longer contains gets the retire badge
            // with its last revision instead of "vN".
            string badge = members.Contains(role)
                ? "v" + revision.ToString(CultureInfo.InvariantCulture)
                : CadTexts.Format("DeviceStand.Panel.MemberRetire", revision);
            // Each chip captures its own role for selection and is highlighted when that role has
            // focus.
            _standHeader.Members.Add(new DeskPlateChip(DeviceStandRoleName(role), badge, "Design.DeviceStand.Member." + role, new RelayCommand(() => SelectDeviceStandMember(role)), role == _standFocusRole));
        }
        // Members of the current structure that have not been built yet get a "new" chip with no
        // command.
        foreach (var role in members.Where(r => !shownRoles.Contains(r)))
            _standHeader.Members.Add(new DeskPlateChip(DeviceStandRoleName(role), CadTexts["DeviceStand.Panel.MemberNew"], "Design.DeviceStand.Member." + role, null, false));
        // Listeners are notified once after the whole list is rebuilt, not once per chip.
        _standHeader.NotifyMembers();
        vm.HeaderContent = _standHeader;

        // The charging block is not given the result. The observation refresh runs last, after
        // every block is set.
        RefreshDeviceStandIssues(vm, values, model, edit);
        RefreshDeviceStandDeviceBlocks(vm, values, model, shownModel, result);
        RefreshDeviceStandStandBlocks(vm, values, model, shownModel, result);
        RefreshDeviceStandChargingBlocks(vm, values, model, shownModel);
        RefreshDeviceStandObservation();
    }

    /// <summary>
    /// When angMode is "vert", the beta wording is chosen. Both wordings receive the angle and its
    /// complement.
    /// </summary>
    private string DeviceStandAngleText(DeviceStandModel model, IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CadTexts.Format(
            DeviceStandParameterResolver.E(values, "angMode") == "vert" ? "DeviceStand.Panel.AngleBeta" : "DeviceStand.Panel.AngleAlpha",
            DsNumber(model.Angle, 2),
            DsNumber(90 - model.Angle, 2));

    private void RefreshDeviceStandIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, DeviceStandModel model, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns an action into an id segment by replacing ':', '=' and ';' with dots. For example,
        // "set:a=1;b=2" becomes "set.a.1.b.2".
        static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');

        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();

        // Fix actions use the "soft" tone, which the caption check below looks for.
        void AddFix(string label, string fixAction, string id) =>
            actions.Add(new DeskPlateAction(label, new RelayCommand(() => CorrectDeviceStand(fixAction)), id, "soft", ""));

        // At most four model issues become danger notices.
        foreach (var issue in model.Issues.Take(4))
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, issue.ParameterId), TemplateIssueText(vm, issue.Code, issue.Message)), "Design.DeviceStand.Issue." + issue.Code));

        // A geometry failure is reported only when the parameters validate but the session is
        // still invalid and a failure has been recorded. Each trace entry in it becomes its own
        // fix action.
        if (model.IsValid && edit.State == TemplateEditState.Invalid && _standFailure is { } failure)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failure.Resource), failure.Detail()), "Design.DeviceStand.Issue.Geometry"));
            foreach (var geometryFix in failure.Trace)
                AddFix(DeviceStandFixLabel(geometryFix), geometryFix, "Design.DeviceStand.Fix.Geometry." + Id(geometryFix));
        }

        foreach (var fix in DeviceStandParameterResolver.Fixes(values, model))
        {
            // Needing confirmation takes precedence over a remaining-count note. A fix with
            // neither gets no suffix.
            var suffix = fix.NeedsConfirm
                ? CadTexts["DeviceStand.Panel.FixConfirm"]
                : fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : "";
            AddFix(DeviceStandFixLabel(fix.Action) + suffix, fix.Action, "Design.DeviceStand.Fix." + fix.IssueCode + "." + Id(fix.Action));
        }

        // Adds at most one locate action, for the first issue tied to a parameter.
        foreach (var issue in model.Issues.Where(i => i.ParameterId is not null).Take(1))
            actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(() => DeviceStandLocate(issue.ParameterId!)), "Design.DeviceStand.Issue.LocateRule", "ghost", ""));

        // Uses an ordinal prefix match on the note code. Field labels are de-duplicated before
        // joining.
        var dormant = model.Notes.Where(n => n.Code.StartsWith("N-STAND-DORMANT", StringComparison.Ordinal)).ToArray();
        if (dormant.Length != 0)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts.Format("DeviceStand.Panel.DormantInputs", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], dormant.Select(n => DeviceStandFieldLabel(n.Field)).Distinct())), "Design.DeviceStand.Issue.Dormant"));

        // With no notices the block is removed, which also drops any fix actions collected without
        // a notice.
        if (notices.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }

        var block = StandBlock("issues");
        // The "ghost" locate action does not count, so the fix caption appears only when a soft
        // fix exists.
        block.Caption = CadTexts[actions.Any(a => a.Tone == "soft") ? "PenHolder.Panel.FixCaption" : "PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>
    /// Takes the text after the first colon (or the whole action if there is none), splits it on
    /// ';', and labels each pair. For example, "fix:angle=65;usage=tablet" yields the angle field
    /// set to a formatted 65 and the usage field set to its tablet choice name, joined by the list
    /// separator.
    /// </summary>
    private string DeviceStandFixLabel(string action)
    {
        var separator = CadTexts["Template.Host.ListSeparator"];
        var body = action.Contains(':', StringComparison.Ordinal) ? action[(action.IndexOf(':') + 1)..] : action;
        return string.Join(separator, body.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
        {
            // Splits only at the first '='. A pair with no '=' gets an empty value, which then
            // goes through the choice-name lookup.
            var parts = pair.Split('=', 2);
            var key = parts[0];
            var raw = parts.Length > 1 ? parts[1] : "";
            // Numbers are parsed with the invariant culture, so "2.5" reads the same in every UI
            // locale. Only the exact strings "true" and "false" map to on and off.
            var value = double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? DsNumber(number, 2)
                : raw is "true" or "false"
                    ? CadTexts[raw == "true" ? "DeviceStand.Panel.On" : "DeviceStand.Panel.Off"]
                    : DeviceStandChoiceName(key, raw);
            return CadTexts.Format("PenHolder.Panel.FixSet", DeviceStandFieldLabel(key), value);
        }));
    }
}
