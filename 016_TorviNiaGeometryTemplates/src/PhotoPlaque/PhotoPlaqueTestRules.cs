/*
 * Lets tests swap in mesh processing per async flow. UseForTests installs a function of rule
 * number and mesh, and its returned disposable puts back whatever was set before. Apply runs the
 * installed function or returns the mesh unchanged, and Has reports whether one is set.
 */
using System;
using System.Threading;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Подменяемый вариант правил — только для тестов. Без установленного
/// варианта Apply возвращает сетку без изменений.
/// </summary>
public static class PhotoPlaqueTestRules
{
    private static readonly AsyncLocal<Func<int, PhotoPlaqueMesh, PhotoPlaqueMesh>?> Variant = new();

    public static IDisposable UseForTests(Func<int, PhotoPlaqueMesh, PhotoPlaqueMesh> variant)
    {
        var before = Variant.Value;
        Variant.Value = variant;
        return new Restore(() => Variant.Value = before);
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    public static bool Has => Variant.Value != null;
    public static PhotoPlaqueMesh Apply(int rule, PhotoPlaqueMesh mesh) =>
        Variant.Value is { } f ? f(rule, mesh) : mesh;
}
