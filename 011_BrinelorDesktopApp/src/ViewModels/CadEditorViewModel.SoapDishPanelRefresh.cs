/*
 * Builds the soap dish panel's text: the summary rows for the result being shown, a build-volume
 * fit line, the tab labels, the header (state, suite line, summary and member chips) and a notice
 * telling whether values come from the current draft or the last valid result.
 * RefreshSoapDishPanel is the entry point. It returns early unless the soap dish panel is the
 * active TemplateSettings and an edit exists. It then picks which model to read from, fills
 * _sdhHeader, and calls the tab-label, issue, block, summary and observation refreshers in a fixed
 * order. State shared across these methods lives in the _sdh fields and _previewBuildVolume.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
        /// <summary>
        /// When non-null, the header state reads Blocked, and this takes precedence over evaluating
        /// and every edit state.
        /// </summary>
        private string? _sdhBlocked;

        /// <summary>
        /// Rows come in a fixed order: printed envelope, one row per output, capacity or drain,
        /// four status rows, build-volume fit, the 90 check, and an unverified real-world row.
        /// Measurements are keyed "env.x/y/z" and "&lt;role&gt;.x/y/z", and a missing key reads as
        /// 0.
        /// </summary>
        internal IReadOnlyList<DeskPlateLine> SoapDishSummaryLines(CadPartSetTemplateInstance shown)
        {
            // Can be null, so every row derived from the model below is guarded and simply left
            // out when nothing is cached.
            var model = SoapDishParameterResolver.TryCached(shown.Parameters);
            var m = shown.Measurements;
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["SoapDish.Summary.Printed"],
                    CadTexts.Format("SoapDish.Summary.PrintedValue",
                        SdhT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")]),
                        shown.Outputs.Count,
                        shown.ResultVersion),
                    "Design.SoapDish.Summary.Printed"),
            };

            foreach (var output in shown.Outputs)
            {
                // Axis order x, y, z matches the envelope row, so SdhT3 formats both the same way.
                double[] size =
                [
                    m.GetValueOrDefault(output.Role + ".x"),
                    m.GetValueOrDefault(output.Role + ".y"),
                    m.GetValueOrDefault(output.Role + ".z"),
                ];
                // An output with no revision is shown as revision 1, and the row id carries the
                // role so each member row stays distinct.
                lines.Add(new DeskPlateLine(
                    CadTexts.Format("SoapDish.Summary.Member", SoapDishRoleName(output.Role)),
                    CadTexts.Format("SoapDish.Summary.MemberValue", SdhT3(size), output.Revision ?? 1, SoapDishPoseText(shown, output)),
                    "Design.SoapDish.Summary.Member." + output.Role));
            }

            // Capacity wins over drain; the drain row appears only when the model has no capacity
            // and Drain is true.
            if (model?.Capacity is { } capacity)
            {
                lines.Add(new DeskPlateLine(
                    CadTexts["SoapDish.Summary.Capacity"],
                    CadTexts.Format("SoapDish.Summary.CapacityValue", SdhMl(capacity.RecommendedVolume), SdhMl(capacity.Volume)),
                    "Design.SoapDish.Summary.Capacity"));
            }
            else if (model is not null && model.Drain)
            {
                // A retention depth strictly above 0.05 switches to the retention wording, so
                // exactly 0.05 still uses the plain drain text. The drain direction is read from
                // the shown parameters, not from the model.
                lines.Add(new DeskPlateLine(
                    CadTexts["SoapDish.Summary.Drain"],
                    CadTexts.Format(
                        model.RetentionDepth > 0.05 ? "SoapDish.Summary.DrainRetention" : "SoapDish.Summary.DrainValue",
                        SoapDishChoiceName("dr.dir", SoapDishParameterResolver.E(shown.Parameters, "dr.dir")),
                        SdhNumber(model.Slope.Angle, 2),
                        SdhMl(model.RetentionVolume)),
                    "Design.SoapDish.Summary.Drain"));
            }

            // Each status part is a text key built from its enum-like value plus an optional "why"
            // suffix; the suffix is omitted when there are no reasons.
            if (model?.Status is { } status)
            {
                lines.Add(new DeskPlateLine(
                    CadTexts["SoapDish.Status.Structure"],
                    CadTexts["SoapDish.Status.Structure." + status.Structure],
                    "Design.SoapDish.Status.Structure"));

                // SupportWhy is a single key; an empty string means no reason and adds nothing.
                var support = CadTexts["SoapDish.Status.Support." + status.Support]
                    + (status.SupportWhy.Length > 0
                        ? CadTexts.Format("SoapDish.Status.Why", CadTexts["SoapDish.Status.SupportWhy." + status.SupportWhy])
                        : "");
                lines.Add(new DeskPlateLine(CadTexts["SoapDish.Status.Support"], support, "Design.SoapDish.Status.Support"));

                // The same key serves as the row label and as the prefix of the value text, so
                // drain and collect dishes get matching wording.
                var waterKey = model.Drain ? "SoapDish.Status.Drain" : "SoapDish.Status.Collect";
                // Each reason is translated on its own and the results are joined; for example two
                // reasons a and b become "text(a) sep text(b)" inside the Why wrapper.
                var water = CadTexts[waterKey + "." + status.Water]
                    + (status.WaterWhy.Count > 0
                        ? CadTexts.Format("SoapDish.Status.Why",
                            string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                                status.WaterWhy.Select(w => CadTexts["SoapDish.Status.WaterWhy." + w])))
                        : "");
                lines.Add(new DeskPlateLine(CadTexts[waterKey], water, "Design.SoapDish.Status.Water"));

                var fit = CadTexts["SoapDish.Status.Fit." + status.Fit]
                    + (status.FitWhy.Count > 0
                        ? CadTexts.Format("SoapDish.Status.Why",
                            string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                                status.FitWhy.Select(w => CadTexts["SoapDish.Status.FitWhy." + w])))
                        : "");
                lines.Add(new DeskPlateLine(CadTexts["SoapDish.Status.Fit"], fit, "Design.SoapDish.Status.Fit"));
            }

            // Uses the preview printer's build volume rather than anything stored in the result.
            lines.Add(new DeskPlateLine(CadTexts["SoapDish.Status.Print"], SoapDishDeviceText(shown), "Design.SoapDish.Status.Print"));

            // Every envelope axis and every output axis must be at most 90.000001, so a 90.0000005
            // reading from rounding still passes while 90.01 fails. A missing measurement reads 0
            // and passes.
            var fitsDefault =
                new[] { "env.x", "env.y", "env.z" }.All(k => m.GetValueOrDefault(k) <= 90.000001)
                && shown.Outputs.All(o => new[] { ".x", ".y", ".z" }.All(a => m.GetValueOrDefault(o.Role + a) <= 90.000001));
            lines.Add(new DeskPlateLine(
                CadTexts["PenHolder.Panel.Judge.Default"],
                fitsDefault
                    ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes", SoapDishParameterResolver.R(90d, 2))
                    : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver", SoapDishParameterResolver.R(90d, 2)),
                "Design.SoapDish.Summary.Default"));

            // Always reported as unverified; nothing in this code checks the real object.
            lines.Add(new DeskPlateLine(
                CadTexts["SoapDish.Status.Real"],
                CadTexts["SoapDish.Status.Real.unverified"],
                "Design.SoapDish.Status.Real"));
            return lines;
        }

        /// <summary>
        /// Each output's x, y and z are compared with the build volume's width, depth and height.
        /// An excess of at most 1e-06 counts as fitting. For example, size 120×80×40 against
        /// 100×100×100 gives excess 20, −20, −60, so only W is listed, with 20.
        /// </summary>
        private string SoapDishDeviceText(CadPartSetTemplateInstance shown)
        {
            var volume = _previewBuildVolume;
            var m = shown.Measurements;
            var pieces = new List<string>();
            foreach (var output in shown.Outputs)
            {
                double[] size =
                [
                    m.GetValueOrDefault(output.Role + ".x"),
                    m.GetValueOrDefault(output.Role + ".y"),
                    m.GetValueOrDefault(output.Role + ".z"),
                ];
                double[] excess = [size[0] - volume.Width, size[1] - volume.Depth, size[2] - volume.Height];
                var name = SoapDishRoleName(output.Role);
                if (excess.All(v => v <= 1e-06))
                {
                    pieces.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", name));
                }
                else
                {
                    // Indexed by the excess array's position, so the order here has to stay W, D,
                    // H.
                    string[] axes =
                    [
                        CadTexts["PenHolder.Panel.Axis.W"],
                        CadTexts["PenHolder.Panel.Axis.D"],
                        CadTexts["PenHolder.Panel.Axis.H"],
                    ];
                    // The index is kept through Where so each listed excess keeps its own axis
                    // name.
                    var over = string.Join(CadTexts["Template.Host.ListSeparator"],
                        excess.Select((v, i) => (v, i))
                            .Where(p => p.v > 1e-06)
                            .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess", axes[p.i], SdhMm(p.v))));
                    pieces.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", name, over));
                }
            }

            // With no outputs, the piece list joins to an empty string while the printer and
            // volume are still shown.
            return CadTexts.Format("LiddedBox.Panel.Judge.DeviceValue",
                PreviewPrinterDisplayName,
                SoapDishParameterResolver.R(volume.Width, 2),
                SoapDishParameterResolver.R(volume.Depth, 2),
                SoapDishParameterResolver.R(volume.Height, 2),
                string.Join(CadTexts["Template.Host.ListSeparator"], pieces));
        }

        /// <summary>
        /// Labels depend on the current draft's style: "S02" gives the support tab the grid label,
        /// and "S01" gives the tray tab the clean label. Other styles go through
        /// TemplateUiText.Resolve with the drain or tray fallback. A missing tab is skipped.
        /// </summary>
        private void RefreshSoapDishTabLabels(TemplateSettingsViewModel vm)
        {
            var style = SoapDishParameterResolver.E(SoapDishValues(), "style");
            var prefix = SoapDishSettingsPresentation.Definition.AutomationPrefix;

            var support = vm.Tabs.FirstOrDefault(t => t.Id == "support");
            if (support is not null)
            {
                support.Label = style == "S02"
                    ? CadTexts["SoapDish.Tab.SupportGrid"]
                    : TemplateUiText.Resolve(TemplateUiText.TabKey(prefix, "support"), CadTexts["SoapDish.Tab.SupportDrain"]);
            }

            var tray = vm.Tabs.FirstOrDefault(t => t.Id == "tray");
            if (tray is not null)
            {
                tray.Label = style == "S01"
                    ? CadTexts["SoapDish.Tab.CleanEnv"]
                    : TemplateUiText.Resolve(TemplateUiText.TabKey(prefix, "tray"), CadTexts["SoapDish.Tab.TrayClean"]);
            }
        }

        private void RefreshSoapDishPanel()
        {
            // Only refreshes while the soap dish panel is the one shown; a stale panel reference
            // makes this a no-op.
            var panel = _sdhPanel;
            if (panel is null || !ReferenceEquals(panel, TemplateSettings))
                return;
            var edit = _sdhEdit;
            if (edit is null)
                return;

            var values = SoapDishValues();
            // The model is computed for the current draft values; evaluating means it is not final
            // yet.
            var (model, evaluating) = SoapDishModelFor(values);
            // A fresh result takes precedence over the committed one.
            var shown = _sdhResult ?? edit.Committed;
            var shownModel = shown is null ? null : SoapDishParameterResolver.TryCached(shown.Parameters);
            var hasDraftErrors = edit.DraftErrors.Count > 0;

            // The current model is usable only with no draft errors, when it exists, has geometry,
            // is drawable, is not evaluating and has no issue coded "C-FIELD".
            var usable = !(hasDraftErrors || model is null || !model.HasGeometry || !model.Drawable || evaluating)
                && model.Issues.All(i => i.Code != "C-FIELD");
            // Fallback order: the shown result's cached model, then the current model if it has
            // geometry, no draft errors and is not evaluating (even if undrawable or flagged
            // "C-FIELD"), otherwise null.
            var source = usable
                ? model
                : shownModel ?? (!hasDraftErrors && model is not null && model.HasGeometry && !evaluating ? model : null);

            // With draft errors the shown model is the only likely source, so a missing cache
            // entry for it triggers WarmSoapDish on its parameters.
            if (hasDraftErrors && shown is not null && shownModel is null)
                WarmSoapDish(shown.Parameters);

            var style = SoapDishParameterResolver.E(values, "style");

            // Precedence is blocked, then evaluating, then the edit state. A draft with errors
            // reads Uncommitted and a clean draft reads Pending. Any state not listed reads Valid
            // or Failed, depending on CanUseCurrentResult.
            string stateKey;
            if (_sdhBlocked is not null)
            {
                stateKey = "DeskPlate.State.Blocked";
            }
            else if (evaluating)
            {
                stateKey = "SoapDish.State.Evaluating";
            }
            else
            {
                stateKey = edit.State switch
                {
                    TemplateEditState.Building => "DeskPlate.State.Building",
                    TemplateEditState.Invalid => "Template.Host.State.Invalid",
                    TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                    TemplateEditState.Stale => "DeskPlate.State.Pending",
                    _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
                };
            }
            var state = CadTexts[stateKey];

            _sdhHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];

            // Soap length, width and thickness come from the draft values, each rounded to 2
            // places, not from the shown result.
            var soap = CadTexts.Format("SoapDish.Panel.SoapValue",
                SoapDishParameterResolver.R(SoapDishParameterResolver.N(values, "s.L"), 2),
                SoapDishParameterResolver.R(SoapDishParameterResolver.N(values, "s.W"), 2),
                SoapDishParameterResolver.R(SoapDishParameterResolver.N(values, "s.T"), 2));

            // Drain direction is added to the suite line only for styles where Drains is true.
            _sdhHeader.SuiteLine = SoapDishTemplateDefinition.Drains(style)
                ? CadTexts.Format("SoapDish.Panel.SuiteLineDrain",
                    _sdhName,
                    SoapDishChoiceName("style", style),
                    soap,
                    SoapDishChoiceName("dimBy", SoapDishParameterResolver.E(values, "dimBy")),
                    SoapDishChoiceName("dr.dir", SoapDishParameterResolver.E(values, "dr.dir")))
                : CadTexts.Format("SoapDish.Panel.SuiteLine",
                    _sdhName,
                    SoapDishChoiceName("style", style),
                    soap,
                    SoapDishChoiceName("dimBy", SoapDishParameterResolver.E(values, "dimBy")));

            if (shown is null)
            {
                _sdhHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", state);
            }
            else
            {
                var s = shown.Measurements;
                string headline;
                // Same precedence as the summary rows: capacity first, then water status, then a
                // dash when no model is cached.
                if (shownModel?.Capacity is { } capacity)
                {
                    headline = CadTexts.Format("SoapDish.Panel.HeaderCapacity", SdhMl(capacity.RecommendedVolume));
                }
                else if (shownModel?.Status is { } status)
                {
                    headline = CadTexts[(shownModel.Drain ? "SoapDish.Status.Drain." : "SoapDish.Status.Collect.") + status.Water];
                }
                else
                {
                    headline = "—";
                }

                _sdhHeader.SummaryLine = CadTexts.Format("SoapDish.Panel.Header",
                    SdhT3([s.GetValueOrDefault("env.x"), s.GetValueOrDefault("env.y"), s.GetValueOrDefault("env.z")]),
                    shown.Outputs.Count,
                    headline,
                    shown.ResultVersion,
                    state);
            }

            // Chips are rebuilt from scratch on every refresh, and NotifyMembers below publishes
            // the whole batch at once.
            _sdhHeader.Members.Clear();
            var shownRoles = SoapDishShownRoles();
            if (SoapDishTemplateDefinition.IsTwoPiece(style))
            {
                foreach (var role in SoapDishTemplateDefinition.Members(style))
                {
                    var output = shown?.Outputs.FirstOrDefault(o => o.Role == role);
                    var revision = output is null
                        ? CadTexts["SoapDish.Panel.MemberNew"]
                        : "v" + (output.Revision ?? 1).ToString(CultureInfo.InvariantCulture);
                    // A chip is clickable only when its role has an item id or is currently shown;
                    // the focused chip is the one matching _sdhFocusRole.
                    var select = _sdhItemIds.ContainsKey(role) || shownRoles.Contains(role)
                        ? new RelayCommand(() => SelectSoapDishMember(role))
                        : null;
                    _sdhHeader.Members.Add(new DeskPlateChip(
                        SoapDishRoleName(role),
                        revision,
                        "Design.SoapDish.Member." + role,
                        select,
                        role == _sdhFocusRole));
                }
            }
            else
            {
                // Single-piece styles get one body chip that is always marked focused and has no
                // select command.
                var body = shown?.Outputs.FirstOrDefault(o => o.Role == "body");
                _sdhHeader.Members.Add(new DeskPlateChip(
                    CadTexts.Format("SoapDish.Panel.BodyChip", SoapDishRoleName("body")),
                    body is not null
                        ? "v" + (body.Revision ?? 1).ToString(CultureInfo.InvariantCulture)
                        : CadTexts["SoapDish.Panel.MemberNew"],
                    "Design.SoapDish.Member.body",
                    null,
                    true));
            }

            if (shown is not null)
            {
                // Outputs whose role is not a member of the current style stay visible as retired
                // chips with no command.
                foreach (var retired in shown.Outputs.Where(o => !SoapDishTemplateDefinition.Members(style).Contains(o.Role)))
                {
                    _sdhHeader.Members.Add(new DeskPlateChip(
                        SoapDishRoleName(retired.Role),
                        CadTexts["SoapDish.Panel.MemberRetired"],
                        "Design.SoapDish.Member.Retired." + retired.Role,
                        null,
                        false));
                }
            }

            _sdhHeader.NotifyMembers();
            panel.HeaderContent = _sdhHeader;
            // Issues receive the edit, and the summary receives only the shown result; the three
            // block refreshers also receive the chosen source.
            RefreshSoapDishTabLabels(panel);
            RefreshSoapDishIssues(panel, values, model, evaluating, edit);
            RefreshSoapDishSoapBlocks(panel, values, model, evaluating, source, shown);
            RefreshSoapDishSupportBlocks(panel, values, model, evaluating, source, shown);
            RefreshSoapDishTrayBlocks(panel, values, model, evaluating, source, shown);
            RefreshSoapDishSummary(panel, values, model, evaluating, shown);
            RefreshSoapDishObservation();
        }

        /// <summary>
        /// Returns null while pending or when there is no source. A warning is returned when
        /// reading the current model while it is invalid, and a last-valid notice when reading
        /// another model while the current draft has problems.
        /// </summary>
        private DeskPlateNotice? SoapDishSourceNotice(
            SoapDishModel? current,
            bool pending,
            SoapDishModel? source,
            CadPartSetTemplateInstance? shown,
            string id)
        {
            if (pending || source is null)
                return null;

            // The null-forgiving operator is backed by source being non-null and reference-equal
            // to current.
            if (ReferenceEquals(source, current) && !current!.IsValid)
            {
                return new DeskPlateNotice(
                    PpNoticeKind.Warning,
                    CadTexts["SoapDish.Panel.ReadCurrentConflict"],
                    "Design.SoapDish.Read." + id);
            }

            if (!ReferenceEquals(source, current) && shown is not null)
            {
                // A null or valid current model still warns when draft errors exist. For example,
                // valid current values with one draft error give "read last valid vN".
                if (current is null || current.IsValid)
                {
                    var draftErrors = _sdhEdit?.DraftErrors;
                    if (draftErrors is null || draftErrors.Count <= 0)
                        return null;
                }

                return new DeskPlateNotice(
                    PpNoticeKind.Warning,
                    CadTexts.Format("SoapDish.Panel.ReadLastValid", shown.ResultVersion),
                    "Design.SoapDish.Read." + id);
            }

            return null;
        }
}
