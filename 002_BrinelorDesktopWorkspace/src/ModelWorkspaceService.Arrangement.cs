namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// The grid layout ArrangeAll would pick for these units with 5 mm spacing, or null when no
    /// column count fits the plate.
    /// </summary>
    private ArrangementCandidate? TryArrangeUnitsInsidePlatform(IReadOnlyList<ArrangementUnit> units)
    {
        return Enumerable.Range(1, units.Count)
            .Select(columns => CreateArrangementCandidate(units, columns, 5d))
            .Where(candidate => candidate.Width <= _buildVolume.Width + 0.0001
                && candidate.Depth <= _buildVolume.Depth + 0.0001)
            .OrderBy(candidate => Math.Max(candidate.Width / _buildVolume.Width, candidate.Depth / _buildVolume.Depth))
            .ThenBy(candidate => Math.Abs(candidate.Width / _buildVolume.Width - candidate.Depth / _buildVolume.Depth))
            .ThenBy(candidate => candidate.Width * candidate.Depth)
            .ThenBy(candidate => Math.Abs(candidate.Columns - candidate.Rows))
            .FirstOrDefault();
    }
}
