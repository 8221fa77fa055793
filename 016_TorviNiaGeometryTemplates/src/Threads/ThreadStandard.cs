namespace TorviNia.Geometry.Templates.Threads;

/// <summary>螺纹公称直径与螺距记录，附系列、标准引用与来源地址。 / Thread nominal diameter and pitch record with its series, standard references, and source URLs.</summary>
public sealed record ThreadStandard(string Id, string Series, double NominalDiameterMm, double PitchMm, double? ThreadsPerInch, string Standard, System.Collections.Generic.IReadOnlyList<string> StandardReferences, System.Collections.Generic.IReadOnlyList<string> SourceUrls);
