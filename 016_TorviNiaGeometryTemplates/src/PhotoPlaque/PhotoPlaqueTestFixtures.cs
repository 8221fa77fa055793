/*
 * Holds an optional test fixture per async flow. Use sets it and returns a scope whose Dispose
 * restores the fixture that was current before, so nested Use calls unwind in reverse order.
 * AsyncLocal keeps parallel tests from seeing each other's fixture.
 */
using System;
using System.Threading;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Детерминированные фикстуры только для тестов.
/// Устойчиво к параллельным тестам благодаря распространению Async-контекста.
/// </summary>
public sealed record PhotoPlaqueFixture(double Cut = 0, bool Obstacle21 = false);

public static class PhotoPlaqueTestFixtures
{
    private static readonly AsyncLocal<PhotoPlaqueFixture?> CurrentFixture = new();
    public static PhotoPlaqueFixture? Current => CurrentFixture.Value;

    public static IDisposable Use(PhotoPlaqueFixture fixture)
    {
        ArgumentNullException.ThrowIfNull(fixture);
        var previous = CurrentFixture.Value;
        CurrentFixture.Value = fixture;
        return new Scope(previous);
    }

    private sealed class Scope(PhotoPlaqueFixture? previous) : IDisposable
    {
        private PhotoPlaqueFixture? _previous = previous;
        /// <summary>
        /// A second Dispose does nothing, so it cannot undo a later Use.
        /// </summary>
        private bool _done;
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            CurrentFixture.Value = _previous;
        }
    }
}
