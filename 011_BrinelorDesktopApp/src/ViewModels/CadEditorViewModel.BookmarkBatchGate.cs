using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private static bool IsBookmarkBatchRowBad(BookmarkBatch batch, BookmarkBatchRow row)
    {
        // A row with no result yet counts as bad, the same as one whose result is not ok.
        return !batch.Results.TryGetValue(row.Rid, out var result) || !result.Ok;
    }

    private async Task ResumeBookmarkBatchThenAsync(string target, bool allowKeep, Action resume)
    {
        if (!await PassBookmarkBatchGateAsync(target, allowKeep))
        {
            return;
        }
        // The flag is set only for the synchronous resume call, so the resumed action passes the
        // gate once; the finally clears it even if resume throws.
        _bmkBatchResuming = true;
        try
        {
            resume();
        }
        finally
        {
            _bmkBatchResuming = false;
        }
    }
}
