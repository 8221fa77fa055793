/*
 * Models a tray's tilted front face as a record that maps in-face coordinates to Y and Z,
 * alongside plain records for notes and suggested fixes.
 */
using System;
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

public sealed record DeskTrayFrontArea(
    double Half,
    double U0,
    double U1,
    double S0,
    double S1,
    double Alpha,
    double Depth,
    double H,
    double FaceN,
    bool Cut)
{
    /// <summary>
    /// The depth is centred on zero, so with Depth 100 and FaceN 5 the face starts at Y = -45.
    /// </summary>
    public double FaceY0 => -Depth / 2 + FaceN;

    /// <summary>
    /// Rotates (s, w) by Alpha in radians: at Alpha 0, Y = FaceY0 - w and Z = s.
    /// </summary>
    public double YAt(double s, double w) => FaceY0 - s * Math.Sin(Alpha) - w * Math.Cos(Alpha);
    public double ZAt(double s, double w) => s * Math.Cos(Alpha) - w * Math.Sin(Alpha);
}

public sealed record DeskTrayNote(string Field, string Code, string Message, string? Region = null);
public sealed record DeskTrayFix(string IssueCode, string Field, string Label, string Action, bool Complete, string Remaining, int RemainingCount);
