using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record BearingHousingSpecFace(double Ri, double Ro, BearingHousingOutsideBand Outside);

/// <summary>
/// At(row, col) reads Matrix[row * 3 + col], so Matrix must hold at least nine values in row-major
/// order; for example, row 1, col 2 reads index 5.
/// </summary>
public sealed record BearingHousingPose(string Id, string Name, IReadOnlyList<double> Matrix, string Direction)
{
    /// Matrix entry by 0-based row/col of the row-major 3x3 matrix.
    public double At(int row, int col) => Matrix[row * 3 + col];
}

/// <summary>
/// In() matches kind case-sensitively, so "CK" or any unknown kind returns false.
/// </summary>
public sealed record BearingHousingRecordCondition(
    string Key, string Name, string Group, bool Ck, bool Pr, bool As, bool Us, string AppliesWhen = "")
{
    /// Whether this record is expected in the named native check list: ck | pr | as | us.
    public bool In(string kind) => kind switch
    {
        "ck" => Ck,
        "pr" => Pr,
        "as" => As,
        "us" => Us,
        _ => false,
    };
}

public sealed record BearingHousingIssueSpec(
    string Code, string NativeCode, string Tag, string Level,
    IReadOnlyList<string> Levels, IReadOnlyList<string> Layers, IReadOnlyList<string> Checks,
    string Tab, string Group, IReadOnlyList<string>? ObservedLocations = null, bool Triggered = true)
{
    /// <summary>
    /// Level is compared exactly, so "Error" sets neither IsError nor IsCheckResult.
    /// </summary>
    public bool IsError => Level == "error";
    public bool IsCheckResult => Level == "check";
}
