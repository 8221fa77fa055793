namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>One <c>handRelations.items</c> row: a portable rule text
/// bound to a machine-readable target.</summary>
/// <param name="Code">Stable relation code.</param>
/// <param name="Field">Consumer-visible field id (the process-list input).</param>
/// <param name="Target">Object the text speaks about; null when it names
/// neither paper nor obstacle.</param>
/// <param name="Parts">Process text as label/value segments.</param>
public sealed record HandStampRelationIssue(
    string Code,
    string Field,
    HandStampRelationObject? Target,
    IReadOnlyList<HandStampPart> Parts);

/// <summary>The single arithmetic answer behind the Part Structure Relations
/// table.</summary>
public sealed class HandStampRelationResult
{
    /// <summary>
    /// The constructor is internal, so only this assembly builds a result; lists are stored as
    /// given and not copied.
    /// </summary>
    internal HandStampRelationResult(
        HandStampRelationPosition position, HandStampPaperRelation paper,
        IReadOnlyList<HandStampProcessRow> rows,
        HandStampReferenceScope paperScope, HandStampReferenceScope obstacleScope,
        IReadOnlyList<string> invalidKeys,
        HandStampPathConclusion conclusion,
        IReadOnlyList<HandStampUseLayer> useLayers)
    {
        Position = position;
        Paper = paper;
        Rows = rows;
        PaperScope = paperScope;
        ObstacleScope = obstacleScope;
        InvalidKeys = invalidKeys;
        Conclusion = conclusion;
        UseLayers = useLayers;
    }

    public HandStampRelationPosition Position { get; }
    public HandStampPaperRelation Paper { get; }
    public IReadOnlyList<HandStampProcessRow> Rows { get; }
    public HandStampReferenceScope PaperScope { get; }
    public HandStampReferenceScope ObstacleScope { get; }
    /// <summary>
    /// An empty list means every process-list key was accepted, which is what InputInvalid reads.
    /// </summary>
    public IReadOnlyList<string> InvalidKeys { get; }

    /// <summary>True when any process-list key is invalid.</summary>
    public bool InputInvalid => InvalidKeys.Count > 0;

    /// <summary>The preventative-path conclusion (HandStamp_Contract §5).</summary>
    public HandStampPathConclusion Conclusion { get; }

    /// <summary>The use-layers of the result.</summary>
    public IReadOnlyList<HandStampUseLayer> UseLayers { get; }

    /// <summary>Unknown-target rows, in list order. Empty is a real answer.</summary>
    public IReadOnlyList<HandStampRelationObject> UnknownObjects =>
        Rows.Where(r => r.IsUnknown).Select(r => r.Target).ToArray();

    /// <summary>
    /// Takes the first row aimed at the obstacle; null when no row targets it, and any later
    /// obstacle rows are not reached here.
    /// </summary>
    public HandStampProcessRow? ObstacleRow =>
        Rows.FirstOrDefault(r => r.Target == HandStampRelationObject.Obstacle);

    public HandStampProcessRow? PaperRow =>
        Rows.FirstOrDefault(r => r.Target == HandStampRelationObject.Paper);
}
