namespace Brinelor.Desktop.Cad;

/// <summary>The state of the recent design list.</summary>
public enum RecentCadDesignStatusCode
{
    NotLoaded,
    Empty,
    Loaded,
    ReadFailed,
}
