using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Re-evaluates the feature program with the edited parameter values, builds a preview snapshot of the result
    /// and commits it as one undoable transaction when the project has not changed in the meantime.
    /// </summary>
    public async Task<CadProceduralEvaluation> ApplyFeatureEditAsync(
        CadProceduralProgram program,
        CancellationToken cancellationToken,
        CadDocument? replacementBase = null)
    {
        EnsureWritable();
        var source = Document;
        var state = source.Procedural ?? throw new InvalidOperationException("缺少特征程序。");
        CadProceduralEvaluator.EnsureEditable(state, source);
        var draft = _commandDraft;
        var authoringContext = _authoringContext;
        // A pending command draft is allowed only if it is the program-edit command for this
        // project, revision and authoring context; any native draft, template proposal or gesture
        // in progress blocks the edit.
        if (program.Id != state.Program.Id
            || (draft is not null && (draft.Descriptor.Id != "EditProgram" || _commandAuthoringContext != authoringContext || draft.ProjectId != source.ProjectId || draft.BaseDocumentRevision != source.Revision))
            || _nativeDraft is not null || _templateProposal is not null || _gestureStartDocument is not null)
        {
            throw new InvalidOperationException("特征编辑上下文已改变。");
        }

        await using var geometryScope = new DesktopCadGeometryWorker.EvaluationScope(null, null);
        var executors = geometryScope.Executors;
        // Re-evaluates the whole feature program. (A direct parameter-patch path and the
        // measured ParameterChanges stood here; 019's design patches need guarded per-object
        // changes and CadFeatureParameterEffects has no measurement, so neither is kept.)
        CadProceduralEvaluation evaluated;
        {
            var boolean = executors.Boolean;
            var profile = executors.Profile;
            evaluated = await CadProceduralEvaluator.EvaluateAsync(
                replacementBase ?? state.BaseDocument, program, state,
                boolean is null ? null : (editor, operation, ids) => boolean(editor, operation, ids, cancellationToken),
                profile is null ? null : (profileDefinition, name, role, transform) => profile(profileDefinition, name, role, transform, cancellationToken),
                state.EnvironmentFingerprint, executors.Advanced, cancellationToken: cancellationToken);
        }
        // Releases the geometry executors before mesh building and commit, rather than at the end
        // of the method.
        await geometryScope.DisposeAsync();
        // A preview mesh is built only when some group takes part in booleans and a production
        // object exists.
        if (evaluated.Document.Groups.Any(group => !group.IsBooleanDisabled) && evaluated.Document.Objects.Any(item => item.Role == CadObjectRole.Solid))
        {
            using var compiler = new DesktopCadMeshCompiler();
            await compiler.CreatePreviewSnapshotAsync(evaluated.Document, cancellationToken: cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        EnsureWritable();
        // Rechecks after the awaits everything captured before them (project, revision, active
        // item, command draft, authoring context, no other pending edit); committing a result
        // built from an older document would overwrite edits made during the rebuild.
        if (Document.ProjectId != source.ProjectId || Document.Revision != source.Revision
            || Document.ActiveItemId != source.ActiveItemId || draft != _commandDraft || authoringContext != _authoringContext || _nativeDraft is not null || _templateProposal is not null || _gestureStartDocument is not null)
        {
            throw new InvalidOperationException("重建期间工程已改变，请重新打开特征编辑器。");
        }
        Commit(evaluated.Document, changeSource: "human");
        // The command draft is cleared only after a successful commit.
        if (draft is not null)
        {
            ClearCommand();
        }
        return evaluated;
    }
}
