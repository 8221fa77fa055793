using System;

namespace Brinelor.Desktop.Cad;

public sealed partial class DesktopCadBrepToolWorkspace
{
    private sealed partial record LoftSections
    {
        /// <summary>
        /// Starts from the positional Sections; init assigns the array reference as given, so
        /// later changes to the caller's array show through.
        /// </summary>
        public string[] Sections { get; init; } = Sections!;
    }

    private sealed record LoftCopy(string Node, string Section, int Position, double[] Origin);

    /// <summary>
    /// Constraint refers to an existing sketch constraint by its Guid.
    /// </summary>
    private sealed record SketchConstraint(string Node, Guid Constraint, double Value);

    private sealed record NewSketchConstraint(
        string Node,
        string Kind,
        int? First,
        int? Second,
        int? Axis,
        double? Value,
        Guid? Segment,
        bool? AtEnd);

    private sealed record RemoveSketchConstraint(string Node, Guid Constraint);

    private sealed record Face(string Node, string Role);

    /// <summary>
    /// Each inner array holds the faces grouped as one pair.
    /// </summary>
    private sealed record Select(Face[][] Pairs);

    private sealed record SelectionInput(string Selection);

    private sealed partial record Edge(string Selection, double First, double? Second, bool Flip);
}
