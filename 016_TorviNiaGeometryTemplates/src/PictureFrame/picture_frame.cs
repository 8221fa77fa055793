/*
 * Declares result shapes for a picture frame mount. Three immutable records hold a wall-screw
 * result, a contact result and a centre check. The mutable PictureFrameMount gathers items, near
 * and far ranges, those three results and key extensions. The code here only holds values and
 * computes nothing.
 */
using System;
using System.Collections.Generic;
using static System.Math;
using TorviNia.Core;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// Only State and Why are required. Every other field defaults to zero or null, Piece to "none",
/// First to "bad" and Ok to false.
/// </summary>
public sealed record PictureFrameWallScrew(
    string State,
    string Why,
    double D = 0, double Ad = 0, double Rs = 0, double Rh = 0 ,double HH = 0, double Lu = 0, double E = 0, double Yf = 0, double YS = 0, double YH = 0,
    string Piece = "none", double EndS = 0, double EndH = 0, string First = "bad", PictureFrameKeyGeo? K = null, bool  Ok = false);
/// <summary>
/// Lines and the text fields default to null, and the pivot fields to zero and false.
/// </summary>
public sealed record PictureFrameContact(
    string Kind, double Area, (double X, double Y) Span, IReadOnlyList<(double X, double Y)> Strips,
    (double A, double B)? Lines = null, double Alpha = 0, double Pivot = 0, bool PivotRear = false,
    string? Unknown = null, string? Bump = null, string? Why = null);
public sealed record PictureFrameCentreCheck(
    string State, string Why, double M = 0, double Y = 0, (double X, double Y) Span = default);
public sealed class PictureFrameMount
{
    public List<PictureFrameItem> Items { get; } = [];
    public (double Near, double Far) Depth { get; set; }
    public double Play { get; set; }
    public (double Near, double Far) Tilt { get; set; }
    /// <summary>
    /// Contact, Centre and Screw start as null despite their non-nullable types, so reading one
    /// before it is assigned yields null.
    /// </summary>
    public PictureFrameContact Contact { get; set; } = null!;
    public PictureFrameCentreCheck Centre { get; set; } = null!;
    public bool CentreKnown { get; set; }
    /// <summary>
    /// State starts as "ok" with an empty Why.
    /// </summary>
    public string State { get; set; } = "ok";
    public string Why { get; set; } = "";
    public PictureFrameWallScrew Screw { get; set; } = null!;
    /// <summary>
    /// Keys starts as an empty array rather than null.
    /// </summary>
    public IReadOnlyList<(string Id, string Reason, double ExtensionMm)> Keys { get; set; }
        = Array.Empty<(string Id, string Reason, double ExtensionMm)>();
    /// <summary>
    /// WallState likewise starts as "ok" with an empty WallWhy.
    /// </summary>
    public string WallState { get; set; } = "ok";
    public string WallWhy { get; set; } = "";
    public (double A, double B)? Cover { get; set; }
    public double ContactArea { get; set; }
}
