/*
 * Plain data types for events, notes, steps, sequence entries and guards; only PictureFrameEvent
 * and PictureFrameStep compute anything, deriving values from their own fields. PictureFrameStep
 * mixes init-only inputs with settable members that can be changed after construction.
 */
using System;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.PictureFrame;

public sealed record PictureFrameEvent
{
    public required string Kind { get; init; }
    public required string A { get; init; }
    public required string B { get; init; }
    public double Lo { get; init; }
    public double Hi { get; init; }
    public double? Rlo { get; init; }
    public double? Rhi { get; init; }
    public bool? Tlo { get; init; }
    public bool? Thi { get; init; }
    public bool Olo { get; init; }
    public bool Ohi { get; init; }
    public bool Exp { get; init; }
    public bool Stop { get; init; }
    public string Why { get; init; }
    public string Note { get; init; }
    public bool Persist { get; init; }
    public string Pw { get; init; }
    public bool Env { get; init; }
    /// <summary>
    /// RL falls back to Lo when Rlo is null: Lo=2 with Rlo unset gives 2, and Rlo=1.5 gives 1.5; RH
    /// does the same with Rhi and Hi.
    /// </summary>
    public double RL => Rlo ?? Lo;
    public double RH => Rhi ?? Hi;
    /// <summary>
    /// Joins A and B with a full-width vertical bar, so order matters: A="x", B="y" gives a
    /// different string than A="y", B="x".
    /// </summary>
    public string Pair => A + "｜" + B;
}

public sealed record PictureFrameNote(string State, string Why, bool Loc = false);

public sealed class PictureFrameStep
{
    public required string K { get; init; }
    public int? Ax { get; init; }
    public required double SA { get; init; }
    public required double SB { get; init; }
    /// <summary>
    /// T0 and T1 order SA and SB, so SA=5, SB=3 gives T0=3, T1=5.
    /// </summary>
    public double T0 => Math.Min(SA, SB);
    public double T1 => Math.Max(SA, SB);
    /// <summary>
    /// Movers and Fixed default to empty arrays, not null.
    /// </summary>
    public IReadOnlyList<string> Movers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Fixed { get; init; } = Array.Empty<string>();
    public bool EndHit { get; set; }
    public bool MidHit { get; set; }
    public List<PictureFrameEvent> Ev { get; set; } = new();
    public List<PictureFrameNote> Notes { get; set; } = new();
    /// <summary>
    /// A step starts in state "ok".
    /// </summary>
    public string State { get; set; } = "ok";
    public string Label { get; set; } = "";
    public bool PersistOnly { get; set; }
}

public sealed record PictureFrameSeq(double T0, double T1, string K, string Text);

public sealed record PictureFrameGuard(
    string Name,
    bool Blocked,
    IReadOnlyList<string> By,
    double? At);
