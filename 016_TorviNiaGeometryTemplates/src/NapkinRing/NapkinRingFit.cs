/*
 * Fits the napkin ring's art into its art zone by searching for a scale percentage. It resolves
 * the parameters and builds the model once to measure the art, then compares that size with the
 * zone bounds. Next it rebuilds trial models with an overridden scale and zeroed offsets until
 * none reports a containment issue. The result carries the starting scale, the chosen scale and
 * whether a trial passed.
 */
using System.Threading;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.NapkinRing;

public static class NapkinRingFit
{
    private const double Shrink = 0.94;
    private const double MinimumPercent = 5;
    private const double MaximumPercent = 400;
    private const int Tries = 24;

    public static NapkinRingFitResult ToZone(NapkinRingInputs inputs, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var values = inputs.Values;
        var spec = NapkinRingParameterResolver.Resolve(values);
        var art = spec.Art;
        // A missing, non-finite or non-positive scale falls back to 100 percent.
        var baseScale = art.Scale is { } scale && double.IsFinite(scale) && scale > 0 ? scale : 100;

        var (ready, _, domains, _) = NapkinRingContent.FaceDomains(spec);
        if (!art.On || art.Items.Count == 0 || !ready || domains.Count == 0)
            return new(false, "noArt", baseScale, baseScale, false);

        var artWorld = NapkinRingModel.Build(inputs, false, token).Content.Art;
        if (artWorld.Count == 0 || CookieCutterPlanar.Bounds(artWorld) is not { } artBounds || artBounds.Width <= 0 || artBounds.Height <= 0)
            return new(false, "noRegion", baseScale, baseScale, false);

        var zones = NapkinRingContent.Zones(spec.Layout, domains);
        if (zones is null || CookieCutterPlanar.Bounds(zones.Art) is not { } zone)
            return new(false, "noArt", baseScale, baseScale, false);

        // The tighter axis sets the factor, padded by Shrink. For example, base 100 with width
        // ratio 0.8 and height ratio 1.0 gives 0.752, so the first trial uses 75.
        var factor = Math.Min(zone.Width / artBounds.Width, zone.Height / artBounds.Height) * Shrink;
        var scalePercent = baseScale;
        var ok = false;
        for (var index = 0; index < Tries && !ok; index++)
        {
            token.ThrowIfCancellationRequested();
            // Each failed try multiplies the factor by Shrink again. Flooring and clamping to the
            // range 5 to 400 can make later tries repeat a value.
            scalePercent = Math.Max(MinimumPercent, Math.Min(MaximumPercent, Math.Floor(baseScale * factor)));
            var next = NapkinRingParameterResolver.Apply(values, Set(scalePercent));
            var trial = NapkinRingModel.Build(inputs with { Values = next }, false, token);
            ok = !trial.Issues.Any(issue => issue.Code is "contentOut" or "contentRing" or "marginIn");
            if (!ok) factor *= Shrink;
        }

        // If all 24 tries fail, the last clamped scale is returned with the success flag false,
        // though the first flag is still true.
        return new(true, null, baseScale, scalePercent, ok);
    }

    /// <summary>
    /// Also sets both item offsets to zero, so each trial is judged at zero offset.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> Set(double scalePercent) => new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
    {
        ["i.sc"] = new TemplateNumberValue(scalePercent),
        ["i.dx"] = new TemplateNumberValue(0),
        ["i.dy"] = new TemplateNumberValue(0)
    };
}

public sealed record NapkinRingFixAsk(string ItemId, double From, double To, double? SourceWidth);
public sealed record NapkinRingBoreSuggestion(string Label, IReadOnlyDictionary<string, TemplateParameterValue> Set);
public sealed record NapkinRingFix(string Label, IReadOnlyDictionary<string, TemplateParameterValue> Set, string Verify, int Rest, NapkinRingFixAsk Ask, IReadOnlyList<double> EnvelopeBefore, IReadOnlyList<double> EnvelopeAfter);
