namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>Test-injectable parameters for the plant-clip builder. Delivered by overriding <see cref="Current"/>;
/// production resolves to null.</summary>
public sealed record PlantClipTestFixture(double NoStop)
{
    // AsyncLocal so the override flows with the caller's execution context.
    static readonly System.Threading.AsyncLocal<PlantClipTestFixture?> Override = new();
    /// <summary>The active fixture, or null in production.</summary>
    public static PlantClipTestFixture? Current           => Override.Value;
    /// <summary>Installs a fixture until disposed (restores the previous one). Purely for tests.</summary>
    public static System.IDisposable  UseForTests(PlantClipTestFixture fixture) { var before = Override.Value; Override.Value = fixture; return new Restore(() => Override.Value = before); }
    /// <summary>
    /// Dispose runs the captured action each time it is called, so a second Dispose writes back the
    /// fixture that was active at install time again. Scopes should be disposed in reverse order of
    /// installation; disposing an outer one first restores its earlier value while the inner
    /// fixture is still expected, and the inner Dispose then reinstates the outer fixture.
    /// </summary>
    sealed class Restore(System.Action action) : System.IDisposable { public void Dispose() => action(); }
}

/// <summary>One Slot. <c>Loop</c> links it to its StopPair; <c>X</c> is the
/// tube-slot axis X.</summary>
public sealed record PlantClipSlot(string Id, string Loop, double X);

/// <summary>A StopPair of a loop. <c>Y</c> is its line position;
/// <c>X0</c>/<c>X1</c> bound the horizontal edge it covers.</summary>
public sealed record PlantClipStop(string Id, double Y, double X0, double X1);

/// <summary>One web bracket with its value. <c>Kind</c> distinguishes the kind of web.</summary>
public sealed record PlantClipWeb(string Id, double Value, string Kind);

/// <summary>One plant layer, bounded by <c>Z0</c>/<c>Z1</c>, in its zone.</summary>
public sealed record PlantClipLayer(double Z0, double Z1, string Zone);
