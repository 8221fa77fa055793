namespace TorviNia.Core.Templates;

/// <summary>Distances used when matching template layout lines (dividers) to the cells they bound.</summary>
public static class TemplateLayoutTolerance
{
    /// <summary>
    /// The smallest step between neighbouring layout lines: one minimum cell span. A divider that
    /// bounds a cell has its centre half a divider thickness (at most 3 mm) outside the cell, the
    /// next divider at least a whole cell further, so widening a cell by this on each side takes in
    /// exactly the dividers that bound it.
    /// </summary>
    public const double MinimumStepMm = StorageBoxTemplateDefinition.MinimumCell;
}
