/*
 * Door-sign editing steps that confirm and rewrite parameter values: applying or deleting an
 * imported pattern slot, and reacting to purpose, mount, face-mode and hole-mode switches. Each
 * ApplyDoorSign...Async method takes the edited values, the committed values (null when none are
 * committed) and an updates dictionary that it fills. It returns false when the user cancels a
 * dialog and true otherwise, and writes nothing into updates after a cancel. Every dialog goes
 * through AskDoorSignChangeAsync, which marks a confirmation as running, cancels the pending
 * _doorDelay, and clears that mark only for the latest dialog. Results other than updates go into
 * _doorFace, the face to show next, and _doorNote, a deferred status text.
 */
using System;
using System.Collections.Generic;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DoorSign;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cancelled whenever a door-sign confirmation dialog starts.
    /// </summary>
    private System.Threading.CancellationTokenSource? _doorDelay;
    /// <summary>
    /// The dialog task now awaited by AskDoorSignChangeAsync; EndDoorSignConfirm sets it back to
    /// null only for the latest dialog.
    /// </summary>
    private System.Threading.Tasks.Task<string>? _doorConfirmTask;
    /// <summary>
    /// Status text stored as a function, so the message is built only when it is called; the
    /// purpose and hole-mode steps set it.
    /// </summary>
    private System.Func<string>? _doorNote;

    /// <summary>
    /// Turns the pattern draft into a stored slot: it picks a slot, bumps the revision, test-builds
    /// the region, serialises it to JSON and writes it to the host. Each failure shows a status and
    /// refreshes the editor block while the editor stays open.
    /// </summary>
    private void ApplyPatternEdit()
    {
        // Does nothing unless there is both a draft and an active pattern host.
        if (_patternDraft is not { } draft || ActivePatternHost is not { } host)
        {
            return;
        }
        var values = host.Values();
        // Editing an existing slot reuses it; a new pattern takes the first import slot whose text
        // parameter is empty.
        var slot = _patternSlot ?? TorviNia.Core.Templates.DoorSignTemplateDefinition.ImportPatternIds.FirstOrDefault(s => TorviNia.Core.Templates.DoorSignParameterResolver.T(values, TorviNia.Core.Templates.DoorSignParameterResolver.ImportParameter(s)).Length == 0);
        // No empty slot is left, so a "slots full" status is shown with the number 4 as its
        // argument.
        if (slot is null) { PatternStatus(host, () => CadTexts.Format("Template.Pattern.SlotsFull", 4), null, null); RefreshPatternEditorBlock(host); return; }
        // A new slot starts at revision 1; re-applying a slot uses its stored revision plus one
        // (revision 3 becomes 4), or 1 when no source can be read.
        var revision = _patternSlot is null ? 1 : (TorviNia.Core.Templates.DoorSignParameterResolver.ImportedSource(values, slot)?.Revision ?? 0) + 1;
        var applied = draft with { Revision = revision };
        try
        {
            // A trial build of the region and a validation catch bad drafts before anything is
            // written; only these two exception types are turned into a status, and any other
            // exception propagates.
            DoorSignPatternRegion.Build(applied, slot);
            applied.Validate();
        }
        catch (Exception ex) when (ex is TorviNia.Geometry.Templates.DoorSign.DoorSignGenerationException or System.IO.InvalidDataException)
        {
            PatternFailureStatus(host, ex, false);
            RefreshPatternEditorBlock(host);
            return;
        }
        var json = applied.ToJson();
        // JSON longer than 400000 characters is refused and nothing is stored.
        if (json.Length > 400000) { PatternStatus(host, () => CadTexts["Template.Pattern.TooLarge"], null, null); RefreshPatternEditorBlock(host); return; }
        var previousField = host.PatternField(_patternFace!);
        // In one call, stores the JSON in the slot's import parameter and points the edited face's
        // pattern field at that slot.
        host.SetValues(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> { [TorviNia.Core.Templates.DoorSignParameterResolver.ImportParameter(slot)] = new TorviNia.Core.Templates.TemplateTextValue(json), [previousField] = new TorviNia.Core.Templates.TemplateEnumValue(slot) });
        ClosePatternEditor(host.Editor);
        PatternStatus(host, () => CadTexts.Format("Template.Pattern.Applied", applied.Name, host.FaceName(_patternFace!), revision), slot, _patternFace);
        // Copied into locals so the note keeps this name and face even if _patternFace changes
        // later; a lambda that read the field would see its later value.
        var appliedName = applied.Name;
        var appliedFace = _patternFace!;
        host.SetNote(() => CadTexts.Format("Template.Pattern.Applied", appliedName, host.FaceName(appliedFace), revision));
        // The change is reported only after the values, editor, status and note are all in place.
        host.Changed(previousField);
    }

    /// <summary>
    /// Clears a pattern slot after confirmation and sets every face that used it back to "none".
    /// </summary>
    private async System.Threading.Tasks.Task DeletePatternResourceAsync(CadEditorViewModel.PatternEditorHost host, string slot)
    {
        var values = host.Values();
        // The faces whose pattern field points at this slot; the dialog text names them, or uses
        // the "unused" text when there are none.
        var users = host.Faces.Where(f => values[host.PatternField(f)] is TorviNia.Core.Templates.TemplateEnumValue { Value: var value } && value == slot).ToArray();
        var confirm = await DeskPlateDialog.AskAsync(CadTexts["Template.Pattern.DeleteTitle"], users.Length == 0 ? CadTexts["Template.Pattern.DeleteUnused"] : CadTexts.Format("Template.Pattern.DeleteUsed", string.Join(CadTexts["Template.ListComma"], users.Select(host.FaceName))), "delete", CadTexts["Template.Pattern.DeleteConfirm"], Array.Empty<(string, string, string)>());
        // Stops unless the user chose delete and the same panel is still the active pattern host
        // once the awaited dialog has closed.
        if (confirm != "delete" || host.Panel != ActivePatternHost?.Panel) { return; }
        var updates = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> { [TorviNia.Core.Templates.DoorSignParameterResolver.ImportParameter(slot)] = new TorviNia.Core.Templates.TemplateTextValue(string.Empty) };
        if (users.Length != 0) { foreach (var user in users) { updates[host.PatternField(user)] = new TorviNia.Core.Templates.TemplateEnumValue("none"); } }
        host.SetValues(updates);
        PatternStatus(host, () => CadTexts["Template.Pattern.Deleted"], null, null);
        host.Changed(TorviNia.Core.Templates.DoorSignParameterResolver.ImportParameter(slot));
    }

    /// <summary>
    /// Values other than flat, screw or cord fall back to the knob label.
    /// </summary>
    private static string MountName(string mount) => UiTexts["TemplateUi.Design.DoorSign.Choice.mount." + (mount is "flat" or "screw" or "cord" ? mount : "knob")];
    /// <summary>
    /// Values other than room, numroom or icon fall back to the hanger label.
    /// </summary>
    private static string PurposeName(string purpose) => UiTexts["TemplateUi.Design.DoorSign.Choice.purpose." + (purpose is "room" or "numroom" or "icon" ? purpose : "hanger")];

    /// <summary>
    /// Handles a purpose switch. When the old purpose's start content is still in place, it is
    /// replaced without asking; otherwise the user picks replace, purpose only, or cancel.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ApplyDoorSignPurposeAsync(
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? committed,
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> updates)
    {
        var to = TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "purpose");
        // With nothing committed, from equals to, so the method returns at once without changes.
        var from = committed is null ? to : TorviNia.Core.Templates.DoorSignParameterResolver.E(committed, "purpose");
        if (to == from) { return true; }
        // Content the user has edited is not overwritten silently, so a dialog asks first.
        if (!IsDoorSignPurposeStartContent(values, from))
        {
            var choice = await AskDoorSignChangeAsync(() =>
                DeskPlateDialog.AskAsync(
                    CadTexts["DoorSign.Rules.PurposeTitle"],
                    CadTexts.Format("DoorSign.Rules.PurposeBody", PurposeName(from), PurposeName(to)),
                    "replace",
                    CadTexts["DoorSign.Rules.PurposeReplace"],
                    new[] { ("only", CadTexts["DoorSign.Rules.PurposeOnly"], "soft") }));
            if (choice is null) { return false; }
            // "only" changes the purpose and leaves every content value as it is.
            if (choice == "only") { return true; }
        }
        // Works on an ordinal copy so that cancelling the structure dialog leaves both values and
        // updates untouched.
        var next = values.ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);
        // Lays the new purpose's start values over the copy, with example texts localised.
        foreach (var (id, value) in Brinelor.Desktop.App.Services.TemplateExampleText.Localize(TorviNia.Core.Templates.DoorSignTemplateDefinition.PurposeStart(to), Brinelor.Desktop.App.Services.TemplateExampleText.DoorSignTextIds)) { next[id] = value; }
        // Leaving hanger while the mount is knob moves the mount to screw and the face mode to
        // front.
        if (from == "hanger" && to != "hanger" && TorviNia.Core.Templates.DoorSignParameterResolver.E(next, "mount") == "knob")
        {
            next["mount"] = new TorviNia.Core.Templates.TemplateEnumValue("screw");
            next["faceMode"] = new TorviNia.Core.Templates.TemplateEnumValue("front");
        }
        // A mount change made above may need the structure dialog; a cancel there aborts the whole
        // switch.
        if (!await ConfirmDoorSignStructureAsync(values, next)) { return false; }
        // Only keys whose values differ from the current ones are written, and purpose itself is
        // never written because it already holds the new value.
        foreach (var (id, value) in next.Where(p => p.Key != "purpose" && !Equals(values.GetValueOrDefault(p.Key), p.Value))) { updates[id] = value; }
        _doorFace = "front";
        _doorNote = () => CadTexts.Format("DoorSign.Rules.PurposeDone", PurposeName(to));
        return true;
    }

    // Every content face still holds the purpose's start values (each start key of that face, e.g.
    // frontTitle or backPattern, equal in the values).
    private static bool IsDoorSignPurposeStartValues(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        IReadOnlyList<string> faces, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> start)
        => faces.All(face => start.Where(p => p.Key.StartsWith(face, StringComparison.Ordinal))
            .All(p => values.TryGetValue(p.Key, out var value) && Equals(value, p.Value)));

    /// <summary>
    /// True when the content faces still hold the purpose's start values, either as stored or as
    /// localised for any catalog language, so an untouched sign made in another language also
    /// counts as unedited.
    /// </summary>
    private static bool IsDoorSignPurposeStartContent(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, string purpose)
    {
        var faces = TorviNia.Core.Templates.DoorSignParameterResolver.ContentFaces(values);
        var start = TorviNia.Core.Templates.DoorSignTemplateDefinition.PurposeStart(purpose);
        if (IsDoorSignPurposeStartValues(values, faces, start)) { return true; }
        return Brinelor.Desktop.Localization.DesktopLanguageCatalog.Languages.Any(language => IsDoorSignPurposeStartValues(values, faces, Brinelor.Desktop.App.Services.TemplateExampleText.Localize(start, Brinelor.Desktop.App.Services.TemplateExampleText.DoorSignTextIds, new Brinelor.Desktop.Localization.DesktopLocalizationService(language.Culture))));
    }

    /// <summary>
    /// Asks only for mount switches that touch knob, or that touch flat while the new face mode is
    /// not front; for example, screw to cord passes without a dialog. Returns true only for
    /// "confirm".
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ConfirmDoorSignStructureAsync(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? before, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> after)
    {
        // With no earlier values there is nothing to compare, so the switch is accepted.
        if (before is null) { return true; }
        var oldMount = TorviNia.Core.Templates.DoorSignParameterResolver.E(before, "mount");
        var newMount = TorviNia.Core.Templates.DoorSignParameterResolver.E(after, "mount");
        if (oldMount == newMount) { return true; }
        var knobChanged = oldMount == "knob" || newMount == "knob";
        var sideChanged = (oldMount == "flat" || newMount == "flat") && TorviNia.Core.Templates.DoorSignParameterResolver.E(after, "faceMode") != "front";
        if (!knobChanged && !sideChanged) { return true; }
        // Builds the list of features that become dormant, for the dialog's "dormant" line.
        var dormant = new List<string>();
        if (newMount == "knob") dormant.Add(CadTexts["DoorSign.Rules.DormantShapes"]);
        if (oldMount == "knob") dormant.Add(CadTexts["DoorSign.Rules.DormantKnob"]);
        if (newMount == "flat") dormant.Add(CadTexts["DoorSign.Rules.DormantFlat"]);
        if (oldMount is "screw" or "cord" && newMount != oldMount) dormant.Add(CadTexts[oldMount == "screw" ? "DoorSign.Rules.DormantScrew" : "DoorSign.Rules.DormantCord"]);
        var lines = new List<DeskPlateLine> {
            new(CadTexts["DoorSign.Rules.Structure"], MountName(oldMount) + " → " + MountName(newMount) + (newMount == "knob" ? CadTexts["DoorSign.Rules.KnobStructure"] : ""), "Design.DoorSign.Switch.Structure"),
            new(CadTexts["DoorSign.Panel.Count"], CadTexts["DoorSign.Rules.CountUnchanged"], "Design.DoorSign.Switch.Count"),
            new(CadTexts["DoorSign.Rules.Kept"], CadTexts["DoorSign.Rules.KeptValue"], "Design.DoorSign.Switch.Kept"),
            new(CadTexts["DoorSign.Rules.Dormant"], dormant.Count == 0 ? CadTexts["DoorSign.Rules.None"] : string.Join(CadTexts["DoorSign.Rules.ListSeparator"], dormant), "Design.DoorSign.Switch.Dormant"),
            new(CadTexts["DoorSign.Rules.Faces"], CadTexts[newMount == "flat" ? "DoorSign.Rules.FacesFlat" : oldMount == "flat" && TorviNia.Core.Templates.DoorSignParameterResolver.E(after, "faceMode") != "front" ? "DoorSign.Rules.FacesRestore" : "DoorSign.Rules.Unchanged"], "Design.DoorSign.Switch.Faces")
        };
        return await AskDoorSignChangeAsync(() => DeskPlateDialog.AskAsync(CadTexts["DoorSign.Rules.SwitchTitle"], CadTexts["DoorSign.Rules.SwitchBody"], "confirm", CadTexts["DoorSign.Rules.SwitchConfirm"], Array.Empty<(string, string, string)>(), lines)) == "confirm";
    }

    /// <summary>
    /// Runs a dialog while _doorConfirming is set. Each call takes a new serial, so when dialog 5
    /// ends after dialog 6 has started, the flags stay set for dialog 6.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> AskDoorSignChangeAsync(Func<System.Threading.Tasks.Task<string?>> ask)
    {
        _doorConfirming = true;
        var serial = ++_doorConfirmSerial;
        _doorDelay?.Cancel();
        var task = ask();
        _doorConfirmTask = task;
        // The finally block clears the state even when the dialog throws.
        try { return await task; }
        finally { EndDoorSignConfirm(serial); }
    }

    private void EndDoorSignConfirm(long serial)
    {
        // A newer dialog owns the flags, so an older one must not clear them.
        if (serial != _doorConfirmSerial) { return; }
        _doorConfirming = false;
        _doorConfirmTask = null;
    }

    /// <summary>
    /// Handles face-mode switches. Choosing separate copies the front fields to the back the first
    /// time, or asks once the back has been set up; going from separate to same asks which face to
    /// keep.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ApplyDoorSignFaceModeAsync(Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? committed, Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> updates)
    {
        var mode = TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "faceMode");
        // With nothing committed, the previous mode counts as front.
        var previous = committed is null ? "front" : TorviNia.Core.Templates.DoorSignParameterResolver.E(committed, "faceMode");
        if (mode == "separate")
        {
            // The local is true when backInitialized is false: the back has never been set up, so
            // the front is copied without a dialog.
            var initialized = !TorviNia.Core.Templates.DoorSignParameterResolver.B(values, "backInitialized");
            if (!initialized)
            {
                var choice = await AskDoorSignChangeAsync(() => DeskPlateDialog.AskAsync(CadTexts["DoorSign.Rules.SeparateTitle"], CadTexts["DoorSign.Rules.SeparateBody"], "restore", CadTexts["DoorSign.Rules.SeparateRestore"], new[] { ("init", CadTexts["DoorSign.Rules.SeparateInit"], "soft") }));
                if (choice is null) { return false; }
                // For a back already set up, "init" copies the front over it again, and the
                // default "restore" keeps the back fields.
                initialized = choice == "init";
            }
            if (initialized)
            {
                // Every face field is copied from front to back, and the back is marked as
                // initialized.
                foreach (var field in TorviNia.Core.Templates.DoorSignTemplateDefinition.FaceFields) { updates["back" + field] = values["front" + field]; }
                updates["backInitialized"] = new TorviNia.Core.Templates.TemplateBooleanValue(true);
            }
            _doorFace = "back";
            return true;
        }
        if (mode == "same" && previous == "separate")
        {
            var choice = await AskDoorSignChangeAsync(() => DeskPlateDialog.AskAsync(CadTexts["DoorSign.Rules.SameTitle"], CadTexts["DoorSign.Rules.SameBody"], "front", CadTexts["DoorSign.Rules.SameFront"], new[] { ("back", CadTexts["DoorSign.Rules.SameBack"], "soft") }));
            if (choice is null) { return false; }
            // "back" copies the back fields onto the front; the default "front" keeps the front
            // fields as they are.
            if (choice == "back") { foreach (var field in TorviNia.Core.Templates.DoorSignTemplateDefinition.FaceFields) { updates["front" + field] = values["back" + field]; } }
        }
        _doorFace = "front";
        return true;
    }

    /// <summary>
    /// Handles hole-mode switches. A switch to fixed freezes the pitch that the margins now
    /// produce; a switch away from fixed asks how to treat a pitch that the margins do not
    /// reproduce.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ApplyDoorSignHoleModeAsync(Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? committed, Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> updates)
    {
        // Only "4" counts as four holes; any other hole count uses no vertical pitch or margin.
        var four = TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "holeCount") == "4";
        var radius = TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "holeDiameter") / 2;
        var edge = TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "holeMargin");
        var outline = TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Outline(values, TorviNia.Core.Templates.DoorSignParameterResolver.Plate(values));
        if (TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "holeMode") == "fixed")
        {
            var auto = TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.SolveAuto(outline, four, radius, TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "autoMarginX"), four ? TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "autoMarginY") : 0, edge);
            // When the margins give no solution, the pitch values are left as they are.
            if (auto is null) { return true; }
            // The pitch is twice the solved offset: an X offset of 30 gives pitchX 60.
            updates["pitchX"] = new TorviNia.Core.Templates.TemplateNumberValue(2 * auto.Value.X);
            if (four) { updates["pitchY"] = new TorviNia.Core.Templates.TemplateNumberValue(2 * auto.Value.Y); }
            _doorNote = () => CadTexts.Format("DoorSign.Rules.HoleChanged", TorviNia.Core.Templates.DoorSignParameterResolver.F(2 * auto.Value.X), four ? CadTexts.Format("DoorSign.Rules.VerticalChange", TorviNia.Core.Templates.DoorSignParameterResolver.F(2 * auto.Value.Y)) : "");
            return true;
        }
        var px = TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "pitchX");
        var py = four ? TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "pitchY") : 0;
        var derived = TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.SolveAuto(outline, four, radius, TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "autoMarginX"), four ? TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "autoMarginY") : 0, edge);
        // If the margins already give the fixed pitch, nothing changes and the note says so.
        if (SameDoorSignPitch(derived, px, py)) { _doorNote = () => CadTexts["DoorSign.Rules.HoleUnchanged"]; return true; }
        var inverse = TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.ReverseMargins(outline, four, radius, px, py);
        var mx = inverse.X;
        var my = inverse.Y;
        // Reverse margins may be kept only when each one lies between max(2, edge) minus
        // SplitCollarAxisRotationTolerance and 20, and solving forward with them gives back the
        // fixed pitch. With edge 3, mx must be at least 3 minus the tolerance.
        var keepable = mx >= Math.Max(2, edge) - SplitCollarAxisRotationTolerance && mx <= 20 && (!four || my >= Math.Max(2, edge) - SplitCollarAxisRotationTolerance && my <= 20) && SameDoorSignPitch(TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.SolveAuto(outline, four, radius, mx, four ? my : 0, edge), px, py);
        var options = new List<(string, string, string)>();
        if (keepable) { options.Add(("keep", CadTexts.Format("DoorSign.Rules.ReverseValue", PitchText(mx, my)), "soft")); }
        // With no derived solution, the option offers to switch anyway and shows no values.
        if (derived is { } automatic) { options.Add(("derived", CadTexts.Format("DoorSign.Rules.UseDerived", TorviNia.Core.Templates.DoorSignParameterResolver.F(px), TorviNia.Core.Templates.DoorSignParameterResolver.F(2 * automatic.X), four ? CadTexts.Format("DoorSign.Rules.VerticalChange", TorviNia.Core.Templates.DoorSignParameterResolver.F(py), TorviNia.Core.Templates.DoorSignParameterResolver.F(2 * automatic.Y)) : ""), "soft")); }
        else { options.Add(("derived", CadTexts["DoorSign.Rules.SwitchAnyway"], "soft")); }
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DoorSign.Rules.CurrentHoles"], CadTexts.Format("DoorSign.Rules.FixedSuffix", PitchText(px, py)), "Design.DoorSign.HoleMode.Current"),
            new(CadTexts["DoorSign.Rules.CurrentMargins"], PitchText(TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "autoMarginX"), four ? TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "autoMarginY") : 0), "Design.DoorSign.HoleMode.Margins"),
            new(CadTexts["DoorSign.Rules.ReverseMargins"], keepable ? CadTexts.Format("DoorSign.Rules.ReverseValue", PitchText(mx, my)) : CadTexts["DoorSign.Rules.ReverseNone"], "Design.DoorSign.HoleMode.Reverse")
        };
        // The default button is "derived" when a derived solution exists and "confirm" when it
        // does not.
        var choice = await AskDoorSignChangeAsync(() => DeskPlateDialog.AskAsync(CadTexts["DoorSign.Rules.HoleTitle"], CadTexts["DoorSign.Rules.HoleBody"], derived is null ? "confirm" : "derived", CadTexts["DoorSign.Rules.HoleApply"], options, lines));
        if (choice is null) { return false; }
        // Only "keep" writes values, storing the reverse margins; the other answers leave the
        // values as they are.
        if (choice == "keep") { updates["autoMarginX"] = new TorviNia.Core.Templates.TemplateNumberValue(mx); if (four) { updates["autoMarginY"] = new TorviNia.Core.Templates.TemplateNumberValue(my); } _doorNote = () => CadTexts.Format("DoorSign.Rules.HoleKeepChanged", SelectedDoorModeLabel()); }
        return true;
    }

    // The automatic solution gives the fixed pitch when twice its offsets equal the pitch (no vertical
    // pitch, 0, for two holes).
    private static bool SameDoorSignPitch((double X, double Y)? derived, double px, double py)
        => derived is { } d && Math.Abs(2 * d.X - px) <= SplitCollarAxisRotationTolerance
            && (py == 0 || Math.Abs(2 * d.Y - py) <= SplitCollarAxisRotationTolerance);

    // A horizontal and, for four holes, vertical value pair in the resolver's number format.
    private static string PitchText(double x, double y)
        => y == 0
            ? TorviNia.Core.Templates.DoorSignParameterResolver.F(x)
            : TorviNia.Core.Templates.DoorSignParameterResolver.F(x) + " × " + TorviNia.Core.Templates.DoorSignParameterResolver.F(y);

    // The hole mode now selected on the panel, named as the summary names it (CadEditorViewModel.DoorSignPanel.cs).
    private string SelectedDoorModeLabel()
        => UiTexts[TorviNia.Core.Templates.DoorSignParameterResolver.E(DoorSignValues(), "holeMode") == "auto" ? "DoorSign.Panel.Derived" : "DoorSign.Panel.Fixed"];
}
