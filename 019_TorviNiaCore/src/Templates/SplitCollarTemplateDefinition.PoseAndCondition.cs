using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// One catalogued install pose of the split-collar add-on.
/// </summary>
/// <param name="Id">stable machine id.</param>
/// <param name="Name">the display name.</param>
/// <param name="Matrix">the 3×3 matrix numbers row by row.</param>
/// <param name="Recommended">whether the pose is recommended.</param>
/// <param name="S02Only">whether the pose is dedicated to S02.</param>
public sealed record SplitCollarPose(
    string Id,
    string Name,
    IReadOnlyList<double> Matrix,
    bool Recommended,
    bool S02Only)
{
    /// <summary>Row-major matrix element (0-based row/column).</summary>
    public double At(int row, int col) => Matrix[(row * 3) + col];

    /// <summary>The pose's direction.</summary>
    public string Direction => SplitCollarTemplateDefinition.DirectionOf(Matrix);
}

/// <summary>
/// One Record-page condition of the split-collar catalog — which line kinds it prints.
/// </summary>
public sealed record SplitCollarRecordCondition(
    string Key,
    string Name,
    string Group,
    bool Ck,
    bool Pr,
    bool As,
    bool Us,
    string AppliesWhen = "")
{
    /// <summary>Whether the condition prints the given line kind (<c>ck</c>, <c>pr</c>, <c>as</c>, <c>us</c>).</summary>
    public bool In(string kind)
        => kind switch
        {
            "ck" => Ck,
            "pr" => Pr,
            "as" => As,
            "us" => Us,
            _ => false,
        };
}
