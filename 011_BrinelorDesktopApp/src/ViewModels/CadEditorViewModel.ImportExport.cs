/*
 * Opens or recovers a project and exports the active design to STL, OBJ or GLB. It also imports
 * 3MF, STL, SVG, OBJ and GLB files and drawn outlines as standalone CadDocument fragments that are
 * handed to the preview pipeline before they reach the design. Every public method sets IsBusy
 * and, in a finally block, clears it and calls NotifyStateProperties, so the UI refreshes even
 * when a step throws or is cancelled. Imports check EnsureImportAllowed and do their heavy parsing
 * on the thread pool, then center the objects, preview the fragment, rebuild the object tree and
 * refit the camera. Exports capture a nameplate output epoch first, then send item-output or
 * assembly documents through preflight and compile plain documents through _meshCompiler. Batch
 * imports check counts and sizes up front, hand a single file to the matching single-file method,
 * and drop the whole batch if the project, its revision or the command draft changed while files
 * were being read.
 */
#pragma warning disable CS1591
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Editing;
using TorviNia.Core.Exporting;
using TorviNia.Core.Operations;
using TorviNia.Core.Services;
using TorviNia.Geometry;
using TorviNia.Importing.Svg;
using TorviNia.Importing.Services;
using TorviNia.Core.Importing;
using TorviNia.Core.Procedural;
using TorviNia.Rendering.Importing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Within this file it is only ever set to null, once a project has loaded successfully.
    /// </summary>
    private Guid? _convertedProgramId;
    /// <summary>
    /// Caps the file count for both batch imports: 1 to 64 files are accepted, while 0 or 65 throw
    /// before any file is read.
    /// </summary>
    private const int SplitCollarFrozenScopeLimit = 64;

    /// <summary>
    /// Returns false only when the session reports that nothing was loaded. Cancellation and load
    /// failures come out as exceptions, and the finally block still clears IsBusy.
    /// </summary>
    public async Task<bool> LoadProjectAsync(string path, CancellationToken cancellationToken = default, bool importCopy = false, bool recover = false, bool discardTemplateDraft = false)
    {
        // 打开/恢复会替换整份设计。活动的手动预览和代码块的预览都不能存活到新工程；
        // 先明确失败而不是把同一份草图静默转移到用户没有选择的其它文件。
        if (IsNativeDraftActive || IsManualCommandActive)
        {
            throw new InvalidOperationException("请先应用或放弃建模草稿。");
        }
        // Runs before IsBusy is set and outside the try, so if it throws, the busy flag and status
        // are left untouched.
        PrepareDesignReplacement(discardTemplateDraft);
        IsBusy = true;
        SetCadDisplayStatus(
            DesktopDisplayMessage.Resource("Cad.Status.ProjectLoading"));
        try
        {
            // The session does the actual load; importCopy and recover go through unchanged, and
            // null is passed as its second argument.
            var loaded = await _session.LoadWithApprovalAsync(path, null, cancellationToken, importCopy, recover);
            // Nothing below runs on this path, so editor mode, template state and selection keep
            // their values from before the call.
            if (!loaded)
            {
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Resource("Design.Action.Cancelled"));
                return false;
            }
            _convertedProgramId = null;
            // 这是唯一的入口模式绑定。普通设计默认 UI，取消切到高级同样只是
            // 编辑器偏好；不得把样本文件类别当成能力。
            SetEditorModeCore(IsAssemblyEditor ? DesktopCadEditorModePreference.Assembly : IsSimpleEditor ? DesktopCadEditorModePreference.Simple : DesktopCadEditorModePreference.Professional, _session.FormatReadOnlyReason != null);
            // Template insert mode, presentation context and re-edit state are reset before the
            // selection, references and object tree are rebuilt for the newly loaded design.
            SelectTemplateInsertMode(CadTemplateInsertMode.ReplaceCurrent);
            ClearTemplatePresentationContext();
            ClearTemplateReedit();
            // The restored selection is trimmed before the reference presentation and tree
            // refresh, so those two steps see only the kept selection.
            KeepRestoredSelectionWithinActiveItem();
            UpdateReferencePresentation();
            RefreshObjectTree();
            // Awaited before the success status is set, so "project opened" appears only after the
            // preview refresh has finished without throwing.
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: true, cancelScheduledRefresh: true);
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.ProjectOpened",
                    DesktopDisplayMessage.Raw(_session.ProjectName)));
            return true;
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    public async Task ExportStlAsync(string path, CancellationToken cancellationToken = default)
    {
        if (UseItemOutput(_session.Document))
        {
            // Forces the merged STL mode for item output. Single throws if CadItemStlModes does
            // not contain exactly one entry keyed "merged".
            SelectedCadItemStlMode = CadItemStlModes.Single(x => x.Key == "merged");
            await PrepareCadOutputPreviewAsync(CadOutputIntent.ExportStl, cancellationToken);
            // This method cannot answer layout or warning prompts itself, so a preview that can't
            // be confirmed, or one with any warning, throws instead of writing the file.
            if (!CanConfirmCadOutputPreview || HasCadOutputPreviewWarning)
            {
                throw new InvalidOperationException("物品输出需要在预检面板确认布局或警告。");
            }
            await ConfirmCadOutputPreviewAsync(path, cancellationToken);
            return;
        }
        // For STL this capture happens only after the item-output branch, so that branch runs
        // under the caller's original token. Disposal at method exit ends the epoch.
        using var nameplateOutput = CaptureNameplateOutputEpoch(cancellationToken);
        // Every later await in this method observes the epoch's token instead of the caller's.
        cancellationToken = nameplateOutput.Token;
        if (_session.Document.Assembly is not null)
        {
            await ExportAssemblyThroughPreflightAsync(CadOutputIntent.ExportStl, path, cancellationToken);
            return;
        }
        // Reached only for documents that are neither item output nor assemblies, so only plain
        // documents face this check here.
        EnsureFormalDocumentOutputAllowed();
        IsBusy = true;
        SetCadDisplayStatus(
            DesktopDisplayMessage.Resource("Cad.Status.ExportCompiling"));
        try
        {
            // The status reports the triangle count returned by the compiler.
            var result = await _meshCompiler.ExportStlAsync(
                CreateApplicationOutputDocument(), path, cancellationToken);
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.ExportedStl",
                    result.TriangleCount));
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    /// <summary>
    /// Unlike STL, item-output documents here take the same preflight route as assemblies, with no
    /// forced merge mode or warning check in this method.
    /// </summary>
    public async Task ExportObjAsync(string path, CancellationToken cancellationToken = default)
    {
        using var nameplateOutput = CaptureNameplateOutputEpoch(cancellationToken);
        cancellationToken = nameplateOutput.Token;
        // The epoch is captured before this branch, so both the preflight route and the direct
        // compile use the epoch token.
        if (UseItemOutput(_session.Document) || _session.Document.Assembly is not null)
        {
            await ExportAssemblyThroughPreflightAsync(CadOutputIntent.ExportObj, path, cancellationToken);
            return;
        }
        EnsureFormalDocumentOutputAllowed();
        IsBusy = true;
        try
        {
            // The status reports how many files the result lists, rather than a triangle count.
            var result = await _meshCompiler.ExportObjAsync(
                CreateApplicationOutputDocument(), path, cancellationToken);
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.ExportedObj",
                    result.AllFiles.Count));
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    public async Task ExportGlbAsync(string path, CancellationToken cancellationToken = default)
    {
        // GLB 同样捕获铭牌输出快照，并由单一 mesh compiler 应用。
        using var nameplateOutput = CaptureNameplateOutputEpoch(cancellationToken);
        cancellationToken = nameplateOutput.Token;
        if (UseItemOutput(_session.Document) || _session.Document.Assembly is not null)
        {
            await ExportAssemblyThroughPreflightAsync(CadOutputIntent.ExportGlb, path, cancellationToken);
            return;
        }
        EnsureFormalDocumentOutputAllowed();
        IsBusy = true;
        try
        {
            // The status reports the byte length of the GLB data that was produced.
            var result = await _meshCompiler.ExportGlbAsync(
                CreateApplicationOutputDocument(), path, cancellationToken);
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.ExportedGlb",
                    result.Data.Length));
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    /// <summary>
    /// Simple mode reads and parses the bytes here and keeps the reader's notices; other modes read
    /// through ModelWorkspaceService. Either way the centered fragment is previewed as a new item.
    /// </summary>
    public async Task ImportThreeMfAsync(string path, CancellationToken cancellationToken = default)
    {
        EnsureImportAllowed();
        IsBusy = true;
        try
        {
            // 导入结果必须先作为独立预览文档，工作区成功返回后再替换当前设计。
            TorviNia.Importing.Services.ThreeMfCadResult? simpleResult = null;
            CadDocument fragment;
            if (IsSimpleEditor)
            {
                var info = new FileInfo(path);
                // 50 MiB is 52,428,800 bytes. The size comes from file metadata, so an oversized
                // file is rejected before it is read into memory.
                if (info.Length > 50 * 1024 * 1024)
                {
                    throw new InvalidDataException("3MF 超过 50 MiB。");
                }
                var simpleBytes = await File.ReadAllBytesAsync(path, cancellationToken);
                // Parsing runs on the thread pool, and the token goes both to the reader and to
                // Task.Run.
                simpleResult = await Task.Run(() => ThreeMfCadReader.Read(simpleBytes, cancellationToken), cancellationToken);
                // Provenance records the file name and the raw bytes with the fragment.
                fragment = CadImportProvenance.Attach(simpleResult.Document, Path.GetFileName(path), simpleBytes);
            }
            else
            {
                fragment = await ModelWorkspaceService.ReadCadThreeMfAsync(path, cancellationToken);
            }
            await PreviewImportedFragmentAsync(
                fragment.ReplaceObjects(CenterImportedObjects(fragment.Objects)), cancellationToken,
                createNewItem: true, placeNewItemInFreeSpace: false);
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: true,
                cancelScheduledRefresh: true);
            // Non-simple imports report the object count. Simple imports show the reader's notices
            // joined by newlines, which is an empty message when there are none.
            SetCadDisplayStatus(simpleResult is null
                ? DesktopDisplayMessage.Resource("Cad.Status.Imported3mf",
                    fragment.Objects.Count)
                : DesktopDisplayMessage.Raw(string.Join("\n", simpleResult.Notices)));
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    public async Task ImportStlAsync(
        string fileName, byte[] data, CancellationToken cancellationToken = default)
    {
        EnsureImportAllowed();
        // The null check comes after EnsureImportAllowed, so a disallowed import throws that error
        // first, even when data is null.
        ArgumentNullException.ThrowIfNull(data);
        IsBusy = true;
        try
        {
            // Parsing and item creation run as two separate thread-pool steps, and both observe
            // the token.
            var mesh = await Task.Run(
                () => StlMeshImporter.Import(data), cancellationToken);
            var item = await Task.Run(() => ImportedMeshFactory.CreateOwned(
                mesh, Path.GetFileNameWithoutExtension(fileName), cancellationToken), cancellationToken);
            await PreviewImportedFragmentAsync(CadImportProvenance.Attach(
                CadDocument.Empty.AddRange(CenterImportedObjects([item])), fileName, data),
                cancellationToken, createNewItem: true, placeNewItemInFreeSpace: false);
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: true,
                cancelScheduledRefresh: true);
            // Triangles are counted as indices divided by three, so 36 indices report 12.
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.ImportedStl",
                    mesh.TriangleIndices.Length / 3));
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    /// <summary>3MF 多站点批量导入内存封顶与 STL 对齐。一个文件仍走原流程和文案。</summary>
    public async Task ImportThreeMfBatchAsync(
        IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        // Every check before the try throws without touching IsBusy or the document.
        EnsureImportAllowed();
        ArgumentNullException.ThrowIfNull(paths);
        // An empty list and a list of more than SplitCollarFrozenScopeLimit paths are both
        // rejected.
        if (paths.Count is < 1 or > SplitCollarFrozenScopeLimit)
        {
            throw new InvalidDataException("3MF 批量导入数量无效。");
        }
        long totalBytes = 0;
        foreach (var path in paths)
        {
            // The extension test ignores case, so ".3MF" passes while ".zip" or a missing
            // extension fails.
            if (string.IsNullOrWhiteSpace(path)
                || !string.Equals(Path.GetExtension(path), ".3mf", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("3MF 文件路径无效。");
            }
            var length = new FileInfo(path).Length;
            if (length > 50 * 1024 * 1024)
            {
                throw new InvalidDataException("3MF 超过 50 MiB。");
            }
            // The total is checked as it grows, so the first file that takes it over 200 MiB
            // fails. Four files of exactly 50 MiB each (209,715,200 bytes) still pass.
            totalBytes += length;
            if (totalBytes > 200L * 1024 * 1024)
            {
                throw new InvalidDataException("3MF 批量导入总量超过 200 MiB。");
            }
        }
        // One file uses the single import, which checks the size again; the project snapshot below
        // is not taken on this path.
        if (paths.Count == 1)
        {
            // 单站点的进度文案、ImportedThreeMf 语义和既有节点顺序保持完全原状。
            await ImportThreeMfAsync(paths[0], cancellationToken);
            return;
        }
        // 回到 UI 线程的放置阶段要拒绝“读盘期间换了工程 / 换了草图”的结果，
        // 否则会把只对旧文档成立的结果接到新文档上。任一变化都整批作废。
        var projectId = _session.Document.ProjectId;
        long revision = _session.Document.Revision;
        // The editor mode is captured once, so every file in the batch goes through the same
        // reader even if the mode changes during the reads.
        var simpleEditor = IsSimpleEditor;
        IsBusy = true;
        try
        {
            // 批量导入属于一次布局命令；不得逐个文件执行完整导入预览流水线。
            var fragments = new List<CadDocument>(paths.Count);
            // Files are read one after another, and each fragment is centered on its own before it
            // is added to the list.
            foreach (var path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                CadDocument fragment;
                if (simpleEditor)
                {
                    var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
                    var read = await Task.Run(() => ThreeMfCadReader.Read(bytes, cancellationToken), cancellationToken);
                    fragment = CadImportProvenance.Attach(read.Document, Path.GetFileName(path), bytes);
                }
                else
                {
                    fragment = await ModelWorkspaceService.ReadCadThreeMfAsync(path, cancellationToken);
                }
                fragments.Add(fragment.ReplaceObjects(CenterImportedObjects(fragment.Objects)));
            }
            // The token is checked once more after the last read, so a cancellation that arrives
            // at that point throws before any project check or preview.
            cancellationToken.ThrowIfCancellationRequested();
            // Either a different project or a new revision voids the whole batch; no fragment is
            // previewed.
            if (_session.Document.ProjectId != projectId
                || _session.Document.Revision != revision)
            {
                throw new InvalidOperationException("导入期间工程已改变，请重新选择文件。");
            }
            // 后台读盘等待期间用户仍可新建/拖动组件；命中新草图便整批作废。
            if (_session.CommandDraft is not null)
            {
                throw new InvalidOperationException("请先完成当前命令。");
            }
            // Fragments and file names go in the same order as the paths, so names line up by
            // index.
            await PreviewImportedBatchAsync(fragments,
                [.. paths.Select(path => Path.GetFileName(path))], cancellationToken);
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    /// <summary>STL 批量导入，语义与 3MF/SVG 批量对齐：≤64 个、总量 ≤200 MiB，
    /// 单文件仍走与原先完全相同的单次导入流水线。多个文件先各自生成临时文档，
    /// 再作为一批预览，成功后再替换，使大批量导入无需依赖大型回滚快照。</summary>
    public async Task ImportStlBatchAsync(
        IReadOnlyList<(string FileName, byte[] Data)> files, CancellationToken cancellationToken = default)
    {
        EnsureImportAllowed();
        ArgumentNullException.ThrowIfNull(files);
        // Uses the same count bounds as the 3MF batch.
        if (files.Count is < 1 or > SplitCollarFrozenScopeLimit)
        {
            throw new InvalidDataException("STL 批量导入数量无效。");
        }
        long totalBytes = 0;
        foreach (var file in files)
        {
            // A blank name, a null byte array or an array over 52,428,800 bytes all raise the same
            // error.
            if (string.IsNullOrWhiteSpace(file.FileName) || file.Data is null
                || file.Data.Length > 50 * 1024 * 1024)
            {
                throw new InvalidDataException("STL 文件名或文件大小无效。");
            }
            totalBytes += file.Data.Length;
            if (totalBytes > 200L * 1024 * 1024)
            {
                throw new InvalidDataException("STL 批量导入总量超过 200 MiB。");
            }
        }
        // The single-file path passes the caller's own array on, so the data is not copied.
        if (files.Count == 1)
        {
            // 单文件保持既有 ImportStlAsync（含其收尾提示），避免 byte 数组二次拷贝。
            await ImportStlAsync(files[0].FileName, files[0].Data, cancellationToken);
            return;
        }
        // No editor mode is captured here, because STL parsing is the same in every mode.
        var projectId = _session.Document.ProjectId;
        long revision = _session.Document.Revision;
        IsBusy = true;
        try
        {
            var fragments = new List<CadDocument>(files.Count);
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var mesh = await Task.Run(
                    () => StlMeshImporter.Import(file.Data), cancellationToken);
                var item = await Task.Run(() => ImportedMeshFactory.CreateOwned(
                    mesh, Path.GetFileNameWithoutExtension(file.FileName), cancellationToken), cancellationToken);
                // Each file becomes its own one-object document, centered and tagged with its own
                // name and bytes.
                var document = CadDocument.Empty.AddRange(CenterImportedObjects([item]));
                fragments.Add(CadImportProvenance.Attach(document, file.FileName, file.Data));
            }
            cancellationToken.ThrowIfCancellationRequested();
            // These checks match the 3MF batch: a different project, a new revision or an open
            // command draft voids the entire batch.
            if (_session.Document.ProjectId != projectId
                || _session.Document.Revision != revision)
            {
                throw new InvalidOperationException("导入期间工程已改变，请重新选择文件。");
            }
            if (_session.CommandDraft is not null)
            {
                throw new InvalidOperationException("请先完成当前命令。");
            }
            await PreviewImportedBatchAsync(fragments,
                [.. files.Select(file => file.FileName)], cancellationToken);
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    /// <summary>导入或直接绘制的闭合线稿替换当前设计，默认不混入现有零件。
    /// 坐标先规范到目标工作面本地坐标，再生成实体并变换到世界坐标。</summary>
    public async Task CreateScribbleAsync(
        CadScribbleDocument document, double width, double height, double thickness,
        CancellationToken cancellationToken = default)
    {
        EnsureImportAllowed();
        ArgumentNullException.ThrowIfNull(document);
        IsBusy = true;
        SetCadDisplayStatus(
            DesktopDisplayMessage.Resource("Cad.Status.ScribbleGenerating"));
        try
        {
            // Contours are built from the outline at the given width and height, then extruded to
            // the given thickness. Section rings come from the same contours, so they match the
            // solid.
            var (mesh, sections) = await Task.Run(() =>
            {
                var contours = CadScribbleGeometryBuilder.BuildContours(
                    document, width, height, cancellationToken);
                var solid = CadContourExtruder.Extrude(contours, thickness, cancellationToken: cancellationToken);
                var cuttingPlanes = CadContourExtruder.ExtractSections(contours, cancellationToken: cancellationToken);
                return (solid, cuttingPlanes);
            }, cancellationToken);
            // The background work may finish without checking the token, so this check stops the
            // method before anything is built or previewed.
            cancellationToken.ThrowIfCancellationRequested();
            // The sketch object gets a localized name, a fixed color, the "custom.scribble" shape
            // id and a generated source that keeps the original outline document.
            var item = ImportedMeshFactory.Create(mesh, CadTexts["Cad.Display.SketchObjectName"], "#36C6D3") with
            {
                ShapeDefinitionId = "custom.scribble",
                GeneratedSource = new CadGeneratedSource
                {
                    Kind = CadGeneratedSourceKind.Scribble,
                    Scribble = document
                }
            };
            // Each section becomes a procedural input asset named after the item plus a space and
            // a 1-based index, so the third section is the item name followed by " 3".
            var assets = sections.Select((rings, index) =>
            {
                var section = new CadSectionDefinition(rings.Select(ring => ring
                    .Select(point => new CadVector2(point.X, point.Y)).ToArray()).ToArray());
                return new CadProceduralInputAsset(
                    Guid.NewGuid(), item.Name + " " + (index + 1), CadProceduralInputKind.Section, 1)
                {
                    Section = section,
                    SourceObjectId = item.Id,
                    SourceSummary = "Scribble",
                    SourceFingerprint = Convert.ToHexString(
                        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(section)))
                };
            }).ToArray();
            // Off the build plate, the object is not centered. Its origin is placed at local (0,
            // 0, half its height) on the workplane, mapped to world coordinates, and turned to the
            // workplane's rotation.
            if (_session.Workplane != CadWorkplane.BuildPlate)
            {
                var size = item.Transform.Size;
                item = item with
                {
                    Transform = item.Transform with
                    {
                        Position = CadWorkplaneService.LocalToWorld(_session.Workplane,
                            new CadVector3(0, 0, size.Z / 2)),
                        RotationDegrees = CadWorkplaneService.GetObjectRotationDegrees(_session.Workplane)
                    }
                };
                // Scribbles are previewed with createNewItem false on both branches, together with
                // their section assets.
                await PreviewImportedFragmentAsync(CadDocument.Empty.Add(item), cancellationToken, assets,
                    createNewItem: false, placeNewItemInFreeSpace: false);
            }
            else
            {
                await PreviewImportedFragmentAsync(
                    CadDocument.Empty.AddRange(CenterImportedObjects([item])),
                    cancellationToken, assets,
                    createNewItem: false, placeNewItemInFreeSpace: false);
            }
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: true,
                cancelScheduledRefresh: true);
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.ScribbleCreated",
                    mesh.TriangleIndices.Length / 3));
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    public async Task ImportSvgAsync(
        string fileName, byte[] data, double extrusionThickness,
        CancellationToken cancellationToken = default)
    {
        EnsureImportAllowed();
        ArgumentNullException.ThrowIfNull(data);
        IsBusy = true;
        try
        {
            // The reader returns both the extruded objects and the inputs it kept; those inputs
            // are passed on as assets with the fragment.
            var result = await Task.Run(() => SvgDocumentReader.ImportWithRetainedInputs(data,
                Path.GetFileNameWithoutExtension(fileName), extrusionThickness,
                cancellationToken), cancellationToken);
            // As with scribbles, SVG fragments are previewed with createNewItem false, while 3MF,
            // STL, OBJ and GLB imports ask for a new item.
            await PreviewImportedFragmentAsync(CadImportProvenance.Attach(CadDocument.Empty.AddRange(
                CenterImportedObjects(result.Objects)), fileName, data), cancellationToken,
                result.Inputs, createNewItem: false, placeNewItemInFreeSpace: false);
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: true,
                cancelScheduledRefresh: true);
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.ImportedSvg",
                    result.Objects.Count));
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    public async Task ImportObjAsync(string objFileName,
        IReadOnlyDictionary<string, byte[]> resources,
        ImportedModelLengthUnit sourceUnit,
        CancellationToken cancellationToken = default)
    {
        EnsureImportAllowed();
        IsBusy = true;
        try
        {
            // resources is not null-checked here; the importer receives it as given, along with
            // the OBJ file name.
            var imported = await Task.Run(
                () => ObjModelImportService.Import(objFileName, resources, cancellationToken),
                cancellationToken);
            // Sizes are rescaled from the unit the caller chose before centering, so centering
            // works on the normalized sizes.
            var normalized = ImportedModelUnitNormalizer.ApplyExplicitUnit(imported.Objects,
                sourceUnit);
            await PreviewImportedFragmentAsync(CadImportProvenance.Attach(
                CadDocument.Empty.AddRange(CenterImportedObjects(normalized.Objects)),
                objFileName, resources[objFileName]), cancellationToken,
                createNewItem: true, placeNewItemInFreeSpace: false);
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: true,
                cancelScheduledRefresh: true);
            // The status shows the normalized object count next to the number of importer
            // warnings.
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.ImportedObj",
                    normalized.Objects.Count, imported.Warnings.Count));
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    /// <summary>导入显式单文件 binary GLB。纹理或外链 buffer 会在通用 glTF reader
    /// 中直接失败，不会读取附近的同名资源。</summary>
    public async Task ImportGlbAsync(
        string fileName, byte[] data, CancellationToken cancellationToken = default)
    {
        EnsureImportAllowed();
        ArgumentNullException.ThrowIfNull(data);
        IsBusy = true;
        try
        {
            // A read-only stream over the caller's array is disposed asynchronously when the
            // method exits.
            await using var stream = new MemoryStream(data, writable: false);
            var result = await GlbCadImportService.ImportAsync(stream,
                Path.GetFileNameWithoutExtension(fileName), cancellationToken);
            // The imported document keeps its own data, and only its object list is replaced with
            // centered copies.
            await PreviewImportedFragmentAsync(
                result.Document.ReplaceObjects(CenterImportedObjects(result.Document.Objects)),
                cancellationToken,
                createNewItem: true, placeNewItemInFreeSpace: false);
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: true,
                cancelScheduledRefresh: true);
            // The status shows the mesh and material counts reported by the import result.
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.ImportedGlb",
                    result.MeshCount, result.MaterialCount));
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }
}
