using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

/// <summary>
/// One bordeado-relevant parameter of a cookie-cutter SCAD model.
/// </summary>
public sealed record CookieCutterFieldSpec(
    string Key, string Label, string Unit, double Default, double Min, double Max,
    string Tab, string Group, string Source, bool IsInteger = false,
    double Step = 1, string StepWhy = "", bool? Optional = null);

/// <summary>Value derived from the bordeado.</summary>
public sealed record CookieCutterDerivedSpec(
    string Key, string Label, string Rule, string From);

/// <summary>
/// One catalog shape family.
/// </summary>
public sealed record CookieCutterParamShape(
    string Key, string Name, string Group, IReadOnlyList<string> Plan,
    IReadOnlyList<(string Name, double Default)> Defaults,
    bool Rectangle = false, bool Square = false, bool Wavy = false, string? Same = null)
{
    /// <summary>
    /// Looks up a default by exact, case-sensitive name; returns null when no entry matches, and
    /// the first entry when the name appears more than once.
    /// </summary>
    public double? Default(string name)
    {
        var d = Defaults.FirstOrDefault(d => d.Name == name);
        // FirstOrDefault on a tuple list yields (null, 0) when nothing matches, so a null Name
        // marks "not found" rather than a real default of zero.
        return d.Name is null ? null : d.Default;
    }
}

/// <summary>One SCAD text{} call site addressable by the catalog text slots.</summary>
public sealed record CookieCutterTextSlot(
    double X, double Y, double Height, string Default);
