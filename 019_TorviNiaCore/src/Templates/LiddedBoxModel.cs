using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Immutable result of planning a lidded box: the echoed request options,
/// dimensions, fits, feature layouts, envelopes, poses and validation outcome.
/// </summary>
public sealed record LiddedBoxModel
{
    /// <summary>
    /// Usage, Shape, Lid and Basis are marked required, so any object initializer must set all four
    /// or the code will not compile; the other members fall back to their defaults.
    /// </summary>
    public required string Usage { get; init; }

    public required string Shape { get; init; }

    public required string Lid { get; init; }

    public required string Basis { get; init; }

    /// <summary>
    /// When no grip is given, Grip defaults to an empty string rather than null.
    /// </summary>
    public string Grip { get; init; } = "";

    /// <summary>
    /// A null Outline makes HasGeometry false, so callers can tell whether geometry was produced
    /// without inspecting the numeric members.
    /// </summary>
    public LiddedBoxOutline? Outline { get; init; }

    public double W { get; init; }

    public double D { get; init; }

    public double R { get; init; }

    public double H { get; init; }

    public double Tw { get; init; }

    public double Tf { get; init; }

    public double TT { get; init; }

    public DeskTrayBounds Outer { get; init; }

    public DeskTrayBounds Cavity { get; init; }

    /// <summary>
    /// Record equality compares this array by reference, so two models with equal ring points in
    /// separate arrays are not equal.
    /// </summary>
    public CadVector2[] CavityRing { get; init; } = [];

    public LiddedBoxSkirtFit Skirt { get; init; }

    public LiddedBoxPlugFit Plug { get; init; }

    public LiddedBoxSlideFit Slide { get; init; }

    public LiddedBoxThreadLayout Thread { get; init; }

    public LiddedBoxGripRibs GripRibs { get; init; }

    public LiddedBoxNotch Notch { get; init; }

    public LiddedBoxKnob Knob { get; init; }

    public double ZTop { get; init; }

    public double ZLidBottom { get; init; }

    public double Forbid { get; init; }

    public double DividerTop { get; init; }

    /// <summary>
    /// Cells and Dividers default to empty arrays, so callers can enumerate them without a null
    /// check.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<LiddedBoxCell> Cells { get; init; } =
        System.Array.Empty<LiddedBoxCell>();

    public System.Collections.Generic.IReadOnlyList<LiddedBoxDivider> Dividers { get; init; } =
        System.Array.Empty<LiddedBoxDivider>();

    public LiddedBoxPartition Partition { get; init; }

    public double NetConservative { get; init; }

    public double NetCenter { get; init; }

    /// <summary>
    /// Top and Front start as new instances, so they are non-null unless an initializer sets them
    /// to null.
    /// </summary>
    public LiddedBoxTop Top { get; init; } = new();

    public LiddedBoxFront Front { get; init; } = new();

    public double TopRelief { get; init; }

    public LiddedBoxEnvelope BodyEnvelope { get; init; }

    public LiddedBoxEnvelope LidEnvelope { get; init; }

    public LiddedBoxEnvelope Closed { get; init; }

    public LiddedBoxPose BodyPose { get; init; }

    public LiddedBoxPose LidPose { get; init; }

    public bool WithinDefault { get; init; }

    public string FitFingerprint { get; init; } = "";

    /// <summary>
    /// FitValues defaults to an empty dictionary, and FitFingerprint to an empty string.
    /// </summary>
    public IReadOnlyDictionary<string, string> FitValues { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// PathOk defaults to true, so a model built without setting it reports this flag as passing.
    /// </summary>
    public bool PathOk { get; init; } = true;

    public IReadOnlyList<LiddedBoxNote> Notes { get; init; } = System.Array.Empty<LiddedBoxNote>();

    /// <summary>
    /// Issues drives IsValid: the default empty list makes IsValid true, and any entry makes it
    /// false.
    /// </summary>
    public IReadOnlyList<TemplateValidationIssue> Issues { get; init; } =
        System.Array.Empty<TemplateValidationIssue>();

    public IReadOnlyList<LiddedBoxIssueContext> Contexts { get; init; } =
        System.Array.Empty<LiddedBoxIssueContext>();

    /// <summary>
    /// True when no validation issues were recorded.
    /// </summary>
    public bool IsValid => Issues.Count == 0;

    /// <summary>
    /// True when an outline was produced.
    /// </summary>
    public bool HasGeometry => Outline is not null;

    /// <summary>
    /// Plug intrusion depth, or zero when there is no plug fit.
    /// </summary>
    public double Intrusion => Plug?.Li ?? 0.0;
}
