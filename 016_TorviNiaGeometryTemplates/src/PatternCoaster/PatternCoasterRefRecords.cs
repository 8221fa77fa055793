using System;
using System.Collections.Generic;
using TorviNia.Core;

namespace TorviNia.Geometry.Templates.PatternCoaster;

// Read-only plain records, kept apart from the input DTOs.

/// <summary>La envolvente Theta de una copa. Una tupla de doubles se dispondría en el orden erróneo
/// sin que el compilador se inmute; la tupla con nombre no lo admite.</summary>
public readonly record struct CupTheta(double X, double Y, double Rot, double R,
    double Hw, double Hh, double Rc, double R1, double R0, double D);

/// <summary>A data error found in a cup's parameters: code, field, phrase, its arguments and a heading.</summary>
public sealed record CupDataError(string Code, string Field, string Phrase, object[] Args, string Head);

/// <summary>Cup reference: where the parameters come from (Src), their kind and cavity state,
/// the keys and start values of the parameters, and the errors found in them.</summary>
public sealed class PatternCoasterCupRef
{
    public bool Use { get; init; }
    public bool Show { get; init; }
    /// <summary>
    /// Src and QSrc both start as "unrec"; SrcKnown and QKnown are set separately and do not follow
    /// from these defaults.
    /// </summary>
    public string Src { get; init; } = "unrec";
    public string Kind { get; init; } = "ring";
    public string Cav { get; init; } = "known";
    public bool Ok { get; internal set; }
    public string Why { get; internal set; }
    public bool SrcKnown { get; internal set; }
    public double Hr { get; internal set; }
    public double Dz { get; internal set; }
    public double Lift { get; internal set; }
    public CupTheta Th0 { get; internal set; }
    public bool Uncert { get; internal set; }
    public List<string> Bad { get; init; } = new();
    public List<string> Miss { get; } = new();
    public List<CupDataError> Errs { get; } = new();
    /// <summary>Parameter keys, any of x y rot R hw hh rc r1 r0 d.</summary>
    public string[] Keys { get; internal set; } = Array.Empty<string>();
    /// <summary>
    /// Holds the start value for each entry of Keys at the same index, so both arrays should keep
    /// the same length.
    /// </summary>
    public double[] X0 { get; internal set; } = Array.Empty<double>();
    public PcDim[] Dims { get; internal set; } = Array.Empty<PcDim>();
    /// <summary>
    /// Reads x by the position of each name in Keys, so it stays correct whatever order or subset
    /// Keys holds.
    /// </summary>
    public CupTheta Theta(double[] x)
    {
        // Any key missing from Keys yields NaN for that field rather than throwing, so a partial
        // key set still builds a CupTheta. x must line up with Keys by index.
        double V(string k) { int i = Array.IndexOf(Keys, k); return i < 0 ? double.NaN : x[i]; }
        return new CupTheta(V("x"), V("y"), V("rot"), V("R"), V("hw"), V("hh"), V("rc"), V("r1"), V("r0"), V("d"));
    }
    /// <summary>Position of a parameter key; -1 when it is absent.</summary>
    public int Index(string k) => Array.IndexOf(Keys, k);
    public string QSrc { get; internal set; } = "unrec";
    public bool QKnown { get; internal set; }
    /// <summary>
    /// Null when no Zc/Tr pair has been set; callers must check before reading it.
    /// </summary>
    public (double Zc, double Tr)? Q { get; internal set; }
    public double Qe { get; internal set; }
}
