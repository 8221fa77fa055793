/*
 * Wraps an edit result already written to disk together with its preview loader. Dispose deletes
 * that output file unless Commit has succeeded.
 */
namespace Brinelor.Desktop.Slicing;

/// <summary>一个已成功写入磁盘的编辑候选。</summary>
public sealed class GCodeEditedCandidate : IDisposable
{
    private bool _committed;
    public SliceResult Result { get; }
    public GCodePreviewLoadCandidate Preview { get; }

    internal GCodeEditedCandidate(SliceResult result, GCodePreviewLoadCandidate preview)
    {
        Result = result;
        Preview = preview;
    }

    public GCodePreviewDocument Commit()
    {
        var document = Preview.Commit();
        // The flag is set only after the preview commit returns, so if that commit throws, Dispose
        // still deletes the file.
        _committed = true;
        return document;
    }

    /// <summary>未提交时删除刚生成的候选。</summary>
    public void Dispose()
    {
        Preview.Dispose();
        if (!_committed) { GCodeEditingService.DeleteCandidate(Result.OutputPath); }
    }
}
