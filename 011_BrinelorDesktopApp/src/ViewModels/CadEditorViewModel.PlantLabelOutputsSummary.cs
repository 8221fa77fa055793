/*
 * Records which plant-label outputs were exported, sliced or saved as STL, and builds the
 * product-card text for plant-label instances. RecordPlantLabelOutputs turns output item ids into
 * records, merges them into the ledger read from the project, prunes and caps that ledger, and
 * writes it back as a project extension. PlantLabelOutputsPayload shrinks the ledger until its
 * serialized form fits the byte budget. The remaining members feed PlantLabelSummaryLines, which
 * combines measurements, pose, seat, identity and status into the lines of one card.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;
using Brinelor.Desktop.Cad;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Each id becomes a record only if some plant-label instance in the given document lists it
    /// among its outputs; ids with no such instance are skipped without error.
    /// </summary>
    private void RecordPlantLabelOutputs(CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent, IReadOnlyList<DesktopDesignItemMesh> prepared, DesktopItemPoseSource pose, IReadOnlyCollection<Guid> recommendedItems)
    {
        // A read-only session never writes the ledger, so nothing is computed.
        if (_session.IsReadOnly) return;
        var boundary = CadDesignSession.LocatePartSets(document).Where(x=>x.Instance.TemplateId=="garden.plant-label").Select(x=>x.Instance).ToArray();
        var rows = new List<(Guid,PlantLabelOutputRecord)>();
        // Second-precision UTC in a fixed invariant format, so ordinal string order matches time
        // order; the payload trimming relies on this.
        string time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Any intent other than Export3mf or SendToSlice is recorded as "stl".
        string used = intent==CadOutputIntent.Export3mf?"3mf":intent==CadOutputIntent.SendToSlice?"slice":"stl";
        string generation = pose==DesktopItemPoseSource.Assembly?"assembly":"edit";
        // For recommended items the rule is read from the instance parameter "o.pi" for the insert
        // role and "o.pb" for every other role; otherwise it is "assembly" or "edit", depending on
        // the pose source. A missing revision counts as 1, and the geometry fingerprint falls back
        // to the mesh fingerprint.
        foreach (var id in ids) { var s=boundary.FirstOrDefault(s=>s.Outputs.Any(o=>o.ItemId==id)); if(s is null)continue; var o=s.Outputs.First(o=>o.ItemId==id); var rule=recommendedItems.Contains(id)?PlantLabelParameterResolver.E(s.Parameters,o.Role=="insert"?"o.pi":"o.pb"):generation; rows.Add((s.InstanceId,new PlantLabelOutputRecord(id,o.Role,s.ResultVersion,o.Revision??1,o.GeometryFingerprint??o.MeshFingerprint,s.GeneratorVersion,rule,PrepareChainSize(prepared, id),time,used))); }
        if(rows.Count==0)return;
        // Liveness is checked against the session's current document, not the document passed in.
        var ledger=ReadPlantLabelOutputs(); var live=CadDesignSession.LocatePartSets(_session.Document).Select(x=>x.Instance.InstanceId).ToHashSet();
        // Ledger entries for instances that no longer exist in the session are dropped before new
        // rows are merged.
        foreach(var id in ledger.Keys.Where(id=>!live.Contains(id)).ToArray()) ledger.Remove(id);
        // Only the six newest records per item id are kept in an instance's list. With seven
        // records for one item, Take(7 - 6) removes the first, oldest one.
        foreach(var row in rows){ if(!ledger.TryGetValue(row.Item1,out var list))ledger[row.Item1]=list=[]; list.Add(row.Item2); var older=list.Where(r=>r.ItemId==row.Item2.ItemId).ToArray(); foreach(var r in older.Take(Math.Max(0,older.Length-6)))list.Remove(r); }
        // The payload may be null when nothing fits the budget; that null is passed on as is.
        _session.SetProjectExtension(PlantLabelOutputsKey,PlantLabelOutputsPayload(ledger));
    }
    /// <summary>
    /// Mutates the given dictionary while trimming, so the caller's ledger loses whatever had to be
    /// dropped.
    /// </summary>
    private JsonElement? PlantLabelOutputsPayload(Dictionary<Guid,List<PlantLabelOutputRecord>> records)
    {
        // The budget is 64 KiB minus the bytes this key already counts minus an 8 KiB reserve. For
        // example, 65536 - 2000 - 8192 = 55344. A negative result empties the records and yields
        // null.
        long limit = 65536L-_session.ProjectExtensionBytes(PlantLabelOutputsKey)-8192L;
        while(records.Count>0)
        {
            // Uses short JSON keys to save space. The top-level "v" is the format version 1, while
            // "v" inside each record is that record's revision.
            var payload=JsonSerializer.SerializeToElement(new Dictionary<string,object?>{["v"]=1,["items"]=records.ToDictionary(p=>p.Key.ToString("N"),p=>p.Value.Select(r=>new Dictionary<string,object?>{["i"]=r.ItemId.ToString("N"),["r"]=r.Role,["iv"]=r.InstanceVersion,["v"]=r.Revision,["m"]=r.Geometry,["g"]=r.Rule,["p"]=r.Pose,["s"]=r.Size,["t"]=r.Time,["a"]=r.Action}).ToArray())}); if(DesktopProjectArchive.ExtensionCountedBytes(PlantLabelOutputsKey,payload)<=limit)return payload;
            // First choice is a superseded record, one with a later record for the same item in
            // the same list. Among those, the earliest Time is picked, with ties broken by list
            // position. A default tuple has a null r, meaning there is no such record.
            var dropped=records.SelectMany(p=>p.Value.Select((r,i)=>(p.Key,r,i))).Where(x=>records[x.Key].Skip(x.i+1).Any(later=>later.ItemId==x.r.ItemId)).OrderBy(x=>x.r.Time,StringComparer.Ordinal).ThenBy(x=>x.i).FirstOrDefault();
            // When no record is superseded, the whole instance whose newest Time is oldest is
            // removed. An empty list counts as the empty string and goes first.
            if(dropped.r is not null)records[dropped.Key].RemoveAt(dropped.i);else records.Remove(records.OrderBy(p=>p.Value.Select(r=>r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal),StringComparer.Ordinal).First().Key);
        }
        // Reached only after every instance has been removed without the payload ever fitting.
        return null;
    }
    /// <summary>
    /// Creates each block once per id, with name "plt." plus the id, and reuses it on later calls.
    /// </summary>
    private DeskPlateBlockViewModel PltBlock(string id) => _pltBlocks.TryGetValue(id, out var b) ? b : _pltBlocks[id] = new DeskPlateBlockViewModel("plt." + id);
    /// <summary>
    /// Resets every content field of the block to empty or null, so stale lines, chips or figures
    /// don't carry over.
    /// </summary>
    private static void PltClear(DeskPlateBlockViewModel block)
    { block.Lines = Array.Empty<DeskPlateLine>(); block.Chips = Array.Empty<DeskPlateChip>(); block.Actions = Array.Empty<DeskPlateAction>(); block.Figure = null; block.FigureAccent = null; block.FigureCaption = ""; block.Caption = ""; block.Statuses = Array.Empty<DeskPlateStatusRow>(); block.Notices = Array.Empty<DeskPlateNotice>(); }
    /// <summary>
    /// Uses the static UiTexts rather than the instance CadTexts, so it works without a view model.
    /// </summary>
    internal static string PlantLabelDetail(CadPartSetTemplateInstance instance)
        => UiTexts.Format("PlantLabel.Card.Detail", PlantLabelChoiceName("style", PlantLabelStyleOf(instance)), instance.Outputs.Count, instance.ResultVersion);
    // 插入件恒为 insert（没有另一种放法）；值合不进已知取值就按默认说话，不报错。
    internal static string PlantLabelOutputPoseKey(CadPartSetTemplateInstance instance, string role)
        => "PlantLabel.Pose." + (role == "insert" ? "insert"
            : instance.Parameters.TryGetValue("o.pb", out var pose)
              && pose is TemplateEnumValue choice && PlantLabelTemplateDefinition.BodyPoses.Contains(choice.Value)
                ? choice.Value : "back");
    // 取放姿态可读成"印体平铺 · 插入件直立"，只查目录里还认得的产物字段，不把字段名端给人。
    private string PlantLabelPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    { var m = instance.Measurements; return CadTexts.Format("PlantLabel.Pose.Value", CadTexts[PlantLabelOutputPoseKey(instance, output.Role)],
            PlT3([m.GetValueOrDefault(output.Role + ".print.x"), m.GetValueOrDefault(output.Role + ".print.y"), m.GetValueOrDefault(output.Role + ".print.z")])); }
    /// <summary>
    /// Differs from the next method only in calling TryCached instead of EvaluateCached, with the
    /// same parameters and saved text.
    /// </summary>
    private static PlantLabelModel? PlantLabelSavedModel(CadPartSetTemplateInstance instance)
        => PlantLabelEvaluator.TryCached(instance.Parameters, PlantLabelGenerator.SavedText(instance, false));
    private static PlantLabelModel? PlantLabelSavedModelOrEvaluate(CadPartSetTemplateInstance instance)
        => PlantLabelEvaluator.EvaluateCached(instance.Parameters, PlantLabelGenerator.SavedText(instance, false));
    /// <summary>
    /// The "why" clause is appended only when PlantLabelStatusWhy returns non-empty text.
    /// </summary>
    private string PlantLabelStatusText(PlantLabelStatusLayer layer)
        => CadTexts["PlantLabel.Status.Value." + layer.State]
           + ((PlantLabelStatusWhy(layer) is { Length: > 0 } why) ? CadTexts.Format("PlantLabel.Status.Why", why) : "");
    // 产品卡给人看的状态：把"是否已摆到表面上 / 有没有证据能证明事实"直白说清，不端出 mesh 哈希、stl 文件名等工程细节。
    // 仍要保留的判定细节（为什么没在面上、是哪种证据旧了/不匹配）再由 PlantLabelStatusWhy 按需补上。
    private IEnumerable<DeskPlateLine> PlantLabelStatusLines(PlantLabelModel? model, CadPartSetTemplateInstance? shown, PlantLabelEvidence? pr, PlantLabelEvidence? asm, PlantLabelEvidence? ev, string prefix)
    {
        if (model?.Status is { } st)
        {
            yield return new(CadTexts["PlantLabel.Status.Geometry"], PlantLabelStatusText(st.Geometry), prefix + ".Geometry");
            yield return new(CadTexts["PlantLabel.Status.Text"], PlantLabelStatusText(st.Text), prefix + ".Text");
            yield return new(CadTexts["PlantLabel.Status.Assembly"], PlantLabelStatusText(st.Assembly), prefix + ".Assembly");
            yield return new(CadTexts["PlantLabel.Status.Path"], PlantLabelStatusText(st.Path), prefix + ".Path");
            yield return new(CadTexts["PlantLabel.Status.Default"], PlantLabelStatusText(st.Default), prefix + ".Default");
        }
        yield return new(CadTexts["PlantLabel.Status.Device"], shown is null ? CadTexts["PlantLabel.Status.DeviceNone"] : PlantLabelDeviceText(shown), prefix + ".Device");
        // 真实证据只有"判定过、实测过"才给一条；不需要的证据不列出。
        var rows = (pr ?? model?.PrintRecord, asm ?? model?.AssemblyRecord, ev ?? model?.UseRecord);
        // Evidence passed in replaces the model's own record per slot. Null records and those in
        // state "na" are left out.
        var real = new[] { rows.Item1, rows.Item2, rows.Item3 }.Where(r => r is not null && r.State != "na")
            .Select(r => PlantLabelEvidenceText(r!, true)).ToArray();
        // This line is always produced, even when no evidence remains and the joined list is
        // empty.
        yield return new(CadTexts["PlantLabel.Status.Real"], CadTexts.Format("PlantLabel.Status.RealValue", string.Join(CadTexts["PlantLabel.Arg.ClauseSeparator"], real)), prefix + ".Real");
    }
    internal string PlantLabelSeatLine(PlantLabelModel model)
    {
        // Non-insert models and inserts without seat data get the same fixed text.
        if (!model.IsInsert || model.Seat is not { } seat)
            return CadTexts["PlantLabel.Seat.NotInsert"];
        // An unseated insert shows the first NOT-SEATED or PATH-HIT issue; if neither exists, it
        // shows the model's blocked text.
        if (!seat.Seated)
            return model.Issues.FirstOrDefault(i => i.Code is "C-PLT-NOT-SEATED" or "C-PLT-PATH-HIT") is { } b
                ? PlantLabelIssueHead(b.Code, b.Message)
                : PlantLabelArgumentText(model.BlockedText);
        return seat.Kind == "face" ? CadTexts.Format("PlantLabel.Seat.Face", PlArea(seat.Area)) : CadTexts["PlantLabel.Seat.LineOrPoint"];
    }
    // 详情查看器版只留名词，不留成文分句（拆词后送翻译会乱）。
    internal static string PlantLabelSeatText(PlantLabelModel model)
    {
        if (!model.IsInsert || model.Seat is not { } seat)
            return UiTexts["PlantLabel.Seat.NotInsert"];
        // The resolved issue text is cut before its first '：', ':' or '。'. For example, "A：B"
        // becomes "A". A separator at index 0, or no separator at all, keeps the whole text.
        if (!seat.Seated)
            return model.Issues.FirstOrDefault(i => i.Code is "C-PLT-NOT-SEATED" or "C-PLT-PATH-HIT") is { } b
                ? Brinelor.Desktop.App.Services.TemplateSharedText.Resolve(b.Code, b.Message, PlantLabelArgumentText) is var m && m.IndexOfAny(new[] { '：', ':', '。' }) is var c && c > 0 ? m[..c] : m
                : PlantLabelArgumentText(model.BlockedText);
        return seat.Kind == "face" ? UiTexts.Format("PlantLabel.Seat.Face", PlArea(seat.Area)) : UiTexts["PlantLabel.Seat.LineOrPoint"];
    }
    internal IReadOnlyList<DeskPlateLine> PlantLabelSummaryLines(CadPartSetTemplateInstance shown)
    {
        var model = PlantLabelSavedModel(shown);
        var measurements = shown.Measurements;
        var style = PlantLabelStyleOf(shown);
        // Uses only the saved model, so this card never triggers an evaluation. The seat line
        // appears only for style S03 with a model. Status lines get null evidence, so they fall
        // back to the model's own records.
        return
        [
            new(CadTexts[style == "S03" ? "PlantLabel.Summary.Assembly" : "PlantLabel.Summary.Printed"],
                CadTexts.Format("PlantLabel.Summary.PrintedValue", PlT3([measurements.GetValueOrDefault("env.x"), measurements.GetValueOrDefault("env.y"), measurements.GetValueOrDefault("env.z")]), shown.Outputs.Count, shown.ResultVersion), "Design.PlantLabel.Summary.Printed"),
            .. shown.Outputs.Select(output => new DeskPlateLine(
                PlantLabelRoleName(output.Role, style),
                CadTexts.Format("PlantLabel.Summary.MemberValue", PlT3([measurements.GetValueOrDefault(output.Role + ".x"), measurements.GetValueOrDefault(output.Role + ".y"), measurements.GetValueOrDefault(output.Role + ".z")]), output.Revision ?? 1, PlantLabelPoseText(shown, output)), "Design.PlantLabel.Summary.Member." + output.Role)),
            .. model is null || style != "S03" ? Array.Empty<DeskPlateLine>()
                : new DeskPlateLine[] { new(CadTexts["PlantLabel.Summary.Seat"], PlantLabelSeatLine(model), "Design.PlantLabel.Summary.Seat") },
            new(CadTexts["PlantLabel.Identity.Label"], PlantLabelIdentityText(PlantLabelIdentityOf(shown)), "Design.PlantLabel.Summary.Identity"),
            .. PlantLabelStatusLines(model, shown, null, null, null, "Design.PlantLabel.Status")
        ];
    }
}
