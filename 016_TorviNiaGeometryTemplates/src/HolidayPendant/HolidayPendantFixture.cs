using System.Threading;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// A mould fixture: whether the body is left out and the list of rectangle primitives
/// (center, size, angle in degrees). A fixture can be set for the current async flow with
/// <see cref="UseForTests"/> and is read back through <see cref="Current"/>.
/// </summary>
public sealed record HolidayPendantFixture(
    bool NoBody,
    IReadOnlyList<((double, double) Center, (double, double) Size, double AngleDeg)> Prims)
{
    /// <summary>Fixture set for the current async flow, or <c>null</c>.</summary>
    private static readonly AsyncLocal<HolidayPendantFixture?> Override = new();

    /// <summary>The fixture set through <see cref="UseForTests"/>, or <c>null</c>.</summary>
    public static HolidayPendantFixture? Current => Override.Value;

    /// <summary>
    /// Sets the fixture for the current async flow; disposing the result restores the previous one.
    /// </summary>
    public static IDisposable UseForTests(HolidayPendantFixture fixture)
    {
        var before = Override.Value;
        // AsyncLocal keeps the fixture per async flow, so parallel tests do not see each other's
        // fixture, while awaited continuations still do.
        Override.Value = fixture;
        // The value is captured before the swap so nested scopes unwind in order; disposing out of
        // order restores whatever that scope saw, not the outermost value.
        return new Restore(() => Override.Value = before);
    }

    /// <summary>A string that identifies the fixture by its flag and primitives.</summary>
    public string Key =>
        (NoBody ? "nb" : "") + "|" + string.Join(";", Prims.Select(p =>
            $"{p.Center.Item1:R},{p.Center.Item2:R},{p.Size.Item1:R},{p.Size.Item2:R},{p.AngleDeg:R}"));

    /// <summary>
    /// Disposing twice runs the restore again and re-applies the captured value.
    /// </summary>
    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
