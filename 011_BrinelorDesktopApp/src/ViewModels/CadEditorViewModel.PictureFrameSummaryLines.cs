/*
 * Builds the picture-frame panel and summary text for the CAD editor, and packs per-instance
 * output histories into a size-limited project payload. PictureFrameOutputsPayload serializes the
 * histories and trims them until they fit. RefreshPictureFramePanel recomputes values, candidate
 * and saved models, then rebuilds the header chips and calls the block refreshers, which use
 * helpers such as PfrBlock, PfrClear, PictureFrameStatusLines and PictureFrameSourceNotice.
 * Summary and status lines read only cached evaluator results, except
 * PictureFrameSavedModelOrEvaluate, and depend on the current preview printer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
  /// <summary>
  /// When non-null, the panel state reads Blocked, ahead of every other state.
  /// </summary>
  string? _pfrBlocked;
  internal const string PictureFrameOutputsKey = "f25.outputs";
  // The payload has a 64 KiB project budget, less 8 KiB of headroom.
  const long PictureFrameOutputsBudget =
    64L * 1024 - 8L * 1024;

  /// <summary>
  /// Mutates the caller's dictionary: it drops one superseded record or one whole history per pass
  /// and reserializes until the counted size fits. It returns null once every history is gone.
  /// </summary>
  JsonElement? PictureFrameOutputsPayload(
    Dictionary<Guid, List<PictureFrameOutputRecord>> records)
  {
    // Allowance example: 57344 bytes less 9000 reported for this key leaves 48344. If the report
    // exceeds 57344, the budget is negative, every history is removed, and the result is null.
    long budget = PictureFrameOutputsBudget - _session.ProjectExtensionBytes(
      PictureFrameOutputsKey);
    while (records.Count > 0)
    {
      // Instance and item GUIDs use the "N" format (32 hex digits, no hyphens), and each record
      // becomes a map with one-letter keys under a version-1 envelope.
      var payload = JsonSerializer.SerializeToElement(
        new Dictionary<string, object?>
        {
          ["v"] = 1,
          ["items"] = records.ToDictionary(
            p => p.Key.ToString("N"),
            p => p.Value.Select(r =>
              new Dictionary<string, object?>
              {
               ["i"] = r.ItemId.ToString("N"),
               ["r"] = r.Role,
               ["iv"] = r.InstanceVersion,
               ["v"] = r.Revision,
               ["m"] = r.Geometry,
               ["g"] = r.Rule,
               ["p"] = r.Pose,
               ["s"] = r.Size,
               ["d"] = r.Device,
               ["t"] = r.Time,
               ["a"] = r.Action
              }).ToArray())
        });
      // The size test uses the archive's own counted-bytes measure, not the raw length of the
      // element.
      if (DesktopProjectArchive.ExtensionCountedBytes(
        PictureFrameOutputsKey, payload) <= budget)
        return payload;
      // A record is superseded when a later entry in the same list has the same ItemId. The oldest
      // such record by ordinal Time wins, with ties going to the lower index. For example, in
      // [A@t1, B@t2, A@t3], A@t1 is the candidate.
      var candidate = records
        .SelectMany(p => p.Value.Select((r, index) => (p.Key, Record: r, Index: index)))
        .Where(x => records[x.Key].Skip(x.Index + 1).Any(later =>
          later.ItemId == x.Record.ItemId))
        .OrderBy(x => x.Record.Time, StringComparer.Ordinal)
        .ThenBy(x => x.Index)
        .FirstOrDefault();
      // FirstOrDefault on a value tuple yields a default tuple whose Record is null, which means
      // no superseded record remains.
      if (candidate.Record is not null)
      {
        // Only one record is removed before the payload is serialized again, so trimming stops as
        // soon as the size fits.
        records[candidate.Key].RemoveAt(candidate.Index);
        continue;
      }
      // Nothing superseded is left to drop: remove the history whose latest
      // entry is the oldest.
      records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time)
        .DefaultIfEmpty("").Max(StringComparer.Ordinal),
        StringComparer.Ordinal).First().Key);
    }
    // Reached only after every history has been removed without fitting.
    return null;
  }

  /// <summary>
  /// Creates a block once per id, giving it the identifier "pfr." plus the id, and reuses it on
  /// later refreshes.
  /// </summary>
  DeskPlateBlockViewModel PfrBlock(string id)
  {
    if (!_pfrBlocks.TryGetValue(id, out DeskPlateBlockViewModel? block))
      return _pfrBlocks[id] = new DeskPlateBlockViewModel($"pfr.{id}");
    return block;
  }

  /// <summary>
  /// Resets every content property to empty, null or "", so a reused block shows nothing left over
  /// from its previous fill.
  /// </summary>
  static void PfrClear(DeskPlateBlockViewModel block)
  {
    block.Lines = Array.Empty<DeskPlateLine>();
    block.Chips = Array.Empty<DeskPlateChip>();
    block.Actions = Array.Empty<DeskPlateAction>();
    block.Figure = null;
    block.FigureAccent = null;
    block.FigureDanger = null;
    block.FigureWarning = null;
    block.FigureNotice = null;
    block.FigureMuted = null;
    block.FigureCaption = "";
    block.Caption = "";
    block.Statuses = Array.Empty<DeskPlateStatusRow>();
    block.Notices = Array.Empty<DeskPlateNotice>();
    block.Progress = null;
    block.Selector = null;
  }

  internal static string PictureFrameDetail(
    CadPartSetTemplateInstance instance) => UiTexts.Format(
    "PictureFrame.Card.Detail", PictureFrameStyleName(
      PictureFrameStyleOf(instance)), instance.Outputs.Count,
    instance.ResultVersion);

  /// <summary>
  /// A stored pose is used only if it is an enum value allowed for the role. Otherwise the first
  /// allowed pose is returned, so PosesFor must list at least one pose per role.
  /// </summary>
  static string PictureFramePoseOf(
    CadPartSetTemplateInstance instance, string role)
  {
    if (instance.Parameters.TryGetValue(
      PictureFrameTemplateDefinition.PoseField(role), out var value)
      && value is TemplateEnumValue v
      && PictureFrameTemplateDefinition.PosesFor(role).Contains(v.Value))
      return v.Value;
    return PictureFrameTemplateDefinition.PosesFor(role)[0];
  }

  internal static string PictureFrameOutputPoseKey(
    CadPartSetTemplateInstance instance, string role) =>
    $"PictureFrame.Pose.{PictureFramePoseOf(instance, role)}";

  /// <summary>
  /// Combines the localized pose name with the role's print x, y and z measurements. A missing
  /// measurement falls back to the dictionary default.
  /// </summary>
  string PictureFramePoseText(
    CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
  {
    var measurements = instance.Measurements;
    string key = PictureFrameOutputPoseKey(instance, output.Role);
    return CadTexts.Format(
      "PictureFrame.Pose.Value", CadTexts[key], PfgT3([
        measurements.GetValueOrDefault($"{output.Role}.print.x"),
        measurements.GetValueOrDefault($"{output.Role}.print.y"),
        measurements.GetValueOrDefault($"{output.Role}.print.z")]));
  }

  /// <summary>
  /// Uses the preview build volume and printer name, with "" when there is no name, so cached
  /// models depend on the selected printer.
  /// </summary>
  PictureFrameDevice PictureFrameCurrentDevice()
  {
    var bed = _previewBuildVolume;
    return new PictureFrameDevice(
      PreviewPrinterDisplayName ?? "", bed.Width, bed.Depth, bed.Height);
  }

  /// <summary>
  /// May be null. Summary lines then omit the window and status lines, and a drafting refresh warms
  /// the instance.
  /// </summary>
  PictureFrameModel? PictureFrameSavedModel(
    CadPartSetTemplateInstance instance) =>
    PictureFrameEvaluator.TryCached(
      instance.Parameters, PictureFrameCurrentDevice());

  PictureFrameModel PictureFrameSavedModelOrEvaluate(
    CadPartSetTemplateInstance instance) =>
    PictureFrameEvaluator.EvaluateCached(
      instance.Parameters, PictureFrameCurrentDevice());

  /// <summary>
  /// Emits one line per status kind, in PictureFrameStatus.Keys order, for each kind the status
  /// has. A null model or status yields nothing.
  /// </summary>
  IEnumerable<DeskPlateLine> PictureFrameStatusLines(
    PictureFrameModel? model,
    IReadOnlyDictionary<string, PictureFrameEvidence>? states, string prefix)
  {
    var status = model?.Status;
    if (status is null)
      yield break;
    foreach (string kind in PictureFrameStatus.Keys)
    {
      if (!status.Has(kind))
        continue;
      string detail = PictureFrameStatusDetail(status, kind);
      if (kind == "real")
      {
        // For each evidence kind, a non-null entry in states overrides the model's record. Null
        // records and records in state "na" are left out of the joined text.
        var values = PictureFrameTemplateDefinition.EvidenceKinds.Select(k =>
          states is not null && states.TryGetValue(k, out var state)
          && state is not null ? state
          : model!.Records.GetValueOrDefault(k)).Where(r =>
          r is not null && r.State != "na").Select(r =>
          PictureFrameEvidenceText(r, true));
        detail = CadTexts.Format("PictureFrame.Status.RealValue",
          PictureFrameStatusText(status, kind), string.Join(
          CadTexts["PictureFrame.Arg.ClauseSeparator"], values));
      }
      yield return new DeskPlateLine(PictureFrameLayerName(
        status, kind), detail, prefix + "." + kind);
    }
  }

  /// <summary>
  /// Lists lines in this order: printed envelope, one line per output, window if dimensions exist,
  /// identity, then status lines. All come from the saved model only, without evaluating.
  /// </summary>
  internal IReadOnlyList<DeskPlateLine> PictureFrameSummaryLines(
    CadPartSetTemplateInstance shown)
  {
    var model = PictureFrameSavedModel(shown);
    var measurements = shown.Measurements;
    string style = PictureFrameStyleOf(shown);
    var lines = new List<DeskPlateLine>
    {
      new(CadTexts["PictureFrame.Summary.Printed"], CadTexts.Format(
        "PictureFrame.Summary.PrintedValue",
        PfgT3([measurements.GetValueOrDefault("env.x"),
        measurements.GetValueOrDefault("env.y"),
        measurements.GetValueOrDefault("env.z")]),
        shown.Outputs.Count, shown.ResultVersion),
        "Design.PictureFrame.Summary.Printed")
    };
    // Looks up the session's own part set with the same InstanceId. If none exists, no member is
    // reported missing.
    var officialLocation = _session.PartSets.FirstOrDefault(
      p => p.Instance.InstanceId == shown.InstanceId)?.Instance;
    IReadOnlyList<string> missingMembers = officialLocation is null
      ? Array.Empty<string>()
      : CadDesignSession.PictureFrameMembers(_session.Document, officialLocation)
      ?.Missing ?? Array.Empty<string>();
    foreach (var output in shown.Outputs)
    {
      // A member shows as missing only if its role is missing and the session's current output for
      // that role is still this item. Otherwise the line shows its revision (default 1) and pose.
      bool missing = missingMembers.Contains(output.Role);
      var current = officialLocation?.Output(output.Role);
      lines.Add(new DeskPlateLine(PictureFrameRoleName(output.Role, style),
        missing && current?.ItemId == output.ItemId
        ? CadTexts["PictureFrame.Summary.MemberMissing"]
        : CadTexts.Format("PictureFrame.Summary.MemberValue",
          output.Revision ?? 1, PictureFramePoseText(shown, output)),
        "Design.PictureFrame.Summary.Member." + output.Role));
    }
    // The third value is the smallest of the four margins. For example, Ml=20, Mr=22, Mb=25 and
    // Mt=18 give 18.
    if (model?.Dims is { } d)
      lines.Add(new DeskPlateLine(CadTexts["PictureFrame.Summary.Window"],
        CadTexts.Format("PictureFrame.Summary.WindowValue",
        PfgMm(d.Win.W), PfgMm(d.Win.H), PfgMm(
        Math.Min(Math.Min(d.Ml, d.Mr), Math.Min(d.Mb, d.Mt)))),
        "Design.PictureFrame.Summary.Window"));
    lines.Add(new DeskPlateLine(CadTexts["PictureFrame.Identity.Label"],
      PictureFrameIdentityText(PictureFrameIdentityOf(shown)),
      "Design.PictureFrame.Summary.Identity"));
    lines.AddRange(PictureFrameStatusLines(model, null,
      "Design.PictureFrame.Status"));
    return lines;
  }

  /// <summary>
  /// Wall values give F25-C. Width greater than height gives F25-B. Equal sizes, or a width or
  /// height that is not a number, give F25-A.
  /// </summary>
  static string PictureFramePresetOf(
    IReadOnlyDictionary<string, TemplateParameterValue> values)
  {
    if (PictureFrameParameterResolver.IsWall(values))
      return "F25-C";
    var width = values.GetValueOrDefault("ph.w") as TemplateNumberValue;
    var height = values.GetValueOrDefault("ph.h") as TemplateNumberValue;
    return width is not null && height is not null &&
      width.Value > height.Value
      ? "F25-B"
      : "F25-A";
  }

  /// <summary>
  /// Does nothing unless the panel exists, is the current TemplateSettings, and an edit is in
  /// progress.
  /// </summary>
  void RefreshPictureFramePanel()
  {
    if (_pfrPanel is null || _pfrPanel != TemplateSettings || _pfrEdit is not
      { } edit)
      return;
    var values = PictureFrameValues();
    var (candidate, pending) = PictureFrameModelFor(values);
    CadPartSetTemplateInstance? shown = _pfrResult ?? edit.Committed;
    PictureFrameModel? current = shown is null ? null :
      PictureFrameSavedModel(shown);
    bool drafting = edit.DraftErrors.Count > 0;
    // The candidate is used only when there are no draft errors, it is drawable, it is not
    // pending, and it has no C-PFR-RANGE issue. Otherwise the saved model is used. If there is no
    // saved model, a drawable, non-pending candidate whose only problem is a range issue is still
    // used, and anything else gives null.
    PictureFrameModel? decision = drafting || candidate is not { Drawable: true }
    || pending || candidate.Issues.Any(i => i.Code == "C-PFR-RANGE") ?
    current ?? (drafting || candidate is not { Drawable: true } || pending ?
    null : candidate) : candidate;
    // Drafting with a shown result but no cached model warms it, so a later refresh can find the
    // saved model.
    if (drafting && shown is not null && current is null)
      WarmPictureFrame(shown);
    string style = PictureFrameParameterResolver.Style(values);
    // State precedence runs from blocked, to evaluating, to awaiting migration, and then to the
    // edit state itself.
    string state = _pfrBlocked is not null ? "DeskPlate.State.Blocked"
      : pending ? "PictureFrame.State.Evaluating"
      : _pfrAwait is not null ? "PictureFrame.State.AwaitMigration"
      : edit.State switch
      {
        TemplateEditState.Building => "DeskPlate.State.Building",
        TemplateEditState.Invalid => "Template.Host.State.Invalid",
        TemplateEditState.Draft => edit.DraftErrors.Count > 0 ?
        "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
        TemplateEditState.Stale => "DeskPlate.State.Pending",
        _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" :
        "DeskPlate.State.Failed"
      };
    _pfrHeader.Phase = CadTexts[edit.IsApplied
      ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
    _pfrHeader.SuiteLine = CadTexts.Format("PictureFrame.Panel.SuiteLine", _pfrName,
      PictureFramePresetOf(values), PictureFrameStyleName(style));
    _pfrHeader.SummaryLine = shown is null ? CadTexts.Format(
      "DeskPlate.Header.NoResult", CadTexts[state]) : CadTexts.Format(
      "PictureFrame.Panel.Header", PfgT3([shown.Measurements.GetValueOrDefault("env.x"),
      shown.Measurements.GetValueOrDefault("env.y"),
      shown.Measurements.GetValueOrDefault("env.z")]),
      shown.Outputs.Count, shown.ResultVersion, CadTexts[state]);
    // Member and region chips are rebuilt on every refresh. A member chip shows "v" plus its
    // revision in invariant culture, or the new-member text, and is selected only when its role
    // has focus and no region is selected.
    _pfrHeader.Members.Clear();
    foreach (string role in PictureFrameTemplateDefinition.Members(style))
      _pfrHeader.Members.Add(new DeskPlateChip(PictureFrameRoleName(role,
        style), shown?.Output(role) is { } output
        ? "v" + (output.Revision ?? 1).ToString(
          CultureInfo.InvariantCulture) : CadTexts[
          "PictureFrame.Panel.MemberNew"],
        "Design.PictureFrame.Member." + role, new RelayCommand(
        () => FocusPictureFrameRole(role)), _pfrFocusRole == role &&
        _pfrRegion is null));
    foreach (string region in PictureFrameRegions(values))
      _pfrHeader.Members.Add(new DeskPlateChip(CadTexts[
        "PictureFrame.Region." + region], "",
        "Design.PictureFrame.Region." + region, new RelayCommand(
        () => SelectPictureFrameRegion(region)), _pfrRegion == region));
    // Called after the list mutations so the header reports the rebuilt chips.
    _pfrHeader.NotifyMembers();
    _pfrPanel.HeaderContent = _pfrHeader;
    // The blocks refresh after the header is assigned, each receiving the same values, candidate
    // and pending flag from this pass.
    RefreshPictureFrameIdentityBlock(_pfrPanel);
    RefreshPictureFrameIssues(_pfrPanel, values, candidate, pending, edit);
    RefreshPictureFrameShapeBlocks(_pfrPanel, values, candidate, pending,
      decision, shown);
    RefreshPictureFrameMountBlocks(_pfrPanel, values, candidate, pending,
      decision, shown);
    RefreshPictureFrameCheckBlocks(_pfrPanel, values, candidate, pending,
      decision, shown);
    RefreshPictureFrameSummary(_pfrPanel, values, candidate, pending, shown);
    RefreshPictureFrameObservation();
  }

  /// <summary>
  /// Returns no notice while evaluating or when there is no source model.
  /// </summary>
  DeskPlateNotice? PictureFrameSourceNotice(
    PictureFrameModel? current, bool pending,
    PictureFrameModel? source, CadPartSetTemplateInstance? shown, string id)
  {
    if (pending || source is null) return null;
    // When reading from the saved model itself, a warning appears unless that model is valid and
    // no migration is awaited.
    if (ReferenceEquals(source, current))
      return current?.IsValid == true && _pfrAwait is null
        ? null : new DeskPlateNotice(PpNoticeKind.Warning,
        CadTexts["PictureFrame.Panel.ReadCurrentConflict"],
        "Design.PictureFrame.Read." + id);
    // When reading from another model, a warning naming the shown result version appears if the
    // saved model is invalid or the edit has draft errors.
    return !ReferenceEquals(source, current) && shown is not null &&
      (current?.IsValid == false || _pfrEdit?.DraftErrors?.Count > 0)
      ? new DeskPlateNotice(PpNoticeKind.Warning,
      CadTexts.Format("PictureFrame.Panel.ReadLastValid",
      shown.ResultVersion), "Design.PictureFrame.Read." + id) : null;
  }
}
