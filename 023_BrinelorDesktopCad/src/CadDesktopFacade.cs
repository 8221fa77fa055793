/*
 * Declares the data types used in desktop CAD editing: an inspector edit, a design DSL preview,
 * item bounds, an error for a blocked part set, a part-set location, picture-frame member state
 * and direct-editing timings. Most are records whose values are set once at construction.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

public sealed record CadObjectInspectorEdit(
    string Name,
    CadTransform Transform,
    CadObjectRole Role,
    CadAppearance Appearance,
    string Text,
    CadTextFontFamily TextFontFamily,
    CadPrimitiveParameters? PrimitiveParameters = null);

public sealed class CadDesignDslPreview
{
    /// <summary>
    /// The constructor is internal, so only this assembly can build a preview, and the two
    /// snapshots stay hidden from outside callers.
    /// </summary>
    internal CadDesignDslPreview(CadProjectSnapshot baseline, CadProjectSnapshot result, string text, IReadOnlyList<string> changes)
    {
        Baseline = baseline;
        Result = result;
        Text = text;
        Changes = changes;
    }

    internal CadProjectSnapshot Baseline { get; }
    internal CadProjectSnapshot Result { get; }

    public string Text { get; }
    public IReadOnlyList<string> Changes { get; }
}

public sealed record DesktopItemBounds(CadVector3 Minimum, CadVector3 Maximum)
{
    public CadVector3 Size => Maximum - Minimum;
    /// <summary>
    /// Center averages each axis, so Minimum (0,2,4) and Maximum (4,6,8) give (2,4,6).
    /// </summary>
    public CadVector3 Center => new((Minimum.X + Maximum.X) / 2, (Minimum.Y + Maximum.Y) / 2, (Minimum.Z + Maximum.Z) / 2);
}

public sealed class PartSetBlockedException : InvalidOperationException
{
    /// <summary>
    /// Code is kept separately from the message text.
    /// </summary>
    public PartSetBlockedException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}

public sealed record CadPartSetLocation(string NodeId, CadPartSetTemplateInstance Instance, IReadOnlyDictionary<string, Guid> ObjectIds);
public sealed record PictureFrameMemberState(IReadOnlyList<string> Missing, IReadOnlyList<string> Extra, bool Duplicate);

public sealed record CadDirectEditingMetrics(
    double OperationsMilliseconds,
    double EvaluationMilliseconds,
    double GeometryCheckMilliseconds,
    double TotalMilliseconds,
    int RebuiltNodes,
    int ReusedNodes);
