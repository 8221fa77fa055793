/*
 * Builds the plant-label parts of the CAD editor view model: the summary block and style picker of
 * the settings panel, background warm-ups that pre-evaluate models and then redraw, 2D preview
 * figures (front, installation, unrolled path, section), section areas, and the text keys behind
 * evidence phrases. The style warm-up and the accepted-instance warm-up each keep a string key in
 * a field, so a repeated call with an equal key starts no second run. A finished run clears its
 * key only if no newer run replaced it. Every figure builder gathers main rings and mark rings and
 * hands them to PlFigure, which places both in one shared frame. Phrase text is resolved by trying
 * an exact key first, then splitting recursively at top-level separators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Compared with the panel a style warm-up was started for before that run refills it; also the
    /// first source of field labels, with template texts used when it is null or lacks the field.
    /// </summary>
    private TemplateSettingsViewModel? _pltPanel;
    /// <summary>
    /// Input key of the style warm-up in flight; equal keys start no second warm-up.
    /// </summary>
    private string? _pltStyleWarmKey;
    /// <summary>
    /// Key of the accepted-instance warm-up: input key, result version and instance id joined by
    /// "|", so a new version or another instance with the same inputs still warms.
    /// </summary>
    private string? _pltWarmKey;
    /// <summary>
    /// The expected-result notice appears only when a shown instance exists and its input differs
    /// from the current values. Kind is Info when the model is valid or pending, otherwise Warning.
    /// Text is Conflict only for an invalid, non-pending model, so a null model that is not pending
    /// gives Warning with Pending text.
    /// </summary>
    private void RefreshPlantLabelSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantLabelModel? model,
        bool pending,
        CadPartSetTemplateInstance? shown)
    {
        var block = PltBlock("summary");
        // Without a shown instance the block has no lines, yet the rule and reference notices
        // below still appear.
        block.Lines = shown == null ? Array.Empty<DeskPlateLine>() : PlantLabelSummaryLines(shown);
        var notices = new List<DeskPlateNotice>();
        if (shown != null && !PlantLabelSameInput(values, shown))
            notices.Add(new DeskPlateNotice(
                model is { IsValid: true } || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model is { IsValid: false } && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"] +
                    (model is { IsValid: true, EnvelopeSize: { Count: 3 } } && !pending
                        ? CadTexts.Format("PenHolder.Panel.Expected.Value", PlT3(model.EnvelopeSize), shown.ResultVersion) : ""),
                "Design.PlantLabel.Summary.Expected"));
        // Added on every refresh, whatever the shown instance or model.
        notices.Add(new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule", TorviNia.Core.Templates.PlantLabelParameterResolver.R(90, 2)),
            "Design.PlantLabel.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Panel.ReferenceNote"], "Design.PlantLabel.Summary.Reference"));
        block.Notices = notices; block.Caption = "";
        // The block is handed back under the same "summary" id it was fetched by.
        vm.SetBlock("summary", block);
    }

    /// <summary>Stil-Auswahl neu belegen; noch nicht vorgerechnete Varianten
    /// einmal je Eingabeschlüssel im Hintergrund vorrechnen.</summary>
    private void FillPlantLabelStyleChoices(TemplateSettingsViewModel vm)
    {
        // Panels without a style field are left untouched.
        if (!vm.Fields.TryGetValue("style", out var field)) return;
        // Snapshot of the current panel values, ordinal keys, used both for the text input and as
        // the base of each style draft.
        var values = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
        // A null text marks every draft as uncached, so all styles are warmed.
        var text = PlantLabelTextCached(values);
        // One draft per style: a copy of the current values with only "style" replaced.
        var drafts = TorviNia.Core.Templates.PlantLabelTemplateDefinition.Styles.ToDictionary(style => style, style => new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal) { ["style"] = new TemplateEnumValue(style) }, StringComparer.Ordinal);
        var uncached = drafts.Values.Where(draft => text is null || PlantLabelEvaluator.TryCached(draft, text) is null).ToArray();
        if (uncached.Length > 0)
        {
            // Keyed by the current values rather than per draft, so all missing styles for one
            // input share a single warm-up.
            var key = TorviNia.Core.Templates.PlantLabelParameterResolver.InputKey(values);
            if (_pltStyleWarmKey != key) { _pltStyleWarmKey = key;
                // The task is kept in a field and not awaited here; its continuation does the
                // refill.
                _pltStyleWarm = WarmPlantLabelStyleChoicesAsync(vm, uncached, key); }
        }
        // Options are rebuilt on every call, cached or not; each automation id is the field's id
        // plus "." and the style name.
        field.GraphicOptions = [.. TorviNia.Core.Templates.PlantLabelTemplateDefinition.Styles.Select(style => new TemplateSettingsGraphicOption(style, PlantLabelChoiceName("style", style), null, field.AutomationId + "." + style))];
        field.RefreshResources();
    }

    /// <summary>
    /// The caller passes only a non-empty list, so drafts[0] exists; drafts differ only in style,
    /// so one text input serves all of them.
    /// </summary>
    private async System.Threading.Tasks.Task WarmPlantLabelStyleChoicesAsync(
        TemplateSettingsViewModel vm, IReadOnlyList<Dictionary<string, TemplateParameterValue>> drafts, string key)
    {
        try
        {
            var text = await PlantLabelTextInputAsync(drafts[0], System.Threading.CancellationToken.None);
            // Evaluations run on the thread pool; the await brings the refill back to the calling
            // context.
            await System.Threading.Tasks.Task.Run(() =>
            {
                // Results are not used here; the call is made for its caching, which later makes
                // TryCached succeed in FillPlantLabelStyleChoices.
                foreach (var draft in drafts)
                    PlantLabelEvaluator.EvaluateCached(draft, text, default);
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException) { }
        // The listed exceptions are swallowed so this check still runs. The refill happens only if
        // the same panel is still the current one and its inputs still give the same key.
        if (ReferenceEquals(vm, _pltPanel) &&
            TorviNia.Core.Templates.PlantLabelParameterResolver.InputKey(PlantLabelValues()) == key)
            FillPlantLabelStyleChoices(vm);
        // The key is cleared after the refill, so a style left uncached by a failed evaluation
        // does not make the refill start another warm-up for the same key. It is cleared only if
        // no newer warm-up has replaced it, so a later call for the same input may warm again.
        if (_pltStyleWarmKey == key) _pltStyleWarmKey = null;
    }

    /// <summary>Nach Übernahme den Zustand einmal im Worker rechnen und neu
    /// zeichnen; derselbe Schlüssel läuft nicht doppelt.</summary>
    private void WarmPlantLabel(CadPartSetTemplateInstance instance)
    {
        var key = TorviNia.Core.Templates.PlantLabelParameterResolver.InputKey(instance.Parameters) +
                  "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
        // An equal key means a run for this exact state is in flight, or another call started one
        // earlier.
        if (key == _pltWarmKey) return;
        _pltWarmKey = key;
        // Started without awaiting; the async method does the redraw itself.
        WarmPlantLabelAsync(instance, key);
    }

    private async System.Threading.Tasks.Task WarmPlantLabelAsync(
        CadPartSetTemplateInstance instance, string key)
    {
        bool ok = true;
        // Evaluation, or loading of a saved model, runs on the thread pool; any of the three
        // listed exceptions marks the run as failed.
        try { await System.Threading.Tasks.Task.Run(() => PlantLabelSavedModelOrEvaluate(instance)); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        { ok = false; }
        // Cleared on success and on failure, unless a newer call replaced the key, so a failed
        // state can be warmed again.
        if (_pltWarmKey == key) _pltWarmKey = null;
        // A failed run redraws nothing.
        if (!ok) return;
        // Ansicht + Plakette der übernommenen Werte
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Viewport and plate card are refreshed even when no plant-label template is open any
        // more; preview and panel only when one is.
        if (_pltEdit is null) return; // Editor unterdessen ohne Vorlage
        SchedulePreviewRefresh(true);
        RefreshPlantLabelPanel();
    }

    /// <summary>
    /// Narrows to float for Vector2.
    /// </summary>
    private static Vector2 PlV(double x, double y) => new((float)x, (float)y);
    /// <summary>
    /// Corners in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1).
    /// </summary>
    private static Vector2[] PlRect(double x0, double y0, double x1, double y1)
        => new[] { PlV(x0, y0), PlV(x1, y0), PlV(x1, y1), PlV(x0, y1) };
    private static Vector2[] PlRing(IEnumerable<(double X, double Y)> ring)
        => ring.Select(p => PlV(p.X, p.Y)).ToArray();
    /// <summary>Hauptfigur und Markierungen in einem gemeinsamen Rahmen;
    /// der Rand richtet sich nach der Größe.</summary>
    private static Avalonia.Media.Geometry PlFigure(Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Avalonia.Media.Geometry accent)
    {
        var all = main.Concat(marks).ToArray();
        // Bounds cover main and mark rings together, so both geometries share one frame.
        var b = global::TorviNia.Geometry.Templates.NameplatePlanarGeometry.Bounds(new global::System.Collections.Generic.List<global::System.Numerics.Vector2[]>(all));
        // Margin grows with the larger extent but is at least 0.5: a 90 mm wide figure gets 90/60
        // = 1.5; a 20 mm one gets 0.5.
        double m = Math.Max(0.5, Math.Max(b.Width, b.Height) / 60.0);
        // The frame origin sits m left of the bounds and m above Top, with Top + m used as the
        // upper edge.
        double left = b.Left - m, top = b.Top + m;
        // Marks are unioned first so overlapping marks form one accent outline; no marks give an
        // empty accent.
        accent = FigureGeometry(marks.Count > 0 ? global::TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(marks) : Array.Empty<Vector2[]>(), left, top);
        // Same left/top as the accent, so the accent lies exactly over the main figure.
        return FigureGeometry(main, left, top);
    }
    /// <summary>Clipper-Region → Millimeter-Ringe. <paramref name="dy"/>
    /// verschiebt die Ringe in Y.</summary>
    private static Vector2[][] PlRegion(Clipper2Lib.Paths64 region, double dy = 0)
        => region.Select(r => r.Select(p => PlV(PlantLabelPlanar.U(p.X), PlantLabelPlanar.U(p.Y) + dy)).ToArray()).ToArray();

    /// <summary>Frontansicht von Schild oder Einschub, Textlayout als
    /// Markierung.</summary>
    private static Avalonia.Media.Geometry PlantLabelFrontFigure(PlantLabelModel model, out Avalonia.Media.Geometry? accent, bool withArea = false)
    {
        // An insert model draws the insert, otherwise the body; only the first layer's region is
        // used.
        var part = model.IsInsert ? model.Insert! : model.Body;
        var tiles = PlRegion(part.Solid.Layers[0].Region);
        var marks = new List<Vector2[]>();
        // Text layout regions become accent marks only when non-empty.
        if (model.Layout is { Region.Count: > 0 } l) marks.AddRange(PlRegion(l.Region));
        // Linienbreite nach Teilgröße, mindestens 0,12 mm
        double line = Math.Max(0.12, Math.Max(part.Size[0], part.Size[1]) / 220.0);
        if (withArea && model.Area.Count >= 3)
            pik(PlRing(model.Area));
        if (withArea && model.Chain is { } c)
            pik(PlRing(global::TorviNia.Geometry.Templates.PlantLabel.PlantLabelPlanar.Rect(
                -c.WindowWidth / 2, c.WindowBottom - c.Stop, c.WindowWidth / 2, c.HeadHeight - c.Stop)));
        return PlFigure(tiles, marks, out accent);
        void pik(Vector2[] ring)
        {
            line = Math.Max(line, TorviNia.Geometry.Templates.NameplatePlanarGeometry.Offset([ring], line / 2.0)
                .Sum(r => Math.Abs(PlantLabelPlanar.Area(r.Select(p => ((double)p.X, (double)p.Y)).ToList()))) / 10000.0 * 0.04);
        }
    }

    /// <summary>Einbausicht mit Boden, Topfrand und Hindernis.</summary>
    private static Avalonia.Media.Geometry PlantLabelEnvironmentFigure(PlantLabelModel model, out Avalonia.Media.Geometry accent)
    {
        // Body and insert both go into the main figure; the insert is moved by the Y of its insert
        // position.
        var main = new List<Vector2[]>(PlRegion(model.Body.Solid.Layers[0].Region));
        if (model.Insert is { } ins)
            main.AddRange(PlRegion(ins.Solid.Layers[0].Region, model.InsertPosition.Value.Y));
        var marks = new List<Vector2[]>();
        var env = model.Envelope;
        // No envelope gives a ground span of -28 to 28; otherwise the envelope's x range widened
        // by 8 on each side.
        double from = (env.HasValue ? env.Value.Item1.X : -20) - 8;
        double to = (env.HasValue ? env.Value.Item2.X : 20) + 8;
        // Band half-thickness scales with the span: an envelope from -15 to 15 gives -23..23, so
        // 46/120 ≈ 0.38, above the 0.25 minimum.
        double line = Math.Max(0.25, (to - from) / 120.0);
        if (model.Soil is { } soil)
        {
            // Soil line as a band 2·line thick centred on SoilY.
            marks.Add(PlRect(from, soil.SoilY - line, to, soil.SoilY + line));
            if (soil.Pot is { } top)
                marks.Add(PlRect(from, soil.SoilY - top - line, to, soil.SoilY - top + line));
            if (soil.Obstacle is { } o)
            {
                var ring = PlRect(o.X0, o.Y0, o.X1, o.Y1);
                // Obstacle drawn as a frame: the rectangle minus its inward offset by line.
                marks.AddRange(global::TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference([ring], global::TorviNia.Geometry.Templates.NameplatePlanarGeometry.Offset([ring], -line)));
            }
        }
        return PlFigure(main.ToArray(), marks, out accent);
    }

    /// <summary>Abgerollter Pfad: belegte Abschnitte und Knickstellen
    /// hervorgehoben.</summary>
    private static Avalonia.Media.Geometry PlantLabelPathFigure(PlantLabelPathPlan plan, out Avalonia.Media.Geometry accent)
    {
        var main = new List<Vector2[]>();
        var claimed = new List<Vector2[]>();
        // 101 cells at x = 0..100, each 0.8 wide and 6 high with 0.2 gaps.
        for (int x = 0; x <= 100; x++)
        {
            // Each cell is tested at its centre x + 0.4; hit cells go to the accent list.
            var target = plan.HitAt(plan.OffsetAt(x + 0.4)) ? claimed : main;
            target.Add(PlRect(x, 0, x + 0.8, 6));
        }
        // Each break becomes a small bar below the strip (y from -1.6 to -0.4),
        // 2·EmbossTool2DSeamMargin wide and centred on the break.
        foreach (var b in plan.Breaks)
            claimed.Add(PlRect(b - EmbossTool2DSeamMargin, -1.6, b + EmbossTool2DSeamMargin, -0.4));
        var face = PlFigure(main.ToArray(), claimed, out accent);
        return face;
    }

    /// <summary>A region's rings in millimetres (PlantLabelPlanar.U), shifted by (du, dv).</summary>
    private static IEnumerable<Vector2[]> BoundaryPathsMm(Clipper2Lib.Paths64 region, double du, double dv)
        => region.Select(r => r.Select(p => PlV(PlantLabelPlanar.U(p.X) + du, PlantLabelPlanar.U(p.Y) + dv)).ToArray());

    /// <summary>Schnittfigur von Schild und Einschub in der gewählten Ebene;
    /// ein leerer Schnitt zeigt ein Platzhalterquadrat.</summary>
    private static Avalonia.Media.Geometry PlantLabelSectionFigure(PlantLabelModel model,
        PlantLabelSectionPlane plane, out Avalonia.Media.Geometry accent)
    {
        bool longitudinal = Math.Abs(plane.Normal.X) > 0.5;
        // Unlike the front and installation figures, every body layer is used here, unshifted.
        var main = model.Body.Solid.Layers.SelectMany(l => BoundaryPathsMm(l.Region, 0, 0)).ToArray();
        // Insert layers are moved by the Y and Z of InsertShown.
        var marks = model.Insert is { } ins
            ? model.Insert.Solid.Layers.SelectMany(l => BoundaryPathsMm(l.Region, model.InsertShown.Value.Y, model.InsertShown.Value.Z)).ToList()
            : new List<Vector2[]>();
        // An empty section still yields a 1×1 square so PlFigure has bounds to frame.
        if (main.Length == 0)
            main = new[]
            {
                PlRect(0, 0, 1, 1)
            };
        return PlFigure(main, marks, out accent);
    }

    /// <summary>Querschnittsfläche je sichtbarem Teil in der gewählten
    /// Ebene.</summary>
    private static IEnumerable<(string Kind, double Square)> PlantLabelSectionAreas(
        PlantLabelModel model, PlantLabelSectionPlane plane)
    {
        // A normal mostly along X picks SectionX, any other picks SectionY.
        bool longitudinal = Math.Abs(plane.Normal.X) > 0.5;
        // The body is yielded every time; the insert only when present. The sequence is lazy, so
        // sections are computed while enumerating.
        yield return ("body", longitudinal
            ? global::TorviNia.Geometry.Templates.PlantLabel.PlantLabelPaths.SectionX(model.Body.Solid.Layers, plane.D)
            : global::TorviNia.Geometry.Templates.PlantLabel.PlantLabelPaths.SectionY(model.Body.Solid.Layers, plane.D));
        if (model.Insert is { } ins)
            yield return ("insert", longitudinal
                ? global::TorviNia.Geometry.Templates.PlantLabel.PlantLabelPaths.SectionX(ins.Solid.Layers, plane.D)
                : global::TorviNia.Geometry.Templates.PlantLabel.PlantLabelPaths.SectionY(ins.Solid.Layers, plane.D - model.InsertShown.Value.Y));
    }

    /// <summary>Anzeigename eines Wahlwerts; ein unbekannter Wert zeigt sich
    /// roh.</summary>
    internal static string PlantLabelChoiceName(string field, string value)
        => Brinelor.Desktop.App.Services.TemplateUiText.Resolve(
            Brinelor.Desktop.App.Services.TemplateUiText.ChoiceKey(Brinelor.Desktop.App.Services.PlantLabelSettingsPresentation.Definition.AutomationPrefix, field, value), value);

    /// <summary>Feldbezeichnung aus dem offenen Panel, sonst aus den
    /// Vorlagentexten; abgeleitete Felder tragen die ihres Grundfelds.</summary>
    private string PlantLabelFieldLabel(string id)
    {
        // Derived ids are mapped to their base field first, so they show its label.
        id = TorviNia.Core.Templates.PlantLabelTemplateDefinition.BaseOf(id);
        return _pltPanel?.Fields.TryGetValue(id, out var field) == true
            ? field.Label
            : Brinelor.Desktop.App.Services.TemplateUiText.Resolve(
                Brinelor.Desktop.App.Services.TemplateUiText.FieldKey(Brinelor.Desktop.App.Services.PlantLabelSettingsPresentation.Definition.AutomationPrefix, id),
                TorviNia.Core.Templates.PlantLabelParameterResolver.Label(id));
    }

    /// <summary>Rollenname: Einschub, Sockel (Stil S03) oder Schild.</summary>
    internal static string PlantLabelRoleName(string role, string style)
        => UiTexts[role == "insert" ? "PlantLabel.Role.insert"
            : style == "S03" ? "PlantLabel.Role.socket" : "PlantLabel.Role.plate"];

    /// <summary>
    /// A missing style, or one that is not an enum value, counts as "S01".
    /// </summary>
    private static string PlantLabelStyleOf(CadPartSetTemplateInstance instance)
        => instance.Parameters.TryGetValue("style", out var v) && v is TorviNia.Core.Templates.TemplateEnumValue e ? e.Value : "S01";

    /// <summary>Millimeter mit zwei Nachkommastellen.</summary>
    private static string PlMm(double value) => TorviNia.Core.Templates.PlantLabelParameterResolver.R(value, 2);

    /// <summary>Millimeter mit drei Nachkommastellen.</summary>
    private static string PlMm3(double value) => TorviNia.Core.Templates.PlantLabelParameterResolver.R(value, 3);

    /// <summary>Millimeter mit vier Nachkommastellen.</summary>
    private static string PlMm4(double value) => TorviNia.Core.Templates.PlantLabelParameterResolver.R(value, 4);

    /// <summary>Fläche mit einer Nachkommastelle.</summary>
    private static string PlArea(double value) => TorviNia.Core.Templates.PlantLabelParameterResolver.R(value, 1);

    /// <summary>
    /// Fewer than three sizes give a dash; [40, 12.5, 3] gives each value through PlMm with " × "
    /// between them and " mm" after.
    /// </summary>
    private static string PlT3(IReadOnlyList<double> size)
        => size.Count >= 3 ? $"{PlMm(size[0])} × {PlMm(size[1])} × {PlMm(size[2])} mm" : "—";

    /// <summary>Anzeigetext eines Bausteins: exaktes Fragment, sonst rekursiv
    /// an Trennern außerhalb von Klammern zerlegt, sonst Teilphrase.
    /// Unbekannter Baustein → null.</summary>
    internal static string? PlantLabelArgument(string piece)
    {
        // Empty pieces, including empty parts from a split, resolve to null, which makes the
        // enclosing split fail.
        if (string.IsNullOrEmpty(piece)) return null;
        if (PlantLabelFragmentKey(piece) is { } frag) return UiTexts[frag];
        // Clauses split at "；" outside brackets; if any clause is unknown, the whole piece falls
        // through to the next attempt.
        if (PlantLabelTopLevelSplit(piece, "；") is { } cl && cl.Length > 1)
        {
            var parts = cl.Select(PlantLabelArgument).ToArray();
            if (parts.All(p => p is not null)) return string.Join(UiTexts["PlantLabel.Arg.ClauseSeparator"], parts!);
        }
        // Then names split at "、", joined with the name separator; again every part must resolve.
        if (PlantLabelTopLevelSplit(piece, "、") is { } parts2 && parts2.Length > 1)
        {
            var parts = parts2.Select(PlantLabelArgument).ToArray();
            if (parts.All(p => p is not null)) return string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], parts!);
        }
        // Last attempt before null; PlantLabelArgumentText then shows the raw piece.
        if (PlantLabelSubPhrase(piece) is { } sub) return sub;
        return null;
    }

    /// <summary>Textschlüssel der Gruppe einer Bedingung; unbekannte Gruppe →
    /// „use“.</summary>
    internal static string PlantLabelConditionGroupKey(string group) =>
        "PlantLabel.Evidence.Group." +
        (PlantLabelConditionGroups.TryGetValue(group, out var key) ? key : "use");

    /// <summary>Zerlegt an einer Trennung nur außerhalb von Klammern;
    /// unbalanciert → null.</summary>
    private static string[]? PlantLabelTopLevelSplit(string piece, string separator)
    {
        var parts = new List<string>();
        // depth counts open brackets; ASCII and fullwidth brackets count alike and may close each
        // other.
        int depth = 0, from = 0;
        for (int i = 0; i < piece.Length; i++)
        {
            char c = piece[i];
            // A closing bracket with nothing open makes the piece unbalanced.
            if (c is '(' or '（') depth++;
            else if (c is ')' or '）') { if (--depth < 0) return null; }
            else if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            { parts.Add(piece[from..i]); from = i + separator.Length; i += separator.Length - 1; }
        }
        // An unclosed bracket also returns null.
        if (depth != 0) return null;
        // The tail after the last separator is always added, so a piece without a separator gives
        // a one-element array, which callers do not treat as a split.
        parts.Add(piece[from..]);
        return parts.ToArray();
    }

    private static string PlantLabelArgumentText(string piece) => PlantLabelArgument(piece) ?? piece;

    /// <summary>Fragmentschlüssel für exakte Evidenzaussagen.</summary>
    internal static string PlantLabelArgKey(string fragment) => "PlantLabel.Arg." + fragment;
    /// <summary>
    /// Only keys starting with a lower-case letter count as fragment keys; an empty key never does.
    /// </summary>
    private static bool IsPlantLabelFragment(string key) => key.Length > 0 && char.IsLower(key[0]);

    /// <summary>Textschlüssel eines Bedingungssatzes; „en.D“ wird auf
    /// „en.Dpot“ abgebildet.</summary>
    internal static string PlantLabelConditionKey(string key) => "PlantLabel.Evidence.Cond." + (key == "en.D" ? "en.Dpot" : key);

    /// <summary>Textschlüssel eines Bausteins: exaktes Fragment, sonst
    /// Bedingungssatz, sonst Bedingungsgruppe; sonst null.</summary>
    private static string? PlantLabelFragmentKey(string piece)
    {
        // First exact phrase match among fragment keys; texts containing "{" are skipped, so
        // placeholder templates never match. With no match the key is null and the next lookup
        // runs.
        if (TorviNia.Core.Templates.PlantLabelParameterResolver.Phrases.FirstOrDefault(p =>
            IsPlantLabelFragment(p.Key) && p.Value == piece && !p.Value.Contains('{', StringComparison.Ordinal)).Key is { } exact) return PlantLabelArgKey(exact);
        // RecordConditions pairs a key (Item1) with its text (Item2); the match is on the text.
        if (TorviNia.Core.Templates.PlantLabelTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Item2 == piece).Item1 is { } cond)
            return PlantLabelConditionKey(cond);
        // Group names are matched as the piece itself.
        if (PlantLabelConditionGroups.ContainsKey(piece)) return PlantLabelConditionGroupKey(piece);
        return null;
    }
}
