/*
 * Converts project snapshots to and from the version-4 envelope, reusing the version-3 contract
 * for the document and adding an authoring context made of a coordinate frame, a hole evaluation
 * version and a reference workspace. Writing validates the snapshot before converting it. Reading
 * checks the envelope's shape, rebuilds the document through a version-3 envelope, then runs the
 * same Validate on the result. Validate is therefore the single rule set that both directions
 * enforce.
 */
using System;
using System.IO;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

internal static class CadProjectV4Contract
{
    /// <summary>
    /// Validation runs first, so a snapshot that breaks any rule throws before any envelope is
    /// built; enums are stored as their integer values.
    /// </summary>
    public static CadProjectV4Envelope FromDomain(CadProjectSnapshot snapshot)
    {
        Validate(snapshot);
        var document = CadProjectV3Contract.FromDomain(snapshot.Document);
        return new CadProjectV4Envelope(
            4,
            document.ProjectId,
            document.Document,
            new CadProjectV4AuthoringContext
            {
                CoordinateFrame = (int)snapshot.AuthoringContext.CoordinateFrame,
                HoleEvaluationVersion = snapshot.AuthoringContext.HoleEvaluationVersion,
                ReferenceWorkspace = FromDomain(snapshot.AuthoringContext.ReferenceWorkspace)
            });
    }

    public static CadProjectSnapshot ToDomain(CadProjectV4Envelope envelope)
    {
        // An empty project id or a missing document, authoring context or workspace rejects the
        // envelope before any conversion is attempted.
        if (envelope.ProjectId == Guid.Empty
            || envelope.Document is null
            || envelope.AuthoringContext?.ReferenceWorkspace is null)
            throw new InvalidDataException("v4 项目缺少文档或创作上下文。");
        // Casting an undefined integer to the enum would not fail, so the frame is range-checked
        // here before it is cast below.
        if (!Enum.IsDefined((CadCoordinateFrame)envelope.AuthoringContext.CoordinateFrame))
            throw new InvalidDataException("v4 项目包含未知坐标框架。");
        // The version-4 document payload is wrapped in a version-3 envelope so the version-3
        // contract can do the document conversion; the null-forgiving operator rests on the check
        // above.
        var document = CadProjectV3Contract.ToDomain(new CadProjectV3Envelope(3, envelope.ProjectId, envelope.Document!));
        var reference = ToDomain(envelope.AuthoringContext.ReferenceWorkspace);
        var snapshot = new CadProjectSnapshot(document,
            new CadProjectAuthoringContext((CadCoordinateFrame)envelope.AuthoringContext.CoordinateFrame, reference)
            { HoleEvaluationVersion = envelope.AuthoringContext.HoleEvaluationVersion }, 4);
        // Validation after the rebuild catches workspace, dimension and hole-version problems that
        // the structural checks above do not cover.
        Validate(snapshot);
        return snapshot;
    }

    public static void Validate(CadProjectSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(snapshot.Document);
        ArgumentNullException.ThrowIfNull(snapshot.AuthoringContext);
        ArgumentNullException.ThrowIfNull(snapshot.AuthoringContext.ReferenceWorkspace);
        CadDocumentValidator.Validate(snapshot.Document);
        var v = snapshot.AuthoringContext.HoleEvaluationVersion;
        // Only hole evaluation versions 0 and 1 pass; for example, 2 or -1 throws.
        if (v is < 0 or > 1)
            throw new InvalidDataException("项目包含未知孔洞求值版本。");
        if (!Enum.IsDefined(snapshot.AuthoringContext.CoordinateFrame))
            throw new InvalidDataException("项目包含未知坐标框架。");
        var ws = snapshot.AuthoringContext.ReferenceWorkspace;
        if (!Enum.IsDefined(ws.Mode))
            throw new InvalidDataException("项目包含未知参考工作区模式。");
        if (string.IsNullOrWhiteSpace(ws.DisplayName) || ws.DisplayName.Length > 160)
            throw new InvalidDataException("项目参考工作区名称无效。");
        // Null identifiers pass this check, because a null length never compares greater than 256.
        if (ws.SourceId?.Length > 256 || ws.SourceFingerprint?.Length > 256)
            throw new InvalidDataException("项目参考工作区来源标识过长。");
        // A generic workspace must carry no dimensions and no source identity; any other mode
        // needs all three dimensions.
        if (ws.Mode == CadReferenceWorkspaceMode.Generic)
        {
            if (ws.Width is not null || ws.Depth is not null || ws.Height is not null ||
                !string.IsNullOrWhiteSpace(ws.SourceId) || !string.IsNullOrWhiteSpace(ws.SourceFingerprint))
                throw new InvalidDataException("通用工作区不得携带平台尺寸或 Profile 来源。");
        }
        else
        {
            ValidateDimension(ws.Width, "宽度");
            ValidateDimension(ws.Depth, "深度");
            ValidateDimension(ws.Height, "高度");
            // Brinelor and third-party profile workspaces also need a non-blank source id.
            if (ws.Mode is CadReferenceWorkspaceMode.PrinterProfile
                && string.IsNullOrWhiteSpace(ws.SourceId))
                throw new InvalidDataException("打印机参考工作区缺少稳定来源 ID。");
        }
    }

    private static CadProjectV4ReferenceWorkspace FromDomain(CadReferenceWorkspaceSnapshot source) => new()
    {
        Mode = (int)source.Mode,
        DisplayName = source.DisplayName,
        Width = source.Width,
        Depth = source.Depth,
        Height = source.Height,
        SourceId = source.SourceId,
        SourceFingerprint = source.SourceFingerprint
    };

    /// <summary>
    /// A null display name becomes an empty string, which Validate then rejects as blank.
    /// </summary>
    private static CadReferenceWorkspaceSnapshot ToDomain(CadProjectV4ReferenceWorkspace source) => new(
        (CadReferenceWorkspaceMode)source.Mode, source.DisplayName ?? "", source.Width, source.Depth, source.Height,
        source.SourceId, source.SourceFingerprint);

    private static void ValidateDimension(double? value, string name)
    {
        // The range is inclusive: 1 and 1000 pass, while null, NaN, infinity, 0.5 or 1000.1 throw.
        if (value is null || !double.IsFinite(value.Value) || value.Value is < 1 or > 1000)
            throw new InvalidDataException("项目参考工作区" + name + "必须在 1–1000 mm 之间。");
    }
}

internal sealed record CadProjectV4Envelope(int Version, Guid ProjectId, CadProjectV3Document Document,
    CadProjectV4AuthoringContext AuthoringContext);
