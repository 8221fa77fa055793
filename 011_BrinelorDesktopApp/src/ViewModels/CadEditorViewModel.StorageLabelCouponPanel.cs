/*
 * Drives the storage-label editing panel: it rebuilds the panel's header, note blocks, summary and
 * fit-coupon block from the current parameter values and the shown result, and it writes generated
 * fit coupons into the session. RefreshStorageLabelPanel is the main entry point. It reads the
 * values, takes _labelResult or else the committed instance as the shown result, fills
 * _labelHeader, and pushes blocks into the panel by id before calling the summary, fit and text
 * refreshers. Blocks are cached per id in _labelBlocks, so every refresh updates the same view
 * models in place. Coupon generation runs on a worker task, then batches the meshes into the
 * session and refreshes the tree, preview and status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.StorageLabel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Role whose header chip is drawn as focused; each member chip compares its role against this
    /// value.
    /// </summary>
    private string? _labelFocusRole;
    /// <summary>
    /// Result preferred over edit.Committed as the shown instance when the header, summary and
    /// blocks are refreshed.
    /// </summary>
    private CadPartSetTemplateInstance? _labelResult;
    /// <summary>
    /// When non-null, the header state reads Blocked no matter what edit.State is.
    /// </summary>
    private string? _labelBlocked;
    /// <summary>
    /// Set through the note callback handed to the pattern editor host.
    /// </summary>
    private Func<string>? _labelNote;

    /// <summary>
    /// Builds coupon meshes from the source instance's parameters and the desk-plate kernel, then
    /// saves them as one batch tied to that instance and its fit fingerprint.
    /// </summary>
    private async Task GenerateStorageLabelCouponsAsync(CadPartSetTemplateInstance source)
    {
        // 生成在后台进行；回到主线程后若 Project 已切换，结果直接丢弃。
        var owner = CadProjectOwner;
        IReadOnlyList<StorageLabelCoupon> coupons = await Task.Run(
            () => StorageLabelCouponGenerator.Generate(source.Parameters, DeskPlateKernel, default));
        if (owner != CadProjectOwner)
        {
            return;
        }

        // A null fingerprint throws before anything is written to the session; the generate
        // command's catch shows this as a failure status.
        string fingerprint = StorageLabelParameterResolver.FitFingerprint(source.Parameters)
            ?? throw new InvalidOperationException(CadTexts["StorageLabel.Card.CouponUnavailableShort"]);
        (string, string, CadMeshData, string, IReadOnlyDictionary<string, double>)[] pieces = coupons
            .Select(coupon => (coupon.Piece, CouponPieceName(coupon.Piece), coupon.Mesh, coupon.PrintDirection, coupon.FitValues))
            .ToArray();
        // The stored fingerprint lets the coupon block mark each existing coupon as current or
        // stale by comparing its Auxiliary.SourceFitFingerprint with the live fingerprint.
        await _session.CreateFitCouponBatchAsync(source, fingerprint, pieces, default);
        RefreshObjectTree();
        SchedulePreviewRefresh(true);

        // The same resource and arguments (piece count, suite name, result version) go to the
        // label panel when it is open, or to the general CAD status line otherwise.
        if (_labelPanel is { } panel)
        {
            panel.SetStatusResource(
                "StorageLabel.Card.CouponsGenerated",
                pieces.Length, source.SuiteName, source.ResultVersion);
        }
        else
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource(
                    "StorageLabel.Card.CouponsGenerated",
                    pieces.Length, source.SuiteName, source.ResultVersion),
                false);
        }
    }

    /// <summary>
    /// Rebuilds the "coupon" block: a pieces line, one line per existing coupon, a rule notice, and
    /// a generate action that is enabled only when the shown result matches the current fit.
    /// </summary>
    private void RefreshStorageLabelCouponBlock(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance? shown)
    {
        // With no label panel open there is nowhere to put the block, so nothing is computed.
        if (_labelPanel is not { } panel)
        {
            return;
        }

        IReadOnlyList<string> couponPieces = StorageLabelCouponGenerator.Pieces(values);
        // When the current values yield no coupon pieces, the block is removed from the panel
        // rather than left showing old lines.
        if (couponPieces.Count == 0)
        {
            panel.SetBlock("coupon", null);
            return;
        }

        DeskPlateBlockViewModel block = LabelBlock("coupon");
        string? fingerprint = StorageLabelParameterResolver.FitFingerprint(values);

        // 已生成的试配件：只认源自当前标签实例的辅助物件。
        CadDesignItem[] existing = (_session.Document.Items ?? Array.Empty<CadDesignItem>())
            .Where(item => item.Auxiliary is { } auxiliary &&
                _labelEdit?.InstanceId is { } instanceId &&
                auxiliary.SourceInstanceId == instanceId)
            .ToArray();

        // S04 uses the hook wording; any other structure uses the rail wording, or rail plus
        // insert when the media is not paper.
        string piecesKey = StorageLabelParameterResolver.Structure(values) == "S04"
            ? "StorageLabel.Coupon.Pieces.Hook"
            : StorageLabelParameterResolver.IsPaper(values)
                ? "StorageLabel.Coupon.Pieces.Rail"
                : "StorageLabel.Coupon.Pieces.RailInsert";
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["StorageLabel.Coupon.Pieces"], CadTexts[piecesKey], "Design.StorageLabel.Coupon.Pieces"),
        };
        // Line keys take the first 8 hex digits of the item Guid in "N" format (32 digits, no
        // hyphens), which keeps each coupon's key distinct in practice.
        foreach (CadDesignItem item in existing)
        {
            lines.Add(new DeskPlateLine(
                item.Name,
                CadTexts[item.Auxiliary!.SourceFitFingerprint == fingerprint
                    ? "StorageLabel.Coupon.ExistingCurrent"
                    : "StorageLabel.Coupon.ExistingStale"],
                "Design.StorageLabel.Coupon.Existing." + item.Id.ToString("N").Substring(0, 8)));
        }

        block.Lines = lines;
        block.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["StorageLabel.Coupon.Rule"], "Design.StorageLabel.Coupon.Rule"),
        ];

        // 只有当前结果可输出、且与显示结果的配合指纹一致时才允许生成。
        bool canGenerate = _labelEdit is { CanOutput: true } &&
            shown is not null &&
            StorageLabelParameterResolver.FitFingerprint(shown.Parameters) == fingerprint;
        // The label embeds the piece count. When generation is not allowed, no command is attached
        // and the NotReady text is passed along instead.
        block.Actions =
        [
            new DeskPlateAction(
                CadTexts.Format("StorageLabel.Coupon.Generate", couponPieces.Count),
                canGenerate
                    ? new AsyncRelayCommand(async () =>
                    {
                        try
                        {
                            // The click uses whatever instance is committed at that moment. If
                            // nothing is committed, generation is skipped but the panel still
                            // refreshes.
                            if (_labelEdit?.Committed is { } committed)
                            {
                                await GenerateStorageLabelCouponsAsync(committed);
                            }

                            // Refreshing after generation rebuilds the panel so the new coupons
                            // show up as existing lines.
                            RefreshStorageLabelPanel();
                        }
                        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
                        {
                            _labelPanel?.SetFailureStatus(ex, false);
                        }
                    })
                    : null,
                "Design.StorageLabel.Coupon.Generate",
                "soft",
                CadTexts["StorageLabel.Coupon.NotReady"]),
        ];
        panel.SetBlock("coupon", block);
    }

    /// <summary>
    /// Lazily creates and caches one block per id, with a view-model id prefixed "label." (for
    /// example "coupon" becomes "label.coupon"). Callers then mutate the cached instance.
    /// </summary>
    private DeskPlateBlockViewModel LabelBlock(string id)
    {
        if (!_labelBlocks.TryGetValue(id, out DeskPlateBlockViewModel? block))
        {
            block = new DeskPlateBlockViewModel("label." + id);
            _labelBlocks[id] = block;
        }

        return block;
    }

    /// <summary>
    /// Replaces the block's notices with a single notice; any caption or actions already set on the
    /// cached block stay as they were.
    /// </summary>
    private DeskPlateBlockViewModel LabelNote(string id, PpNoticeKind kind, string message)
    {
        DeskPlateBlockViewModel block = LabelBlock(id);
        block.Notices = [new DeskPlateNotice(kind, message, "Design.StorageLabel.Note." + id)];
        return block;
    }

    /// <summary>
    /// Short alias so the many measurement strings all go through the resolver's F formatting.
    /// </summary>
    private static string L(double value) => StorageLabelParameterResolver.F(value);

    /// <summary>
    /// Any structure outside S01 to S03 takes the S04 choice name, so an unrecognised code still
    /// resolves to a text key.
    /// </summary>
    internal static string StorageLabelStructureName(string structure) =>
        UiTexts["TemplateUi.Design.StorageLabel.Choice.structure." +
            (structure is "S01" or "S02" or "S03" ? structure : "S04")];

    /// <summary>
    /// Needs both an active edit and an open panel, otherwise returns null. The constant lambdas
    /// return fixed strings whatever they receive, and the role label is chosen from the current
    /// structure: Insert for S03, Label otherwise.
    /// </summary>
    private PatternEditorHost? StorageLabelPatternHost()
    {
        if (_labelEdit is not { } edit || _labelPanel is not { } panel)
        {
            return null;
        }

        return new PatternEditorHost(
            "Design.StorageLabel",
            CadTexts["Template.DefaultName.StorageLabel"],
            edit.InstanceId,
            panel,
            _labelImportEditor,
            StorageLabelValues,
            SetStorageLabelValues,
            field => StorageLabelFieldChanged(this, field),
            _ => "front",
            (_, _) => "front",
            _ => "pattern",
            ["front"],
            _ => CadTexts[StorageLabelParameterResolver.Structure(StorageLabelValues()) == "S03"
                ? "StorageLabel.Role.Insert"
                : "StorageLabel.Role.Label"],
            note => _labelNote = note,
            "text");
    }

    /// <summary>
    /// Summary lines are read from the shown result's measurements through the indexer, so a
    /// missing key throws KeyNotFoundException. Only plate.relief uses GetValueOrDefault and falls
    /// back to 0.
    /// </summary>
    internal static IReadOnlyList<DeskPlateLine> StorageLabelSummaryLines(CadPartSetTemplateInstance shown)
    {
        IReadOnlyDictionary<string, double> measurements = shown.Measurements;
        IReadOnlyDictionary<string, TemplateParameterValue> parameters = shown.Parameters;
        var lines = new List<DeskPlateLine>();
        string structure = StorageLabelParameterResolver.Structure(parameters);
        bool paper = StorageLabelParameterResolver.IsPaper(parameters);

        // S03 describes the holder, the insert or paper cut, the slot and the visible window. All
        // other structures describe the plate and its total height.
        if (structure == "S03")
        {
            lines.Add(new DeskPlateLine(
                UiTexts["StorageLabel.Panel.HolderSelf"],
                UiTexts.Format(
                    "StorageLabel.Panel.WhdValue",
                    L(measurements["holder.w"]), L(measurements["holder.h"]), L(measurements["holder.d"])),
                "Design.StorageLabel.Summary.Holder"));
            // The paper form omits insert.total; the printed insert form adds it as a fourth
            // value.
            lines.Add(new DeskPlateLine(
                UiTexts[paper ? "StorageLabel.Panel.PaperReference" : "StorageLabel.Panel.PrintInsert"],
                paper
                    ? UiTexts.Format(
                        "StorageLabel.Panel.PaperCut",
                        L(measurements["insert.w"]), L(measurements["insert.h"]), L(measurements["insert.t"]))
                    : UiTexts.Format(
                        "StorageLabel.Panel.InsertSize",
                        L(measurements["insert.w"]), L(measurements["insert.h"]), L(measurements["insert.t"]),
                        L(measurements["insert.total"])),
                "Design.StorageLabel.Summary.Insert"));
            // The slot line reports slot.normal, then the media-thickness wording for paper or
            // insert, slot.media and the fit clearance fit.c.
            lines.Add(new DeskPlateLine(
                UiTexts["StorageLabel.Slot.Normal"],
                UiTexts.Format(
                    "StorageLabel.Slot.NormalSummary",
                    L(measurements["slot.normal"]),
                    UiTexts[paper ? "StorageLabel.Slot.PaperThickness" : "StorageLabel.Slot.InsertThickness"],
                    L(measurements["slot.media"]),
                    L(measurements["fit.c"])),
                "Design.StorageLabel.Summary.Slot"));
            lines.Add(new DeskPlateLine(
                UiTexts["StorageLabel.Panel.Visible"],
                L(measurements["vis.w"]) + " × " + L(measurements["vis.h"]) + " mm",
                "Design.StorageLabel.Summary.Visible"));
        }
        else
        {
            lines.Add(new DeskPlateLine(
                UiTexts["StorageLabel.Panel.Plate"],
                $"{L(measurements["plate.w"])} × {L(measurements["plate.h"])} × {L(measurements["plate.t"])} mm",
                "Design.StorageLabel.Summary.Plate"));
            lines.Add(new DeskPlateLine(
                UiTexts["StorageLabel.Panel.TotalWithText"],
                UiTexts.Format(
                    "StorageLabel.Panel.TotalWithTextValue",
                    L(measurements["plate.total"]), L(measurements["plate.t"]),
                    L(measurements.GetValueOrDefault("plate.relief"))),
                "Design.StorageLabel.Summary.Total"));

            // Only S04 adds the clip line, which uses five clip measurements.
            if (structure == "S04")
            {
                lines.Add(new DeskPlateLine(
                    UiTexts["StorageLabel.Panel.Hook"],
                    UiTexts.Format(
                        "StorageLabel.Panel.HookValue",
                        L(measurements["clip.T"]), L(measurements["clip.g"]), L(measurements["clip.dep"]),
                        L(measurements["clip.wall"]), L(measurements["clip.hookW"])),
                    "Design.StorageLabel.Summary.Clip"));
            }

            // Only S02 adds the cord-hole line.
            if (structure == "S02")
            {
                // Left and right use their choice names. Any other position, including a missing
                // one, is shown as top holes with hole.pitch.
                string holes = StorageLabelParameterResolver.E(parameters, "holePosition") switch
                {
                    "left" => UiTexts["TemplateUi.Design.StorageLabel.Choice.holePosition.left"],
                    "right" => UiTexts["TemplateUi.Design.StorageLabel.Choice.holePosition.right"],
                    _ => UiTexts.Format("StorageLabel.Panel.TopHoles", L(measurements["hole.pitch"])),
                };
                lines.Add(new DeskPlateLine(
                    UiTexts["StorageLabel.Panel.CordHoles"],
                    UiTexts.Format(
                        "StorageLabel.Panel.CordHolesValue",
                        holes, L(measurements["hole.d"]), L(measurements["hole.margin"])),
                    "Design.StorageLabel.Summary.Holes"));
            }
        }

        // The InsertSeated suffix appears only for a printed S03 insert. Paper and plate
        // structures pass an empty string.
        lines.Add(new DeskPlateLine(
            UiTexts["StorageLabel.Panel.UseEnvelope"],
            UiTexts.Format(
                "StorageLabel.Panel.UseEnvelopeValue",
                L(measurements["use.x"]), L(measurements["use.y"]), L(measurements["use.z"]),
                structure == "S03" && !paper ? UiTexts["StorageLabel.Panel.InsertSeated"] : "",
                shown.ResultVersion),
            "Design.StorageLabel.Summary.Use"));

        // 打印姿态是结果事实，每个输出件一行。
        foreach (CadPartSetTemplateOutput output in shown.Outputs)
        {
            // Each output's role builds its measurement keys: a role r reads r.x, r.y and r.z.
            lines.Add(new DeskPlateLine(
                UiTexts.Format("StorageLabel.Panel.PrintPose", StorageLabelRole(output.Role)),
                $"{L(measurements[output.Role + ".x"])} × {L(measurements[output.Role + ".y"])} × {L(measurements[output.Role + ".z"])} mm" +
                    UiTexts.Format("StorageLabel.Panel.Parenthesized", PoseName(output.PrintPose)),
                "Design.StorageLabel.Summary.Print." + output.Role));
        }

        lines.Add(new DeskPlateLine(
            UiTexts["DoorSign.Panel.Count"],
            StorageLabelPieces(shown),
            "Design.StorageLabel.Summary.Count"));
        return lines;
    }

    /// <summary>
    /// Unknown poses fall back to the back-down name.
    /// </summary>
    private static string PoseName(string pose) => UiTexts[pose switch
    {
        "holder-back-down" => "StorageLabel.Panel.Pose.HolderBackDown",
        "clip-side" => "StorageLabel.Panel.Pose.ClipSide",
        _ => "StorageLabel.Panel.Pose.BackDown",
    }];

    /// <summary>
    /// The piece-count text follows the same structure split as the summary, with S03 further split
    /// by paper versus printed insert; S01 and unknown codes read as flat.
    /// </summary>
    private static string StorageLabelPieces(CadPartSetTemplateInstance instance) =>
        StorageLabelParameterResolver.Structure(instance.Parameters) switch
        {
            "S03" => UiTexts[StorageLabelParameterResolver.IsPaper(instance.Parameters)
                ? "StorageLabel.Pieces.Paper"
                : "StorageLabel.Pieces.Insert"],
            "S04" => UiTexts["StorageLabel.Panel.Pieces.Clip"],
            "S02" => UiTexts["StorageLabel.Panel.Pieces.Cord"],
            _ => UiTexts["StorageLabel.Panel.Pieces.Flat"],
        };

    /// <summary>
    /// The full panel refresh runs in this order: state, header, members, text tab, structure
    /// candidate, mode, shape, summary, border and contour notes, then the fit and text blocks.
    /// </summary>
    private void RefreshStorageLabelPanel()
    {
        // 只刷新仍挂在 TemplateSettings 上的标签面板；面板被替换或会话已结束时不做任何事。
        if (TemplateSettings is not { } panel ||
            !ReferenceEquals(panel, _labelPanel) ||
            _labelEdit is not { } edit)
        {
            return;
        }

        var values = StorageLabelValues();
        // A pending result in _labelResult wins over the committed one, so the summary can show a
        // result that is not yet committed.
        CadPartSetTemplateInstance? shown = _labelResult ?? edit.Committed;
        string structure = StorageLabelParameterResolver.Structure(values);
        bool paper = StorageLabelParameterResolver.IsPaper(values);
        bool insert = structure == "S03";

        // Precedence runs as follows. Blocked comes first. Draft shows Uncommitted when it has
        // errors and Pending otherwise. Stale shows Pending. Every other state shows Valid if the
        // current result is usable and Failed if not.
        string state = CadTexts[_labelBlocked is not null
            ? "DeskPlate.State.Blocked"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0
                    ? "DeskPlate.State.Uncommitted"
                    : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            }];

        // 版本头：阶段、套件行与结果摘要。
        _labelHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        // The suite line's last argument is the role count from the current values, not from the
        // shown result.
        _labelHeader.SuiteLine = CadTexts.Format(
            "StorageLabel.Panel.SuiteLine",
            _labelName,
            StorageLabelStructureName(structure),
            insert ? CadTexts[paper ? "StorageLabel.Panel.SuitePaper" : "StorageLabel.Panel.SuiteInsert"] : "",
            StorageLabelParameterResolver.Roles(values).Count);
        // Without a shown result the header shows only the state. Otherwise it shows the use
        // envelope and the result version as well.
        _labelHeader.SummaryLine = shown is null
            ? CadTexts.Format("DeskPlate.Header.NoResult", state)
            : CadTexts.Format(
                "StorageLabel.Panel.HeaderSummary",
                L(shown.Measurements["use.x"]), L(shown.Measurements["use.y"]), L(shown.Measurements["use.z"]),
                shown.ResultVersion, state);

        // 成员改由版头 Chip 点选获得焦点；它只是选择/关注状态，不是模板子项集合。
        _labelHeader.Members.Clear();
        // A chip is marked focused when its role equals _labelFocusRole; clicking it runs
        // SelectStorageLabelMember for that role.
        foreach (string role in StorageLabelParameterResolver.Roles(values))
        {
            _labelHeader.Members.Add(new DeskPlateChip(
                StorageLabelRole(role),
                "",
                "Design.StorageLabel.Member." + role,
                new RelayCommand(() => SelectStorageLabelMember(role)),
                _labelFocusRole == role));
        }

        // The paper chip has no command and is never focused, so it cannot take focus.
        if (paper)
        {
            _labelHeader.Members.Add(new DeskPlateChip(
                CadTexts["StorageLabel.Panel.PaperMember"],
                "",
                "Design.StorageLabel.Member.paper",
                null,
                false));
        }

        // The members are notified once, after the whole list has been rebuilt.
        _labelHeader.NotifyMembers();
        panel.HeaderContent = _labelHeader;

        // If a "text" tab exists, it is relabelled as the paper group when the media is paper, and
        // as the text tab otherwise.
        if (panel.Tabs.FirstOrDefault(tab => tab.Id == "text") is { } textTab)
        {
            textTab.Label = paper
                ? TemplateUiText.Resolve(
                    TemplateUiText.GroupKey("Design.StorageLabel", "paper"),
                    CadTexts["StorageLabel.Tab.Paper"])
                : TemplateUiText.Resolve(
                    TemplateUiText.TabKey("Design.StorageLabel", "text"),
                    CadTexts["StorageLabel.Tab.Text"]);
        }

        // 已提交结果的部件组成与当前选择不同、且当前结果不可用时，提示候选并允许放弃切换。
        DeskPlateBlockViewModel structureNote = LabelBlock("structure-note");
        structureNote.Caption = CadTexts["StorageLabel.Panel.StructureCaption"];
        CadPartSetTemplateInstance? committed = edit.Committed;
        // Roles are compared in order with SequenceEqual, so the same roles in a different order
        // also count as a changed composition.
        bool candidate = committed is not null &&
            !StorageLabelParameterResolver.Roles(committed.Parameters)
                .SequenceEqual(StorageLabelParameterResolver.Roles(values)) &&
            !edit.CanUseCurrentResult;
        // The warning and the discard action share the candidate flag, so they appear and
        // disappear together.
        structureNote.Notices = candidate
            ?
            [
                new DeskPlateNotice(
                    PpNoticeKind.Warning,
                    CadTexts.Format(
                        "StorageLabel.Panel.Candidate",
                        StorageLabelStructureName(StorageLabelParameterResolver.Structure(committed!.Parameters)),
                        committed.Outputs.Count,
                        committed.ResultVersion),
                    "Design.StorageLabel.Candidate"),
            ]
            : Array.Empty<DeskPlateNotice>();
        structureNote.Actions = candidate
            ?
            [
                new DeskPlateAction(
                    CadTexts["StorageLabel.Panel.DiscardSwitch"],
                    new RelayCommand(RevertStorageLabelToCommitted),
                    "Design.StorageLabel.Candidate.Discard",
                    "ghost",
                    ""),
            ]
            : Array.Empty<DeskPlateAction>();
        panel.SetBlock("structure-note", structureNote);

        // The mode note exists only for S03; otherwise null removes the block.
        panel.SetBlock("mode-note", insert
            ? LabelNote(
                "mode-note",
                PpNoticeKind.Info,
                paper ? CadTexts["StorageLabel.Panel.PaperModeNote"] : CadTexts["StorageLabel.Mode.InsertNote"])
            : null);

        // S03 always takes the insert shape note. Other structures choose by shape, and any
        // unlisted or missing shape falls back to rounded.
        string shapeNote = insert
            ? CadTexts["StorageLabel.Panel.ShapeNote.Insert"]
            : CadTexts[StorageLabelParameterResolver.E(values, "shape") switch
            {
                "capsule" => "StorageLabel.Panel.ShapeNote.Capsule",
                "chamfer" => "StorageLabel.Panel.ShapeNote.Chamfer",
                "rect" => "StorageLabel.Panel.ShapeNote.Rect",
                _ => "StorageLabel.Panel.ShapeNote.Rounded",
            }];
        panel.SetBlock("shape-note", LabelNote("shape-note", PpNoticeKind.Info, shapeNote));

        RefreshStorageLabelSummary(values, shown);

        // Paper overrides the structure choice, so an S03 paper setup gets the paper border note
        // rather than the insert one.
        string borderNote = paper
            ? CadTexts["StorageLabel.Panel.BorderNote.Paper"]
            : CadTexts[structure switch
            {
                "S03" => "StorageLabel.Panel.BorderNote.Insert",
                "S02" => "StorageLabel.Panel.BorderNote.Cord",
                _ => "StorageLabel.Panel.BorderNote.Default",
            }];
        panel.SetBlock("border-note", LabelNote("border-note", PpNoticeKind.Info, borderNote));
        panel.SetBlock(
            "contour-note",
            LabelNote("contour-note", PpNoticeKind.Info, CadTexts["StorageLabel.Panel.ContourNote"]));

        // The fit and text refreshers get the same values and shown result that the summary used.
        RefreshStorageLabelFitBlocks(values, shown);
        RefreshStorageLabelTextBlocks(values, shown);
    }

    /// <summary>
    /// Selects the member's preview item only if its id is known and the item is still in the
    /// preview document. Either way, focus then moves to the role.
    /// </summary>
    private void SelectStorageLabelMember(string role)
    {
        // 成员对应的预览物件仍在时同时选中它；焦点无论如何都切到该成员。
        if (_labelItemIds.TryGetValue(role, out Guid id) &&
            _session.PreviewDocument.Items?.Any(item => item.Id == id) is true)
        {
            // The object tree and preview refresh only when the selection actually changed.
            SelectDesignItems([id]);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
        }

        FocusStorageLabelRole(role, true);
    }
}
