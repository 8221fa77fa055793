namespace TorviNia.Core.Templates;

/// <summary>A blocking radius failure: the field, its value over the limit, the fields that cap it, and the message.</summary>
public sealed record BookmarkRadiusError(
    string Field,
    double Value,
    double Limit,
    IReadOnlyList<string> Related,
    string Message);
