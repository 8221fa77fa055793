using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record BearingHousingBearing(bool Ok, bool Unresolved, double D, double InnerD, double B, BearingHousingFaceData Rear, BearingHousingFaceData Front, double? ErrorD, double? ErrorB, string Label, string Id, string Kind, string SourceName, string Why);

public sealed record BearingHousingFaceData(string Source, double Ri, double Ro, BearingHousingOutsideBand Outside)
{
    /// <summary>
    /// True only when Source is exactly "demo" or "meas"; any other string, including null, gives
    /// false.
    /// </summary>
    public bool SourceKnown => Source is "demo" or "meas";
}

public sealed record BearingHousingJ03Result(BearingHousingJ03State State, string Reference, BearingHousingFitProfile Profile, BearingHousingFitCondition Current, IReadOnlyList<string> Diffs, IReadOnlyList<string> ProcessDiffs, IReadOnlyList<string> Missing, IReadOnlyList<string> Unchecked, IReadOnlyList<string> Checked, bool FormatUnknown, bool DeviceUnknown, bool ServiceUnconnected, string ServiceWhy, string Why)
{
    public string Key => BearingHousingParameterResolver.J03StateKey(State);
    public string StateName => BearingHousingParameterResolver.J03StateName(State);
    /// <summary>
    /// A null Profile makes the comparison null == true, so Fixture is false rather than throwing.
    /// </summary>
    public bool Fixture => Profile?.Fixture == true;
    /// <summary>
    /// Null when Profile is null, so callers must handle a missing total.
    /// </summary>
    public double? Total => Profile?.Total;
    /// <summary>
    /// Fixture results pass StateName through the "j03.label.fixture" phrase; all others show
    /// StateName unchanged.
    /// </summary>
    public string Label => Fixture ? BearingHousingParameterResolver.Phrase("j03.label.fixture", StateName) : StateName;
    /// <summary>
    /// Requires the Match state and a non-fixture profile; a null Profile counts as non-fixture.
    /// </summary>
    public bool VerifiedMatch => State == BearingHousingJ03State.Match && !Fixture;
}
