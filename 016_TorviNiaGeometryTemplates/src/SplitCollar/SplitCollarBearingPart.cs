using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>One printed part's share of a fastener's bearing surface (contract §G4).</summary>
public sealed record SplitCollarBearingPart
{
  /// <summary>
  /// Checked first by Verdict, so a full strip is Ok whatever InFace says.
  /// </summary>
  public bool Full { get; init; }

  /// <summary>Some part of the strip stays inside the face at all.</summary>
  public bool InFace { get; init; }

  /// <summary>The strip crosses the fastener's own hole.</summary>
  public bool HoleIn { get; init; }

  /// <summary>Area this metric quotes, mm².</summary>
  public double Area { get; init; }

  /// <summary>
  /// Not read by Verdict or IssueCode; only Full and InFace decide the verdict.
  /// </summary>
  public double RawArea { get; init; }

  public double HoleArea { get; init; }

  public double? HexArea { get; init; }

  public double PiFactor { get; init; }

  public IReadOnlyList<string> Over { get; init; } = Array.Empty<string>();

  /// <summary>
  /// Empty unless set; the verdict never depends on it.
  /// </summary>
  public string Why { get; init; } = "";

  /// <summary>The total verdict: <see cref="Full"/>, then <see cref="InFace"/>, in that order.</summary>
  public SplitCollarBearingVerdict Verdict =>
    Full ? SplitCollarBearingVerdict.Ok :
    InFace ? SplitCollarBearingVerdict.Partial :
    SplitCollarBearingVerdict.None;

  /// <summary><c>bearOk</c> (<see cref="SplitCollarBearingVerdict.Ok"/>), <c>bearPartial</c>
  /// (<see cref="SplitCollarBearingVerdict.Partial"/>), <c>bearNone</c> (<see cref="SplitCollarBearingVerdict.None"/>).</summary>
  public string IssueCode => Verdict switch
  {
    SplitCollarBearingVerdict.Ok => "bearOk",
    SplitCollarBearingVerdict.None => "bearNone",
    _ => "bearPartial",
  };
}
