/*
 * Turns a plant-label model into viewport measurement lines and reference outlines, and resolves
 * the label's text input through a cache keyed on the text slots, the font parameter and the
 * current font face. BuildPlantLabelDimensions resolves the item's world mapping, prefers a draft
 * model over the saved one, and then builds one of three sets: per-output print bounds, a
 * motion-path note, or the measurements for one group. Its local Add and Note helpers convert
 * tuples to floats and fall back to the placement frame when no member frame is given.
 * PlantLabelBoxEdges yields the segments for a box outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PlantLabel;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Font face read at call time by the text cache key and the text builders, so changing it
    /// makes earlier cache entries unreachable by key.
    /// </summary>
    private DesktopTemplateFontFace? _pltFace;

    // Measurements of the plant label shown in the viewport: the printed outputs, the motion path,
    // or one group ("text" / "stem" / "fit" / overall), plus optional reference outlines.
    internal static ViewportDimensionSet? BuildPlantLabelDimensions(
        CadDocument document, Guid itemId, string group, bool assemblyView,
        string viewMode, string kind, int progress, int reference,
        PlantLabelModel? draft = null, Action<CadPartSetTemplateInstance>? warm = null,
        IReadOnlyDictionary<string, CadMeshData>? draftMeshes = null,
        IReadOnlyDictionary<string, CadRigidPose>? draftFrames = null)
    {
        TemplateWorldMapping? map = TemplateWorldMapping.Create(document, itemId, assemblyView,
            "garden.plant-label");
        // A missing mapping or a hidden item yields no dimension set at all, not an empty one.
        if (map is null || !map.Item.IsVisible)
        {
            return null;
        }
        CadPartSetTemplateInstance instance = map.Instance;
        // The draft being edited wins over the saved model.
        PlantLabelModel? model = draft?.Body is not null ? draft : PlantLabelSavedModel(instance);
        if (model is null)
        {
            // The optional warm callback receives the instance only on this path, where neither
            // the draft nor the saved model has a body, before the method gives up.
            warm?.Invoke(instance);
            return null;
        }
        PlantLabelMember? body = model.Body;
        if (body is null)
        {
            return null;
        }
        bool scaled = map.IsScaled;
        Matrix4x4 placement = PoseMatrix(model.Placement);
        // A member's own frame: the placement, and for the insert the placement with its position.
        Matrix4x4 Own(string role) => PoseMatrix(PlantLabelGenerator.TemplateFrame(model, role));
        Matrix4x4 ownBody = Own("body");
        Matrix4x4 ownInsert = model.IsInsert ? Own("insert") : ownBody;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        IReadOnlyList<double> size = model.EnvelopeSize;
        // Indexes 0 to 2 are read for the padding and for the overall values, so a shorter
        // envelope size cancels the whole set.
        if (size.Count < 3)
        {
            return null;
        }
        PlantLabelMember solid = body;
        double body_x = solid.Solid.Bounds.Item2.X;
        // Padding is eight percent of the largest envelope side, kept within 4 to 10: sizes 120,
        // 40 and 3 give 9.6; a side of 200 gives 16, clamped to 10; a largest side of 30 gives
        // 2.4, raised to 4.
        double pad = System.Math.Clamp(System.Math.Max(size[0], System.Math.Max(size[1], size[2])) * 0.08, 4, 10);
        double bottom = solid.Solid.Bounds.Item2.Z;
        if (viewMode == "print") // bounds of each printed output in its own frame
        {
            string group_key = UiTexts["PlantLabel.Dim.Group.Print"];
            float offset = (float)pad;
            foreach (CadPartSetTemplateOutput output in instance.Outputs)
            {
                // A draft mesh for the same role replaces the saved output mesh, so print bounds
                // follow unsaved edits.
                CadMeshData mesh = draftMeshes is not null && draftMeshes.TryGetValue(output.Role, out CadMeshData? d) ? d : output.Mesh;
                if (mesh.Vertices.Length == 0)
                {
                    continue;
                }
                // Vertices of the insert output are taken into the insert frame and every other
                // role into the body frame before their bounds are measured.
                Matrix4x4 own = output.Role == "insert" ? ownInsert : ownBody;
                Vector3[] points = [.. mesh.Vertices.Select(v => Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), own))];
                // The axis-aligned box is computed from the transformed points, so it is the box
                // in that frame and not the transform of the mesh's own bounds.
                Vector3 min = new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
                Vector3 max = new(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
                string role = PlantLabelRoleName(output.Role, model.Style);
                // The three edges start from shared corners of the box: X along the min-Y, min-Z
                // edge pushed towards negative Y, Y along the max-X edge pushed towards positive
                // X, and Z up the min-X, max-Y edge pushed towards negative X.
                AddPrintLine("print.x", UiTexts["PlantLabel.Dim.X"], new Vector3(min.X, min.Y, min.Z), new Vector3(max.X, min.Y, min.Z), new Vector3(0, -offset, 0));
                AddPrintLine("print.y", UiTexts["PlantLabel.Dim.Y"], new Vector3(max.X, min.Y, min.Z), new Vector3(max.X, max.Y, min.Z), new Vector3(offset, 0, 0));
                AddPrintLine("print.z", UiTexts["PlantLabel.Dim.Z"], new Vector3(min.X, max.Y, min.Z), new Vector3(min.X, max.Y, max.Z), new Vector3(-offset, 0, 0));
                void AddPrintLine(string key, string suffix, Vector3 start, Vector3 end, Vector3 anchorOffset)
                {
                    // Keys carry the role name so that lines from several outputs stay distinct;
                    // print lines pass no expected value.
                    var line = PlantLabelDimension(map, $"{role}.{key}", $"{role}  {suffix}", start, end,
                        null, anchorOffset, placement, scaled);
                    items.Add(line);
                }
            }
            // The print view returns here with the print group label and never reaches the
            // reference outlines.
            return new ViewportDimensionSet(itemId, group, group_key, items, references, null);
        }
        // Any group name other than text, stem or fit takes the overall label.
        string key_prefix = group switch { "text" => "PlantLabel.Dim.Group.Text", "stem" => "PlantLabel.Dim.Group.Stem", "fit" => "PlantLabel.Dim.Group.Fit", _ => "PlantLabel.Dim.Group.Overall" };
        string group_label = UiTexts[key_prefix];
        PlantLabelSocketChain? socket = model.Chain;
        // When the model is an insert, the shown insert offset shifts the text lines; without an
        // insert both offsets are zero.
        double insert_y = model.IsInsert ? model.InsertShown.GetValueOrDefault().Y : 0;
        double insert_z = model.IsInsert ? model.InsertShown.GetValueOrDefault().Z : 0;
        if (viewMode == "path")
        {
            PlantLabelPathPose pose = model.PathPose(kind, progress);
            // The path view shows a single note for the chosen kind and progress, drawn in the
            // insert frame only when the kind is "insert".
            Note("path.state", (body_x, body.Solid.Bounds.Item2.Y, bottom), (body_x + pad, body.Solid.Bounds.Item2.Y + pad, bottom + pad),
                UiTexts.Format("PlantLabel.Dim.Path", progress, PlantLabelPathLabel(model, kind, progress), PlMm3(pose.Offset)), kind == "insert" ? ownInsert : ownBody);
        }
        else
        {
            switch (group)
            {
                case "text":
                    PlantLabelTextLayout? layout = model.Layout;
                    // A missing or empty layout gives a single note; its wording tells apart a
                    // model that has text but no layout from one with no text.
                    if (layout is null || layout.Lines is null || layout.Lines.Count == 0)
                    {
                        Note("text.none", (0, body.Solid.Bounds.Item2.Y * 0.6, bottom), (pad, body.Solid.Bounds.Item2.Y * 0.6 + pad, bottom + pad),
                            UiTexts[model.AnyText ? "PlantLabel.Dim.TextUnavailable" : "PlantLabel.Dim.TextNone"], null);
                        break;
                    }
                    Matrix4x4 text_own = model.IsInsert ? ownInsert : ownBody;
                    // The text level is the shown insert Z offset plus Item2.Z of the insert
                    // bounds for an insert, or plus the body's Item2.Z otherwise.
                    double text_bottom = insert_z + (model.IsInsert ? model.Insert!.Solid.Bounds.Item2.Z : bottom);
                    foreach ((PlantLabelLine line, int index) in layout.Lines.Select((l, i) => (l, i)))
                    {
                        Add($"text.h{index}", UiTexts[line.Role == "sub" ? "PlantLabel.Dim.SubHeight" : "PlantLabel.Dim.MainHeight"],
                            (line.X0, line.Y0 + insert_y, text_bottom), (line.X0, line.Y1 + insert_y, text_bottom), (-pad * 0.6, 0, 0), line.Height, text_own);
                        // Width lines are stacked by line index: with pad 8 the first sits 4 from
                        // the line, the second 8 and the third 12, so they do not overlap.
                        Add($"text.w{index}", UiTexts["PlantLabel.Dim.TextWidth"],
                            (line.X0, line.Y1 + insert_y, text_bottom), (line.X1, line.Y1 + insert_y, text_bottom), (0, pad * (0.5 + index * 0.5), 0), line.X1 - line.X0, text_own);
                    }
                    // Margin and relief notes anchor on the last layout line, which exists because
                    // the empty case broke out above.
                    PlantLabelLine last = layout.Lines[^1];
                    Note("text.margin", (last.X1, last.Y0 + insert_y, text_bottom), (last.X1 + pad, last.Y0 + insert_y - pad * 0.5, text_bottom + pad * 0.3),
                        UiTexts.Format("PlantLabel.Dim.Margin", PlMm3(layout.Worst)), text_own);
                    if (model.Engraved)
                    {
                        // A residual that is not a double is shown as a dash.
                        Note("text.relief", (last.X0, last.Y0 + insert_y, text_bottom), (last.X0 - pad, last.Y0 + insert_y - pad, text_bottom + pad * 0.3),
                            UiTexts.Format("PlantLabel.Dim.Engrave", PlMm(model.Relief), model.Residual is double r ? PlMm3(r) : "—"), text_own);
                    }
                    else
                    {
                        Note("text.relief", (last.X0, last.Y0 + insert_y, text_bottom), (last.X0 - pad, last.Y0 + insert_y - pad, text_bottom + pad * 0.3),
                            UiTexts.Format("PlantLabel.Dim.Raise", PlMm(model.Relief)), text_own);
                    }
                    break;
                // When the stem is not a planar stem this case does not match and the switch falls
                // to the overall envelope.
                case "stem" when model.Stem is PlantLabelPlanar.Stem stem:
                    double half = stem.W / 2;
                    Add("stem.L", UiTexts["PlantLabel.Dim.StemLength"], (-half, 0, 0), (-half, -stem.L, 0), (-pad * 0.8, 0, 0), stem.L, default);
                    // The width line sits at the larger of one below the root and the midpoint of
                    // the untapered length: L 100, taper 20 and root 10 give max(11, 40), so Y is
                    // -40.
                    double levelY = -System.Math.Max(stem.Root + 1, (stem.L - stem.Taper) / 2);
                    Add("stem.w", UiTexts["PlantLabel.Dim.StemWidth"], (-half, levelY, bottom), (half, levelY, bottom), (0, 0, pad * 0.4), stem.W, default);
                    if (stem.Taper > 0)
                    {
                        // The taper line starts half a tip above the stem end and runs up by the
                        // taper length.
                        Add("stem.taper", UiTexts["PlantLabel.Dim.Taper"], (half, -stem.L + stem.Tip / 2, 0), (half, -stem.L + stem.Tip / 2 + stem.Taper, 0), (pad * 0.6, 0, 0), stem.Taper, default);
                    }
                    Note("stem.tip", (0, -stem.L, bottom / 2), (pad, -stem.L - pad * 0.3, bottom + pad * 0.3),
                        UiTexts.Format("PlantLabel.Dim.Tip", PlMm(stem.Tip), PlMm(stem.Root)), default);
                    if (model.Soil is { } planted)
                    {
                        Note("stem.depth", (half, planted.SoilY, bottom), (half + pad, planted.SoilY - pad * 0.3, bottom + pad * 0.3),
                            UiTexts.Format("PlantLabel.Dim.Depth", PlMm(planted.Depth), PlMm(planted.HeadAbove)), default);
                    }
                    break;
                case "fit":
                    if (model.IsInsert && socket is not null)
                    {
                        // socket and seat measurements; the blocked text when the insert is not seated
                        PlantLabelSeat? seat = model.Seat;
                        // An unseated insert, a missing seat, or the explode view shows only the
                        // guide width; the blocked reason is added everywhere except in the
                        // explode view.
                        if (seat is null || !seat.Seated || viewMode == "explode")
                        {
                            if (viewMode != "explode")
                            {
                                Note("fit.blocked", (0, model.InsertShown.GetValueOrDefault().Y + model.Insert!.Solid.Bounds.Item2.Y, bottom), (pad, model.InsertShown.GetValueOrDefault().Y + model.Insert.Solid.Bounds.Item2.Y + pad, bottom + pad),
                                    PlantLabelArgumentText(model.BlockedText), ownInsert);
                            }
                            Add("fit.guide", UiTexts["PlantLabel.Dim.Guide"], (-socket.GuideWidth / 2, socket.HeadHeight, socket.GuideZ1), (socket.GuideWidth / 2, socket.HeadHeight, socket.GuideZ1), (0, pad * 0.6, 0), socket.GuideWidth, default);
                            break;
                        }
                        Add("fit.guide", UiTexts["PlantLabel.Dim.Guide"], (-socket.GuideWidth / 2, socket.HeadHeight, socket.GuideZ1), (socket.GuideWidth / 2, socket.HeadHeight, socket.GuideZ1), (0, pad * 0.6, 0), socket.GuideWidth, default);
                        Add("fit.window", UiTexts["PlantLabel.Dim.Window"], (-socket.WindowWidth / 2, socket.WindowBottom, socket.Thickness), (socket.WindowWidth / 2, socket.WindowBottom, socket.Thickness), (0, -pad * 0.5, 0), socket.WindowWidth, default);
                        Add("fit.b", UiTexts["PlantLabel.Dim.Stop"], (socket.OuterWidth / 2, 0, socket.Thickness), (socket.OuterWidth / 2, socket.Stop, socket.Thickness), (pad * 0.6, 0, 0), socket.Stop, default);
                        // The top value is the head height less the insert top, measured between
                        // those two Y levels.
                        Add("fit.u", UiTexts["PlantLabel.Dim.Top"], (socket.OuterWidth / 2, socket.InsertTop, socket.Thickness), (socket.OuterWidth / 2, socket.HeadHeight, socket.Thickness), (pad * 0.6, 0, 0), socket.HeadHeight - socket.InsertTop, default);
                        Note("fit.tab", (0, socket.HeadHeight + socket.TabExposed, socket.InsertZ0), (pad, socket.HeadHeight + socket.TabExposed + pad * 0.5, socket.Thickness + pad * 0.3),
                            UiTexts.Format("PlantLabel.Dim.Tab", PlMm(socket.TabExposed), PlMm(socket.Cover)), ownInsert);
                        Note("fit.seat", (0, socket.Stop, socket.GuideZ0), (-pad, socket.Stop - pad * 0.5, socket.Thickness + pad * 0.3),
                            PlantLabelSeatText(model), default);
                        break;
                    }
                    Note("fit.none", (0, body.Solid.Bounds.Item2.Y * 0.6, bottom), (pad, body.Solid.Bounds.Item2.Y * 0.6 + pad, bottom + pad),
                        UiTexts["PlantLabel.Dim.FitNone"], null);
                    break;
                default: // overall envelope
                    (CadVector3 min, CadVector3 max) box = model.Envelope!.Value;
                    // Expected values come from the envelope size list, while the line ends come
                    // from the envelope box.
                    Add("overall.x", UiTexts["PlantLabel.Dim.X"], (box.min.X, box.max.Y, box.max.Z), (box.max.X, box.max.Y, box.max.Z), (0, pad, 0), size[0], default);
                    Add("overall.y", UiTexts["PlantLabel.Dim.Y"], (box.max.X, box.min.Y, box.max.Z), (box.max.X, box.max.Y, box.max.Z), (pad, 0, 0), size[1], default);
                    Add("overall.z", UiTexts["PlantLabel.Dim.Z"], (box.min.X, box.max.Y, box.min.Z), (box.min.X, box.max.Y, box.max.Z), (-pad * 0.5, pad * 0.5, 0), size[2], default);
                    if (model.Soil is { } soil)
                    {
                        Note("overall.soil", (box.min.X, soil.SoilY, box.max.Z), (box.min.X - pad, soil.SoilY + pad * 0.3, box.max.Z + pad * 0.3),
                            UiTexts.Format("PlantLabel.Dim.Soil", PlMm(soil.HeadAbove), soil.BottomGap is double gap ? PlMm(gap) : UiTexts["PlantLabel.Dim.PotUnknown"]), default);
                    }
                    break;
            }
        }
        // Reference outlines are drawn for any positive reference level except in the bare and
        // explode views.
        if (reference > 0 && viewMode is not "bare" and not "explode")
        {
            // reference outlines; with reference 2 they carry no labels
            bool print_only = reference == 2;
            foreach ((CadVector3[] segment, bool leading, string? label, string tone) in PlantLabelReferences(model))
            {
                // Each segment is mapped through ToVector; labels are wrapped at 40 and dropped
                // when the level is 2 or the label is null.
                references.Add(new ViewportReference([.. segment.Select(ToVector)], leading,
                    print_only || label is null ? null : PlantLabelWrapLabel(label, 40)) { Tone = tone });
            }
        }
        return new ViewportDimensionSet(itemId, group, group_label, items, references, null);

        // A note is a dimension with a zero offset and no expected value, so only its text and
        // anchor points are shown.
        void Note(string key, (double X, double Y, double Z) start, (double X, double Y, double Z) end,
                  string text, Matrix4x4? own)
        {
            Add(key, text, start, end, (0, 0, 0), null, own);
        }

        // Keys are prefixed with the group and labels start with the key; expected values are
        // rounded to three decimals, and a null or default frame falls back to the label
        // placement.
        void Add(string key, string role, (double X, double Y, double Z) start, (double X, double Y, double Z) end,
                 (double X, double Y, double Z) offset, double? expected = null, Matrix4x4? own = null)
        {
            items.Add(PlantLabelDimension(map, $"{group}.{key}", $"{key}  {role}", new Vector3((float)start.X, (float)start.Y, (float)start.Z),
                new Vector3((float)end.X, (float)end.Y, (float)end.Z),
                expected is { } value ? System.Math.Round(value, 3) : null, new Vector3((float)offset.X, (float)offset.Y, (float)offset.Z),
                own ?? placement, scaled));
        }

        // Reference points are in the label's placement frame, mapped into the item's world.
        Vector3 ToVector(CadVector3 p)
        {
            // Points are first taken through the placement and then into the item's world by the
            // mapping.
            var q = Vector3.Transform(new Vector3((float)p.X, (float)p.Y, (float)p.Z), placement);
            return map.Point(q.X, q.Y, q.Z);
        }
    }

    /// <summary>
    /// Yields six segments for a box: the top rectangle at Z1 marked leading and carrying the
    /// label, the bottom rectangle at Z0 marked leading with no label, then four unmarked vertical
    /// edges joining matching corners.
    /// </summary>
    private static IEnumerable<(CadVector3[] Segment, bool Leading, string? Label, string Tone)>
        PlantLabelBoxEdges(PlantLabelBox box, string tone, string label)
    {
        CadVector3[] Corner(double z) =>
            [new(box.X0, box.Y0, z), new(box.X1, box.Y0, z), new(box.X1, box.Y1, z), new(box.X0, box.Y1, z)];
        CadVector3[] low = Corner(box.Z0), high = Corner(box.Z1);
        yield return (high, true, label, tone);
        yield return (low, true, null, tone);
        for (int i = 0; i < 4; i++)
        {
            yield return ([low[i], high[i]], false, null, tone);
        }
    }

    /// <summary>
    /// Cache key: the required text slots as key=line joined by unit separators, then the font
    /// parameter and the face automation id, split by record separators; a null face adds nothing
    /// after the last separator.
    /// </summary>
    private string PlantLabelTextKey(IReadOnlyDictionary<string, TemplateParameterValue> values, DesktopTemplateFontFace? face) =>
        string.Join("\u001F", PlantLabelParameterResolver.RequiredTextSlots(values).Select(s => s.Key + '=' + s.Line))
        + '\u001E' + PlantLabelParameterResolver.T(values, "tx.f") + '\u001E' + face?.AutomationId;

    private PlantLabelTextInput? PlantLabelTextCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // With no required text slots the empty input is returned directly, carrying the current
        // font name, without touching the cache.
        if (PlantLabelParameterResolver.RequiredTextSlots(values).Count == 0)
        {
            return PlantLabelTextInput.None with { FontName = PlantLabelFontName(_pltFace) };
        }
        lock (_pltTextGate)
        {
            // Looks up under the gate and returns null on a miss rather than building the text;
            // the asynchronous path builds it.
            return _pltTextCache.TryGetValue(PlantLabelTextKey(values, _pltFace), out var hit) ? hit.Input : null;
        }
    }

    /// <summary>
    /// Awaits the full text result and keeps only its input, dropping the outlines.
    /// </summary>
    private async Task<PlantLabelTextInput?> PlantLabelTextInputAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token) =>
        (await PlantLabelTextAsync(values, token)).Input;

    /// <summary>
    /// Passes the current font face, read at the moment of the call, to the core builder.
    /// </summary>
    private Task<(PlantLabelTextInput? Input, IReadOnlyDictionary<string, TemplateTextOutline>? Outlines)>
        PlantLabelTextAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token) =>
        PlantLabelTextCoreAsync(values, _pltFace, token);
}
