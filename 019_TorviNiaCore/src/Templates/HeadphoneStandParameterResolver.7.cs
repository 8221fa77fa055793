using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class HeadphoneStandParameterResolver
{
    /// <summary>
    /// Holds the resolved values, model and collector together so one rebuild pass shares a single
    /// input set.
    /// </summary>
    private sealed record Build(IReadOnlyDictionary<string, TemplateParameterValue> Values,
        HeadphoneStandModel Model, Collector W, string Form, double Sc, double SR, double St,
        double Sre, double Sw, double Sh, double Slt);
}
