// Moved unchanged from CadEditorViewModel.NapkinRingShowObservation.cs: BuildInspectorOperationsAsync: unreached now; PreviewInspectorAsync calls CadEditorViewModel.ReferencePrimitiveOutlines.cs BuildInspectorEditOperationsAsync (the built form: SetTransform/Rename/SetRole/SetAppearance/SetPrimitiveParameters/SetText on 019 CadOperation). This form is written against CadDesignSession.Build{Character,LooseText,Object}EditOperationsAsync, TextMode/Text3DParameterItems/SplitFontPresetValue/ItemSlotKind/ParseHexColor/PrimitiveParameterInfo, which no part has.
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using PriraFen.Modeling;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Builds edit operations from the inspector's current field values and chooses the session
    /// builder by the source's ShapeKind. Characters and text have builders of their own, and every
    /// other shape goes through the generic object builder. The token is passed to whichever
    /// builder runs.
    /// </summary>
    private async Task<IReadOnlyList<CadOperation>> BuildInspectorOperationsAsync(
        CadObject source,
        CancellationToken token)
    {
        // The character path sends size, aspect lock and hole role but no color or opacity, unlike
        // the generic path.
        if (source.ShapeKind == CadShapeKind.Character)
        {
            return await _session.BuildCharacterEditOperationsAsync(
                source.Id, ObjectName, PositionX, PositionY, PositionZ,
                RotationX, RotationY, RotationZ, SizeX, SizeY, SizeZ,
                PrimitiveParameterItems.ToDictionary(item => item.Key, item => item.Value),
                token,
                IsSizeAspectLocked,
                IsHoleRole);
        }
        // The text path sends no size and no hole role. It takes color, opacity and a font split
        // from SelectedFont, and sends the slot kind as a flag that is true only for "crossing".
        if (source.ShapeKind == CadShapeKind.Text)
        {
            // In 3D text mode, the Content parameter takes over when it is not empty; otherwise
            // the plain text field is used.
            string text = TextMode == "3D" && Text3DParameterItems.FirstOrDefault(
                item => item.Key == nameof(CadText3DParameters.Content))?.Value is { Length: > 0 } edited
                ? edited : TextContent;
            (CadTextFontFamily font, CadTextFontWeight weight, CadTextFontStyle style)
                = SplitFontPresetValue(SelectedFont);
            // OpacityPercent is divided by 100 here and on the generic path, so 75 becomes 0.75.
            // ParseHexColor receives source.Color as its second argument.
            return await _session.BuildLooseTextEditOperationsAsync(
                source.Id, ObjectName, PositionX, PositionY, PositionZ,
                RotationX, RotationY, RotationZ,
                ItemSlotKind == "crossing",
                text,
                ParseHexColor(ColorHex, source.Color),
                OpacityPercent / 100d,
                Text3DParameterItems.ToDictionary(item => item.Key, item => item.Value),
                token,
                font,
                weight,
                style);
        }
        // TryGetKind yields null for shapes without primitive parameters. That null kind is still
        // passed to the builder, together with the empty dictionary.
        PrimitiveParameterKind? kind = PrimitiveParameterInfo.TryGetKind(source.ShapeKind);
        // Shapes without primitive parameters send an empty dictionary, so leftover rows from
        // another shape are not applied.
        Dictionary<string, double> parameters = kind is null
            ? []
            : PrimitiveParameterItems.ToDictionary(item => item.Key, item => item.Value);
        // Takes the same fields as the character path plus color, opacity and the primitive kind.
        return await _session.BuildObjectEditOperationsAsync(
            source.Id,
            ObjectName,
            PositionX,
            PositionY,
            PositionZ,
            RotationX,
            RotationY,
            RotationZ,
            SizeX,
            SizeY,
            SizeZ,
            ParseHexColor(ColorHex, source.Color),
            OpacityPercent / 100d,
            kind,
            parameters,
            token,
            IsSizeAspectLocked,
            IsHoleRole);
    }
}
