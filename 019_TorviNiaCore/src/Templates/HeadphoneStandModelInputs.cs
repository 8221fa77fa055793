/*
 * Bundles nineteen positional values (numbers, flags and two strings) into one immutable record
 * that compares by value.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// Constructor and deconstruction order follow this parameter list, so reordering it breaks
/// positional callers.
/// </summary>
internal sealed record HeadphoneStandModelInputs(
    double B,
    double Tb,
    double Rb,
    bool BK,
    bool TK,
    bool RbK,
    bool CupsK,
    double L,
    double Sx,
    double Cx,
    double Cy,
    double Cz,
    bool AccOn,
    string AccSide,
    string AccDir,
    double AccL,
    double AccD,
    double Sw,
    double Slt);
