using System;
using System.Text.Json;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Core.Templates;

// One value that differs between the recorded case and the current bench.
public sealed record BushingJ01Diff(string Key, string Name, object? Record, object? Current);

// A fit comparison that was not checked, with the reason.
public sealed record BushingJ01Unchecked(string Key, HoleShaftFitComparison Comparison, string Why);
