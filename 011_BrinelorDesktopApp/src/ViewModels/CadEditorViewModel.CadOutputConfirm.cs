/*
 * Finishes a CAD output that an earlier preflight prepared, using the document, item ids, scope,
 * meshes and per-template devices that the preflight froze into fields. The method checks photo
 * plaque blockers first. For each template that has an open edit session, it then runs an
 * interactive 2D gate, re-checks that the frozen source is still current, and collects that
 * template's blockers. Once every check passes, it writes STL, OBJ, GLB or 3MF files, or hands
 * files to the slice handler. It then records per-template outputs and closes the preview. Every
 * await is followed by a currency check against _cadOutputGeneration and the frozen field
 * references, because a newer preflight or an edit can replace them while the method is suspended.
 */
using System.Net.Http;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Update.Core;
using TorviNia.AiClient;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Workspace;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Clipper2Lib;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Exporting;
using TorviNia.Core.Importing;
using Telrabex.SharpEngine.Cameras;
using Quaternion = System.Numerics.Quaternion;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// There are three ways out without writing anything. A declined 2D gate marks the output stale
    /// and returns normally. A blocker throws TemplateOutputBlockedException. A changed source
    /// throws InvalidOperationException. In every one of these exits the preview stays open and
    /// nothing is recorded.
    /// </summary>
    private async Task ConfirmCadOutputAsync(string? exportPath, CancellationToken token)
    {
        using CancellationTokenSource linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            token,
            _cadOutputCancellation?.Token ?? CancellationToken.None);
        CancellationToken cancellation = linkedCancellation.Token;
        // The generation is captured once, here. If a later preflight bumps _cadOutputGeneration,
        // every following IsCadOutputExportStillCurrent call fails and this confirmation aborts.
        long generation = _cadOutputGeneration;
        // Each of these frozen fields is set by the preflight. If any one is null there is nothing
        // valid to confirm, so the method throws before doing any work.
        var document = _cadOutputItemDocument ?? throw new InvalidOperationException("缺少已冻结的物品源。");
        var ids = _cadOutputItemIds ?? throw new InvalidOperationException("缺少已冻结的物品范围。");
        var scope = _cadOutputItemScope ?? throw new InvalidOperationException("缺少物品资格摘要。");
        var meshes = _cadOutputPreparedMeshes
            ?? throw new InvalidOperationException("预检网格已失效，请重新预检。");
        // A device captured at preflight is preferred. Only when none was stored is the device
        // computed from current state, so recording later uses the same device the preview was
        // built from. The same pattern repeats for each template below.
        var preparedPlanter = _cadOutputPreparedPlanterDevice ?? PlanterOutputDevice();
        var preparedPlantClip = _cadOutputPreparedPlantClipDevice ?? PlantClipOutputDevice();
        var preparedFlowerFrog = _cadOutputPreparedFlowerFrogDevice ?? FlowerFrogOutputDevice();
        var preparedPictureFrame = _cadOutputPreparedPictureFrameDevice ?? PictureFrameOutputDevice();
        var preparedHolidayPendant = _cadOutputPreparedHolidayPendantDevice ?? HolidayPendantOutputDevice();
        var preparedPatternCoaster = _cadOutputPreparedPatternCoasterDevice ?? PatternCoasterOutputDevice();
        var preparedPhotoPlaque = _cadOutputPreparedPhotoPlaqueDevice ?? PhotoPlaqueOutputDevice();
        var preparedCookieCutter = _cadOutputPreparedCookieCutterDevice ?? CookieCutterOutputDevice();
        var preparedHandStamp = _cadOutputPreparedHandStampDevice ?? HandStampOutputDevice();
        var preparedStencil = _cadOutputPreparedStencilDevice ?? StencilOutputDevice();
        var preparedEmbossTool = _cadOutputPreparedEmbossToolDevice ?? EmbossToolOutputDevice();
        var preparedNapkinRing = _cadOutputPreparedNapkinRingDevice ?? NapkinRingOutputDevice();
        var preparedBookmark = _cadOutputPreparedBookmarkDevice ?? BookmarkOutputDevice();
        var preparedBearingHousing = _cadOutputPreparedBearingHousingDevice ?? BearingHousingOutputDevice();
        var preparedBushing = _cadOutputPreparedBushingDevice ?? BushingOutputDevice();
        var preparedSplitCollar = _cadOutputPreparedSplitCollarDevice ?? SplitCollarOutputDevice();

        // Only slice handoff uses the editable task name; file exports take the session's project
        // name. The intent is read once and used for the rest of the method.
        string taskName = CurrentCadOutputIntent == CadOutputIntent.SendToSlice
            ? EffectiveCadOutputTaskName
            : _session.ProjectName;
        CadOutputIntent intent = CurrentCadOutputIntent;
        // Center-drop is on only when the prepared placement key is exactly "center"; any other
        // key, or null, keeps the layout.
        bool centerDrop = _cadOutputPreparedPlacementKey == "center";
        cancellation.ThrowIfCancellationRequested();
        // This first check happens before anything awaits, and catches changes made between
        // preflight and confirm.
        if (!IsCadOutputExportStillCurrent(generation, ids, document, scope))
            throw new InvalidOperationException("物品源已改变，请重新预检。");
        // Photo plaque blockers need no interactive gate, so they are checked before the gates
        // run. Marking the output stale and disabling confirm forces the user to run preflight
        // again instead of retrying.
        if (ids.Select(PhotoPlaqueOutputBlock).OfType<TemplateOutputBlock>().ToArray() is { Length: > 0 } photoBlockers)
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(photoBlockers);
        }
        // The cookie cutter 2D gate only runs when a cookie cutter edit session is open and at
        // least one frozen id belongs to it.
        bool pass2d = _ccsEdit is not null
            && ids.Any(IsCookieCutterSessionMember);
        // If the user declines the gate, the output is marked stale and the method returns without
        // an exception, so the caller sees a normal finish with no files written.
        if (pass2d && !await PassCookieCutter2DGateAsync(
                CadTexts["Design.CookieCutter.Target.Output"]))
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            return;
        }
        // The gate awaited user interaction, and the document or preflight may have changed in the
        // meantime. The source is therefore re-checked before any blocker is computed.
        if (!IsCadOutputExportStillCurrent(generation, ids, document, scope))
            throw new InvalidOperationException("物品源已改变，请重新预检。");
        // Blockers have two parts: per-item blockers, plus identity blockers computed over the
        // whole id set at once. Either kind aborts the output.
        if (ids.Select(CookieCutterOutputBlock).OfType<TemplateOutputBlock>()
                .Concat(CookieCutterIdentityOutputBlocks(ids.ToHashSet())).ToArray() is { Length: > 0 } cookieCutterBlockers)
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(cookieCutterBlockers);
        }
        // The hand stamp follows the same sequence as the cookie cutter: a conditional gate, a
        // currency re-check, then per-item and identity blockers.
        bool passHand2d = _hstEdit is not null && ids.Any(IsHandStampSessionMember);
        if (passHand2d && !await PassHandStamp2DGateAsync(
                CadTexts["Design.HandStamp.Target.Output"]))
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            return;
        }
        if (!IsCadOutputExportStillCurrent(generation, ids, document, scope))
            throw new InvalidOperationException("物品源已改变，请重新预检。");
        if (ids.Select(HandStampOutputBlock).OfType<TemplateOutputBlock>()
                .Concat(HandStampIdentityOutputBlocks(ids.ToHashSet())).ToArray() is { Length: > 0 } handStampBlockers)
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(handStampBlockers);
        }
        // The stencil follows the same gate, re-check and blocker sequence.
        bool pass2dStencil = _stcEdit is not null
            && ids.Any(IsStencilSessionMember);
        if (pass2dStencil && !await PassStencil2DGateAsync(
                CadTexts["Design.Stencil.Target.Output"]))
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            return;
        }
        if (!IsCadOutputExportStillCurrent(generation, ids, document, scope))
            throw new InvalidOperationException("物品源已改变，请重新预检。");
        if (ids.Select(StencilOutputBlock).OfType<TemplateOutputBlock>()
                .Concat(StencilIdentityOutputBlocks(ids.ToHashSet())).ToArray() is { Length: > 0 } stencilOutputBlockers)
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(stencilOutputBlockers);
        }
        // The emboss tool uses the same sequence, with its gate text taken from its own lookup.
        bool passEmbossTool2d = _emtEdit is not null
            && ids.Any(IsEmbossToolSessionMember);
        if (passEmbossTool2d && !await PassEmbossTool2DGateAsync(
                EmtT("Design.EmbossTool.Target.Output")))
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            return;
        }
        if (!IsCadOutputExportStillCurrent(generation, ids, document, scope))
            throw new InvalidOperationException("物品源已改变，请重新预检。");
        if (ids.Select(EmbossToolOutputBlock).OfType<TemplateOutputBlock>()
                .Concat(EmbossToolIdentityOutputBlocks(ids.ToHashSet())).ToArray() is { Length: > 0 } embossToolOutputBlockers)
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(embossToolOutputBlockers);
        }
        // The napkin ring runs its gate before the batch acknowledgement checks that follow.
        bool passNapkinRing2d = _nkrEdit is not null
            && ids.Any(IsNapkinRingSessionMember);
        if (passNapkinRing2d && !await PassNapkinRing2DGateAsync(
                NkrT("Design.NapkinRing.Target.Output")))
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            return;
        }
        if (!IsCadOutputExportStillCurrent(generation, ids, document, scope))
            throw new InvalidOperationException("物品源已改变，请重新预检。");
        // A napkin ring batch acknowledgement that is no longer valid blocks the whole output. The
        // block is attributed to the first frozen id with a single message, rather than to every
        // item.
        if (!NapkinRingBatchAckValid())
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(
                ids.FirstOrDefault(), NkrT("Design.NapkinRing.Output.BatchChanged"));
        }
        // The bookmark batch acknowledgement is checked here, before the bookmark 2D gate runs
        // further down.
        if (!BookmarkBatchAckValid())
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(
                ids.FirstOrDefault(), BmkT("Design.Bookmark.Output.BatchChanged"));
        }
        // Napkin ring blockers are collected only after both batch acknowledgements have passed.
        if (ids.Select(NapkinRingOutputBlock).OfType<TemplateOutputBlock>()
                .Concat(NapkinRingIdentityOutputBlocks(ids.ToHashSet())).ToArray() is { Length: > 0 } napkinRingOutputBlockers)
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(napkinRingOutputBlockers);
        }
        // The bookmark gate is the last interactive step. After the re-check that follows it, the
        // method does not await again until writing starts.
        bool passBookmark2d = _bmkEdit is not null
            && ids.Any(IsBookmarkSessionMember);
        if (passBookmark2d && !await PassBookmark2DGateAsync(
                BmkT("Design.Bookmark.Target.Output")))
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            return;
        }
        if (!IsCadOutputExportStillCurrent(generation, ids, document, scope))
            throw new InvalidOperationException("物品源已改变，请重新预检。");
        if (ids.Select(BookmarkOutputBlock).OfType<TemplateOutputBlock>()
                .Concat(BookmarkIdentityOutputBlocks(ids.ToHashSet())).ToArray() is { Length: > 0 } bookmarkOutputBlockers)
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(bookmarkOutputBlockers);
        }
        // The final blockers for bearing housing, bushing and split collar are computed against
        // the prepared meshes. A null result and an empty list both mean there is no block.
        IReadOnlyList<TemplateOutputBlock>? bearingHousingFinalBlockers =
            BearingHousingFinalOutputBlocks(ids, document, meshes);
        if (bearingHousingFinalBlockers is { Count: > 0 })
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(
                [.. bearingHousingFinalBlockers]);
        }
        // Bushing and split collar blockers also take the recommended-pose items captured at
        // preflight.
        IReadOnlyList<TemplateOutputBlock>? bushingFinalBlockers =
            BushingFinalOutputBlocks(
                ids, document, meshes, _cadOutputPreparedRecommendedItems);
        if (bushingFinalBlockers is { Count: > 0 })
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(
                [.. bushingFinalBlockers]);
        }
        IReadOnlyList<TemplateOutputBlock>? splitCollarFinalBlockers =
            SplitCollarFinalOutputBlocks(
                ids, document, meshes, _cadOutputPreparedRecommendedItems);
        if (splitCollarFinalBlockers is { Count: > 0 })
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(
                [.. splitCollarFinalBlockers]);
        }
        // A fresh preflight of the session document over the frozen ids yields the source hash
        // that is written into the slice source record.
        string sourceSha256 = DesktopItemOutputEligibility.Preflight(
            _session.Document,
            ids,
            scope.PoseSource,
            ItemOutputUse,
            null).RelevantSourceSha256;
        switch (intent)
        {
            // For STL, a path is required. The accent and separate modes write into a sibling
            // folder named after that path.
            case CadOutputIntent.ExportStl:
                var stlPath = exportPath
                    ?? throw new ArgumentException("缺少 STL 输出路径。", nameof(exportPath));
                // With accent output, the chosen path only names the folder. For example,
                // ".../box.stl" gives ".../box-color-parts". The separate flag is passed through
                // to the color-parts writer.
                if (IsAccentOutput)
                {
                    var directory = Path.Combine(
                        Path.GetDirectoryName(Path.GetFullPath(stlPath))!,
                        Path.GetFileNameWithoutExtension(stlPath) + "-color-parts");
                    await DesktopColorPartsOutput.WriteAsync(
                        document, ids, meshes, directory,
                        SelectedCadItemStlMode?.Key == "separate", centerDrop,
                        AccentPartNames,
                        () => IsCadOutputExportStillCurrent(generation, ids, document, scope), cancellation);
                }
                else if (SelectedCadItemStlMode?.Key == "separate")
                {
                    // In separate mode, ".../box.stl" gives ".../box-items". The recommended poses
                    // captured at preflight are passed along.
                    var folder = Path.Combine(
                        Path.GetDirectoryName(Path.GetFullPath(stlPath))!,
                        Path.GetFileNameWithoutExtension(stlPath) + "-items");
                    await DesktopMultiItemOutput.WriteSeparatePreparedAsync(
                        document, ids, meshes, folder, centerDrop,
                        () => IsCadOutputExportStillCurrent(generation, ids, document, scope),
                        cancellation,
                        scope.PoseSource,
                        recommendedPoseItems: _cadOutputPreparedRecommendedItems);
                }
                else
                {
                    // In merged mode, one STL is written at the chosen path. Every writer here
                    // gets the currency predicate and the linked token.
                    await DesktopMultiItemOutput.WriteMergedPreparedAsync(
                    document, ids, meshes, stlPath, centerDrop,
                    () => IsCadOutputExportStillCurrent(generation, ids, document, scope),
                    cancellation,
                    scope.PoseSource);
                }
                break;
            case CadOutputIntent.SendToSlice:
                // Slice handoff requires a configured handler; without one it throws before any
                // file is created.
                if (_sendToSliceHandler is null) throw new InvalidOperationException("尚未配置切片工作区。 ");
                string sliceSourceMode = scope.PoseSource == DesktopItemPoseSource.Edit
                    ? "edit" : "assembly";
                // The separate handoff needs both the prepared "separate" mode and more than one
                // id. A single item goes through the merged branch even when separate was chosen.
                if (_cadOutputPreparedModeKey == "separate" && ids.Length > 1)
                {
                    // The handoff directory belongs to this method until the handler returns. Any
                    // exception, including cancellation, deletes it and then rethrows.
                    string directory = CadSliceHandoffFiles.CreateItemsDirectoryPath();
                    try
                    {
                        // Per-item accent faces are computed only for accent output. Color change
                        // hints are always computed, and are then looked up per item id.
                        Dictionary<Guid, DesktopAccentFaces>? sliceAccents = IsAccentOutput
                            ? SliceAccents(document, meshes) : null;
                        var colorChanges = SliceColorChangeHints(document, meshes);
                        var outputs = await DesktopMultiItemOutput.WriteSeparatePreparedAsync(
                            document, ids, meshes, directory, centerDrop,
                            () => IsCadOutputExportStillCurrent(generation, ids, document, scope),
                            cancellation,
                            scope.PoseSource,
                            true,
                            _cadOutputPreparedRecommendedItems,
                            sliceAccents, true);
                        // The write awaited, so the token and the source are checked once more,
                        // right before the handler receives the files.
                        cancellation.ThrowIfCancellationRequested();
                        if (!IsCadOutputExportStillCurrent(generation, ids, document, scope))
                            throw new InvalidOperationException("交接前物品源已改变，请重新预检。");
                        // Each output becomes a transfer item with its full path. Accent triangles
                        // are encoded only when present, and engraved triangles only when the list
                        // is non-empty. Items without a hint get a null color change.
                        var batchItems = outputs.Select(x => new CadSliceTransferItem(Path.Combine(directory, x.FileName), x.ItemId, x.Name, x.Sha256)
                        {
                            Accent = x.AccentTriangles is { } fx
                                ? new CadSliceAccentFaces(TemplateAccentTriangles.Encode(fx), x.TriangleCount, x.AccentEngraved == true)
                                { EngravedTriangles = x.AccentEngravedTriangles is { Count: > 0 } et ? TemplateAccentTriangles.Encode(et) : null }
                                : null,
                            ColorChange = colorChanges.GetValueOrDefault(x.ItemId),
                        }).ToArray();
                        // The batch revision is the lowercase hex SHA-256 of the item hashes
                        // joined by newlines, in output order. For example, hashes "a1" and "b2"
                        // give SHA-256("a1\nb2"). The same files in another order give a different
                        // revision.
                        string batchRevision = Convert.ToHexString(
                            SHA256.HashData(Encoding.ASCII.GetBytes(string.Join("\n", batchItems.Select(static x => x.Sha256)))))
                            .ToLowerInvariant();
                        // The source mode string combines layout and accent. For example,
                        // center-drop with accents gives "separate;center-drop;accent", and
                        // keep-layout without accents gives "separate;keep-layout".
                        await _sendToSliceHandler(new CadSliceTransferRequest(directory, taskName, scope.Revision)
                        {
                            AppendToWorkspace = AppendToSliceWorkspace,
                            PauseAtColorChange = IsPauseOutput,
                            Items = batchItems,
                            HasLayoutFindings = _cadOutputPreparedLayoutFindings,
                            Source = new CadSliceSource(
                                1,
                                scope.ProjectId,
                                ids.ToArray(),
                                sourceSha256,
                                sliceSourceMode,
                                (centerDrop ? "separate;center-drop" : "separate;keep-layout")
                                    + (sliceAccents is { Count: > 0 } ? ";accent" : ""),
                                string.Empty,
                                batchRevision,
                                scope.Revision)
                            { ItemStlSha256 = batchItems.Select(static x => x.Sha256).ToArray() },
                        }, cancellation);
                    }
                    catch
                    {
                        CadSliceHandoffFiles.TryDeleteOwned(directory);
                        throw;
                    }
                }
                else
                {
                    // The merged handoff writes a single file at a fresh handoff path. Any failure
                    // deletes that file and rethrows.
                    string mergedPath = CadSliceHandoffFiles.CreatePath();
                    try
                    {
                        // Merged accents are built from the per-item accents, so triangle indices
                        // are relative to the merged STL.
                        DesktopAccentFaces? mergedAccents = IsAccentOutput
                            ? MergedAccents(meshes, SliceAccents(document, meshes)) : null;
                        var result = await DesktopMultiItemOutput.WriteMergedPreparedAsync(
                            document, ids, meshes, mergedPath, centerDrop,
                            () => IsCadOutputExportStillCurrent(generation, ids, document, scope),
                            cancellation,
                            scope.PoseSource);
                        // The accent indices must line up with the written file. The triangle
                        // count must equal the sum of TriangleIndices.Length / 3 over all meshes,
                        // and the last accent index must be below that count. For example, meshes
                        // of 100 and 50 triangles give 150, so a last index of 150 fails.
                        if (mergedAccents is not null
                            && (result.TriangleCount != meshes.Sum(static x => x.Mesh.TriangleIndices.Length / 3)
                                || mergedAccents.Triangles[^1] >= result.TriangleCount))
                            throw new InvalidDataException("分色三角形与写出的 STL 三角面数量不一致。");
                        // The hash is computed from the bytes actually written to disk and read
                        // back. It is then used as the source revision in the handoff.
                        string mergedSha256;
                        await using (var transferred = File.OpenRead(mergedPath))
                        {
                            byte[] digest = await SHA256.HashDataAsync(transferred, cancellation);
                            mergedSha256 = Convert.ToHexString(digest).ToLowerInvariant();
                        }
                        // Hashing awaited file I/O, so the source is re-checked before the
                        // handoff.
                        cancellation.ThrowIfCancellationRequested();
                        if (!IsCadOutputExportStillCurrent(generation, ids, document, scope))
                            throw new InvalidOperationException("交接前物品源已改变，请重新预检。");
                        // A display name is sent only for a single-item output whose item is still
                        // found in the document; otherwise it is null.
                        await _sendToSliceHandler(new CadSliceTransferRequest(mergedPath, taskName, scope.Revision)
                        {
                            ObjectDisplayName = ids.Length == 1
                                && document.Items?.FirstOrDefault(item => item.Id == ids[0]) is { } onlyItem
                                ? OutputItemName(document, onlyItem)
                                : null,
                            AppendToWorkspace = AppendToSliceWorkspace,
                            PauseAtColorChange = IsPauseOutput,
                            Accent = mergedAccents is null ? null : new CadSliceAccentFaces(
                                TemplateAccentTriangles.Encode(mergedAccents.Triangles),
                                result.TriangleCount,
                                mergedAccents.Engraved,
                                2)
                            {
                                EngravedTriangles = mergedAccents.EngravedTriangles is { Length: > 0 } med
                                    ? TemplateAccentTriangles.Encode(med)
                                    : null
                            },
                            ColorChange = MergedColorChangeHint(
                                meshes, SliceColorChangeHints(document, meshes)),
                            Source = new CadSliceSource(
                                1,
                                scope.ProjectId,
                                ids.ToArray(),
                                sourceSha256,
                                sliceSourceMode,
                                (centerDrop ? "merged;center-drop" : "merged;keep-layout")
                                    + (mergedAccents is null ? "" : ";accent"),
                                string.Empty,
                                mergedSha256,
                                scope.Revision)
                        }, cancellation);
                    }
                    catch
                    {
                        // The handoff file is removed on failure and the exception propagates
                        // unchanged.
                        CadSliceHandoffFiles.TryDeleteOwned(mergedPath);
                        throw;
                    }
                }
                break;
            // OBJ, GLB and 3MF share one writer. The format key is chosen here, and any other
            // intent falls through to 3MF.
            case CadOutputIntent.ExportObj or CadOutputIntent.ExportGlb or CadOutputIntent.Export3mf:
                string format = intent switch
                {
                    CadOutputIntent.ExportObj => "obj",
                    CadOutputIntent.ExportGlb => "glb",
                    _ => "3mf"
                };
                // An output path is required. Accent part names are passed only for 3MF with
                // accent output; OBJ, GLB and non-accent 3MF get null.
                await DesktopItemExchangeOutput.WriteAsync(
                    document, scope, meshes, _cadOutputPreparedVisualMeshes, exportPath ?? throw new ArgumentException("缺少输出路径。", nameof(exportPath)), format,
                    taskName,
                    _previewBuildVolume, centerDrop,
                    () => IsCadOutputExportStillCurrent(generation, ids, document, scope), cancellation,
                    IsAccentOutput && intent == CadOutputIntent.Export3mf ? AccentPartNames : null);
                break;
            default:
                // An intent outside the handled cases throws after all the checks have already
                // passed. Nothing has been written at that point, so nothing is recorded.
                throw new InvalidOperationException("未知物品输出格式。");
        }

        // Outputs are recorded only for STL, 3MF and slice handoff, never for OBJ or GLB.
        // Recording happens only after writing or handoff returned without throwing.
        if (intent is CadOutputIntent.ExportStl or CadOutputIntent.Export3mf
            or CadOutputIntent.SendToSlice)
        {
            RecordLiddedBoxOutputs(document, ids, intent);
            RecordDeviceStandOutputs(document, ids, intent);
            // The tube cap and later recorders also receive the prepared meshes and pose source.
            // Most of them also receive the recommended items and the device captured at the
            // start.
            RecordTubeCapOutputs(
                document, ids, intent, meshes, scope.PoseSource);
            RecordShimWedgeOutputs(
                document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems);
            RecordPlantLabelOutputs(
                document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems);
            RecordPlanterOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedPlanter);
            RecordPlantClipOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedPlantClip);
            RecordFlowerFrogOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedFlowerFrog);
            RecordPictureFrameOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedPictureFrame);
            RecordHolidayPendantOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedHolidayPendant);
            RecordPatternCoasterOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedPatternCoaster);
            RecordPhotoPlaqueOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedPhotoPlaque);
            RecordCookieCutterOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedCookieCutter);
            RecordHandStampOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedHandStamp);
            RecordStencilOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedStencil);
            RecordEmbossToolOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedEmbossTool);
            RecordNapkinRingOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedNapkinRing);
            RecordBookmarkOutputs(document, ids, intent, meshes, scope.PoseSource,
                _cadOutputPreparedRecommendedItems, preparedBookmark);
            // The bearing housing, bushing and split collar recorders take the export path instead
            // of the meshes. For slice handoff that path may be null.
            RecordBearingHousingOutputs(
                document, ids, intent, _cadOutputPreparedRecommendedItems,
                preparedBearingHousing, exportPath);
            RecordBushingOutputs(
                document, ids, intent, _cadOutputPreparedRecommendedItems,
                preparedBushing, exportPath);
            RecordSplitCollarOutputs(
                document, ids, intent, _cadOutputPreparedRecommendedItems,
                preparedSplitCollar, exportPath);
        }
        // The preview closes only on success. Gate refusals and blockers leave it open, marked
        // stale and with confirm disabled.
        CloseCadOutputPreview();
    }

    /// <summary>
    /// The export stays current while no newer preflight has started and the frozen document, ids
    /// and scope are still the ones it captured and still match a fresh preflight.
    /// </summary>
    private bool IsCadOutputExportStillCurrent(long generation, Guid[] ids, CadDocument document, DesktopItemOutputScope scope)
        => generation == _cadOutputGeneration && ReferenceEquals(ids, _cadOutputItemIds)
            && ReferenceEquals(document, _cadOutputItemDocument) && ReferenceEquals(scope, _cadOutputItemScope)
            && IsFrozenItemOutputSourceCurrent();
}
