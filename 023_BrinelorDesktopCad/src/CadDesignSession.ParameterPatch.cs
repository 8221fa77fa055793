using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Rebuilds the parametric program against a base document and validates it without committing.
    /// replacementBase, when given, replaces the current document only as the evaluation base;
    /// staleness is still judged against the current document.
    /// </summary>
    private async Task<CadProceduralEvaluation>
        PreviewParameterPatchInternalAsync(
            CadProceduralProgram program,
            CadDocument? replacementBase,
            CancellationToken cancellationToken)
    {
        EnsureReady();
        ArgumentNullException.ThrowIfNull(program);
        cancellationToken.ThrowIfCancellationRequested();
        var source = Document;
        var authoringContext = _authoringContext;
        if (source.Procedural is null)
        {
            throw new InvalidOperationException(
                "当前工程没有可编辑的参数化来源。");
        }
        var baseDocument = replacementBase ?? source;
        // The invariants are built from the pre-change state, so the result is measured against
        // the geometry as it was before this patch.
        var invariants = BuildTemplateParameterInvariantConstraints(
            baseDocument,
            source,
            source.Procedural);
        CadProceduralEvaluation evaluation;
        DesktopCadGeometryWorker.EvaluationScope? scope =
            new DesktopCadGeometryWorker.EvaluationScope(null, null);
        try
        {
            var executors = scope.Executors;
            evaluation = await CadProceduralEvaluator.EvaluateAsync(
                baseDocument,
                program,
                booleanExecutor: executors.Boolean
                    is { } booleanExecutor
                    ? (document, operation) => booleanExecutor(
                        document,
                        operation,
                        new Dictionary<string, Guid>(),
                        new Dictionary<string, Guid>())
                    : null,
                profileExecutor: executors.Profile
                    is { } profileExecutor
                    ? (document, operation) => profileExecutor(
                        document,
                        operation,
                        new Dictionary<string, Guid>(),
                        new Dictionary<string, Guid>())
                    : null,
                environmentFingerprint:
                    source.Procedural.EnvironmentFingerprint,
                advancedExecutor: executors.Advanced,
                cancellationToken: cancellationToken);
        }
        finally
        {
            if (scope is not null)
                await scope.DisposeAsync();
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (Document.ProjectId != source.ProjectId
            || Document.Revision != source.Revision
            || Document.ActiveItemId != source.ActiveItemId
            || _authoringContext != authoringContext)
        {
            throw new InvalidOperationException(
                "参数重建期间工程已经改变，请重新编辑。");
        }
        // A template preview opened during the await would conflict with this one, so the result
        // is refused.
        if (HasEditableTemplatePreview)
        {
            throw new InvalidOperationException(
                "请先确定或取消当前参数预览，再继续编辑。");
        }
        // An unchanged result skips the invariant and mesh checks.
        if (CadProceduralEvaluator.DocumentFingerprint(source)
            == CadProceduralEvaluator.DocumentFingerprint(
                evaluation.Document))
        {
            return evaluation;
        }
        // All weld region, face area and group layout violations are gathered and reported
        // together instead of stopping at the first one.
        var invariantViolations = CadEditingConstraintValidator
            .ValidateComponentWeldRegions(evaluation.Document, null,
                invariants)
            .Concat(CadEditingConstraintValidator.ValidateComponentFaceAreas(
                evaluation.Document, invariants))
            .Concat(CadEditingConstraintValidator.ValidateComponentGroupLayouts(
                evaluation.Document, invariants))
            .ToArray();
        if (invariantViolations.Length > 0)
        {
            throw new InvalidOperationException(
                "参数化几何事后校验失败: "
                + string.Join(
                    "；",
                    invariantViolations.Select(item => item.Message)));
        }
        // Compiling the preview mesh proves the result builds as geometry; the snapshot itself is
        // discarded.
        using var geometryWorker = new DesktopCadMeshCompiler();
        await geometryWorker.CreatePreviewSnapshotAsync(
            evaluation.Document,
            coordinateOriginMode:
                WorkspaceCoordinateOriginMode.KeepOriginalScene,
            cancellationToken: cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (Document.ProjectId != source.ProjectId
            || Document.Revision != source.Revision
            || Document.ActiveItemId != source.ActiveItemId
            || _authoringContext != authoringContext)
        {
            throw new InvalidOperationException(
                "几何检查期间工程已经改变，请重新编辑。");
        }
        if (HasEditableTemplatePreview)
        {
            throw new InvalidOperationException(
                "请先确定或取消当前参数预览，再继续编辑。");
        }
        return evaluation;
    }
}
