/*
 * Turns an evaluated planter model into 2D preview figures and readable, localized status and
 * issue text for the CAD editor view model. WarmPlanterAsync runs the planter evaluation off the
 * calling thread and then refreshes only the views that depend on it. The figure builders turn
 * Clipper integer paths or (x, y) rings into Vector2 polygons and sort them into a main set and an
 * accent set. Both sets then go through PnFigure so they share one origin. The text helpers
 * resolve phrase fragments by exact key lookup, by splitting at full-width separators, or by
 * matching placeholder templates, and they recurse into each captured piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Planter;
using TorviNia.Geometry.Templates.EmbossTool;
using System.Numerics;
using SystemMath = System.Math;
namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Marker for the warm-up in flight. A warm-up clears it only if it still holds that
        /// warm-up's key, so a newer warm-up that replaced it keeps its marker.
        /// </summary>
        private string? _plnWarmKey;
        /// <summary>
        /// Regexes built from sub-phrase templates, keyed by the template text, so each template is
        /// compiled only once across all instances.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Text.RegularExpressions.Regex> PlanterPhrasePatterns = new();
        /// <summary>
        /// Matches any CJK unified ideograph. PlanterSubPhrase uses it to tell whether an
        /// unresolved capture still holds untranslated text.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PlanterHan = new(@"\p{IsCJKUnifiedIdeographs}", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant, System.TimeSpan.FromMilliseconds(200));

        /// <summary>
        /// Only the three listed exception types turn into a silent failure; any other exception
        /// propagates to the awaiting caller.
        /// </summary>
        private async System.Threading.Tasks.Task WarmPlanterAsync(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, PlanterDevice device, string key)
        {
            var ok = true;
            // The returned value is not kept; the evaluation runs on the thread pool so the caller
            // is not blocked.
            try { await System.Threading.Tasks.Task.Run(() => PlanterEvaluator.EvaluateCached(instance.Parameters, device)); }
            catch (System.Exception ex) when (ex is System.InvalidOperationException or System.IO.InvalidDataException or System.ArgumentException) { ok = false; }
            // Clear only our own marker.
            if (_plnWarmKey == key) _plnWarmKey = null;
            // After a failure the marker is still cleared, but no view is refreshed.
            if (!ok) return;
            RefreshViewportDimensions();
            RefreshDeskPlateItemCard();
            // Output labels are rebuilt only when the preview is open and at least one listed
            // choice is an output of this instance.
            if (IsCadOutputPreviewOpen && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id))) RefreshCadOutputChoiceLabels();
            // The preview and planter panel refresh only while a planter edit session exists.
            if (_plnEdit == null) return;
            SchedulePreviewRefresh(true);
            RefreshPlanterPanel();
        }

        /// <summary>
        /// Narrows to float, so very large or very precise values lose precision.
        /// </summary>
        private static Vector2 PnV(double x, double y) => new((float)x, (float)y);

        /// <summary>
        /// Corners in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1).
        /// </summary>
        private static Vector2[] PnRect(double x0, double y0, double x1, double y1) => [PnV(x0, y0), PnV(x1, y0), PnV(x1, y1), PnV(x0, y1)];

        private static Vector2[] PnRing(IEnumerable<(double x, double y)> ring, bool mirrorX = false) => ring.Select(p => PnV(mirrorX ? -p.x : p.x, p.y)).ToArray();

        /// <summary>
        /// Measures bounds over both main and marks, so the two geometries share one left/top
        /// origin and line up. The pad is the larger of 0.5 and 1/60 of the longer side; a 120 × 30
        /// box gives a pad of 2. Marks are unioned before conversion, and an empty list gives an
        /// empty accent.
        /// </summary>
        private static Geometry PnFigure(Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Geometry accent)
        {
            var bounds = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Bounds(main.Concat(marks));
            var pad = SystemMath.Max(0.5, SystemMath.Max(bounds.Width, bounds.Height) / 60);
            var left = bounds.Left - pad;
            var top = bounds.Top + pad;
            accent = FigureGeometry(marks.Count > 0 ? TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(marks) : [], left, top);
            return FigureGeometry(main, left, top);
        }

        /// <summary>
        /// Converts Clipper integer coordinates to model units through PlanterPlanar.U, optionally
        /// negating x.
        /// </summary>
        private static Vector2[][] PnRegion(Clipper2Lib.Paths64 region, bool mirrorX = false) => region.Select(r => r.Select(p => PnV(mirrorX ? -PlanterPlanar.U(p.X) : PlanterPlanar.U(p.X), PlanterPlanar.U(p.Y))).ToArray()).ToArray();

        private static Geometry PlanterBottomFigure(PlanterModel model, out Geometry accent)
        {
            var pot = model.Pot;
            var layers = model.PotMember.Solid.Layers;
            // Uses the first layer when none has kind "bottom", so the solid needs at least one
            // layer. It is mirrored like every mark below, so the outline and the marks agree.
            var main = PnRegion((layers.FirstOrDefault(l => l.Kind == "bottom") ?? layers[0]).Region0, mirrorX: true);
            var marks = new List<Vector2[]>();
            if (pot.FootOn)
            {
                // A foot ring is drawn as an annulus: a 96-segment outer circle minus the inner
                // one. Without a ring, each foot is drawn as its own rectangle.
                if (pot.Ring is { } ring) marks.AddRange(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference([PnRing(PlanterPlanar.Circle(0, 0, ring.Outer, 96), mirrorX: true)], [PnRing(PlanterPlanar.Circle(0, 0, ring.Inner, 96), mirrorX: true)]));
                else foreach (var f in pot.Feet) marks.Add(PnRing(pot.FootRect(f, 0), mirrorX: true));
            }
            var floor = PnRing(pot.InnerAt(pot.Bottom), mirrorX: true);
            // The band width is the larger of 0.15 and 1/220 of the larger of Lo and Wo. For
            // example, Lo = 110 and Wo = 66 gives 0.5.
            var sink = SystemMath.Max(0.15, SystemMath.Max(pot.Lo, pot.Wo) / 220);
            // A square floor's band is the floor minus its inward offset. A round floor's band is
            // the floor minus a circle shrunk by the band width.
            if (!pot.Round) marks.AddRange(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference([floor], TorviNia.Geometry.Templates.NameplatePlanarGeometry.Offset([floor], -sink)));
            else marks.AddRange(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference([floor], [PnRing(PlanterPlanar.Circle(0, 0, pot.FloorRadius - sink, 96), mirrorX: true)]));
            return PnFigure(main, marks, out accent);
        }

        /// <summary>
        /// Draws 101 cells from x = 0 to 100, each 0.8 wide with a 0.2 gap and 6 high. Each cell is
        /// sampled at its midpoint x + 0.4, and cells where the plan hits go to the accent set.
        /// Each break becomes a small bar below the strip, twice EmbossTool2DSeamMargin wide.
        /// </summary>
        private static Geometry PlanterPathFigure(PlanterPathPlan plan, out Geometry accent)
        {
            var main = new List<Vector2[]>();
            var marks = new List<Vector2[]>();
            for (var x = 0; x <= 100; x++)
            {
                var c = x; var n = x + 0.8;
                if (plan.HitAt(plan.OffsetAt(x + 0.4))) marks.Add(PnRect(c, 0, n, 6)); else main.Add(PnRect(c, 0, n, 6));
            }
            foreach (var b in plan.Breaks) marks.Add(PnRect(b - EmbossTool2DSeamMargin, -1.6, b + EmbossTool2DSeamMargin, -0.4));
            return PnFigure(main.ToArray(), marks, out accent);
        }

        private static IEnumerable<Vector2[]> PlanterCut(IReadOnlyList<PlanterLayer> layers, double dz, PlanterSectionPlane plane)
        {
            if (plane.Horizontal)
            {
                // Horizontal case: a layer is used when the shifted height lies within its Z
                // range, allowing 1e-9. It yields whichever region is nearer: with Z0 = 2 and Z1 =
                // 4, z = 2.9 picks Region0, z = 3.1 picks Region1, and the tie at 3 picks Region0.
                var z = plane.D - dz;
                foreach (var layer in layers)
                {
                    if (z < layer.Z0 - 1e-9 || z > layer.Z1 + 1e-9) continue;
                    var region = z - layer.Z0 <= layer.Z1 - z ? layer.Region0 : layer.Region1;
                    foreach (var poly in PnRegion(region)) yield return poly;
                }
                yield break;
            }
            // Rotates the normal by 90° to get the cut line's direction, so each crossing reduces
            // to one position along that line.
            var tx = -plane.Normal.Y;
            var ty = plane.Normal.X;
            foreach (var layer in layers)
            {
                var cross = new List<double>();
                foreach (var path in layer.Region0)
                {
                    for (var i = 0; i < path.Count; i++)
                    {
                        var a = path[i];
                        var b = path[(i + 1) % path.Count];
                        var ax = PlanterPlanar.U(a.X); var ay = PlanterPlanar.U(a.Y);
                        var bx = PlanterPlanar.U(b.X); var by = PlanterPlanar.U(b.Y);
                        var fa = plane.Normal.X * ax + plane.Normal.Y * ay - plane.D;
                        var fb = plane.Normal.X * bx + plane.Normal.Y * by - plane.D;
                        // Skips edges whose ends lie on the same side, or have equal values, which
                        // also avoids dividing by zero. An end exactly on the line counts as the
                        // non-positive side.
                        if (fa == fb || (fa > 0) == (fb > 0)) continue;
                        // Linear interpolation to the zero crossing; fa = 2 and fb = -6 gives t =
                        // 0.25.
                        var t = fa / (fa - fb);
                        var px = ax + (bx - ax) * t;
                        var py = ay + (by - ay) * t;
                        cross.Add(px * tx + py * ty);
                    }
                }
                // Vertical cuts read only Region0 and ignore Normal.Z. The sorted crossings are
                // paired as entry and exit, so an odd trailing crossing is dropped.
                cross.Sort();
                for (var i = 0; i + 1 < cross.Count; i += 2)
                {
                    // Intervals no longer than 1e-6 are dropped; each kept one spans the layer's
                    // full shifted height.
                    if (cross[i + 1] - cross[i] > 1e-6) yield return PnRect(cross[i], layer.Z0 + dz, cross[i + 1], layer.Z1 + dz);
                }
            }
        }

        private static Geometry PlanterSectionFigure(PlanterModel model, PlanterSectionPlane plane, out Geometry accent)
        {
            // The tray section is the main figure, and the pot section, shifted by PotShift −
            // SeatOffset, is the accent.
            var main = model.TrayMember is { } tray ? PlanterCut(tray.Solid.Layers, 0, plane).ToArray() : Array.Empty<Vector2[]>();
            var marks = new List<Vector2[]>();
            if (model.PotMember is { } pot) marks = PlanterCut(pot.Solid.Layers, model.PotShift - model.SeatOffset, plane).ToList();
            // With no tray section, the first pot polygon becomes the main figure and also stays
            // in the accent set. With nothing at all, a unit square keeps the bounds from being
            // empty.
            if (main.Length == 0) main = marks.Count > 0 ? new[] { marks[0] } : new[] { PnRect(0, 0, 1, 1) };
            return PnFigure(main, marks, out accent);
        }

        private static IEnumerable<(string Name, double Area)> PlanterSectionAreas(PlanterModel model, PlanterSectionPlane plane)
        {
            foreach (var name in model.Members)
            {
                if (model.Member(name) is not { } member) continue;
                // Moving the pot mesh up by shift gives the same slice as moving the plane by
                // −Normal.Z·shift, so the mesh itself is never moved.
                var shift = name == "pot" ? model.PotShift - model.SeatOffset : 0;
                yield return (name, PlanterGeometry.SliceArea(member.Solid.Mesh, plane.Normal, plane.D - plane.Normal.Z * shift));
            }
        }

        /// <summary>
        /// Falls back to the raw value when the choice key has no text.
        /// </summary>
        internal static string PlanterChoiceName(string field, string value) => TemplateUiText.Resolve(TemplateUiText.ChoiceKey(PlanterSettingsPresentation.Definition.AutomationPrefix, field, value), value);

        private string PlanterFieldLabel(string id)
        {
            // Reduces the id with BaseOf first. It prefers the open panel's field label, then
            // localized text, then the resolver's label.
            id = PlanterTemplateDefinition.BaseOf(id);
            return _plnPanel?.Fields.TryGetValue(id, out var field) == true ? field.Label : TemplateUiText.Resolve(TemplateUiText.FieldKey(PlanterSettingsPresentation.Definition.AutomationPrefix, id), PlanterParameterResolver.Label(id));
        }

        internal static string PlanterRoleName(string role, string style)
        {
            // Style S04 uses the stand-alone tray wording; every other style uses the plain tray
            // wording.
            return UiTexts[role == "pot" ? "Planter.Role.pot" : style == "S04" ? "Planter.Role.trayAlone" : "Planter.Role.tray"];
        }

        /// <summary>
        /// Falls back to "S01" when the parameter is missing, is not an enum, or names an unknown
        /// style.
        /// </summary>
        private static string PlanterStyleOf(CadPartSetTemplateInstance instance) => instance.Parameters.TryGetValue("style", out var pv) && pv is TemplateEnumValue ev && PlanterTemplateDefinition.Styles.Contains(ev.Value) ? ev.Value : "S01";

        private static string PnMm(double value) => PlanterParameterResolver.R(value, 2);
        private static string PnMm3(double value) => PlanterParameterResolver.R(value, 3);
        private static string PnMm4(double value) => PlanterParameterResolver.R(value, 4);
        private static string PnArea(double value) => PlanterParameterResolver.R(value, 1);
        /// <summary>
        /// Divides by 1000 because 1 ml = 1000 mm³; 1,250,000 mm³ shows as 1250 at two decimals.
        /// </summary>
        private static string PnMl(double mm3) => PlanterParameterResolver.R(mm3 / 1000, 2);

        /// <summary>
        /// Needs at least three sizes; fewer shows a dash.
        /// </summary>
        private static string PnT3(IReadOnlyList<double> size) => size.Count >= 3 ? $"{PnMm(size[0])} × {PnMm(size[1])} × {PnMm(size[2])} mm" : "—";

        // Split only at clause/list separators outside of parentheses.
        internal static string? PlanterArgument(string piece)
        {
            // Tries, in order: an exact key, a clause split on "；", a list split on "、", and a
            // template match. A split counts only if every part resolves; otherwise the next step
            // is tried. It returns null for empty input or when nothing matches.
            if (string.IsNullOrEmpty(piece)) return null;
            if (PlanterFragmentKey(piece) is { } key) return UiTexts[key];
            if (PlanterTopLevelSplit(piece, "；") is { Length: > 1 } clauses && clauses.Select(PlanterArgument).ToArray() is { } lv && lv.All(i => i != null))
                return string.Join(UiTexts["Planter.Arg.ClauseSeparator"], lv);
            if (PlanterTopLevelSplit(piece, "、") is { Length: > 1 } items && items.Select(PlanterArgument).ToArray() is { } nv && nv.All(i => i != null))
                return string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], nv);
            if (PlanterSubPhrase(piece) is { } inline) return inline;
            return null;
        }

        /// <summary>
        /// Counts ASCII and full-width parentheses alike and returns null when they are unbalanced.
        /// Without a top-level separator it returns one part, which callers reject through Length
        /// &gt; 1. For example, "a、(b、c)" splits into "a" and "(b、c)".
        /// </summary>
        private static string[]? PlanterTopLevelSplit(string piece, string separator)
        {
            var parts = new List<string>();
            var depth = 0;
            var start = 0;
            for (var i = 0; i < piece.Length; i++)
            {
                var c = piece[i];
                if (c == '(' || c == '（') depth++;
                else if (c == ')' || c == '）') { if (--depth < 0) return null; }
                else if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
                {
                    parts.Add(piece[start..i]);
                    start = i + separator.Length;
                    // Skips the rest of a separator longer than one character; the loop increment
                    // skips its last character.
                    i += separator.Length - 1;
                }
            }
            if (depth != 0) return null;
            parts.Add(piece[start..]);
            return parts.ToArray();
        }

        private static string PlanterArgumentText(string piece) => PlanterArgument(piece) ?? piece;

        internal static string PlanterArgKey(string fragment) => "Planter.Arg." + fragment;

        /// <summary>
        /// Only phrase keys that start lowercase count as natural fragments.
        /// </summary>
        private static bool IsPlanterFragment(string key) => key.Length > 0 && char.IsLower(key[0]);
        /// <summary>
        /// The key "t.W" is read from the "t.InnerW" entry.
        /// </summary>
        internal static string PlanterConditionKey(string key) => "Planter.Evidence.Cond." + (key == "t.W" ? "t.InnerW" : key);

        /// <summary>
        /// Unknown groups fall back to the "use" phrase.
        /// </summary>
        internal static string PlanterConditionGroupKey(string group) => "Planter.Evidence.Group." + (PlanterConditionGroups.TryGetValue(group, out var phrase) ? phrase : "use");

        // Three lookups in turn: natural fragments, individual conditions, and condition groups.
        private static string? PlanterFragmentKey(string piece)
        {
            // Requires an exact match with no placeholder brace; templates with placeholders are
            // left to PlanterSubPhrase.
            var fragment = PlanterParameterResolver.Phrases.FirstOrDefault(p => IsPlanterFragment(p.Key) && p.Value == piece && !p.Value.Contains('{', StringComparison.Ordinal)).Key;
            if (fragment != null) return PlanterArgKey(fragment);
            var condition = PlanterTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Label == piece).Key;
            if (condition != null) return PlanterConditionKey(condition);
            return PlanterConditionGroups.ContainsKey(piece) ? PlanterConditionGroupKey(piece) : null;
        }

        private static string? PlanterSubPhrase(string piece)
        {
            string? first = null;
            foreach (var (key, english) in PlanterSubPhrases.Value)
            {
                // Escapes the literal text and turns each single-digit {n} into a lazy group
                // inside an anchored pattern, so "{0} of {1}" captures the text on either side of
                // " of ".
                var regex = PlanterPhrasePatterns.GetOrAdd(english, static pattern => new System.Text.RegularExpressions.Regex(
                    "^" + string.Join("(.+?)", System.Text.RegularExpressions.Regex.Split(pattern, @"\{\d\}").Select(System.Text.RegularExpressions.Regex.Escape)) + "$",
                    System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                    System.TimeSpan.FromMilliseconds(200)));
                System.Text.RegularExpressions.Match match;
                try { match = regex.Match(piece); }
                catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { continue; }
                if (!match.Success) continue;
                var captured = match.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1).Select(g => (Raw: g.Value, Resolved: PlanterArgument(g.Value))).ToArray();
                // Placeholder indices come in order of appearance, so reordered templates still
                // map correctly. With "{1} to {0}", the first capture fills slot 1; ??= keeps the
                // first capture when an index repeats, and missing slots become empty strings.
                var roles = System.Text.RegularExpressions.Regex.Matches(english, @"\{(\d)\}")
                    .Select(m => int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture))
                    .ToArray();
                var values = new object[roles.Length == 0 ? 0 : roles.Max() + 1];
                for (var i = 0; i < roles.Length && i < captured.Length; i++) values[roles[i]] ??= captured[i].Resolved ?? captured[i].Raw;
                for (var i = 0; i < values.Length; i++) values[i] ??= "";
                var phrase = UiTexts.Format(PlanterArgKey(key), values);
                // Returns at once only when every capture resolved or contains no CJK text.
                // Otherwise it remembers the first such phrase and keeps trying; it returns null
                // only if no template matched.
                if (captured.All(p => p.Resolved != null || !PlanterHan.IsMatch(p.Raw)))
                    return phrase;
                first ??= phrase;
            }
            return first;
        }

        /// <summary>
        /// Uses the open panel's LocalizeArgument when there is one, else the static resolver.
        /// </summary>
        private string PlanterIssueText(string code, string message) => TemplateSharedText.Resolve(code, message, _plnPanel is { } panel ? new System.Func<string, string>(panel.LocalizeArgument) : PlanterArgumentText);

        private string PlanterIssueHead(string code, string message)
        {
            var text = PlanterIssueText(code, message);
            var cut = text.IndexOfAny(new[] { '：', ':', '。' });
            // Cuts at the first full-width or ASCII colon or full-width full stop. A missing
            // separator, or one at position 0, keeps the whole text.
            return cut <= 0 ? text : text[..cut];
        }

        // Text on the path panel's reading line.
        private static string PlanterPathLabel(TorviNia.Geometry.Templates.Planter.PlanterModel model, int progress)
        {
            var pose = model.PathPose(progress);
            // An empty phase gives an empty label; otherwise the phase is followed by the lift
            // offset to two decimals.
            return pose.Phase.Length == 0 ? "" : PlanterArgumentText(pose.Phase) + UiTexts["Planter.Arg.ReadingSeparator"] + UiTexts.Format("Planter.Arg.read.lift", PnMm(pose.Offset));
        }

        // Localized short word for a layer's state.
        internal static string PlanterStatusWord(PlanterStatus status, string key)
        {
            var layer = status[key];
            // The path layer has two special words: partial, and ok when the reference was used.
            // Every other state maps directly to its key.
            if (key == "path" && layer.State == "partial") return UiTexts["Planter.Status.Value.pathPartial"];
            if (key == "path" && layer.State == "ok" && status.ReferenceUsed) return UiTexts["Planter.Status.Value.pathNominal"];
            return UiTexts["Planter.Status.Value." + layer.State];
        }

        // One readable state for a layer: its word, or the word plus its limiting reason.
        internal static string PlanterStatusText(PlanterStatus status, string key)
        {
            var layer = status[key];
            var word = PlanterStatusWord(status, key);
            // Adds the limiting reason only when Lim is non-empty.
            return layer.Lim.Length > 0 ? UiTexts.Format("Planter.Status.Lim", word, PlanterArgumentText(layer.Lim)) : word;
        }

        // All layers of one structure on a single line.
        internal static string PlanterStatusLine(PlanterStatus status, IReadOnlyList<string>? keys = null)
        {
            // Uses PlanterStatus.LineKeys when no keys are given.
            return string.Join(UiTexts["Planter.Arg.ReadingSeparator"], (keys ?? PlanterStatus.LineKeys).Select(key => UiTexts.Format("Planter.Status.Item", UiTexts["Planter.Arg.layer." + key], PlanterStatusText(status, key))));
        }

        // Full readable line for a layer: its state plus the reason.
        internal static string PlanterStatusDetail(PlanterStatus status, string key)
        {
            var layer = status[key];
            var why = layer.Why.Length > 0 ? PlanterArgumentText(layer.Why) : "";
            var word = PlanterStatusWord(status, key);
            foreach (var lead in new[] { "：", ":" })
                if (why.StartsWith(word + lead, StringComparison.Ordinal)) { why = why[(word.Length + lead.Length)..].TrimStart(); break; }
            return why.Length > 0 ? UiTexts.Format("Planter.Status.Why", PlanterStatusText(status, key), why) : PlanterStatusText(status, key);
        }

        internal static string PlanterCapacityText(PlanterModel model, bool brief) => PlanterArgumentText(model.CapacityText(brief));

        internal static string PlanterEvidenceText(PlanterEvidence evidence, bool full = true)
        {
            // A null evidence throws ArgumentNullException. The label key combines Kind and State,
            // and the reason is appended only when full is set and the reason is non-empty.
            ArgumentNullException.ThrowIfNull(evidence);
            var label = UiTexts["Planter.Record." + evidence.Kind + "." + evidence.State];
            var why = PlanterEvidenceWhy(evidence);
            return full && why.Length > 0 ? UiTexts.Format("Planter.Evidence.LabelWhy", label, why) : label;
        }
    }
}
