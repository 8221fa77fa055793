/*
 * Holds the data records for a pattern coaster template: validation issues with an optional
 * location, a build device that can check whether a size fits, a set of fixture primitives, the
 * input bundle, the resolved body dimensions and placed items. Issue heads and the default device
 * name come from PatternCoasterParameterResolver. Tests can swap the current fixture through an
 * ambient override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PatternCoaster
{
    public sealed record PatternCoasterIssue(
        string Level,
        string Proto,
        string Code,
        string Message,
        string Field,
        string Tab,
        string Group,
        string Dependency = "",
        bool Dormant = false,
        bool Fixture = false)
    {
        public (double X, double Y)? At { get; init; }
        public double? Radius { get; init; }
        public string? Subject { get; init; }

        /// <summary>
        /// Head is recomputed from Message by the resolver on every read, so it always follows the
        /// current message.
        /// </summary>
        public string Head => PatternCoasterParameterResolver.Head(Message);
    }

    public sealed record PatternCoasterDevice(
        string Name,
        double X,
        double Y,
        double Z)
    {
        /// <summary>
        /// Built once, with its name taken from the resolver phrase "device.name" with three "100"
        /// arguments to match the 100 x 100 x 100 extents.
        /// </summary>
        public static PatternCoasterDevice Default { get; } = new(
            PatternCoasterParameterResolver.Phrase("device.name", "100", "100", "100"),
            100.0,
            100.0,
            100.0);

        /// <summary>
        /// Uses round-trip ("R") formatting, so two devices get equal keys only when the name and
        /// all three doubles match exactly.
        /// </summary>
        public string Key => $"{Name}|{X:R}|{Y:R}|{Z:R}";

        /// <summary>
        /// Needs exactly three sizes. Height must not exceed Z, and the footprint may fit either
        /// way round, each with a 1e-9 tolerance. Example: size (120, 80, 5) on a 100 x 150 x 50
        /// device fails as given (120 &gt; 100) but fits swapped (120 &lt;= 150, 80 &lt;= 100).
        /// </summary>
        public bool Fits(IReadOnlyList<double> size) =>
            size.Count == 3 &&
            size[2] <= Z + 1e-9 &&
            ((size[0] <= X + 1e-9 && size[1] <= Y + 1e-9) ||
             (size[0] <= Y + 1e-9 && size[1] <= X + 1e-9));
    }

    public sealed record PatternCoasterFixture(
        IReadOnlyList<(double X, double Y, double W, double H, double R)> Prims)
    {
        /// <summary>
        /// AsyncLocal keeps the override per async flow, so tests running in parallel each see
        /// their own fixture.
        /// </summary>
        private static readonly AsyncLocal<PatternCoasterFixture?> Override = new();

        public static PatternCoasterFixture? Current => Override.Value;

        /// <summary>
        /// Disposing the returned handle restores the value that was set before, so nested uses
        /// unwind in reverse order.
        /// </summary>
        public static IDisposable UseForTests(PatternCoasterFixture fixture)
        {
            var before = Override.Value;
            Override.Value = fixture;
            return new Restore(() => Override.Value = before);
        }

        public string Key =>
            string.Join(";", Prims.Select(p => $"{p.X:R},{p.Y:R},{p.W:R},{p.H:R},{p.R:R}"));

        private sealed class Restore : IDisposable
        {
            private Action undo;

            public Restore(Action action)
            {
                undo = action;
            }

            public void Dispose()
            {
                undo();
            }
        }
    }

    public sealed record PatternCoasterInputs(
        IReadOnlyDictionary<string, TemplateParameterValue> Values,
        IReadOnlyDictionary<string, string>? Raw = null,
        string? SvgSource = null,
        PatternCoasterFixture? Fixture = null);

    public sealed class PatternCoasterBody
    {
        public required string Shape { get; init; }
        public required string Section { get; init; }
        public double T { get; init; }
        public double Bw { get; init; }
        public double H { get; init; }
        public double D { get; init; }
        public double W { get; init; }
        public double L { get; init; }
        public double Ro { get; init; }
        public required PcShape Fs { get; init; }
        public PcShape? Is { get; init; }
        public double Iw { get; init; }
        public double Il { get; init; }
        public double Ri { get; init; }
        public bool Band { get; init; }

        /// <summary>
        /// Rim height is T plus H, for example T = 3 and H = 2 give 5.
        /// </summary>
        public double ZRim => T + H;
    }

    public sealed record PatternCoasterItem(
        string Id,
        string Name,
        PcShape S,
        (double X, double Y) At);
}
