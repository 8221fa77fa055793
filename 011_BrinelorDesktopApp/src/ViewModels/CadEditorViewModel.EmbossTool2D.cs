/*
 * Runs a 2D top-view editing session for the emboss-tool factory panel. The session lives in
 * _emt2d and is read through EmbossTool2DActive. Frame and geometry helpers turn the session and
 * the resolved parameters into what the view shows. Apply turns the session's rings or items into
 * one parameter patch, closes the session and then writes the patch; cancel and Esc close or warn
 * instead. Draft sync either merges outside item changes into a dirty session or reloads a clean
 * one. The leave gate asks the user, then applies or cancels, waits for queued steps and a
 * rebuild, and lets navigation through only when the result is usable.
 */
using System.Threading.Tasks;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 腐蚀刀工厂面板的 2D 顶视图编辑会话：几何与视图边框、应用/取消、Esc、
/// 与面板草稿的同步，以及离开前的询问。
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The leave gate awaits this in a loop while it is not completed, checking after each await
    /// whether the editor, panel or owner changed.
    /// </summary>
    private Task? _emtStepQueue;

    /// <summary>周期接缝两端在视图边框中各留的余量（占周期的比例）。</summary>
    private const double EmbossTool2DSeamMargin = 0.12;

    /// <summary>本会话发出的离开询问（确认序号 + 会话 Ck）；会话已不在时经
    /// <see cref="DeskPlateDialog.Expire"/> 收成「已过期」。</summary>
    private (long Serial, long Ck)? _emt2dAsk;

    /// <summary>上次显示的会话状态；会话结束时清为 <see cref="EmbossTool2DState.None"/>。</summary>
    private EmbossTool2DState _emt2dShownState;

    /// <summary>把会话制成 2D 视图的世界边框（<see cref="CookieCutterWorldRect.FromPoints"/>）。
    /// 外轮廓取截面环与参考环；其余取成型面、经内容变换的条目路径，
    /// 有周期时再加上接缝两端的余量。</summary>
    private static CookieCutterWorldRect? EmbossTool2DFrame(EmbossTool2DSession session,
        EmbossTool2DGeo geo)
    {
        List<CookieCutterPoint> pts = [];
        // Outer mode returns early using only section and reference rings, so face, items and
        // period play no part in its frame.
        if (session.Mode == "outer")
        {
            pts.AddRange(session.Rings.SelectMany(r => r));
            var refRings = session.Ref;
            if (refRings != null) pts.AddRange(refRings.SelectMany(r => r));
            return CookieCutterWorldRect.FromPoints(pts);
        }
        var face = geo.Face;
        // The face counts only when it exists and is Ok; the fallback geometry from a failed
        // resolve has a null face.
        if (face is { Ok: true })
            pts.AddRange(TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.ToRings(face.O).SelectMany(r => r));
        foreach (var it in session.Items)
            pts.AddRange(EmbossTool2DItemPaths(it)
                .SelectMany(p => p).Select(geo.Transform.Apply));
        if (geo.Period > 0)
        {
            // Example: period 50 gives seam 6, adding (0,-6) and (0,56), so the frame spans the
            // whole cycle plus 12% on each side along y.
            var seam = geo.Period * EmbossTool2DSeamMargin;
            pts.Add(new(0, -seam));
            pts.Add(new(0, geo.Period + seam));
        }
        return CookieCutterWorldRect.FromPoints(pts);
    }

    /// <summary>会话的源几何与内容变换（对齐工厂 TransformOf）；拖动中沿用已算的几何，
    /// 解析失败时回退为无面的恒等几何。</summary>
    private static EmbossTool2DGeo EmbossTool2DGeoOf(EmbossTool2DSession s,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // While dragging, the cached geometry is reused instead of being resolved again; this
        // needs both Drag and Geo to be set.
        if (s.Drag != null && s.Geo != null) return s.Geo;
        try
        {
            var spec = EmbossToolParameterResolver.Resolve(values, null);
            var face = TorviNia.Geometry.Templates.EmbossTool.EmbossToolFace.Domains(spec);
            if (s.Mode == "outer")
                return new EmbossTool2DGeo(face, 0, EmbossTool2DIdentity, [],
                    0, "outer");
            // Only unroll mode on a roller with positive C0 gets an offset: cx becomes C0 and cy
            // the phase shift. Every other case leaves both at zero.
            var one = s.Mode == "unroll" && spec.IsRoller && spec.Roller.C0 > 0;
            var cx = one ? spec.Roller.C0 : 0;
            var cy = one ? TorviNia.Geometry.Templates.EmbossTool.EmbossToolPeriodic.PhaseShift(spec.Roller.R0, spec.Roller.Phase) : 0;
            var t = TorviNia.Geometry.Templates.EmbossTool.EmbossToolContent.TransformOf(spec.Art);
            var us = spec.Units;
            // The first unit anchors the content transform; with no units, a zero unit stands in,
            // so the offsets add nothing.
            var u0 = us.Count > 0 ? us[0] : new EmbossToolUnit("one", 0, 0, 0, 0);
            // Adds the first unit's position and cy to the art translation, leaving scale and
            // rotation unchanged.
            var byCopy = new CookieCutterInnerTransform(
                t.Scale, t.Rotation, t.Dx + u0.X, t.Dy + u0.Y + cy);
            var drag = new System.Collections.Generic.List<(double X, double Y)>();
            // The other units become offsets from the first. Example: units at (10,5), (30,5) and
            // (10,25) give copies (20,0) and (0,20).
            drag.AddRange(us.Skip(1).Select(u => (X: u.X - u0.X, Y: u.Y - u0.Y)));
            IReadOnlyList<(double X, double Y)> copies = [.. drag];
            // Invariant round-trip formatting of mode, cx and roller B means the key changes only
            // when one of those values does.
            var key = FormattableString.Invariant(
                $"{s.Mode}|{cx:R}|{(spec.IsRoller ? spec.Roller.B : 0):R}");
            return new EmbossTool2DGeo(face, cx, byCopy, copies, cy, key);
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                       or ArgumentException
                                       or InvalidDataException)
        {
            // Fallback: null face, identity transform, no copies, zero offsets, and the bare mode
            // as key.
            return new EmbossTool2DGeo(null, 0, EmbossTool2DIdentity, Array.Empty<(double, double)>(), 0, s.Mode);
        }
    }

    /// <summary>优先用上次实算的模型，否则即时求当前模型。</summary>
    private EmbossToolEvaluation EmbossTool2DModel(
        IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        _emtLastModel ?? EmbossToolCurrentModel(values);

    /// <summary>退出 2D 编辑会话：丢弃会话、收起过期询问、清空
    /// <see cref="CadEditorViewModel.EmbossTool2D"/>。未在会话内但编辑器仍挂着也照撤。</summary>
    private void EndEmbossTool2DSession()
    {
        // Returns early only when there is no session and no overlay; otherwise it clears the
        // editor even without a session.
        if (_emt2d == null && !EmbossTool2D.IsOverlay) return;
        _emt2d = null;
        _emt2dNote = null;
        _emt2dTrace = null;
        // Unlike DropEmbossTool2D, this also resets the shown state, clears the editor and updates
        // history availability instead of refreshing.
        _emt2dShownState = EmbossTool2DState.None;
        // Runs after _emt2d is nulled, so an open ask from this session sees a Ck mismatch and is
        // expired.
        StaleEmbossTool2DAsk();
        EmbossTool2D.Clear();
        NotifyEmbossTool2DHistoryAvailability();
    }

    /// <summary>丢弃会话并刷新 2D 视图（编辑器保持挂着）。</summary>
    private void DropEmbossTool2D()
    {
        _emt2d = null;
        _emt2dNote = null;
        _emt2dTrace = null;
        StaleEmbossTool2DAsk();
        RefreshEmbossTool2D();
    }

    private void CloseEmbossTool2DSession() => DropEmbossTool2D();

    /// <summary>本会话发出的询问仍开着而会话已不在（或已换）时，把对话收成「已过期」。</summary>
    private void StaleEmbossTool2DAsk()
    {
        // Expires only when the ask is still the latest confirm, the dialog is open, and the
        // current session's Ck (null when there is none) differs.
        if (_emt2dAsk is { } ask && ask.Serial == _emtConfirmSerial && DeskPlateDialog.IsOpen &&
            _emt2d?.Ck != ask.Ck)
            DeskPlateDialog.Expire(EmtT("Design.EmbossTool.2D.Gate.StaleBody"),
                EmtT("Design.EmbossTool.2D.Gate.Close"));
    }

    /// <summary>Esc：有草稿笔画或内容变更时只给出提示；否则取消会话。
    /// 不在会话中时返回 false。</summary>
    internal bool HandleEmbossToolEscape()
    {
        if (EmbossTool2DActive() is not { } s) return false;
        if (s.Pts.Count > 0 || s.Key != s.Base)
        {
            // Stored as a delegate, so the text is produced when the view refreshes rather than
            // now.
            _emt2dNote = () => EmtT(s.Pts.Count > 0
                ? "Design.EmbossTool.2D.Note.EscStroke"
                : "Design.EmbossTool.2D.Note.EscContent");
            RefreshEmbossTool2D();
            // Returns true even when only a note is shown, so Esc counts as handled.
            return true;
        }
        CancelEmbossTool2D();
        return true;
    }

    internal bool EmbossTool2DEscape() => HandleEmbossToolEscape();

    /// <summary>取消 2D 编辑，放弃本会话的变更；无会话时不做事。</summary>
    internal void CancelEmbossTool2D()
    {
        if (_emt2d == null) return;
        CloseEmbossTool2DSession();
        _emtPanel?.SetLocalizedStatus(() => EmtT("Design.EmbossTool.2D.Note.Cancelled"));
        RefreshEmbossToolSavedState();
    }

    /// <summary>应用 2D 编辑：有未完成笔画时 → <see cref="EmbossTool2DApplyOutcome.Refused"/>；
    /// 内容未变 → 结束会话并 <see cref="EmbossTool2DApplyOutcome.Unchanged"/>；
    /// 否则一次写入 draw / items 参数。</summary>
    internal EmbossTool2DApplyOutcome ApplyEmbossTool2D()
    {
        if (EmbossTool2DActive() is not { } s || _emtPanel is not { } vm)
            return EmbossTool2DApplyOutcome.None;
        // A pending stroke blocks apply and only shows a note; the session stays open.
        if (s.Pts.Count > 0)
        {
            _emt2dNote = () => EmtT("Design.EmbossTool.2D.Note.ApplyStroke");
            RefreshEmbossTool2D();
            return EmbossTool2DApplyOutcome.Refused;
        }
        // Equal Key and Base means nothing changed since the baseline, so the session just closes
        // and nothing is written.
        if (s.Key == s.Base)
        {
            CloseEmbossTool2DSession();
            vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.2D.Note.ApplySame"));
            RefreshEmbossToolSavedState();
            return EmbossTool2DApplyOutcome.Unchanged;
        }
        var patch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        Func<string> note;
        if (s.Mode == "outer")
        {
            // Outer mode switches the outline source to draw and stores the rings, ids and From as
            // drawing JSON in mm.
            patch["o.src"] = new TemplateEnumValue("draw");
            patch["o.draw"] = new TemplateTextValue(
                CookieCutterDrawing.Create(s.Rings, s.Ids, "mm", s.From).Json);
            // The counts and the id list are taken as values now, so the note reports what was
            // applied.
            var copied = s.Rings.Count;
            var cutIds = string.Join(EmtT("Design.EmbossTool.Arg.ListSeparator"), s.Ids);
            note = () => EmtF("Design.EmbossTool.2D.Note.AppliedOuter", copied, cutIds);
        }
        else
        {
            // Priority: any draw item wins, then any svg: prefix, then any lib: prefix; otherwise,
            // including an empty list, draw. Example: [svg:a, lib:b] gives svg.
            var src = s.Items.Any(i => i.Namespace == "draw") ? "draw" :
                s.Items.Any(i => i.Namespace.StartsWith("svg:", StringComparison.Ordinal)) ? "svg" :
                s.Items.Any(i => i.Namespace.StartsWith("lib:", StringComparison.Ordinal)) ? "lib" : "draw";
            patch["i.items"] = new TemplateTextValue(EmbossToolParameterResolver.FormatItems(s.Items));
            patch["i.src"] = new TemplateEnumValue(src);
            // Applying art always switches the inner content on.
            patch["i.on"] = new TemplateBooleanValue(true);
            var copied = s.Items.Count;
            var off = s.Items.Count(i => i.Namespace == "draw");
            note = () => EmtF("Design.EmbossTool.2D.Note.AppliedArt", copied, off);
        }
        // Closing before the write means any draft sync that the write leads to finds _emt2d null
        // and returns at once.
        CloseEmbossTool2DSession();
        _emtNote = note;
        // When the write returns false, the pending note is dropped and the same-draft status is
        // shown, yet the outcome is still Adopted.
        if (!WriteEmbossToolContent(patch, "content"))
        {
            _emtNote = null;
            vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.2D.Note.AppliedSameDraft"));
        }
        else vm.SetLocalizedStatus(note);
        RefreshEmbossToolSavedState();
        return EmbossTool2DApplyOutcome.Adopted;
    }

    /// <summary>面板草稿变化时同步会话：会话有编辑中内容时只合并条目；
    /// 否则重载条目、轮廓与参考并重置历史。模式与滚筒不符时结束会话。</summary>
    private void SyncEmbossTool2DWithDraft()
    {
        if (_emt2d is not { } s || !EmbossTool2DBelongs(s)) return;
        // A pending stroke, an active drag or unapplied edits keep the user's work: only outside
        // item changes are merged.
        if (s.Pts.Count > 0 || s.Drag != null || s.Key != s.Base)
        {
            MergeEmbossTool2DItems(s);
            return;
        }
        var values = EmbossToolValues();
        // Example: an unroll session whose draft is no longer a roller is closed, as is a
        // non-unroll session whose draft became one.
        if (s.Mode == "unroll" != EmbossToolParameterResolver.IsRoller(values))
        {
            CloseEmbossTool2DSession();
            return;
        }
        var items = EmbossToolParameterResolver.Items(values);
        // Null items leave the session untouched.
        if (items == null) return;
        var draw = EmbossToolParameterResolver.Drawing(values);
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> rings =
            [.. draw?.Rings ?? Array.Empty<IReadOnlyList<CookieCutterPoint>>()];
        IReadOnlyList<string> ids = [.. EmbossToolParameterResolver.DrawIds(draw)];
        // RefFrom is captured before the reference reloads, so a change only in the reference
        // source still forces a reload.
        var refFrom = s.RefFrom;
        EmbossTool2DLoadReference(s, values);
        if (EmbossToolParameterResolver.CropKey(items, rings, ids) == s.Base && s.RefFrom == refFrom)
            return;
        s.Items = [.. items];
        s.Rings = rings;
        s.Ids = ids;
        s.From = draw?.From;
        // SyncItems is the baseline that later merges compare the draft against.
        s.SyncItems = s.Items;
        // History is cleared because its snapshots describe the content that was just replaced.
        s.Hist.Clear();
        s.Fut.Clear();
        // Selection and node are dropped when the target no longer resolves.
        if (EmbossTool2DTarget(s, null) == null)
        {
            s.Sel = null;
            s.Node = null;
        }
        // Setting Base to Key marks the reloaded session as clean.
        s.Base = s.Key;
        RefreshEmbossTool2D();
    }

    /// <summary>把面板条目的外部变化合并进会话（含撤销/重做历史），并重算基准键。</summary>
    private void MergeEmbossTool2DItems(EmbossTool2DSession s)
    {
        var values = EmbossToolValues();
        var items = EmbossToolParameterResolver.Items(values);
        if (items == null) return;
        var old = s.SyncItems;
        if (old.SequenceEqual(items)) return;
        // Ids present in the old baseline but missing from the new items, compared ordinally.
        var gone = old.Select(i => i.Id)
            .Except(items.Select(i => i.Id), StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);
        s.Items = MergeEmbossTool2DItems(s.Items, old, items);
        // Every undo and redo snapshot goes through the same merge with the removed ids, so
        // history steps see the same outside change.
        for (var i = 0; i < s.Hist.Count; i++)
            s.Hist[i] = MergeEmbossTool2DSnapshot(s.Hist[i], old, items, gone);
        for (var i = 0; i < s.Fut.Count; i++)
            s.Fut[i] = MergeEmbossTool2DSnapshot(s.Fut[i], old, items, gone);
        s.SyncItems = items;
        // The baseline key comes from the draft, so the user's unapplied edits still count as
        // changes against the new draft.
        s.Base = EmbossToolParameterResolver.CropKeyOf(values);
        if (EmbossTool2DTarget(s, null) == null)
        {
            s.Sel = null;
            s.Node = null;
        }
        RefreshEmbossTool2D();
    }

    /// <summary>离开 2D 编辑前的询问；去往输出或复制时不结束干净的会话。</summary>
    internal Task<bool> PassEmbossTool2DGateAsync(string target) =>
        PassEmbossTool2DGateAsync(target,
            target != EmtT("Design.EmbossTool.Target.Output") && target != EmtT("Design.EmbossTool.Target.Copy"));

    /// <summary>干净会话直接放行；否则让用户采用或丢弃。采用后等待排队步骤与重建，
    /// 结果可用才放行，否则报告问题。</summary>
    private async Task<bool> PassEmbossTool2DGateAsync(string target, bool ends)
    {
        if (EmbossTool2DActive() is not { } s) return true;
        var state = EmbossTool2DCurrentState;
        if (state == EmbossTool2DState.Clean)
        {
            if (ends) CloseEmbossTool2DSession();
            return true;
        }
        // Without an edit or a panel the gate blocks rather than asking.
        if (_emtEdit is not { } edit || _emtPanel is not { } vm) return false;
        var stroke = state == EmbossTool2DState.Stroke;
        // These identities are captured so that, after the dialog, EmbossTool2DLive can tell
        // whether the same session is still open.
        var ck = s.Ck;
        var sk = s.Sk;
        var sid = s.Sid;
        var owner = s.Owner;
        List<(string, string, string)> choices = [];
        // Adopt is not offered while a stroke is pending; only discard or continue remain.
        if (!stroke)
            choices.Add(("adopt", EmtF("Design.EmbossTool.2D.Gate.Adopt", target), "soft"));
        choices.Add(("discard", EmtF("Design.EmbossTool.2D.Gate.Discard", target), "danger"));
        var body = stroke
            ? EmtF("Design.EmbossTool.2D.Gate.BodyStroke", _emtName, target, s.Pts.Count)
            : EmtF("Design.EmbossTool.2D.Gate.BodyContent", _emtName, target);
        var line = s.Mode == "outer"
            ? EmtF("Design.EmbossTool.2D.Gate.LineOuter", s.Rings.Count, s.Count0)
            : EmtF("Design.EmbossTool.2D.Gate.LineArt", s.Items.Count, s.Count0);
        // Recorded as _emtConfirmSerial + 1, the value StaleEmbossTool2DAsk compares with
        // _emtConfirmSerial.
        var serial = _emtConfirmSerial + 1;
        _emt2dAsk = (serial, ck);
        string choice;
        try
        {
            choice = await AskEmbossToolAsync(EmtT("Design.EmbossTool.2D.Gate.Title"), body, "continue",
                EmtT("Design.EmbossTool.2D.Gate.Continue"), choices,
                [new DeskPlateLine(EmtT("Design.EmbossTool.2D.Gate.Line"), line, "Design.EmbossTool.2D.Gate.Line")],
                true, null);
        }
        finally
        {
            if (_emt2dAsk is { } ask && ask.Serial == serial) _emt2dAsk = null;
        }
        // Any other choice keeps the user in the editor and refocuses it if the session is still
        // live.
        if (choice is not ("adopt" or "discard"))
        {
            if (EmbossTool2DLive(ck, sid, sk, owner)) EmbossTool2D.RequestFocus();
            return false;
        }
        // A session that changed during the dialog blocks navigation with a stale status,
        // whichever choice was made.
        if (!EmbossTool2DLive(ck, sid, sk, owner))
        {
            _emtPanel?.SetLocalizedStatus(() => EmtT("Design.EmbossTool.2D.Gate.Stale"));
            return false;
        }
        if (choice == "discard")
        {
            CancelEmbossTool2D();
            return true;
        }
        var outcome = ApplyEmbossTool2D();
        // None and Refused block; Unchanged and Adopted go on to wait for the result.
        if (outcome is EmbossTool2DApplyOutcome.None or EmbossTool2DApplyOutcome.Refused) return false;
        while (_emtStepQueue is { IsCompleted: false } queue)
        {
            await queue;
            if (edit != _emtEdit || vm != _emtPanel || owner != CadProjectOwner) return false;
        }
        // A rebuild is requested only when the draft has no errors but the current result is not
        // usable.
        if (edit.DraftErrors.Count == 0 && !edit.CanUseCurrentResult)
            await RebuildEmbossToolAsync(null, null);
        if (edit != _emtEdit || vm != _emtPanel || owner != CadProjectOwner) return false;
        if (edit.CanUseCurrentResult) return true;
        var issues = _emtLastModel is { } model ? model.Errors.ToList() : new List<EmbossToolIssue>();
        // At least 1 is reported, even when the failure has no listed issues.
        var count = Math.Max(1, issues.Count);
        // Names come from the first two issues, each cut at the full-width colon; otherwise the
        // failure text; otherwise the evaluating text. Example: three issues give count 3 and two
        // names.
        var names = issues.Count > 0
            ? string.Join(EmtT("Design.EmbossTool.Arg.ListSeparator"),
                issues.Take(2).Select(e => EmbossToolIssueText(e).Split('：')[0]))
            : _emtFailure is { } failure
                ? failure.Item2()
                : EmtT("Design.EmbossTool.2D.State.Evaluating");
        vm.SetLocalizedStatus(() => EmtF("Design.EmbossTool.2D.Gate.AdoptedIssues", count, names, target));
        return false;
    }
}
