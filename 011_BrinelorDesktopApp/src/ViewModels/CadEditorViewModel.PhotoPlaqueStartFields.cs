/*
 * Builds small millimetre figures that illustrate pen holder templates, and drives the photo
 * plaque settings panel. Each figure is assembled from planar polygons that are joined or cut,
 * then converted with a matching accent overlay; both share the same left and below offsets so
 * they line up. The plaque side starts or reopens an edit session, reads and writes panel field
 * values, and turns field changes into asynchronous handling. Programmatic writes raise
 * `_plqUpdating`, so the change handlers ignore their own echoes. Step bookkeeping combines the
 * prior input, the queued steps and the running step task to reconstruct the input as it was
 * before a click.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PenHolder;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {
    /// <summary>
    /// Task of the step currently being processed; while it has not completed, the queue counts as
    /// busy.
    /// </summary>
    private Task? _plqStepQueue;
    /// <summary>
    /// Read by PhotoPlaqueStepPending: a structural last step can keep a step pending even when the
    /// queue is empty.
    /// </summary>
    private bool _plqLastStepStructural;
    /// <summary>
    /// Base input for PhotoPlaqueInputBeforeClick; when null, the current values serve as the base.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _plqPriorInput;

    /// <summary>
    /// Any rim value other than "round", including null, yields only the plain 4 by 30 cradle
    /// rectangle. The rim profile's double points are narrowed to float Vector2 before the union.
    /// </summary>
    private static CadVector2[][] PenRimThumbnail(string? rim) {
        List<Vector2[]> cradle = [BoxRect(0, 0, 4, 30)];
        if (rim == "round") cradle.Add(PenHolderGeometry.RimProfile(4, new PenHolderRim(1.2, 3.2), 30)
            .Select(q => new Vector2((float)q.X, (float)q.Y)).ToArray());
        return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union(cradle));
    }

    /// <summary>Optical measure figures (mm): plate drawn over its cavity so their difference IS the rim. Accent = envelope.</summary>
    private static Avalonia.Media.Geometry PenMeasureFigure(PenHolderModel model, out Avalonia.Media.Geometry? accent) {
        Vector2[] plate = PenV(model.Outline.Ring(0));
        // With no cells the plate is cut by the single cavity ring; otherwise it is cut by the
        // union of all cell polygons, so what remains is the rim wall.
        Vector2[][] rim = model.Cells.Count <= 0
            ? NameplatePlanarGeometry.Difference(new Vector2[][] { plate }, new Vector2[][] { PenV(model.CavityRing) })
            : NameplatePlanarGeometry.Difference(new Vector2[][] { plate },
                NameplatePlanarGeometry.Union(model.Cells.Select(c => PenV(c.Polygon))));
        // Seam width scales with the larger outer side but never drops below 0.4; for example, an
        // 84 mm side gives 0.6, and a 40 mm side gives 0.4.
        double seam = Math.Max(0.4, Math.Max(model.Outer.Width, model.Outer.Depth) / 140);
        List<Vector2[]> callouts = [];
        if (model.Envelope is PenHolderEnvelope env)
            callouts.AddRange(Outline(new Vector2[][] { BoxRect(env.X0, env.Y0, env.X1, env.Y1) }, seam));
        // Starts one unit left of whichever is further left, the outer box or the envelope, and
        // one unit past the outer Y1.
        double left = Math.Min(model.Outer.X0, model.Envelope?.X0 ?? model.Outer.X0) - 1, below = model.Outer.Y1 + 1;
        // With no envelope there are no callouts, so the accent is built from an empty polygon
        // set.
        accent = FigureGeometry(callouts.Count > 0 ? NameplatePlanarGeometry.Union(callouts) : Array.Empty<Vector2[]>(), left, below);
        return FigureGeometry(rim, left, below);
    }

    /// <summary>Label surface (mm), optionally notched. Accent = label area, measured text extent and optional pad.</summary>
    private static Avalonia.Media.Geometry PenLabelFigure(PenHolderModel model, PenHolderLabelArea area,
        IReadOnlyDictionary<string, double>? m, string prefix, out Avalonia.Media.Geometry? accent) {
        // A pad spans the full model width, from -W/2 to W/2, but its seam width uses W/2. Any
        // other kind spans the label with 2 units of margin on each side; for example, U0=10 and
        // U1=30 give x0=8, x1=32 and a width of 24.
        double width = area.Kind == "pad" ? model.W / 2 : area.U1 - area.U0 + 4;
        double x0 = area.Kind == "pad" ? -model.W / 2 : area.U0 - 2, x1 = area.Kind == "pad" ? model.W / 2 : area.U1 + 2;
        // The surface reaches the top of the wall behind the label: 019 LabelArea's Depth (the
        // lowest cell height; Z1 sits the relief below it).
        List<Vector2[]> surface = [BoxRect(x0, 0, x1, area.Depth)];
        // The notch is cut only for target "S04-T1". Its box rises to Depth+1 so the cut passes
        // through the top edge instead of leaving a sliver.
        if (model.Notch is PenHolderNotch notch && area.Target == "S04-T1")
            surface = NameplatePlanarGeometry.Difference(surface,
                new Vector2[][] { BoxRect(notch.Offset - notch.Width / 2, notch.Bottom, notch.Offset + notch.Width / 2, area.Depth + 1) }).ToList();
        // A width of 24 gives 24/80=0.3, which is exactly the floor.
        double seam = Math.Max(0.3, width / 80);
        List<Vector2[]> callouts = [];
        callouts.AddRange(Outline(new Vector2[][] { BoxRect(area.U0, area.Z0, area.U1, area.Z1) }, seam));
        // The presence of "minU" is taken to mean "minV", "maxU" and "maxV" exist too; the indexer
        // throws if any of them is absent.
        if (m is not null && m.TryGetValue(prefix + "minU", out double minU))
            callouts.Add(BoxRect(minU, m[prefix + "minV"], m[prefix + "maxU"], m[prefix + "maxV"])); // measured text extent
        // "pad.w" only signals that a pad exists; the outline is the u0..u1 by v0..v1 box grown by
        // 2.5 on every side.
        if (m is not null && m.TryGetValue(prefix + "pad.w", out _))
            callouts.AddRange(Outline(new Vector2[][] { BoxRect(m[prefix + "u0"] - 2.5, m[prefix + "v0"] - 2.5, m[prefix + "u1"] + 2.5, m[prefix + "v1"] + 2.5) }, seam));
        double left = x0 - 1, below = area.Depth + 1;
        accent = FigureGeometry(callouts.Count > 0 ? NameplatePlanarGeometry.Union(callouts) : Array.Empty<Vector2[]>(), left, below);
        return FigureGeometry(surface, left, below);
    }

    /// <summary>
    /// Draws a cradle tw wide and 12 high, with the rim profile added when a rim is given.
    /// </summary>
    private static Avalonia.Media.Geometry PenRimFigure(double tw, PenHolderRim? rim, out Avalonia.Media.Geometry? accent) {
        const double height = 12;                                       // representative cradle height
        List<Vector2[]> cradle = [BoxRect(0, 0, tw, height)];
        if (rim != null) cradle.Add(PenHolderGeometry.RimProfile(tw, rim, height)
            .Select(q => new Vector2((float)q.X, (float)q.Y)).ToArray());
        Vector2[][] shape = NameplatePlanarGeometry.Union(cradle);
        // Ticks are 2*w=0.12 thick; fk is the rim's K, or 0 when there is no rim.
        double w = 0.06; double fk = rim?.K ?? 0;
        // The horizontal tick marks the cradle top and overhangs fk+0.6 on each side. The vertical
        // bar sits left of the cradle and runs from 0 to height+fk.
        List<Vector2[]> measures = [
            BoxRect(-fk - 0.6, height - w, tw + fk + 0.6, height + w),                // cradle-top tick
            BoxRect(-fk - 1.2, 0, -fk - 1.2 + 2 * w, height + fk)                     // F_w, K callout
        ];
        // For K=2 this gives left=-3.6 and below=14.8.
        double left = -fk - 1.6, below = height + fk + 0.8;
        accent = FigureGeometry(NameplatePlanarGeometry.Union(measures), left, below);
        return FigureGeometry(shape, left, below);
    }
    public bool IsPhotoPlaqueOpen => _plqEdit is not null;
    public Guid? PhotoPlaqueInstanceId => _plqEdit?.InstanceId;
    internal IReadOnlyDictionary<string, Guid>? PhotoPlaqueItemIds => _plqItemIds;
    public string? PhotoPlaqueFocusRole => _plqFocusRole;

    /// <summary>
    /// An unknown preset id falls back to "F28-A".
    /// </summary>
    public Task StartPhotoPlaqueAsync(string preset, CancellationToken token = default)
        => StartPhotoPlaqueCoreAsync(PhotoPlaqueTemplateDefinition.CreatePreset(PhotoPlaqueTemplateDefinition.PresetIds.Contains(preset) ? preset : "F28-A"), null, null, token);
    public Task EditPhotoPlaqueAsync(CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default)
        => StartPhotoPlaqueCoreAsync(null, instance, role, token);

    /// <summary>
    /// Requires an open panel; keys compare ordinally.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> PhotoPlaqueValues()
        => _plqPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
    /// <summary>
    /// Keeps the raw draft text only for keys that currently have draft errors. Returns an empty
    /// map when no edit or panel is open.
    /// </summary>
    private Dictionary<string, string> PhotoPlaqueRawInputs() {
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        if (_plqEdit is null || _plqPanel is null) return result;
        foreach (string key in _plqEdit.DraftErrors.Keys) if (_plqPanel.Fields.TryGetValue(key, out TemplateSettingsFieldViewModel? field) && field.RawDraftText is not null) result[key] = field.RawDraftText;
        return result;
    }
    private void SetPhotoPlaqueValues(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        // The flag makes PhotoPlaqueFieldChanged and PhotoPlaqueStepChanged ignore these writes,
        // and finally clears it even if a setter throws. Each case assigns only when the value
        // differs, keys without a field are skipped, and unmatched value types are left alone.
        _plqUpdating = true;
        try { foreach ((string key, TemplateParameterValue value) in values) if (_plqPanel!.Fields.TryGetValue(key, out TemplateSettingsFieldViewModel? field)) {
            DesignTemplateParameterViewModel p = field.Parameter;
            switch (value) {
                case TemplateNumberValue v when p.NumericValue != v.Value: p.NumericValue = v.Value; break;
                case TemplateIntegerValue v when p.NumericValue != v.Value: p.NumericValue = v.Value; break;
                case TemplateTextValue v when p.TextValue != v.Value: p.TextValue = v.Value; break;
                case TemplateEnumValue v when p.SelectedOption != v.Value: p.SelectedOption = v.Value; break;
                case TemplateBooleanValue v when p.BooleanValue != v.Value: p.BooleanValue = v.Value; break;
            }
        } } finally { _plqUpdating = false; }
        // Runs after the flag is cleared.
        _plqPanel!.RefreshResolution();
    }
    private void PhotoPlaqueFieldChanged(object? sender, string field) {
        if (_plqUpdating || _plqEdit is null || _plqPanel is null) return;
        // Fire-and-forget; HandlePhotoPlaqueFieldChangedAsync turns the expected failures into
        // panel status.
        _ = HandlePhotoPlaqueFieldChangedAsync(field);
    }
    private void PhotoPlaqueStepChanged(string field, IReadOnlyDictionary<string, TemplateParameterValue> before) {
        if (_plqUpdating || _plqEdit is null || _plqPanel is null) return;
        _ = HandlePhotoPlaqueFieldChangedAsync(field, before);
    }
    private async Task HandlePhotoPlaqueFieldChangedAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null) {
        // Only these four exception types become a failure status; any other exception stays in
        // the discarded task.
        try { await HandlePhotoPlaqueFieldCoreAsync(field, clickBefore); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException) { _plqPanel?.SetFailureStatus(ex, false); }
    }
    /// <summary>
    /// True only for dimension keys.
    /// </summary>
    private static bool PhotoPlaqueSwitchMayConfirm(string field) => PhotoPlaqueParameterResolver.DimensionKeys.Contains(field);
    // Fields whose change is structural; every other field is not.
    internal static bool IsPhotoPlaqueStructuralField(string field) => field switch {
        "mode" or "crop" or "mt" or "im.keep" or "mv.auto" or "im.fit" or "im.rot" or "im.inv" or "r.tmOn" or "l.tmOn" or "dk.use" or "sp.use" or "ob.use" or "lt.use"
            or "dk.src" or "sp.src" or "ob.src" or "lt.src" or "preset" or "import" or "im.bg" or "im.mh" or "im.mv" or "q.src" or "out.pose" or "evidence" or "correction" => true,
        _ => false
    };

    // Fields whose step covers every changed key rather than the field alone.
    private static bool IsPhotoPlaqueMultiField(string field) => field is "correction" or "evidence" or "preset" or "import" or "crop";

    private Dictionary<string, TemplateParameterValue> PhotoPlaqueInputBeforeClick(Dictionary<string, TemplateParameterValue> values) {
        // When no steps are queued, the base dictionary itself is returned, not a copy.
        Dictionary<string, TemplateParameterValue> baseInput = _plqPriorInput ?? values;
        if (_plqQueuedSteps.Count == 0) return baseInput;
        Dictionary<string, TemplateParameterValue> clearable = new(baseInput, StringComparer.Ordinal);
        // Applied in queue order, so a later queued step overwrites an earlier one's value for the
        // same key.
        foreach (var step in _plqQueuedSteps)
            foreach ((string stepKey, TemplateParameterValue stepValue) in step.Item4) clearable[stepKey] = stepValue;
        return clearable;
    }

    /// <summary>
    /// Busy while steps are queued or the step task is still running.
    /// </summary>
    private bool PhotoPlaqueQueueBusy => _plqQueuedSteps.Count > 0 || _plqStepQueue is { IsCompleted: false };

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the structural check needs both conditions.
    /// </summary>
    private bool PhotoPlaqueStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> before)
        => PhotoPlaqueQueueBusy || _plqLastStepStructural && NeedsPhotoPlaquePriorCommit(edit, before);

    private static (Dictionary<string, TemplateParameterValue> Before, Dictionary<string, TemplateParameterValue> Values) PhotoPlaqueStepChanges(string field, IReadOnlyDictionary<string, TemplateParameterValue> before, IReadOnlyDictionary<string, TemplateParameterValue> values) {
        Dictionary<string, TemplateParameterValue> steps = new(StringComparer.Ordinal), stepValues = new(StringComparer.Ordinal);
        string baseKey = PhotoPlaqueTemplateDefinition.BaseOf(field);
        // Multi-fields cover every current key. An optional field covers its base key and that
        // base's set id. Any other field covers only itself.
        IEnumerable<string> owned = IsPhotoPlaqueMultiField(field)
            ? values.Keys
            : PhotoPlaqueTemplateDefinition.IsOptional(baseKey) ? new string[] { baseKey, PhotoPlaqueTemplateDefinition.SetId(baseKey) } : new string[] { field };
        // A key counts only if it exists in both maps and is either the field itself or has
        // changed. The field is always recorded, even when unchanged; for example, "x" with equal
        // before and current values still yields an entry.
        foreach (string key in owned)
            if (before.TryGetValue(key, out TemplateParameterValue? beforeValue) && values.TryGetValue(key, out TemplateParameterValue? currentValue)
                && (key == field || !Equals(beforeValue, currentValue))) { steps[key] = beforeValue; stepValues[key] = currentValue; }
        return (steps, stepValues);
    }
}
