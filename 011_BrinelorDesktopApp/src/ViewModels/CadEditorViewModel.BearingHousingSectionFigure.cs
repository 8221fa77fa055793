/*
 * Turns a bearing housing evaluation into a 2D section view and the localized text shown around
 * it. For a chosen plane, each member cell, the bearing cell and each hardware item is cut into a
 * planar region. The figure code sorts those regions into body, printed and other rings, adds axis
 * marks, and frames everything with one shared translation; the caption code cuts the same parts
 * again to list them. The overlay refresh ties figure, caption and plane chips together, and
 * clears the overlay whenever no section can be drawn. The remaining helpers resolve display
 * strings through chains of fallbacks, and match text pieces against literal templates so their
 * arguments can be converted and the phrase rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Geometry;
using TorviNia.Core.Geometry;
using TorviNia.Core.Templates;
using TorviNia.Core;
using TorviNia.Importing;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Builds the parts in a fixed order: members in `model.Members` order, flagged as printed,
    /// then the bearing, then each hardware item, both flagged as not printed. Parts whose cut is
    /// empty are left out. An undrawable model gives an empty list, which callers treat as nothing
    /// to show.
    /// </summary>
    internal static IReadOnlyList<BearingHousingSectionPart> BearingHousingSectionParts(TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation model, BearingHousingSectionPlane plane)
    {
        var parts = new List<BearingHousingSectionPart>();
        if (!model.Drawable)
        {
            return parts;
        }

        foreach (var id in model.Members)
        {
            // A member id with no entry in `Cells` is skipped rather than failing the whole
            // section.
            if (!model.Cells.TryGetValue(id, out var member))
            {
                continue;
            }

            // Only the kind "axial" uses the axial cut; every other kind, including unexpected
            // ones, is cut as a radial plane at `plane.Value`.
            var cut = plane.Kind == "axial"
                ? TorviNia.Geometry.Templates.BearingHousing.BearingHousingSection.Axial(member, plane.Value)
                : TorviNia.Geometry.Templates.BearingHousing.BearingHousingSection.RadialX(member, plane.Value);
            if (cut.Region.Count > 0)
            {
                parts.Add(new BearingHousingSectionPart(id, model.RoleName(id), true, cut.Region));
            }
        }

        var bearingCell = TorviNia.Geometry.Templates.BearingHousing.BearingHousingHardwareLayout.BearingCell(model.Chain);
        var bearing = BearingHousingCutCell(bearingCell.Axis, bearingCell.A0, bearingCell.A1, bearingCell.Region, plane);
        if (bearing.Count > 0)
        {
            // The bearing label is a fixed literal here and is not passed through `BrhT`, unlike
            // the member role names.
            parts.Add(new BearingHousingSectionPart("brg", "轴承（另备）", false, bearing));
        }

        foreach (var item in model.Hardware)
        {
            // A hardware item can span several cells. Each cell is cut separately, empty cuts are
            // dropped, and the rest are merged into one region, so the item becomes a single part.
            var region = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Union(
                TorviNia.Geometry.Templates.BearingHousing.BearingHousingHardwareLayout.CellsOf(item)
                    .Select(cell => BearingHousingCutCell(cell.Axis, cell.A0, cell.A1, cell.Region, plane))
                    .Where(r => r.Count > 0));
            if (region.Count > 0)
            {
                parts.Add(new BearingHousingSectionPart(item.Key, item.Name, false, region));
            }
        }

        return parts;
    }

    private static string BearingHousingSectionName(string id)
        => BrhT("Design.BearingHousing.Section." + id);

    /// <summary>
    /// Lists one chip per section kind, with the chip for `kind` marked active, followed by one
    /// chip per plane of that kind. The active plane chip is the one whose id matches the plane
    /// `BearingHousingSectionNow` picks. Each chip switches the view mode or the section when
    /// clicked.
    /// </summary>
    private List<DeskPlateChip> BearingHousingSectionChips(
        TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation? model,
        string kind)
    {
        var selected = BearingHousingSectionNow(model, kind);
        var chips = BearingHousingSectionKinds.Select(k => new DeskPlateChip(
            BrhT("Design.BearingHousing.Section.Kind." + k), "",
            "Design.BearingHousing.Section.Kind." + k,
            new RelayCommand(() => SetBearingHousingViewMode(k)), k == kind)).ToList();
        chips.AddRange(BearingHousingSectionPlanes(model)
            .Where(p => p.Kind == kind)
            .Select(p => new DeskPlateChip(BearingHousingSectionName(p.Id), "",
                "Design.BearingHousing.Section." + p.Id,
                new RelayCommand(() => SetBearingHousingSection(p.Id)), p.Id == selected?.Id)));
        return chips;
    }

    private void RefreshBearingHousingViewOverlay(
        TorviNia.Core.Templates.CadPartSetTemplateInstance? instance,
        TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation? model)
    {
        var view = BearingHousingView;
        // Any one of these conditions hides the overlay: a mode that is not 2D, neither an
        // instance nor an edit in progress, no model, an undrawable model, or no current plane for
        // the mode.
        if (!IsBearingHousing2DView(_brhViewMode)
            || (instance is null && _brhEdit is null)
            || model is null
            || !model.Drawable
            || BearingHousingSectionNow(model, _brhViewMode) is not { } plane)
        {
            view.ClearOverlay();
            return;
        }

        // `??=` keeps the first back command across refreshes instead of creating a new one each
        // time.
        view.BackCommand ??= new RelayCommand(() => SetBearingHousingViewMode("whole"));
        view.BackText = BrhT("Design.BearingHousing.View.Back3D");
        // The returned geometry holds the body; the out values carry the printed parts, the other
        // parts and the axis marks, and the danger layer is never used for sections.
        view.Figure = BearingHousingSectionFigure(model, plane, out var accent, out var muted, out var warning);
        view.FigureAccent = accent;
        view.FigureMuted = muted;
        view.FigureWarning = warning;
        view.FigureDanger = null;
        view.Caption = BearingHousingSectionCaption(model, plane);
        view.Options = BearingHousingSectionChips(model, _brhViewMode);
        view.Notice = BearingHousingDisplaySourceNote() ?? "";
        view.Mode = _brhViewMode;
        view.IsOverlay = true;
    }

    /// <summary>
    /// Sorts rings by part: the part keyed "body" always goes to the main geometry, even though it
    /// is printed. Other printed parts go to `accent` and the rest to `muted`. Axis marks go to
    /// `warning`. `muted` and `warning` are null when they have nothing to draw, while `accent` is
    /// always set.
    /// </summary>
    internal static Geometry BearingHousingSectionFigure(
        TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation model,
        BearingHousingSectionPlane plane,
        out Geometry accent,
        out Geometry? muted,
        out Geometry? warning)
    {
        var body = new List<Vector2[]>();
        var printed = new List<Vector2[]>();
        var other = new List<Vector2[]>();
        foreach (var part in BearingHousingSectionParts(model, plane))
        {
            (part.Key == "body" ? body : part.Printed ? printed : other)
                .AddRange(StencilRings(part.Region));
        }

        var all = body.Concat(printed).Concat(other).ToList();
        if (all.Count == 0)
        {
            // With nothing cut, a 0.01 square is returned as the main figure, so the view still
            // gets a non-empty geometry to lay out.
            accent = FigureGeometry([], 0, 0);
            muted = null;
            warning = null;
            return FigureGeometry([StcRect(0, 0, 0.01, 0.01)], 0, 0);
        }

        var chain = model.Chain;
        // The bounding box spans every ring vertex; a vertex's Y is the vertical coordinate of the
        // section, compared below with `chain.AxisZ`.
        var minX = (double)all.SelectMany(r => r).Min(v => v.X);
        var maxX = (double)all.SelectMany(r => r).Max(v => v.X);
        var minZ = (double)all.SelectMany(r => r).Min(v => v.Y);
        var maxZ = (double)all.SelectMany(r => r).Max(v => v.Y);
        // The mark width is the larger extent divided by 300, with 0.08 as a floor. For example, a
        // 60 by 40 section gives 0.2, and a 15 by 10 section would give 0.05, so it gets 0.08.
        var thickness = Math.Max(0.08, Math.Max(maxX - minX, maxZ - minZ) / 300d);
        var overlay = new List<Vector2[]>();
        if (plane.Kind == "axial")
        {
            // On an axial plane the axis is drawn as a cross of two bars centred on (AxisX,
            // AxisZ), each reaching 0.25·R on both sides. For R = 20 each arm runs from 5 below to
            // 5 above the axis.
            overlay.Add(StcRect(chain.AxisX - chain.R * 0.25, chain.AxisZ - thickness / 2, chain.AxisX + chain.R * 0.25, chain.AxisZ + thickness / 2));
            overlay.Add(StcRect(chain.AxisX - thickness / 2, chain.AxisZ - chain.R * 0.25, chain.AxisX + thickness / 2, chain.AxisZ + chain.R * 0.25));
        }
        else if (Math.Abs(plane.Value - chain.AxisX) < SplitCollarAxisRotationTolerance)
        {
            // A radial plane drawn within tolerance of `AxisX` passes through the axis, so the
            // axis is drawn as one bar across the full X extent. A radial plane elsewhere gets no
            // marks and `warning` stays null.
            overlay.Add(StcRect(minX, chain.AxisZ - thickness / 2, maxX, chain.AxisZ + thickness / 2));
        }

        // The frame is computed over all rings including the marks, so all four geometries share
        // one translation and stay aligned when drawn on top of each other.
        var rings = all.Concat(overlay).ToArray();
        var (tx, ty) = StcFrame(rings);
        accent = FigureGeometry(printed, tx, ty);
        muted = other.Count > 0 ? FigureGeometry(other, tx, ty) : null;
        warning = overlay.Count > 0 ? FigureGeometry(overlay, tx, ty) : null;
        return FigureGeometry(body, tx, ty);
    }

    /// <summary>
    /// Joins pieces with a localized separator: the title, then plane-specific readings, then the
    /// part list or an empty note, and finally a footer that is always added. Axial planes report
    /// seat and wall, plus the split gap when the structure is S03. Only the radial plane with id
    /// "x0" reports seat, axial gap or room, and rear-face contact. Other radial planes add nothing
    /// between title and part list.
    /// </summary>
    internal static string BearingHousingSectionCaption(
        TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation model,
        BearingHousingSectionPlane plane)
    {
        var chain = model.Chain;
        var separator = BrhT("Design.BearingHousing.Arg.ReadingSeparator");
        var pieces = new List<string>
        {
            BrhF("Design.BearingHousing.Section.Title." + plane.Kind,
                TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(plane.Value, 2),
                BearingHousingSectionName(plane.Id)),
        };
        if (plane.Kind == "axial")
        {
            pieces.Add(BrhF("Design.BearingHousing.Section.SeatWall",
                TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(chain.Ds, 3),
                TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(chain.Wall, 2)));
            if (chain.Structure == TorviNia.Core.Templates.BearingHousingStructure.S03)
            {
                pieces.Add(BrhF("Design.BearingHousing.Section.Split",
                    TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(chain.SplitGap, 3)));
            }
        }
        else if (plane.Id == "x0")
        {
            pieces.Add(BrhF("Design.BearingHousing.Section.Seat",
                TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(chain.Ds, 3),
                TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(chain.L, 3)));
            // Uses the axial gap with the stop length when `GAxial` has a value; otherwise it
            // falls back to the room reading.
            pieces.Add(chain.GAxial is { } gAxial
                ? BrhF("Design.BearingHousing.Section.GAxial",
                    TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(gAxial, 3),
                    TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(chain.Lstop, 3))
                : BrhF("Design.BearingHousing.Section.Room",
                    TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(chain.Room, 3)));
            // Only the first contact on the rear stop face is reported, and only while it is
            // touching.
            var axial = model.Contact.FirstOrDefault(x => x.Spec.Face == TorviNia.Geometry.Templates.BearingHousing.BearingHousingStopFace.Rear);
            if (axial is not null && axial.Touching)
            {
                pieces.Add(BrhF("Design.BearingHousing.Section.Contact",
                    TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(axial.Area, 2),
                    TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(axial.Allowed, 2),
                    TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(axial.Outside, 2)));
            }
        }

        var parts = BearingHousingSectionParts(model, plane);
        if (parts.Count > 0)
        {
            // Names at most six parts. When there are more, the "more" text is formatted with the
            // total count; for example, 8 parts shows six names followed by that text with 8.
            pieces.Add(BrhF("Design.BearingHousing.Section.Parts",
                string.Join(BrhT("Design.BearingHousing.Arg.ListSeparator"), parts.Take(6).Select(p => BearingHousingArgumentText(p.Name)))
                + (parts.Count > 6 ? BrhF("Design.BearingHousing.Section.PartsMore", parts.Count) : "")));
        }
        else
        {
            pieces.Add(BrhT("Design.BearingHousing.Section.Empty"));
        }

        pieces.Add(BrhT("Design.BearingHousing.Section.Foot"));
        return string.Join(separator, pieces);
    }

    /// <summary>
    /// The fallback is chosen in order: the host strings, then the built-in phrase table, then the
    /// key itself. `TemplateUiText.Resolve` gets the first chance to supply the text, so a missing
    /// entry at every level shows the raw key.
    /// </summary>
    internal static string BrhT(string key)
    {
        var fallback = BearingHousingHostStrings.Find(key)
            ?? BearingHousingPhraseTable.Value.GetValueOrDefault(key)
            ?? key;
        return TemplateUiText.Resolve(key, fallback);
    }

    /// <summary>
    /// Formats with the current culture. If the localized pattern does not fit the arguments, for
    /// example a placeholder index past `args`, the unformatted pattern is shown instead of
    /// throwing.
    /// </summary>
    internal static string BrhF(string key, params object[] args)
    {
        var pattern = BrhT(key);
        try { return string.Format(CultureInfo.CurrentCulture, pattern, args); }
        catch (FormatException) { return pattern; }
    }

    private static string BearingHousingResolve(string key, string fallback)
        => TemplateUiText.Resolve(key, fallback);

    /// <summary>
    /// Short catalog keys are turned into full resource keys by the parameter resolver before
    /// lookup.
    /// </summary>
    private static string BearingHousingCatalogText(string shortKey, string fallback)
        => BearingHousingResolve(TorviNia.Core.Templates.BearingHousingParameterResolver.ResourceKey(shortKey), fallback);

    internal static string BearingHousingStructureName(string structure)
        => BearingHousingCatalogText("structure." + structure, TorviNia.Core.Templates.BearingHousingTemplateDefinition.StructureName(structure));

    /// <summary>
    /// The body role gets a name per structure when a structure is given. Every other role, or a
    /// body without a structure, uses the plain role key.
    /// </summary>
    internal static string BearingHousingRoleName(
        string role,
        TorviNia.Core.Templates.BearingHousingStructure? structure = null)
    {
        if (role == "body" && structure is { } current)
        {
            return BearingHousingCatalogText("role.body." + TorviNia.Core.Templates.BearingHousingTemplateDefinition.StructureKey(current), TorviNia.Core.Templates.BearingHousingTemplateDefinition.RoleName(role, current));
        }

        return BearingHousingCatalogText("role." + role, TorviNia.Core.Templates.BearingHousingTemplateDefinition.RoleName(role, structure));
    }

    /// <summary>
    /// A single member keeps the bare design name. With several members, each is named "design ·
    /// role". The roles must be distinct, because `ToDictionary` throws on a repeated key.
    /// </summary>
    private Dictionary<string, string> BearingHousingMemberNames(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var roles = TorviNia.Core.Templates.BearingHousingParameterResolver.Members(values);
        var structure = TorviNia.Core.Templates.BearingHousingParameterResolver.Structure(values);
        return roles.ToDictionary(
            r => r,
            r => roles.Count == 1 ? _brhName : $"{_brhName} · {BearingHousingRoleName(r, structure)}",
            StringComparer.Ordinal);
    }

    /// <summary>
    /// The lowercase template preset key wins. Otherwise the catalog text is used, and that falls
    /// back to the definition's own preset name. For example, id "A2" is looked up first as
    /// "Template.Preset.e01-a2.Name".
    /// </summary>
    internal static string BearingHousingPresetName(string presetId)
        => BearingHousingResolve(
            "Template.Preset.e01-" + presetId.ToLowerInvariant() + ".Name",
            BearingHousingCatalogText("preset." + presetId + ".name", TorviNia.Core.Templates.BearingHousingTemplateDefinition.PresetName(presetId)));

    internal static string BearingHousingSceneName(string sceneId)
        => BearingHousingCatalogText("scene." + sceneId + ".name", TorviNia.Core.Templates.BearingHousingTemplateDefinition.SceneName(sceneId));

    /// <summary>
    /// The status builder's layer name is passed through argument conversion so it can be shown in
    /// the UI language.
    /// </summary>
    internal static string BearingHousingLayerName(string layer)
        => BearingHousingArgumentText(TorviNia.Geometry.Templates.BearingHousing.BearingHousingStatusBuilder.LayerName(layer));

    /// <summary>
    /// The label comes from the first derived entry with a matching key; when there is none, the
    /// key itself is the label.
    /// </summary>
    internal static string BearingHousingDerivedName(string key)
        => BearingHousingCatalogText("derived." + key,
            TorviNia.Core.Templates.BearingHousingTemplateDefinition.Derived.FirstOrDefault(d => d.Key == key)?.Label ?? key);

    /// <summary>
    /// Structure values use the structure catalog. Other fields search every tab, group and field
    /// of the settings definition for the parameter. The field's choice label is used as the
    /// fallback, or the raw value if there is no such label.
    /// </summary>
    internal static string BearingHousingChoiceName(string field, string value)
    {
        if (field == "structure")
        {
            return BearingHousingStructureName(value);
        }

        var panelField = Brinelor.Desktop.App.Services.BearingHousingSettingsPresentation.Definition.Tabs
            .SelectMany(t => t.Groups).SelectMany(g => g.Fields)
            .FirstOrDefault(f => f.ParameterId == field);
        var label = panelField?.ChoiceLabels?.GetValueOrDefault(value);
        label ??= (value is "true" or "false") ? value : value;
        return BearingHousingResolve(
            Brinelor.Desktop.App.Services.TemplateUiText.ChoiceKey(Brinelor.Desktop.App.Services.BearingHousingSettingsPresentation.Definition.AutomationPrefix, field, value),
            label);
    }

    /// <summary>
    /// Boolean values become an on or off phrase built around the field's label; any other value is
    /// handled as a choice.
    /// </summary>
    private string BearingHousingSwitchName(string field, string value)
    {
        if (value is not ("true" or "false"))
        {
            return BearingHousingChoiceName(field, value);
        }

        return BrhF(value == "true" ? "Design.BearingHousing.Switch.On" : "Design.BearingHousing.Switch.Off", BearingHousingFieldLabel(field));
    }

    /// <summary>
    /// The label from the open settings panel takes precedence. Without a panel, or when the field
    /// is not on it, the label comes from the field resource key, with the resolver's label as
    /// fallback.
    /// </summary>
    private string BearingHousingFieldLabel(string id)
        => _brhPanel?.Fields.TryGetValue(id, out var panelField) == true
            ? panelField.Label
            : BearingHousingResolve(
                Brinelor.Desktop.App.Services.TemplateUiText.FieldKey(Brinelor.Desktop.App.Services.BearingHousingSettingsPresentation.Definition.AutomationPrefix, id),
                TorviNia.Core.Templates.BearingHousingParameterResolver.Label(id));

    private static string BrhMm(double value)
        => TorviNia.Core.Templates.BearingHousingParameterResolver.R(value, 2);

    private static string BrhMm3(double value)
        => TorviNia.Core.Templates.BearingHousingParameterResolver.R(value, 3);

    /// <summary>
    /// A null list or one with fewer than three entries shows a dash; only the first three entries
    /// are formatted, each with `BrhMm`.
    /// </summary>
    private static string BrhT3(IReadOnlyList<double>? size) => size is not { Count: >= 3 }
        ? "—"
        : $"{BrhMm(size[0])} × {BrhMm(size[1])} × {BrhMm(size[2])} mm";

    /// <summary>
    /// Yields the ways `piece` can be read as `literals` with argument text between each pair.
    /// `slots[at]` is the argument index of the gap after `literals[at]`. At most `limit` splits
    /// are produced. For example, "A1B2B3C" against ["A","B","C"] gives ("1","2B3") and
    /// ("1B2","3"), each followed by "C".
    /// </summary>
    private static IEnumerable<string[]> BearingHousingSplits(string piece, string[] literals, int[] slots, int count, int limit = 48)
    {
        if (!piece.StartsWith(literals[0], StringComparison.Ordinal) || !piece.EndsWith(literals[^1], StringComparison.Ordinal))
        {
            yield break;
        }

        // Text shorter than all the literals combined cannot hold them without overlap, so no
        // split is tried.
        if (piece.Length < literals.Sum(l => l.Length))
        {
            yield break;
        }

        // `args` is shared across the whole recursion. Each level overwrites its own slot before
        // it goes deeper, so a split yielded from `Finish` reflects only the current path. A
        // caller must read it before asking for the next one. Slots after an empty literal are
        // never walked, so they stay empty.
        var args = Enumerable.Repeat("", count).ToArray();
        var given = 0;
        foreach (var hit in Walk(0, literals[0].Length))
        {
            yield return hit;
            if (++given >= limit)
            {
                break;
            }
        }

        // `at` is the literal before the current gap and `from` is where the gap starts. Each slot
        // is written before its branch's deeper results are pulled, which is why laziness keeps
        // every path consistent.
        IEnumerable<string[]> Walk(int at, int from)
        {
            System.Collections.Generic.IEnumerable<(int At, System.Collections.Generic.IEnumerable<string[]> Hits)> candidates =
                literals[at + 1].Length == 0 ? [(piece.Length - literals[^1].Length, Finish(at))] :
                at + 2 == literals.Length ? [(piece.IndexOf(literals[at + 1], from, StringComparison.Ordinal), piece.IndexOf(literals[at + 1], from, StringComparison.Ordinal) < 0 ? [] : Finish(at))] :
                [..FindAll(piece, literals[at + 1], from).Select(index => (index, Walk(at + 1, index + literals[at + 1].Length)))];
            foreach (var hit in candidates)
            {
                if (hit.At < 0)
                {
                    continue;
                }

                // Example: "A12B34C" with the gap starting at 4 before closing "C" gives 7 − 1 − 4
                // = 2, which is "34".
                var length = at + 2 == literals.Length ? piece.Length - literals[at + 1].Length - from : hit.At - from;
                if (length < 0)
                {
                    continue;
                }

                args[slots[at]] = piece.Substring(from, length);
                foreach (var rest in hit.Hits)
                {
                    yield return rest;
                }
            }
        }

        // Every index at which the literal occurs in the text, from `from` on.
        static IEnumerable<int> FindAll(string text, string literal, int from)
        {
            for (var i = text.IndexOf(literal, from, StringComparison.Ordinal); i >= 0;
                 i = text.IndexOf(literal, i + 1, StringComparison.Ordinal))
                yield return i;
        }

        // `Walk` has filled each slot at its argument index; every argument index must be among
        // the slots. If some argument index cannot be found, it yields a two-element fallback
        // instead of a full split.
        IEnumerable<string[]> Finish(int at)
        {
            for (var i = 0; i < count; i++)
            {
                var assigned = false;
                for (var j = 0; j < slots.Length; j++)
                {
                    if (slots[j] == i)
                    {
                        args[i] = args[slots[j]];
                        assigned = true;
                        break;
                    }
                }

                if (!assigned)
                {
                    yield return [literals[^1], ""];
                    yield break;
                }
            }

            // The collection expression copies `args`, so each yielded array is separate from
            // later writes. The closing literal is appended unless it is empty, giving count + 1
            // elements.
            yield return literals[^1].Length == 0 ? [..args] : [..args, literals[^1]];
        }
    }

    /// <summary>
    /// Tries each indexed pattern whose anchor appears in the piece, or that has no anchor. Every
    /// split is rebuilt with converted arguments and yields the text with a Han tally. Arguments
    /// that convert contribute the converter's tally; unconverted ones are kept as-is and counted
    /// with `BearingHousingHanCount`.
    /// </summary>
    private static IEnumerable<(string Text, int Han)> BearingHousingPatternTexts(string piece)
    {
        foreach (var (literals, slots, key, count, anchor) in BearingHousingPatternIndex.Value)
        {
            if (anchor.Length > 0 && !piece.Contains(anchor, StringComparison.Ordinal))
            {
                continue;
            }

            foreach (var split in BearingHousingSplits(piece, literals, slots, count))
            {
                var args = new object[count];
                var han = 0;
                for (var i = 0; i < count; i++)
                {
                    var (converted, convertedHan) = BearingHousingConvert(split[i]);
                    args[i] = converted ?? split[i];
                    han += converted is null ? BearingHousingHanCount(split[i]) : convertedHan;
                }

                var pattern = BearingHousingResolve(key, BearingHousingPhraseTable.Value[key]);
                string text;
                // Unlike `BrhF`, this formats with the invariant culture. A pattern that does not
                // fit the split only drops that candidate.
                try { text = string.Format(CultureInfo.InvariantCulture, pattern, args); }
                catch (FormatException) { continue; }
                yield return (text, han);
            }
        }
    }

    /// <summary>
    /// Exact phrases are looked up first and resolve to their localized text. With a UI language
    /// code starting with "zh", any other piece gets null and is not converted. Otherwise the
    /// converter's text is returned, which may also be null.
    /// </summary>
    internal static string? BearingHousingArgument(string piece)
    {
        if (string.IsNullOrEmpty(piece))
        {
            return null;
        }

        if (BearingHousingPhraseIndex.Value.TryGetValue(piece, out var key))
        {
            return BearingHousingResolve(key, piece);
        }

        return UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? null
            : BearingHousingConvert(piece).Item1;
    }
}
