/*
 * Keeps the state around importing SVG art or an outline into a hand stamp and gates other actions
 * while an import runs. SVG text and trace images go into dictionaries keyed by content id, each
 * with a size cap. At most one in-flight import (_hstImport), one adopt confirmation (_hstAdopt),
 * one pending wait and two notes are held at a time, and the notes are tagged with a group so the
 * panel shows them only in the matching section. PassHandStampImportGateAsync asks the user to
 * continue, wait or cancel, and uses serial counters to detect answers that have gone stale.
 * ImportHandStampSvgAsync checks the session, gates, picker and size, then hands off to
 * RunHandStampSvgImportAsync.
 */
using System;
using System.Threading.Tasks;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject

{
    /// <summary>
    /// Tuple of an id, an image and two integers; in this part of the class it is only reset, by
    /// ClearHandStampImportState.
    /// </summary>
    private System.Nullable<System.ValueTuple<string, Avalonia.Media.IImage, int, int>> _hs2dTrace;
    /// <summary>
    /// Incremented on every InvalidateHandStampImport call, even when no import is pending.
    /// </summary>
    private long _hstDraftGeneration;
    /// <summary>
    /// Current import: Item2 is the file name, Item3 the role group (readers fall back to "art"
    /// when null) and Item4 the stage suffix for "Design.HandStamp.Import.Stage.*".
    /// DropHandStampImportRequest clears it.
    /// </summary>
    private System.Nullable<System.ValueTuple<long, string, string, string>> _hstImport;
    /// <summary>
    /// Adopt step: Item2 is the fallback import name when _hstImport has none, and Item3 is matched
    /// against _hstConfirmSerial to find the confirmation dialog that belongs to this request.
    /// </summary>
    private System.Nullable<System.ValueTuple<long, string, long>> _hstAdopt;
    /// <summary>
    /// Import outcome note as (kind, text factory, group); the factory runs on every read, so the
    /// text always comes from the current CadTexts.
    /// </summary>
    private System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>> _hstImportNote;
    /// <summary>
    /// Wait request as (import serial when asked, target label, role group);
    /// RefreshHandStampImportState turns it into _hstWaitNote once the import is no longer pending.
    /// </summary>
    private System.Nullable<System.ValueTuple<long, string, string>> _hstImportWait;
    /// <summary>
    /// Note that reports how a wait ended; it is shown in the group stored with the wait.
    /// </summary>
    private System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>> _hstWaitNote;
    /// <summary>
    /// Returns null for null or empty text and for text over 2,000,000 UTF-8 bytes; otherwise it
    /// stores the text under its SvgContentId id and returns that id. The cap counts bytes, not
    /// chars, so 1,000,000 three-byte chars (3,000,000 bytes) is rejected. An existing entry with
    /// the same id is overwritten.
    /// </summary>
    internal string AddHandStampSvgSource(string source)
    {
        if (string.IsNullOrEmpty(source) || System.Text.Encoding.UTF8.GetByteCount(source) > 2000000)
        {
            return null;
        }
        string id = TorviNia.Core.Templates.HandStampParameterResolver.SvgContentId(source);
        _hstSvgSources[id] = source;
        return id;
    }
    /// <summary>
    /// Silently ignores an id that fails IsContentId, a null or empty array, or more than 8,000,000
    /// bytes. The array reference is stored as given, so later writes to it by the caller show up
    /// here.
    /// </summary>
    internal void AddHandStampTraceImage(string id, byte[] bytes)
    {
        if (!TorviNia.Core.Templates.CookieCutterTraceReference.IsContentId(id) || bytes == null || bytes.Length <= 0 || bytes.Length > 8000000)
        {
            return;
        }
        _hstTraceImages[id] = bytes;
    }
    /// <summary>
    /// Set by the host. A null result means nothing was picked. Item1 is the file length checked
    /// against the 2,000,000 budget before any read, Item2 is the display name and Item3 reads the
    /// bytes on demand. When the property itself is null, an import shows the NoPicker warning.
    /// </summary>
    public System.Func<System.Threading.Tasks.Task<System.Nullable<System.ValueTuple<long, string, System.Func<System.Threading.Tasks.Task<byte[]>>>>>> PickHandStampSvgFileAsync { get; set; }
    internal System.Func<string, System.Threading.Tasks.Task> HandStampImportGateForTests { get; set; }
    /// <summary>
    /// Stage suffix of the running import, or null when there is none.
    /// </summary>
    internal string HandStampImportStage
    {
        get
        {
            ref System.Nullable<System.ValueTuple<long, string, string, string>> import = ref _hstImport;
            if (!import.HasValue)
            {
                return null;
            }
            return import.GetValueOrDefault().Item4;
        }
    }
    /// <summary>
    /// Invokes the note factory on each read; a missing note or a null text gives "".
    /// </summary>
    internal string HandStampImportNoteText
    {
        get
        {
            ref System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>> note = ref _hstImportNote;
            string text;
            if (!note.HasValue)
            {
                text = null;
            }
            else
            {
                text = note.GetValueOrDefault().Item2.Invoke();
            }
            if (text == null)
            {
                text = "";
            }
            return text;
        }
    }
    /// <summary>
    /// Same as HandStampImportNoteText, but for the wait note.
    /// </summary>
    internal string HandStampWaitNoteText
    {
        get
        {
            ref System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>> note = ref _hstWaitNote;
            string text;
            if (!note.HasValue)
            {
                text = null;
            }
            else
            {
                text = note.GetValueOrDefault().Item2.Invoke();
            }
            if (text == null)
            {
                text = "";
            }
            return text;
        }
    }
    /// <summary>
    /// Settles a pending wait first. Once IsHandStampImportPending is false, the wait is cleared
    /// and an Info "WaitDone" note is posted if its stored serial equals _hstImportCommittedSerial,
    /// otherwise a Warning "WaitCancelled" note. For example, a wait taken at serial 7 reports done
    /// only when the committed serial is 7. While the import is still pending, the wait stays
    /// untouched.
    /// </summary>
    private void RefreshHandStampImportState()
    {
        System.ValueTuple<long, string, string> wait;
        System.Nullable<System.ValueTuple<long, string, string>> pendingWait = _hstImportWait;
        if (pendingWait.HasValue)
        {
            wait = pendingWait.GetValueOrDefault();
            if (!IsHandStampImportPending)
            {
                _hstImportWait = default(System.Nullable<System.ValueTuple<long, string, string>> );
                bool committed = wait.Item1 == _hstImportCommittedSerial;
                _hstWaitNote = committed ? new System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>>(new System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, new System.Func<string>(() =>
                {
                    return this.CadTexts.Format("Design.HandStamp.Import.WaitDone", new object[]{wait.Item2});
                }), wait.Item3)) : new System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>>(new System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, new System.Func<string>(() =>
                {
                    return this.CadTexts.Format("Design.HandStamp.Import.WaitCancelled", new object[]{wait.Item2});
                }), wait.Item3));
            }
        }
        // Without a panel only the wait bookkeeping above runs; the panel refresh steps are
        // skipped.
        if ((object)_hstPanel == null)
        {
            return;
        }
        UpdateHandStampEligibility();
        RefreshHandStampPanel();
        RefreshHandStampSavedState();
    }
    /// <summary>
    /// Returns true when the action named by target may go ahead: either no import is pending, or
    /// the user chose to cancel it, in which case the import is cancelled first. Returns false with
    /// no session or panel, when a dialog is already open, when the user picks wait (a wait request
    /// is recorded), on "continue", on any other answer, and when the answer arrives after the
    /// state has changed.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> PassHandStampImportGateAsync(string target)
    {
        if (!IsHandStampImportPending)
        {
            return true;
        }
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit = _hstEdit;
        if ((object)edit == null)
        {
            return false;
        }
        TemplateSettingsViewModel panel = _hstPanel;
        if ((object)panel == null)
        {
            return false;
        }
        // If DeskPlateDialog already shows a dialog, no question is asked; the panel gets the
        // BlockedByDialog status and the action is refused.
        if (DeskPlateDialog.IsOpen)
        {
            panel.SetLocalizedStatus(new System.Func<string>(() =>
            {
                return this.CadTexts["Design.HandStamp.Import.BlockedByDialog"];
            }));
            return false;
        }
        // The serial and the edit session are captured before the await so a stale answer can be
        // detected afterwards.
        long serial = _hstImportSerial;
        ref System.Nullable<System.ValueTuple<long, string, string, string>> import = ref _hstImport;
        string importName;
        if (!import.HasValue)
        {
            importName = null;
        }
        else
        {
            importName = import.GetValueOrDefault().Item2;
        }
        // The name comes from the import, then from the adopt step, then "".
        if (importName == null)
        {
            ref System.Nullable<System.ValueTuple<long, string, long>> adopt = ref _hstAdopt;
            if (!adopt.HasValue)
            {
                importName = null;
            }
            else
            {
                importName = adopt.GetValueOrDefault().Item2;
            }
            if (importName == null)
            {
                importName = "";
            }
        }
        string name = importName;
        string importRole;
        if (!import.HasValue)
        {
            importRole = null;
        }
        else
        {
            importRole = import.GetValueOrDefault().Item3;
        }
        // A missing role defaults to "art", so the wait note lands in the art group.
        if (importRole == null)
        {
            importRole = "art";
        }
        string role = importRole;
        // Offers three choices, "continue", "wait" and "cancel-import", with labels that name the
        // blocked target.
        string choice = await DeskPlateDialog.AskAsync(this.CadTexts["Design.HandStamp.Import.GateTitle"], this.CadTexts.Format("Design.HandStamp.Import.GateBody", new object[]{name, target}), "continue", this.CadTexts["Design.HandStamp.Import.GateContinue"], [new System.ValueTuple<string, string, string>("wait", this.CadTexts.Format("Design.HandStamp.Import.GateWait", new object[]{target}), "soft"), new System.ValueTuple<string, string, string>("cancel-import", this.CadTexts.Format("Design.HandStamp.Import.GateCancel", new object[]{target}), "danger")], null, null, true, null);
        // While the dialog was open, the session may have been replaced, the request dropped
        // (DropHandStampImportRequest bumps _hstImportSerial) or the import finished; any of these
        // voids the answer and refuses the action.
        if ((object)edit != (object)_hstEdit || serial != _hstImportSerial || !IsHandStampImportPending)
        {
            return false;
        }
        if (choice == "wait")
        {
            // Stores the serial and role so the later outcome note can check for a commit and
            // appear in the same group. The old wait note is cleared; the refresh then only
            // updates the panel because the import is still pending.
            _hstImportWait = new System.Nullable<System.ValueTuple<long, string, string>>(new System.ValueTuple<long, string, string>(serial, target, role));
            _hstWaitNote = default(System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>> );
            RefreshHandStampImportState();
            return false;
        }
        if (choice != "cancel-import")
        {
            return false;
        }
        // The import is cancelled before returning true, so the caller proceeds with no import
        // running.
        CancelHandStampImport();
        return true;
    }
    /// <summary>
    /// Drops a pending request without posting a Cancelled note, unlike CancelHandStampImport; the
    /// draft generation is bumped even when nothing is pending.
    /// </summary>
    internal void InvalidateHandStampImport()
    {
        _hstDraftGeneration++;
        if (!IsHandStampImportPending)
        {
            return;
        }
        DropHandStampImportRequest();
        RefreshHandStampImportState();
    }
    /// <summary>
    /// Does nothing when no import is pending. The name and role are read before
    /// DropHandStampImportRequest clears _hstImport and _hstAdopt; reading them afterwards would
    /// give "" and "art".
    /// </summary>
    internal void CancelHandStampImport()
    {
        if (!IsHandStampImportPending)
        {
            return;
        }
        ref System.Nullable<System.ValueTuple<long, string, string, string>> import = ref _hstImport;
        string importName;
        if (!import.HasValue)
        {
            importName = null;
        }
        else
        {
            importName = import.GetValueOrDefault().Item2;
        }
        if (importName == null)
        {
            ref System.Nullable<System.ValueTuple<long, string, long>> adopt = ref _hstAdopt;
            if (!adopt.HasValue)
            {
                importName = null;
            }
            else
            {
                importName = adopt.GetValueOrDefault().Item2;
            }
            if (importName == null)
            {
                importName = "";
            }
        }
        string name = importName;
        string importRole;
        if (!import.HasValue)
        {
            importRole = null;
        }
        else
        {
            importRole = import.GetValueOrDefault().Item3;
        }
        if (importRole == null)
        {
            importRole = "art";
        }
        string group = importRole;
        DropHandStampImportRequest();
        // Posts an Info note naming the cancelled file in the import's own group, then refreshes
        // so a waiting note can settle as cancelled.
        _hstImportNote = new System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>>(new System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, new System.Func<string>(() =>
        {
            return this.CadTexts.Format("Design.HandStamp.Import.Cancelled", new object[]{name});
        }), group));
        RefreshHandStampImportState();
    }
    /// <summary>
    /// The adopt serial is read before the fields are cleared. _hstImportSerial is incremented so
    /// every gate still awaiting an answer sees a mismatch. The open dialog is cancelled only when
    /// the adopt serial equals _hstConfirmSerial; dialogs tied to another serial stay open.
    /// </summary>
    private void DropHandStampImportRequest()
    {
        ref System.Nullable<System.ValueTuple<long, string, long>> adopt = ref _hstAdopt;
        System.Nullable<long> confirmSerial;
        if (!adopt.HasValue)
        {
            confirmSerial = default(System.Nullable<long> );
        }
        else
        {
            confirmSerial = new System.Nullable<long>(adopt.GetValueOrDefault().Item3);
        }
        _hstImport = default(System.Nullable<System.ValueTuple<long, string, string, string>> );
        _hstAdopt = default(System.Nullable<System.ValueTuple<long, string, long>> );
        _hstImportSerial++;
        if (confirmSerial.HasValue)
        {
            long serial = confirmSerial.GetValueOrDefault();
            if (serial == _hstConfirmSerial && DeskPlateDialog.IsOpen)
            {
                DeskPlateDialog.Cancel();
            }
        }
    }
    /// <summary>
    /// Resets the notes, the wait request and the trace entry only; the running import, the adopt
    /// step and the serials keep their values.
    /// </summary>
    private void ClearHandStampImportState()
    {
        _hstImportNote = default(System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>> );
        _hstWaitNote = default(System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>> );
        _hstImportWait = default(System.Nullable<System.ValueTuple<long, string, string>> );
        _hs2dTrace = default(System.Nullable<System.ValueTuple<string, Avalonia.Media.IImage, int, int>> );
    }
    /// <summary>
    /// Builds up to three notices for one group, in a fixed order: a Busy notice naming the file
    /// and its stage, the import note, then the wait note. Each gets a key with the group as
    /// suffix. Note factories run here, and the result is an empty list when nothing matches the
    /// group.
    /// </summary>
    private System.Collections.Generic.IEnumerable<DeskPlateNotice> HandStampImportNotices(string group)
    {
        System.Collections.Generic.List<DeskPlateNotice> notices = new System.Collections.Generic.List<DeskPlateNotice>();
        System.ValueTuple<long, string, string, string> import;
        System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string> importNote, waitNote;
        System.Nullable<System.ValueTuple<long, string, string, string>> current = _hstImport;
        string stage;
        if (current.HasValue)
        {
            import = current.GetValueOrDefault();
            if (import.Item3 == group)
            {
                // The stage text is looked up by appending the stored stage suffix to
                // "Design.HandStamp.Import.Stage.".
                stage = this.CadTexts["Design.HandStamp.Import.Stage." + import.Item4];
                notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, this.CadTexts.Format("Design.HandStamp.Import.Busy", new object[]{import.Item2, stage}), "Design.HandStamp.Import.Busy." + group));
            }
        }
        System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>> note = _hstImportNote;
        if (note.HasValue)
        {
            importNote = note.GetValueOrDefault();
            if (importNote.Item3 == group)
            {
                notices.Add(new DeskPlateNotice(importNote.Item1, importNote.Item2.Invoke(), "Design.HandStamp.Import.Note." + group));
            }
        }
        note = _hstWaitNote;
        if (note.HasValue)
        {
            waitNote = note.GetValueOrDefault();
            if (waitNote.Item3 == group)
            {
                notices.Add(new DeskPlateNotice(waitNote.Item1, waitNote.Item2.Invoke(), "Design.HandStamp.Import.Wait." + group));
            }
        }
        return notices;
    }
    /// <summary>
    /// Adds a Cancel action when the running import belongs to this group. The "trace" group stops
    /// there. Any other group also gets a keep toggle when its SVG entry in values has a non-empty
    /// resource; the label reads KeepOff while keep is set and KeepOn otherwise.
    /// </summary>
    private System.Collections.Generic.IEnumerable<DeskPlateAction> HandStampImportActions(string group, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        System.Collections.Generic.List<DeskPlateAction> actions = new System.Collections.Generic.List<DeskPlateAction>();
        System.ValueTuple<long, string, string, string> import;
        string resource;
        bool keep;
        System.Nullable<System.ValueTuple<long, string, string, string>> current = _hstImport;
        if (current.HasValue)
        {
            import = current.GetValueOrDefault();
            if (import.Item3 == group)
            {
                actions.Add(new DeskPlateAction(this.CadTexts["Design.HandStamp.Import.Cancel"], new CommunityToolkit.Mvvm.Input.RelayCommand(new System.Action(this.CancelHandStampImport)), "Design.HandStamp.Import.Cancel." + group, "ghost", ""));
            }
        }
        if (group == "trace")
        {
            return actions;
        }
        // "outer" reads the outline entry; every other group, "art" included, reads the reference
        // entry.
        resource = group == "outer" ? TorviNia.Core.Templates.HandStampParameterResolver.SvgOutline(values)?.Resource : TorviNia.Core.Templates.HandStampParameterResolver.SvgReference(values)?.Resource;
        bool keepValue;
        if (!(group == "outer"))
        {
            TorviNia.Core.Templates.CookieCutterSvgReference reference = TorviNia.Core.Templates.HandStampParameterResolver.SvgReference(values);
            if ((object)reference == null)
            {
                keepValue = false;
            }
            else
            {
                keepValue = reference.Keep;
            }
        }
        else
        {
            TorviNia.Core.Templates.CookieCutterSvgOutline outline = TorviNia.Core.Templates.HandStampParameterResolver.SvgOutline(values);
            if ((object)outline == null)
            {
                keepValue = false;
            }
            else
            {
                keepValue = outline.Keep;
            }
        }
        keep = keepValue;
        if (resource != null && resource.Length > 0)
        {
            // The toggle is enabled only when the resource is in _hstSvgSources, a session exists,
            // DraftErrors is non-null and empty, and no import is pending. A disabled toggle has a
            // null command; its hint is DraftFirst when the source is known and KeepMissing when
            // it is not.
            bool enabled = false;
            if (_hstSvgSources.ContainsKey(resource))
            {
                TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit = _hstEdit;
                if ((object)edit != null)
                {
                    System.Collections.Generic.IReadOnlyDictionary<string, string> errors = edit.DraftErrors;
                    if (errors != null && errors.Count == 0)
                    {
                        enabled = !IsHandStampImportPending;
                    }
                }
            }
            // The key suffix is "Outer" for the outline group and "Art" for every other group.
            actions.Add(new DeskPlateAction(this.CadTexts[keep ? "Design.HandStamp.Import.KeepOff" : "Design.HandStamp.Import.KeepOn"], enabled ? new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
            {
                this.ToggleHandStampSvgKeep(group);
                return;
            }) : null, "Design.HandStamp.Import.Keep." + (group == "outer" ? "Outer" : "Art"), "ghost", this.CadTexts[_hstSvgSources.ContainsKey(resource) ? "Design.HandStamp.Panel.DraftFirst" : "Design.HandStamp.Import.KeepMissing"]));
        }
        return actions;
    }
    /// <summary>
    /// Flips the keep flag in the outline JSON ("o.svg") or the reference JSON ("i.svg") and writes
    /// it back with WriteHandStampContent under "content". If keep is true, the written JSON has
    /// keep false. Nothing is written for any other role, for a missing entry, or when its source
    /// is not stored.
    /// </summary>
    internal void ToggleHandStampSvgKeep(string role)
    {
        if ((object)_hstEdit == null || (object)_hstPanel == null)
        {
            return;
        }
        System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values = HandStampValues();
        System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> changes = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.Ordinal);
        if (role == "outer")
        {
            TorviNia.Core.Templates.CookieCutterSvgOutline outline = TorviNia.Core.Templates.HandStampParameterResolver.SvgOutline((System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>)values);
            if ((object)outline != null && _hstSvgSources.ContainsKey(outline.Resource))
            {
                changes["o.svg"] = (TorviNia.Core.Templates.TemplateParameterValue)new TorviNia.Core.Templates.TemplateTextValue(((TorviNia.Core.Templates.CookieCutterJsonObject)outline.With("keep", TorviNia.Core.Templates.CookieCutterJson.Bool(!outline.Keep))).Json);
            }
        }
        else if (role == "art")
        {
            TorviNia.Core.Templates.CookieCutterSvgReference reference = TorviNia.Core.Templates.HandStampParameterResolver.SvgReference((System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>)values);
            if ((object)reference != null && _hstSvgSources.ContainsKey(reference.Resource))
            {
                changes["i.svg"] = (TorviNia.Core.Templates.TemplateParameterValue)new TorviNia.Core.Templates.TemplateTextValue(((TorviNia.Core.Templates.CookieCutterJsonObject)reference.With("keep", TorviNia.Core.Templates.CookieCutterJson.Bool(!reference.Keep))).Json);
            }
        }
        if (changes.Count > 0)
        {
            WriteHandStampContent(changes, "content");
        }
    }
    /// <summary>
    /// Starts the import without awaiting it; the returned task is discarded, so no caller observes
    /// its exceptions.
    /// </summary>
    internal void ImportHandStampSvg(string role)
    {
        _ = ImportHandStampSvgAsync(role);
    }
    /// <summary>
    /// Runs the import in steps: the role is normalised (anything but "outer" becomes "art"); a
    /// pending input is located instead of importing; the 2D gate must pass; the picker runs; the
    /// declared length is checked; and only then are the bytes read, inside
    /// RunHandStampSvgImportAsync. After each await, the session (and after picking also the panel)
    /// must still be the same, or the import stops quietly.
    /// </summary>
    public async System.Threading.Tasks.Task ImportHandStampSvgAsync(string role)
    {
        System.ValueTuple<long, string, System.Func<System.Threading.Tasks.Task<byte[]>>> @file;
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit = _hstEdit;
        if ((object)edit == null)
        {
            return;
        }
        TemplateSettingsViewModel vm = _hstPanel;
        if ((object)vm == null)
        {
            return;
        }
        role = role == "outer" ? "outer" : "art";
        string pendingInput = HandStampPendingInput(edit);
        if (pendingInput != null)
        {
            HandStampLocate(pendingInput);
            return;
        }
        if (!await PassHandStamp2DGateAsync(this.CadTexts["Design.HandStamp.Target.ImportSvg"], true) || (object)edit != (object)_hstEdit)
        {
            return;
        }
        if (this.PickHandStampSvgFileAsync == null)
        {
            _hstImportNote = new System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>>(new System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, new System.Func<string>(() =>
            {
                return this.CadTexts["Design.HandStamp.Import.NoPicker"];
            }), role));
            RefreshHandStampPanel();
            return;
        }
        System.Nullable<System.ValueTuple<long, string, System.Func<System.Threading.Tasks.Task<byte[]>>>> picked;
        try
        {
            picked = await this.PickHandStampSvgFileAsync.Invoke();
        }
        catch (System.Exception exception) when ((object)exception is System.IO.IOException || (object)exception is System.UnauthorizedAccessException || (object)exception is System.InvalidOperationException || (object)exception is System.IO.InvalidDataException)
        {
            vm.SetFailureStatus(exception, false);
            return;
        }
        // A null pick (nothing chosen) ends the import with no note.
        if (!picked.HasValue)
        {
            return;
        }
        @file = picked.GetValueOrDefault();
        if ((object)edit != (object)_hstEdit || (object)vm != (object)_hstPanel)
        {
            return;
        }
        // The length declared by the picker is checked before any bytes are read. For example,
        // 2,500,000 gives a Danger note quoting "2,500,000" against "2,000,000", and 0 gives the
        // "empty" reason.
        System.Func<string> early = HandStampEarlyReject(@file.Item1, 2000000L, "svgBudget");
        if (early != null)
        {
            _hstImportNote = new System.Nullable<System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>>(new System.ValueTuple<Brinelor.Desktop.App.Controls.PpNoticeKind, System.Func<string>, string>(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger, new System.Func<string>(() =>
            {
                return this.CadTexts.Format("Design.HandStamp.Import.Rejected", new object[]{@file.Item2, early.Invoke()});
            }), role));
            RefreshHandStampPanel();
            return;
        }
        await RunHandStampSvgImportAsync(edit, vm, @file.Item2, role, @file.Item3);
    }
    /// <summary>
    /// Skips the pending-input check, the 2D gate, the picker and the early size check, and feeds
    /// the given bytes straight to RunHandStampSvgImportAsync.
    /// </summary>
    internal System.Threading.Tasks.Task ImportHandStampSvgForTestsAsync(byte[] data, string name, string role)
    {
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit = _hstEdit;
        if ((object)edit == null)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }
        TemplateSettingsViewModel vm = _hstPanel;
        if ((object)vm == null)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }
        return RunHandStampSvgImportAsync(edit, vm, name, role == "outer" ? "outer" : "art", new System.Func<System.Threading.Tasks.Task<byte[]>>(() =>
        {
            return System.Threading.Tasks.Task.FromResult<byte[]>(data);
        }));
    }
    /// <summary>
    /// Returns null to accept. Otherwise it returns a message factory: "empty" for zero or negative
    /// lengths, or the key chosen by code, with both numbers formatted as invariant N0 (3000000
    /// becomes "3,000,000").
    /// </summary>
    private System.Func<string> HandStampEarlyReject(long length, long budget, string code)
    {
        if (length <= 0L)
        {
            return new System.Func<string>(() =>
            {
                return this.CadTexts["Design.HandStamp.Import.Reject.empty"];
            });
        }
        if (length > budget)
        {
            return new System.Func<string>(() =>
            {
                return this.CadTexts.Format("Design.HandStamp.Import.Reject." + code, new object[]{length.ToString("N0", (System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture), budget.ToString("N0", (System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture)});
            });
        }
        return null;
    }
    /// <summary>
    /// Decodes as strict UTF-8, so invalid byte sequences throw and return null instead of being
    /// replaced. GetString keeps a leading U+FEFF byte-order mark, so one is removed by hand; any
    /// later ones stay.
    /// </summary>
    private static string DecodeHandStampSvg(byte[] data)
    {
        string result;
        try
        {
            string text = new System.Text.UTF8Encoding(false, true).GetString(data);
            if (text.Length <= 0 || text[0] != 65279)
            {
                result = text;
            }
            else
            {
                result = text.Substring(1, text.Length - 1);
            }
        }
        catch (System.Text.DecoderFallbackException)
        {
            result = null;
        }
        return result;
    }
    /// <summary>
    /// For the outer role, counts the points across all OuterRings. For other roles, each line
    /// counts its points plus one when its third item is true, and every fill ring adds its point
    /// count. Example: a 4-point line with the flag set (5) plus a fill with rings of 3 and 5
    /// points (8) gives 13.
    /// </summary>
    private static int HandStampSvgEdges(TorviNia.Core.Templates.CookieCutterSvgRoleResult result)
    {
        if (!(result.Role == "outer"))
        {
            return System.Linq.Enumerable.Sum<System.ValueTuple<string, System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>, bool, double, double>>((System.Collections.Generic.IEnumerable<System.ValueTuple<string, System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>, bool, double, double>>)result.Lines, new System.Func<System.ValueTuple<string, System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>, bool, double, double>, int>((System.ValueTuple<string, System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>, bool, double, double> l) =>
            {
                return l.Item2.Count + (l.Item3 != false ? 1 : 0);
            })) + System.Linq.Enumerable.Sum<TorviNia.Core.Templates.CookieCutterSvgFill>((System.Collections.Generic.IEnumerable<TorviNia.Core.Templates.CookieCutterSvgFill>)result.Fills, new System.Func<TorviNia.Core.Templates.CookieCutterSvgFill, int>((TorviNia.Core.Templates.CookieCutterSvgFill f) =>
            {
                return System.Linq.Enumerable.Sum<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>>)f.Rings, new System.Func<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>, int>((System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint> r) =>
                {
                    return r.Count;
                }));
            }));
        }
        return System.Linq.Enumerable.Sum<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>>)result.OuterRings, new System.Func<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>, int>((System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint> r) =>
        {
            return r.Count;
        }));
    }
    /// <summary>
    /// Maps "outer" to itself and every other role, including null, to "inner".
    /// </summary>
    private static string HandStampSvgCoreRole(string role)
    {
        if (!(role == "outer"))
        {
            return "inner";
        }
        return "outer";
    }
    /// <summary>
    /// Returns the shorter side of the bounds of the 2D model's A. A 40 by 25 box gives 25. Falls
    /// back to 30 when there is no model, no bounds, or a side of zero or less.
    /// </summary>
    private double HandStampFitSide(System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        TorviNia.Geometry.Templates.HandStamp.HandStampModel model = HandStamp2DModel(values)?.Model;
        if ((object)model != null)
        {
            System.Nullable<TorviNia.Geometry.Templates.CookieCutter.CookieCutterBounds> found = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(model.A);
            if (found.HasValue)
            {
                TorviNia.Geometry.Templates.CookieCutter.CookieCutterBounds bounds = found.GetValueOrDefault();
                double side = System.Math.Min(bounds.Width, bounds.Height);
                if (side > 0d)
                {
                    return side;
                }
            }
        }
        return 30d;
    }
    /// <summary>
    /// Offers one "unit:&lt;id&gt;" choice per SvgUnitChoices entry, with "unit:fit" last. Returns
    /// the chosen id or "fit". Returns null on cancel, on an answer without the prefix, or on an id
    /// not in the list.
    /// </summary>
    private async System.Threading.Tasks.Task<string> AskHandStampSvgUnitAsync(string name)
    {
        System.ValueTuple<string, string, string>[] choices = System.Linq.Enumerable.ToArray<System.ValueTuple<string, string, string>>(System.Linq.Enumerable.Append<System.ValueTuple<string, string, string>>(System.Linq.Enumerable.Select<System.ValueTuple<string, double>, System.ValueTuple<string, string, string>>((System.Collections.Generic.IEnumerable<System.ValueTuple<string, double>>)TorviNia.Core.Templates.HandStampParameterResolver.SvgUnitChoices, new System.Func<System.ValueTuple<string, double>, System.ValueTuple<string, string, string>>((System.ValueTuple<string, double> u) =>
        {
            return new System.ValueTuple<string, string, string>("unit:" + u.Item1, this.CadTexts["Design.HandStamp.Import.Unit." + u.Item1], "soft");
        })), new System.ValueTuple<string, string, string>("unit:fit", this.CadTexts["Design.HandStamp.Import.Unit.fit"], "soft")));
        string answer = await AskHandStampAsync(this.CadTexts.Format("Design.HandStamp.Import.UnitTitle", new object[]{name}), this.CadTexts["Design.HandStamp.Import.UnitBody"], "", "", choices, null, true, this.CadTexts["Design.HandStamp.Import.Adopt.Cancel"]);
        if (answer == null || !answer.StartsWith("unit:", System.StringComparison.Ordinal))
        {
            return null;
        }
        // Five is the length of the "unit:" prefix; "unit:fit" becomes "fit".
        string unit = answer.Substring(5, answer.Length - 5);
        return unit == "fit" || System.Linq.Enumerable.Any<System.ValueTuple<string, double>>((System.Collections.Generic.IEnumerable<System.ValueTuple<string, double>>)TorviNia.Core.Templates.HandStampParameterResolver.SvgUnitChoices, new System.Func<System.ValueTuple<string, double>, bool>((System.ValueTuple<string, double> u) =>
        {
            return u.Item1 == unit;
        })) ? unit : null;
    }
}
