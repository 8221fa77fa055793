/*
 * Applies door sign rules when its settings change: it turns measured auto-mode heights into fixed
 * custom heights, keeps each shape's size in a JSON memory parameter, and swaps width and height.
 * The first two methods write only into the given updates dictionary and leave values untouched.
 * Each method sets _doorNote to a delegate, so the message is looked up in CadTexts only when it
 * is shown.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Layout;
using AvaloniaEdit;
using Clipper2Lib;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;
using Brinelor.Desktop.Workspace;

using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private void ConvertDoorSignSizeMode(Dictionary<string, TemplateParameterValue> values, Dictionary<string, TemplateParameterValue> updates)
    {
        // This only acts when the new values ask for "custom" size mode and a previous door result
        // is available.
        if (DoorSignParameterResolver.E(values, "sizeMode") != "custom" || _doorResult is not { } result)
            return;
        // The key hashes every parameter except the size mode, the fonts and the per-face heights,
        // sorted ordinally so the order of entries does not matter. Two parameter sets then
        // compare equal when they differ only in the fields this conversion rewrites.
        string Key(IReadOnlyDictionary<string, TemplateParameterValue> v) =>
            CadTemplateInstance.Hash(v.Where(p => p.Key is not "sizeMode" and not "fontMain" and not "fontSub"
                && !p.Key.EndsWith("TitleHeight", StringComparison.Ordinal) && !p.Key.EndsWith("SubHeight", StringComparison.Ordinal))
                .OrderBy(p => p.Key, StringComparer.Ordinal).ToArray());
        // Measured heights only carry over from an auto-mode result whose other parameters match
        // the current ones. Otherwise a note is set and nothing is converted.
        if (Key(values) != Key(result.Parameters) || DoorSignParameterResolver.E(result.Parameters, "sizeMode") != "auto")
        {
            _doorNote = () => CadTexts["DoorSign.Rules.NoAutoResult"];
            return;
        }
        foreach (var faceId in DoorSignParameterResolver.ContentFaces(result.Parameters))
        {
            var face = DoorSignParameterResolver.Face(result.Parameters, faceId);
            // Faces are skipped when their prefix does not match the one expected for their id:
            // "back" for the back face and "front" for any other face.
            if (face.Prefix != (faceId == "back" ? "back" : "front")) continue;
            // For example, face "back" reads the measurement "back.titleHeight" and writes it to
            // "backTitleHeight".
            if (result.Measurements.TryGetValue($"{faceId}.titleHeight", out var title))
                updates[$"{face.Prefix}TitleHeight"] = new TemplateNumberValue(title);
            if (result.Measurements.TryGetValue($"{faceId}.subtitleHeight", out var sub))
                updates[$"{face.Prefix}SubHeight"] = new TemplateNumberValue(sub);
        }
        _doorNote = () => CadTexts["DoorSign.Rules.ConvertedHeights"];
    }

    private void RememberDoorSignShape(Dictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue>? committed, Dictionary<string, TemplateParameterValue> updates)
    {
        var newShape = DoorSignParameterResolver.E(values, "shape");
        // The old shape comes from the last result if there is one, then from the committed
        // values. With neither, it equals the new shape, so nothing happens.
        var oldShape = _doorResult is { } result ? DoorSignParameterResolver.E(result.Parameters, "shape") : committed is null ? newShape : DoorSignParameterResolver.E(committed, "shape");
        if (oldShape == newShape)
            return;
        Dictionary<string, double[]> memory;
        // Empty text or malformed JSON both give an empty memory.
        try { memory = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double[]>>(DoorSignParameterResolver.T(values, "shapeMemory") is { Length: > 0 } json ? json : "{}") ?? []; }
        catch (JsonException) { memory = []; }
        // Circle sizes are never stored. For any other old shape, the width, height and corner now
        // in values are saved under that shape's name.
        if (oldShape != "circle")
            memory[oldShape] = [DoorSignParameterResolver.N(values, "width"), DoorSignParameterResolver.N(values, "height"), DoorSignParameterResolver.N(values, "corner")];
        // A saved entry is restored only when it holds exactly three numbers in the order width,
        // height, corner.
        if (newShape != "circle" && memory.TryGetValue(newShape, out var saved) && saved.Length == 3)
        {
            updates["width"] = new TemplateNumberValue(saved[0]);
            updates["height"] = new TemplateNumberValue(saved[1]);
            updates["corner"] = new TemplateNumberValue(saved[2]);
            _doorNote = () => CadTexts.Format("DoorSign.Rules.ShapeRestored", DoorShapeName(newShape), DoorSignParameterResolver.F(saved[0]), DoorSignParameterResolver.F(saved[1]));
        }
        // The memory is written back on every shape change, sorted by key, so the same memory
        // always gives the same text.
        updates["shapeMemory"] = new TemplateTextValue(System.Text.Json.JsonSerializer.Serialize(memory.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value)));
    }

    private void SwapDoorSignOrientation()
    {
        if (_doorPanel is null || _doorEdit is null)
            return;
        var values = DoorSignValues();
        // Knob-mounted signs swap their own knobWidth and knobHeight parameters instead of width
        // and height.
        var knob = DoorSignParameterResolver.E(values, "mount") == "knob";
        var widthName = knob ? "knobWidth" : "width";
        var heightName = knob ? "knobHeight" : "height";
        if (!knob && DoorSignParameterResolver.E(values, "shape") == "circle")
            return;
        var widthDefinition = DoorSignTemplateDefinition.Definition.Parameters.Single(p => p.Id == widthName);
        var heightDefinition = DoorSignTemplateDefinition.Definition.Parameters.Single(p => p.Id == heightName);
        var newW = DoorSignParameterResolver.N(values, heightName);
        var newH = DoorSignParameterResolver.N(values, widthName);
        // For example, a width of 120 and height of 40 become a width of 40 and height of 120. If
        // 40 is below the width minimum, the swap is refused and the note shows both allowed
        // ranges.
        if (newW < widthDefinition.Minimum || newW > widthDefinition.Maximum
            || newH < heightDefinition.Minimum || newH > heightDefinition.Maximum)
        {
            _doorNote = () => CadTexts.Format("DoorSign.Rules.SwapOutOfRange", DoorSignParameterResolver.F(newW), DoorSignParameterResolver.F(newH), DoorSignParameterResolver.F(widthDefinition.Minimum.GetValueOrDefault()), DoorSignParameterResolver.F(widthDefinition.Maximum.GetValueOrDefault()), DoorSignParameterResolver.F(heightDefinition.Minimum.GetValueOrDefault()), DoorSignParameterResolver.F(heightDefinition.Maximum.GetValueOrDefault()));
            RefreshDoorSignPanel();
            return;
        }
        // The stored parameter values are swapped as they are, not rebuilt from numbers.
        SetDoorSignValues(new Dictionary<string, TemplateParameterValue> { [widthName] = values[heightName], [heightName] = values[widthName] });
        _doorNote = () => CadTexts["DoorSign.Rules.Swapped"];
        // Reporting a change to the width field runs the usual field-change handling after the
        // swap.
        DoorSignFieldChanged(this, widthName);
    }
}
