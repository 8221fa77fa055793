/*
 * Inserts a document fragment into the active editor's document and commits it as one change
 * tagged with an origin. Before awaiting recomputation, the method captures the editor, its
 * document, the session document, the authoring context and the preview request version. After the
 * await it compares each of them again, so a result built from stale state is never committed.
 */
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using System.IO;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>把文档片段插入当前条目：先校验 ID 不冲突，再离线重算插入结果，
    /// 重算期间工程或预览若已改变则拒绝提交。</summary>
    public async Task InsertDocumentFragmentAsync(CadDocument fragment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        cancellationToken.ThrowIfCancellationRequested();
        EnsureNoCommandCandidate(true);
        CadEditor editor = ActiveEditor;
        CadDocument editorDocument = editor.Document;
        CadDocument document = Document;
        CadProjectAuthoringContext? authoringContext = _authoringContext;
        // These snapshots are taken before the await and are checked again after recomputation.
        long previewRequestVersion = _templatePreviewRequestVersion;
        if (fragment.Objects.Count == 0) throw new ArgumentException("文档片段至少需要一个对象。", nameof(fragment));

        // A single clashing object or group ID rejects the whole fragment, and this happens before
        // full validation runs.
        HashSet<Guid> currentObjectIds = editorDocument.Objects.Select(item => item.Id).ToHashSet();
        HashSet<Guid> currentGroupIds = editorDocument.Groups.Select(group => group.Id).ToHashSet();
        if (fragment.Objects.Any(item => currentObjectIds.Contains(item.Id))
            || fragment.Groups.Any(group => currentGroupIds.Contains(group.Id)))
            throw new InvalidDataException("文档片段包含与当前项目冲突的 ID。");
        CadDocumentValidator.Validate(fragment);

        CadDocument evaluated = await ReevaluateFragmentInsertionAsync(CadEditor.CreateFragmentInsertion(editorDocument, fragment), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // The check is repeated because a command candidate may have appeared while the await
        // yielded.
        EnsureNoCommandCandidate(true);
        if (!ReferenceEquals(editor, ActiveEditor)
            || !ReferenceEquals(editorDocument, editor.Document)
            || !ReferenceEquals(document, Document)
            || !ReferenceEquals(authoringContext, _authoringContext)
            || previewRequestVersion != _templatePreviewRequestVersion)
            throw new InvalidOperationException("片段重算期间工程或预览已改变，请重新插入。");

        string origin;
        // Imports take precedence over templates, so a fragment with both non-empty gets "import".
        // A fragment with no DesignData gets "human".
        if (fragment.DesignData is { } imported && imported.DesignSemantics.Imports.Length != 0) origin = "import";
        else if (fragment.DesignData is { } templated && templated.DesignSemantics.Templates.Length != 0) origin = "template";
        else origin = "human";
        CommitActive(evaluated, origin);
    }
}
