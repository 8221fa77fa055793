using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private long _hstGeneration;
    private const string HandStamp2DAutomationPrefix = "Design.HandStamp.Canvas";
    private long _hs2dSerial;
    private (long Serial, long Ck)? _hs2dAsk;
    private HandStamp2DState _hs2dShownState;

    /// <summary>
    /// The host's private 2D editor: a delegate-only view wired to the
    /// `Design.HandStamp.2D.*` commands of this host.
    /// </summary>
    private CookieCutter2DViewModel CreateHandStamp2DView()
    {
        var view = new CookieCutter2DViewModel
        {
            AutomationPrefix = HandStamp2DAutomationPrefix,
            SetToolCommand = new RelayCommand<string>(
                tool => SetHandStamp2DTool(tool ?? "select"),
                _ => HandStamp2DIsOpen),
            FinishStrokeCommand = new RelayCommand(HandStamp2DFinishStroke, () => _hs2d is { Pts.Count: > 0 }),
            UndoStrokeCommand = new RelayCommand(HandStamp2DUndoStroke, () => _hs2d is { Pts.Count: > 0 }),
            UndoCommand = new RelayCommand(
                HandStamp2DUndo,
                () => _hs2d is { Hist.Count: > 0, Pts.Count: 0 }),
            RedoCommand = new RelayCommand(
                HandStamp2DRedo,
                () => _hs2d is { Fut.Count: > 0, Pts.Count: 0 }),
            DeleteCommand = new RelayCommand(HandStamp2DDelete, () => _hs2d is { } s && HandStamp2DTarget(s, null) is not null),
            CopyCommand = new RelayCommand(HandStamp2DCopy, () => _hs2d is { } s && HandStamp2DTarget(s, null) is not null),
            ScaleUpCommand = new RelayCommand(() => HandStamp2DScale(1.1), () => _hs2d is { } s && HandStamp2DTarget(s, null) is not null),
            ScaleDownCommand = new RelayCommand(() => HandStamp2DScale(1.0 / 1.1), () => _hs2d is { } s && HandStamp2DTarget(s, null) is not null),
            RotLCommand = new RelayCommand(() => HandStamp2DRotate(15d), () => _hs2d is { } s && HandStamp2DTarget(s, null) is not null),
            RotRCommand = new RelayCommand(() => HandStamp2DRotate(-15d), () => _hs2d is { } s && HandStamp2DTarget(s, null) is not null),
            DeleteNodeCommand = new RelayCommand(HandStamp2DDeleteNode, () => _hs2d is { } s && HandStamp2DCanDeleteNode(s)),
            ToggleCommand = new RelayCommand(
                HandStamp2DToggle,
                () => _hs2d is { Mode: "art" } s && HandStamp2DCanToggle(s)),
            KeepOnlyCommand = new RelayCommand(
                HandStamp2DKeepOnly,
                () => _hs2d is { Mode: "outer" } s && HandStamp2DTarget(s, null) is { IsRing: true } && s.Rings.Count > 1),
            MergeCommand = new RelayCommand(
                HandStamp2DMerge,
                () => _hs2d is { Mode: "outer", Sel: { } sel } s && s.Overlaps.Any(o => o.First == sel || o.Second == sel)),
            ConvertCommand = new RelayCommand(
                HandStamp2DConvert,
                () => _hs2d is { Mode: "outer", Ref: not null, Rings.Count: 0 }),
            ApplyCommand = new RelayCommand(() => ApplyHandStamp2D(), () => HandStamp2DIsOpen),
            CancelCommand = new RelayCommand(CancelHandStamp2D, () => HandStamp2DIsOpen),
        };
        // The host's active content depends on whether the view shows an overlay, so that change
        // is forwarded.
        view.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CookieCutter2DViewModel.IsOverlay))
            {
                OnPropertyChanged(nameof(ActiveContent2D));
            }
        };
        return view;
    }

    /// <summary>
    /// A session belongs only while the host still edits the same instance, generation and project
    /// it was opened on; any mismatch means the body under it was replaced.
    /// </summary>
    private bool HandStamp2DBelongs(HandStamp2DSession session) =>
        _hstEdit is not null
        && _hstPanel is not null
        && _hstEdit.InstanceId == session.Sid
        && _hstGeneration == session.Sk
        && _session.Document.ProjectId == session.Gen;

    /// <summary>
    /// Does a deferred callback still describe the live session. Identity is the full token
    /// tuple, not the open counter alone.
    /// </summary>
    private bool HandStamp2DLive(long ck, Guid sid, long sk, Guid gen) =>
        _hs2d is { } s
        && s.Ck == ck
        && s.Sid == sid
        && s.Sk == sk
        && s.Gen == gen
        && _hstEdit is not null
        && _hstEdit.InstanceId == sid
        && _hstGeneration == sk
        && _session.Document.ProjectId == gen;

    /// <summary>Live own-editor session, or null: a body swap silently dies here.</summary>
    private HandStamp2DSession? HandStamp2DActive()
    {
        if (_hs2d is not { } s)
        {
            return null;
        }
        if (HandStamp2DBelongs(s))
        {
            return s;
        }
        DropHandStamp2D();
        return null;
    }

    /// <summary>
    /// Open the 2D desk editor on <paramref name="mode"/> (outer or art), seeding every draft from
    /// the current panel values. Re-opening the same mode only refreshes; switching modes with
    /// content passes the content gate first, otherwise the old session is dropped and the new one
    /// opens at once.
    /// </summary>
    internal void OpenHandStamp2D(string mode)
    {
        if (_hstEdit is null || _hstPanel is null)
        {
            return;
        }
        mode = mode == "outer" ? "outer" : "art";
        if (HandStamp2DActive() is { } live)
        {
            if (live.Mode == mode)
            {
                _hs2dNote = () => CadTexts.Format("Design.HandStamp.2D.Note.Reentered", CadTexts[$"Design.HandStamp.2D.Target.{mode}"]); RefreshHandStamp2D(); HandStamp2D.RequestFocus();
                return;
            }
            if (HandStamp2DHasContent)
            {
                _ = SwitchHandStamp2DAsync(_hstEdit, mode);
                return;
            }
            DropHandStamp2D();
        }
        OpenHandStamp2DCore(_hstEdit, mode);
    }

    /// <summary>The content gate for a request to switch modes. Discard first, then open — the one
    /// thing the switch asked for. After the await the same body can have been superseded, so
    /// the edit is re-compared.</summary>
    private async Task SwitchHandStamp2DAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string mode)
    {
        // The gate may resolve after another body has been loaded, so the edit captured at call
        // time must still be the live one or the switch is abandoned.
        if (!await PassHandStamp2DGateAsync(CadTexts["Design.HandStamp.Target.Switch2D"], true) || !ReferenceEquals(edit, _hstEdit))
        {
            return;
        }
        // While the gate was open the session may already have been replaced or reopened; an
        // existing session in the requested mode is refreshed rather than reopened.
        if (HandStamp2DActive() is { } restored)
        {
            if (restored.Mode == mode)
            {
                RefreshHandStamp2D();
                return;
            }
            DropHandStamp2D();
        }
        OpenHandStamp2DCore(edit, mode);
    }

    private void OpenHandStamp2DCore(TemplateEditSession<CadPartSetTemplateInstance> edit, string mode)
    {
        if (_hstPanel is not { } panel)
        {
            return;
        }
        if (IsHandStampImportPending)
        {
            panel.SetLocalizedStatus(() => CadTexts["Design.HandStamp.2D.Note.ImportBusy"]);
            return;
        }
        var values = HandStampValues();
        var items = HandStampParameterResolver.Items(values);
        var draw = HandStampParameterResolver.Drawing(values);
        // A non-blank drawing text that fails to parse refuses the open, so an unreadable draft is
        // never silently replaced by an empty one; a blank text with null drawing opens empty.
        if (items is null || (draw is null && HandStampParameterResolver.T(values, "o.draw").Trim().Length > 0))
        {
            panel.SetLocalizedStatus(() => CadTexts["Design.HandStamp.2D.Note.Unreadable"]);
            return;
        }

        var session = new HandStamp2DSession
        {
            Ck = ++_hs2dSerial,
            Sid = edit.InstanceId,
            Sk = _hstGeneration,
            Gen = _session.Document.ProjectId,
            Mode = mode,
            Items = [.. items],
            Rings = [.. (draw?.Rings ?? [])],
            Ids = [.. HandStampParameterResolver.DrawIds(draw)],
            From = draw?.From,
        };
        HandStamp2DLoadReference(session, values);
        // Base records the content key at open time; Escape and Apply compare Key against it to
        // tell a changed draft from a clean one.
        session.Base = session.Key;
        // Count0 holds the starting count of whichever list the mode edits: rings for outer, items
        // for art.
        session.Count0 = mode == "outer" ? session.Rings.Count : session.Items.Count;
        // Outer opens on Select when rings exist and on Add when empty; art always opens on Trace.
        session.Tool = mode == "outer"
            ? (session.Rings.Count > 0 ? CookieCutterCanvasTool.Select : CookieCutterCanvasTool.Add)
            : CookieCutterCanvasTool.Trace;
        session.View = HandStamp2DFrame(session, values);
        _hs2d = session;
        _hs2dNote = null;
        RefreshHandStamp2D();
        HandStamp2D.RequestFocus();
    }

    private void HandStamp2DLoadReference(HandStamp2DSession session, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The reference fields are reset first so a failed or skipped load never leaves a previous
        // backdrop behind.
        session.Ref = null;
        session.RefFrom = null;
        session.RefName = string.Empty;
        // The draw path has no svg half — there is nothing real to show behind it.
        if (session.Mode != "outer" || HandStampParameterResolver.OuterSource(values) == "draw")
        {
            return;
        }
        try
        {
            // The backdrop renders the body as it would be for a svg or library outline, and
            // that is what makes the draw draft convertible.
            var result = HandStampOuter.Evaluate(HandStampModelBuilder.OuterInput(HandStampParameterResolver.Resolve(values)) with { Rotation = 0 });
            // An outline with errors or an empty region yields no backdrop, which also leaves
            // Convert disabled since it requires Ref.
            if (result.HasErrors || result.Region.Count == 0)
            {
                return;
            }
            session.Ref = CookieCutterPlanar.ToRings(result.Region);
            // RefFrom combines the source with the svg resource or library key, for example "svg:"
            // plus the resource name; a missing svg resource contributes an empty string.
            session.RefFrom = $"{HandStampParameterResolver.OuterSource(values)}:{(HandStampParameterResolver.OuterSource(values) == "svg" ? HandStampParameterResolver.SvgOutline(values)?.Resource ?? "" : HandStampParameterResolver.OuterLibraryKey(values))}";
            session.RefName = HandStampOuterName(values);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or InvalidDataException)
        {
        }
    }

    /// <summary>
    /// Frame the camera once, right after an open: the union of the drafts, the reference outline
    /// and, in art mode, the current model silhouette.
    /// </summary>
    private CookieCutterWorldRect? HandStamp2DFrame(HandStamp2DSession session, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var refs = new List<CookieCutterPoint>();
        if (session.Mode == "art")
        {
            var transform = HandStamp2DTransform(values);
            // The same body silhouette the trace starts from.
            if (HandStamp2DModel(values)?.Model is { Q.Count: > 0 } model)
            {
                // In art mode the model silhouette is in world space already, while item paths are
                // mapped through the panel transform before joining the frame.
                refs.AddRange(CookieCutterPlanar.ToRings(model.Q).SelectMany(r => r));
            }
            foreach (var item in session.Items)
            {
                refs.AddRange(HandStamp2DItemPaths(item).SelectMany(p => p).Select(transform.Apply));
            }
        }
        else
        {
            refs.AddRange(session.Rings.SelectMany(r => r));
            if (session.Ref is not null)
            {
                refs.AddRange(session.Ref.SelectMany(r => r));
            }
        }
        return CookieCutterWorldRect.FromPoints(refs);
    }

    /// <summary>The last evaluated model while one is held, else the current one.</summary>
    private HandStampEvaluation? HandStamp2DModel(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        _hstLastModel ?? HandStampCurrentModel(values);

    /// <summary>Tear the private session down without a question or a note and clear the
    /// canvas.</summary>
    private void EndHandStamp2DSession()
    {
        // Nothing to tear down when no session exists and the canvas shows no overlay; an overlay
        // without a session is still cleared.
        if (_hs2d is null && !HandStamp2D.IsOverlay)
        {
            return;
        }
        _hs2d = null;
        _hs2dNote = null;
        _hs2dTrace = null;
        // Unlike Drop and Close, this resets the shown state and clears the canvas directly
        // instead of refreshing.
        _hs2dShownState = HandStamp2DState.None;
        StaleHandStamp2DAsk();
        HandStamp2D.Clear();
        NotifyHandStamp2DHistoryAvailability();
    }

    /// <summary>Tear the private 2D session down without firing the ordinary gate: it is already
    /// answered for this exact body, or the body has been replaced.</summary>
    private void DropHandStamp2D()
    {
        _hs2d = null;
        _hs2dNote = null;
        _hs2dTrace = null;
        // The ask is expired after _hs2d is nulled so its Ck comparison sees the session as gone.
        StaleHandStamp2DAsk();
        RefreshHandStamp2D();
    }

    /// <summary>Close the session without a gate; the caller names the outcome.</summary>
    private void CloseHandStamp2DSession()
    {
        _hs2d = null;
        _hs2dNote = null;
        _hs2dTrace = null;
        StaleHandStamp2DAsk();
        RefreshHandStamp2D();
    }

    /// <summary>An open ask over a session that is gone is expired.</summary>
    private void StaleHandStamp2DAsk()
    {
        // An ask is expired only when it is the current confirmation, the dialog is still open,
        // and its recorded open counter no longer matches the live session; a closed session gives
        // null Ck, which never equals a recorded one.
        if (_hs2dAsk is ({ } serial, { } ck) && serial == _hstConfirmSerial && DeskPlateDialog.IsOpen && _hs2d?.Ck != ck)
        {
            DeskPlateDialog.Expire(CadTexts["Design.HandStamp.2D.Gate.StaleBody"], CadTexts["Design.HandStamp.2D.Gate.Close"]);
        }
    }

    /// <summary>
    /// The one Escape: with a stroke open or changed content it only shows a note, a clean session
    /// is cancelled. True when the session consumed the key.
    /// </summary>
    internal bool HandleHandStampEscape()
    {
        if (HandStamp2DActive() is not { } session)
        {
            return false;
        }
        // An open stroke or unapplied changes must not be lost to a stray Escape, so only a note
        // is shown and the key is still consumed.
        if (session.Pts.Count > 0 || session.Key != session.Base)
        {
            _hs2dNote = () => CadTexts[session.Pts.Count > 0
                ? "Design.HandStamp.2D.Note.EscStroke"
                : "Design.HandStamp.2D.Note.EscContent"]; RefreshHandStamp2D();
            return true;
        }
        CancelHandStamp2D();
        return true;
    }

    internal bool HandStamp2DEscape() => HandleHandStampEscape();

    /// <summary>Drop the session without a gate and report it as cancelled.</summary>
    internal void CancelHandStamp2D()
    {
        if (_hs2d is null)
        {
            return;
        }
        CloseHandStamp2DSession();
        _hstPanel?.SetLocalizedStatus(() => CadTexts["Design.HandStamp.2D.Note.Cancelled"]);
        RefreshHandStampSavedState();
    }

    /// <summary>
    /// Apply: the session's draft replaces the panel's content and joins the ordinary unsaved
    /// flow. Refuses with only a note while a stroke is open.
    /// </summary>
    internal HandStamp2DApplyOutcome ApplyHandStamp2D()
    {
        if (HandStamp2DActive() is not { } session || _hstPanel is not { } panel)
        {
            return HandStamp2DApplyOutcome.None;
        }
        if (session.Pts.Count > 0)
        {
            _hs2dNote = () => CadTexts["Design.HandStamp.2D.Note.ApplyStroke"]; RefreshHandStamp2D();
            return HandStamp2DApplyOutcome.Refused;
        }
        // An unchanged draft closes without writing, so the panel is not marked dirty.
        if (session.Key == session.Base)
        {
            CloseHandStamp2DSession();
            panel.SetLocalizedStatus(() => CadTexts["Design.HandStamp.2D.Note.ApplySame"]);
            RefreshHandStampSavedState();
            return HandStamp2DApplyOutcome.Unchanged;
        }

        var content = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        Func<string> applied;
        if (session.Mode == "outer")
        {
            // Outer always becomes a draw listing: the draw source is chosen and the drawing set
            // at once, whatever the previous source said.
            content["o.src"] = new TemplateEnumValue("draw");
            // The drawing is always written in millimetres.
            content["o.draw"] = new TemplateTextValue(CookieCutterDrawing.Create(session.Rings, session.Ids, "mm", session.From).Json);
            var count = session.Rings.Count;
            var ids = string.Join(CadTexts["Design.HandStamp.Arg.ListSeparator"], session.Ids);
            applied = () => CadTexts.Format("Design.HandStamp.2D.Note.AppliedOuter", count, ids);
        }
        else
        {
            // The list is the content; the source follows it, and the items are switched on.
            var source = session.Items.Any(i => i.Namespace == "draw") ? "draw"
                : session.Items.Any(i => i.Namespace.StartsWith("svg:", StringComparison.Ordinal)) ? "svg"
                : session.Items.Any(i => i.Namespace.StartsWith("lib:", StringComparison.Ordinal)) ? "lib"
                : "draw";
            content["i.items"] = new TemplateTextValue(HandStampParameterResolver.FormatItems(session.Items));
            content["i.src"] = new TemplateEnumValue(source);
            content["i.on"] = new TemplateBooleanValue(true);
            var count = session.Items.Count;
            var drawn = session.Items.Count(i => i.Namespace == "draw");
            applied = () => CadTexts.Format("Design.HandStamp.2D.Note.AppliedArt", count, drawn);
        }
        // The session is closed before the write, so any refresh the write triggers no longer sees
        // a live 2D session.
        CloseHandStamp2DSession();
        // Published before the write; withdrawn when the write changes nothing.
        _hstNote = applied;
        if (WriteHandStampContent(content, "content"))
        {
            panel.SetLocalizedStatus(applied);
        }
        else
        {
            _hstNote = null;
            panel.SetLocalizedStatus(() => CadTexts["Design.HandStamp.2D.Note.AppliedSameDraft"]);
        }
        RefreshHandStampSavedState();
        // Adopted is returned even when the write changed nothing; the status note tells those two
        // cases apart.
        return HandStamp2DApplyOutcome.Adopted;
    }
}
