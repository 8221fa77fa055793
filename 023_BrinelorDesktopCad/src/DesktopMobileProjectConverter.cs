/*
 * Turns a CAD project snapshot into a mobile-format copy in two steps: a Prepare method builds a
 * rewritten snapshot and measures its serialized size, and SaveAsync writes that preview to disk.
 * To measure size, the snapshot is serialized into a stream that only counts bytes.
 * PrepareSourceAsync keeps the document whole, adding version 2 design data and lineage, and
 * refuses multi-item or assembly projects. PrepareAsync bakes, flattens or strips what the version
 * 4 format cannot hold and lists each loss. Both hold the shared project IO lease while they build
 * and measure the copy.
 */
using System.Linq;
using Brinelor.Desktop.Workspace;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.Cad;

public static partial class DesktopMobileProjectConverter
{
    public static async Task<DesktopMobileProjectPreview> PrepareSourceAsync(
        CadProjectSnapshot source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        // A non-null item list is refused here even when it has a single item, unlike
        // PrepareAsync, which accepts one item with an identity pose. Both checks run before the
        // lease is requested, so refused projects never wait on it.
        if (source.Document.Items is not null)
            throw new InvalidOperationException("多物品工程不能无损保存为移动源格式，请使用 .selritiax。");
        if (source.Document.Assembly is not null)
            throw new InvalidOperationException("含装配的完整工程请另存为 .selritiax；移动兼容副本会列明装配数据损失。");
        // The using declaration keeps the lease until the method returns, covering both the copy
        // and the size count.
        using var lease = await ProjectIoCoordinator.Shared.AcquireAsync(cancellationToken)
            .ConfigureAwait(false);
        var copy = CadProjectPersistencePrimitives.CreateIndependentCopy(source);
        // When the copy has no design data, an empty archive is made so the schema version and
        // lineage can still be stamped on it.
        var data = copy.DesignData ?? new CadDesignArchiveData();
        copy = copy with
        {
            DesignData = data with { SchemaVersion = 2,
                Lineage = CadDesignLineageService.Create(source, copy, "selritia-json-v6", "source", []) }
        };
        // Business metadata is rebuilt around the document's ProjectId; name and extensions carry
        // over when present and are null otherwise.
        var snapshot = source with { Document = copy, SourceVersion = 6,
            SourceFormatFamily = "selritia", SourceEncoding = "json", SourceContainerVersion = null,
            BusinessMetadata = new CadProjectBusinessMetadata(source.BusinessMetadata?.Name, source.Document.ProjectId,
                source.BusinessMetadata?.Extensions) };
        using var counter = new CountingStream();
        await CadProjectSerializer.SaveSourceAsync(snapshot, counter, cancellationToken).ConfigureAwait(false);
        // The report gives the object count, no baking, zero flattened groups, the counted size
        // and a target of 52,428,800 bytes (50 MiB).
        return new(snapshot, new(copy.Objects.Count, false, 0, counter.Length, 52_428_800));
    }

    public static async Task<DesktopMobileProjectPreview> PrepareAsync(
        CadProjectSnapshot source,
        CancellationToken cancellationToken = default,
        CadProjectResourceBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        // This passes when Items is null, or when there is exactly one item whose EditPose equals
        // its SourceFrame. Two items, or one moved item, throw.
        if (source.Document.Items is { } items && (items.Count != 1
            || items[0].EditPose != items[0].SourceFrame))
            throw new InvalidOperationException("当前移动兼容副本不能保留多物品或非恒等摆放，请保存完整 .selritiax 工程。");
        var policy = budget ?? CadProjectResourceBudget.Default;
        policy.Validate();
        using var lease = await ProjectIoCoordinator.Shared.AcquireAsync(cancellationToken)
            .ConfigureAwait(false);
        // The working-set reservation and source validation both run inside the lease, before
        // anything is copied or baked.
        DesktopProjectWorkingSet.ReserveSource(policy, source);
        CadProjectPersistencePrimitives.Validate(source);
        var bake = source.Document.Procedural is not null;
        // The assembly is removed from the detached copy; the loss list below reports it by
        // checking the original source.
        var document = source.Document.CreateDetachedSnapshot() with { Assembly = null };
        if (bake) document = await DesktopCadGeometryWorker.MaterializeDocumentAsync(document, cancellationToken)
            .ConfigureAwait(false);
        // This is counted before the groups are rewritten: every nested or boolean-disabled group
        // counts as flattened, and the count feeds both the report and the loss entry.
        var flattened = document.Groups.Count(group => group.ParentGroupId is not null || group.IsBooleanDisabled);
        // The membership map is taken before the groups are flattened. Below, an object stays only
        // in the group this map returns for its id.
        var membership = CadGroupHierarchy.CreateDirectMembership(document);
        // Lock state moves from locked groups onto their member objects, because the groups may be
        // dropped or changed below.
        var lockedIds = document.Groups.Where(group => group.IsLocked).SelectMany(group => group.MemberObjectIds).ToHashSet();
        // A new ProjectId and a revision of 0 mark the result as a separate project.
        document = document with
        {
            ProjectId = Guid.NewGuid(),
            Revision = 0,
            DesignData = null,
            Items = null,
            ActiveItemId = null,
            Objects = document.Objects.Select(item =>
            {
                // System-font text loses its generated source, so only its geometry remains.
                var retained = lockedIds.Contains(item.Id) ? item with { IsLocked = true } : item;
                return retained with { ItemId = null,
                    GeneratedSource = item.GeneratedSource?.Kind == CadGeneratedSourceKind.SystemText
                        ? null : item.GeneratedSource };
            }).ToArray(),
            Groups = document.Groups
                .Where(group => !group.IsBooleanDisabled)
                .Select(group => group with
                {
                    ParentGroupId = null,
                    IsBooleanDisabled = false,
                    MemberObjectIds = group.MemberObjectIds.Where(id => membership[id] == group.Id).ToArray()
                })
                .Where(group => group.MemberObjectIds.Count >= 2)
                .ToArray()
        };
        var snapshot = source with { Document = document, SourceVersion = 4, BusinessMetadata = null,
            SourceFormatFamily = "selritia", SourceEncoding = "json", SourceContainerVersion = null };
        using var counter = new CountingStream();
        await CadProjectSerializer.SaveAsync(snapshot, counter, cancellationToken).ConfigureAwait(false);
        // Each loss is decided from the original source, not from the rewritten document.
        var converted = new List<string>();
        if (source.Document.Assembly is not null)
            converted.Add("装配定义、用途、固定连接、安装锚点、展示步骤、视角及历史打印布局；仅保留源建模位置 / Assembly metadata and poses; source modeling coordinates only");
        if (source.Document.Items is not null)
            converted.Add("单物品身份与两套摆放记录；实体源坐标保留 / Item identity and placement records; source geometry retained");
        if (bake)
            converted.Add("程序与直接覆盖 / Program and direct overrides");
        if (flattened > 0)
            converted.Add("嵌套或暂停组 / Nested or suspended groups");
        if (source.Document.DesignData is not null)
            converted.Add("设计语义、输入、参考资产、模板来源、历史、验证与谱系 / Design semantics, inputs, assets, template sources, history, validation and lineage");
        if (source.BusinessMetadata is not null)
            converted.Add("工程业务资料 / Project business metadata");
        if (source.Document.Objects.Any(item => item.GeneratedSource?.Kind == CadGeneratedSourceKind.SystemText))
            converted.Add("系统字体文字的字体与排版（只保留几何，不能再改字） / System font text font and layout (geometry kept, text no longer editable)");
        // The object count is reported as 0 when the document was baked.
        var report = new DesktopMobileConversionReport(bake ? 0 : document.Objects.Count, bake,
            flattened, counter.Length, 52_428_800) { Losses = converted };
        // Lineage records the source, the rewritten document and a copy of the loss list.
        return new(snapshot, report) { CompatibilityLineage = CadDesignLineageService.Create(
            source, document, "selritia-json-v4", "compatibility", [.. converted]) };
    }

    public static async Task<DesktopMobileExportResult> SaveAsync(
        DesktopMobileProjectPreview preview,
        string path,
        CancellationToken cancellationToken = default,
        CadProjectResourceBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // The size check runs before the extension check.
        if (!preview.Report.FitsTarget)
            throw new InvalidDataException("移动工程超过 50 MiB，无法导出。");
        if (!Path.GetExtension(path).Equals(".selritia", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("移动副本必须使用 .selritia 后缀。", nameof(path));
        string? reportPath = null;
        // In the code here, only PrepareAsync sets CompatibilityLineage, so only its previews get
        // an exchange report.
        if (preview.CompatibilityLineage is { } lineage)
        {
            CadDesignLineageService.Validate(lineage);
            using var targetBytes = new MemoryStream();
            // The snapshot is serialized again into memory so the report can hash the exact bytes.
            // GetBuffer can be longer than the data, so it is cut to Length, and the checked cast
            // throws above int.MaxValue.
            await CadProjectSerializer.SaveAsync(preview.Snapshot, targetBytes, cancellationToken).ConfigureAwait(false);
            var report = new CadDesignExchangeReport(1, lineage,
                CadDesignArchiveContract.Hash(targetBytes.GetBuffer().AsSpan(0, checked((int)targetBytes.Length))),
                CadDesignArchiveContract.DesignContentHash(preview.Snapshot));
            // Example: for "a.selritia" the report path is the full path of "a.selritia", then
            // ".", the 32-hex-digit exchange id and ".exchange.json".
            reportPath = Path.GetFullPath(path) + "." + lineage.ExchangeId.ToString("N")
                + ".exchange.json";
            Directory.CreateDirectory(Path.GetDirectoryName(reportPath)!);
            var reportBytes = CadCanonicalJson.Write(report);
            // The report is written before the atomic project save starts.
            await File.WriteAllBytesAsync(reportPath, reportBytes, cancellationToken).ConfigureAwait(false);
        }
        await CadProjectFileService.SaveAtomicAsync(
            preview.Snapshot,
            path,
            budget ?? CadProjectResourceBudget.Default,
            cancellationToken).ConfigureAwait(false);
        // The report path is null when there was no lineage.
        return new(Path.GetFullPath(path), reportPath);
    }

    /// <summary>
    /// A write-only stream that keeps bytes nowhere and only adds each write's length. The sum is
    /// checked, so overflow throws, and Position reports that running total.
    /// </summary>
    private sealed class CountingStream : Stream
    {
        private long _length;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _length;
        public override long Position { get => _length; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override void Write(byte[] buffer, int offset, int count) => _length = checked(_length + count);
        public override void Write(ReadOnlySpan<byte> buffer) => _length = checked(_length + buffer.Length);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
