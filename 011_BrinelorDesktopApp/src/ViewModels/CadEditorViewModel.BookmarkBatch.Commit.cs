using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The edit session, project generation, project id, batch id and token captured before the
    // first await of a batch commit must all still hold.
    private bool BookmarkBatchCommitContextValid(
        TemplateEditSession<CadPartSetTemplateInstance>? edit, long startGeneration, global::System.Guid startProject,
        string bid, long token)
        => ReferenceEquals(edit, _bmkEdit)
            && startGeneration == BookmarkBatchGeneration
            && startProject == _session.Document.ProjectId
            && _bmkBatch is { } batch && batch.Bid == bid && batch.Token == token;

    // A commit whose context moved on is refused as stale, shown like the other commit refusals.
    private BookmarkBatchCommitCheck BookmarkBatchContextStale()
    {
        var text = BookmarkArgumentText(BookmarkParameterResolver.Phrase("batch.reject.stale"));
        if (_bmkBatch is not null)
            SetBookmarkBatchNotice(text);
        else
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(text));
        return new BookmarkBatchCommitCheck(false, "stale", text, null, global::System.Array.Empty<BookmarkBatchRow>());
    }
}
