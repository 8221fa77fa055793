using System.Globalization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// On switching to the QR stand: when the current QR size and layout conflict with the face
    /// content (DeskPlateQrLayoutConflict), the largest QR edge from the current one down to the
    /// descriptor minimum, in 1 mm steps, that fits in the current layout or another one (top, left,
    /// right) is written, with the "shrunk" note. The search is the left-out CadEditorViewModel.DeskSuiteScopes.cs DeskQrFit form
    /// (Candidate / Fits / CurrentTotal). When nothing fits the values stay, and the build reports
    /// the conflict.
    /// </summary>
    private async Task OfferDeskPlateQrFitAsync(CancellationToken token)
    {
        if (_deskEdit is not { } edit || _deskPanel is not { } vm)
            return;
        var values = DeskPlateValues();
        var (texts, patterns) = await LoadDeskPlateArtAsync(values, token);
        if (edit != _deskEdit || vm != _deskPanel || DeskPlateQrLayoutConflict(values, texts, patterns) is null)
            return;

        var codes = DeskPlateGenerator.EncodeFaces(values, null, token);
        var totalMode = DeskPlateParameterResolver.E(values, "qrSizeMode") != "module";
        var quiet = (int)DeskPlateParameterResolver.N(values, "qrQuietZone");
        var prefixes = DeskPlateParameterResolver.ContentFaces(values)
            .Select(face => (Face: face, Prefix: DeskPlateParameterResolver.QrFace(values, face).SizePrefix))
            .Distinct().ToArray();
        if (prefixes.Length == 0)
            return;

        Dictionary<string, TemplateParameterValue> Candidate(double total, string layout)
        {
            var candidate = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            candidate["qrLayout"] = new TemplateEnumValue(layout);
            foreach (var (face, prefix) in prefixes)
            {
                if (totalMode)
                    candidate[prefix + "Total"] = new TemplateNumberValue(total);
                else if (codes.TryGetValue(face, out var code))
                    candidate[prefix + "Module"] = new TemplateNumberValue(total / (code.Size + 2 * quiet));
            }
            return candidate;
        }

        double CurrentTotal((string Face, string Prefix) p) => totalMode
            ? DeskPlateParameterResolver.N(values, p.Prefix + "Total")
            : DeskPlateParameterResolver.N(values, p.Prefix + "Module")
              * ((codes.TryGetValue(p.Face, out var code) ? code.Size : 21) + 2 * quiet);

        var minimum = DeskPlateTemplateDefinition.Definition.Parameters
            .First(p => p.Id == prefixes[0].Prefix + "Total").Minimum ?? 0;
        var current = DeskPlateParameterResolver.E(values, "qrLayout");
        string[] layouts = [current, .. new[] { "top", "left", "right" }.Where(l => l != current)];
        for (var total = Math.Floor(prefixes.Max(CurrentTotal)); total >= minimum; total--)
        {
            foreach (var layout in layouts)
            {
                var candidate = Candidate(total, layout);
                if (DeskPlateQrLayoutConflict(candidate, texts, patterns) is not null)
                    continue;
                SetDeskPlateValues(candidate.Where(p => !Equals(p.Value, values[p.Key]))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
                var (size, layoutKey) = (total, layout switch
                {
                    "left" => "DeskPlate.QrFit.Left",
                    "right" => "DeskPlate.QrFit.Right",
                    _ => "DeskPlate.QrFit.Top"
                });
                _deskAdaptNote = () => CadTexts.Format("DeskPlate.QrFit.Shrunk",
                    size.ToString("0.#", CultureInfo.CurrentCulture), CadTexts[layoutKey]);
                return;
            }
        }
    }
}
