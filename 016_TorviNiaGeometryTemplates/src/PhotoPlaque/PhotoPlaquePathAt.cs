namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>пробег на отступе <c>D</c> справочно: строки пробега, разбивка <c>By</c> по кодам</summary>
public sealed record PhotoPlaquePathAt(
    double D,
    string St,
    string Kst,
    IReadOnlyDictionary<string, IReadOnlyList<PhotoPlaquePathAtRow>> By,
    string Who,
    string Land,
    IReadOnlyList<string> Unknown,
    IReadOnlyList<PhotoPlaquePathAtRow> Rows,
    IReadOnlyList<PhotoPlaqueAway> Away);
