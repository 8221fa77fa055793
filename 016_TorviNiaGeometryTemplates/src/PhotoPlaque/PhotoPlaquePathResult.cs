using System.Globalization;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>путь резца по готовой детали: высота подъёма <see cref="Lift"/>, строки
/// пробега и зазор на старте</summary>
public sealed class PhotoPlaquePathResult
{
    /// <summary>
    /// These are kept only so GapAt can compute clearances after construction.
    /// </summary>
    private readonly PhotoPlaquePanelPieces _pc;
    private readonly double _seat;

    // один и тот же зазор запрашивают много раз; кэш на результат, под замком
    private readonly Dictionary<string, double?> _gap = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    internal PhotoPlaquePathResult(
        PhotoPlaquePanelPieces pc,
        double seat,
        double lift,
        IReadOnlyList<PhotoPlaquePathRow> rows,
        IReadOnlyList<string> unknown,
        double? startGap,
        double? startNeed,
        bool startHit,
        string st)
    {
        _pc = pc;
        _seat = seat;
        Lift = lift;
        Rows = rows;
        Unknown = unknown;
        StartGap = startGap;
        StartNeed = startNeed;
        StartHit = startHit;
        St = st;
    }

    /// <summary>высота подъёма</summary>
    public double Lift { get; }

    /// <summary>все строки пробега</summary>
    public IReadOnlyList<PhotoPlaquePathRow> Rows { get; }

    /// <summary>коды без известного пути</summary>
    public IReadOnlyList<string> Unknown { get; }

    /// <summary>зазор на старте</summary>
    public double? StartGap { get; }

    /// <summary>нужный зазор на старте</summary>
    public double? StartNeed { get; }

    /// <summary>старт уже задевает деталь</summary>
    public bool StartHit { get; }

    public string St { get; }

    /// <summary>зазор в коробке <paramref name="b"/> на отступе <paramref name="d"/>, мм</summary>
    public double? GapAt(PhotoPlaqueBox b, double d)
    {
        // The key uses round-trip "R" formatting with invariant culture, so boxes differing in any
        // bit get separate entries regardless of the thread culture.
        var key = string.Join(",", new[] { b.X0, b.X1, b.Y0, b.Y1, b.Z0, b.Z1 }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))
            + "@" + d.ToString("R", CultureInfo.InvariantCulture);
        lock (_lock)
        {
            if (_gap.TryGetValue(key, out var g))
                return g;
        }
        // The cache lock is released while computing, so two callers may compute the same key at
        // once; both store the same value, which is harmless. The gap is the negated S from
        // DepthBox, measured at the seat plus offset d.
        double? fresh = -PhotoPlaqueFit.DepthBox(_pc, PhotoPlaqueFit.ToLocal(b, _seat + d)).S;
        lock (_lock)
        {
            // кэш сбрасывается целиком, если раздуется
            if (_gap.Count > 200)
                _gap.Clear();
            _gap[key] = fresh;
        }
        return fresh;
    }
}
