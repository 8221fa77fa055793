/*
 * Data records for convex relation checks: an overlap amount with a normal, one relation with
 * lower and upper bounds, a method and optional witness points, and a sweep result that lists
 * intervals as runs tagged by relation class beside its start and end relations and minimum.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Gilbert-Johnson-Keerthi 距离辅助类型。
/// </summary>
public readonly record struct SplitCollarOverlapResult(
    double Overlap,
    CadVector3 Normal);


public sealed record SplitCollarConvexRelation
{
    public SplitCollarRelationClass Class { get; init; }
    public double Lo { get; init; }
    public double Hi { get; init; }
    public SplitCollarConvexMethod Method { get; init; }
    public string MethodText { get; init; }
    public int Iterations { get; init; }
    public CadVector3? Normal { get; init; }
    public CadVector3? WitnessA { get; init; }
    public CadVector3? WitnessB { get; init; }
    public bool Eroded { get; init; }
    public string? Why { get; init; }

    /// <summary>
    /// Only these five values are set here; Iterations stays 0, Normal, the witnesses and Why stay
    /// null and Eroded stays false unless they are given in an object initializer.
    /// </summary>
    public SplitCollarConvexRelation(SplitCollarRelationClass Class, double Lo, double Hi, SplitCollarConvexMethod Method, string MethodText)
    {
        this.Class = Class;
        this.Lo = Lo;
        this.Hi = Hi;
        this.Method = Method;
        this.MethodText = MethodText;
    }

    /// <summary>
    /// Returns the same five values the constructor takes, in the same order, so a relation can be
    /// taken apart positionally.
    /// </summary>
    public void Deconstruct(out SplitCollarRelationClass Class, out double Lo, out double Hi, out SplitCollarConvexMethod Method, out string MethodText)
    {
        Class = this.Class;
        Lo = this.Lo;
        Hi = this.Hi;
        Method = this.Method;
        MethodText = this.MethodText;
    }
}

public readonly record struct SplitCollarSweepRun(
    double From,
    double To,
    SplitCollarRelationClass Class);

public sealed record SplitCollarSweepResult
{
    public SplitCollarRelationClass Worst { get; init; }
    public double Min { get; init; }
    public double MinLo { get; init; }
    public double MinHi { get; init; }
    public double? SMin { get; init; }
    public IReadOnlyList<SplitCollarSweepRun> Runs { get; init; }
    public SplitCollarConvexRelation End { get; init; }
    public SplitCollarConvexRelation Start { get; init; }
    public double LipschitzMargin { get; init; }
    public string MethodText { get; init; }
    public bool Full { get; init; }
    public bool BoxOnly { get; init; }

    public SplitCollarSweepResult()
    {
        // Positive infinity leaves a fresh result with no finite upper bound on the minimum.
        MinHi = double.PositiveInfinity;
        Runs = Array.Empty<SplitCollarSweepRun>();
        // A fresh result's end relation is an invalid one whose message says non-finite
        // coordinates or sizes cannot be judged.
        End = SplitCollarConvex.InvalidRelation("坐标或尺寸非有限：不能判定（不当作安全）");
        MethodText = string.Empty;
    }
}
