/*
 * Builds the QR and face-target inspector blocks for the desk plate template and pushes each one
 * into TemplateSettings by block id, removing blocks that do not apply. RefreshDeskPlateFaceTarget
 * and RefreshDeskPlateQr read the resolved parameter values and the _deskFace selection.
 * RefreshDeskPlateQr hands the status block off to RefreshDeskPlateQrStatus, which caches digital
 * and mesh readback results in _deskReadback, keyed by the shown result's fingerprint. The buttons
 * in these blocks call back into SetDeskPlateFace, ViewDeskPlateFace or CopyDeskPlateFrontToBack,
 * or write parameter values and then report the changed field, so the next refresh rebuilds the
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

// 桌面板 QR 私有的 focused inspector 构建器。
public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Generated instance that ViewDeskPlateFace frames. When it is null, the view request is
    /// silently dropped.
    /// </summary>
    private CadPartSetTemplateInstance? _deskResult;
    /// <summary>
    /// Input fingerprint joined with the result version of the instance whose readbacks are now in
    /// _deskReadback. A change in either one forces every readback to run again.
    /// </summary>
    private string? _deskReadbackFingerprint;

    /// <summary>
    /// The face-target block exists only when structure is "S03". For any other structure, the
    /// block is removed and nothing else runs.
    /// </summary>
    private void RefreshDeskPlateFaceTarget(IReadOnlyDictionary<string, TemplateParameterValue> values, string use)
    {
        var block = Block("face-target");
        var structure = DeskPlateParameterResolver.E(values, "structure");
        if (structure != "S03")
        {
            TemplateSettings?.SetBlock("face-target", null);
            return;
        }

        // The front/back chips appear only when the back face is editable. Otherwise the chip list
        // is empty, and every label below falls back to the front face.
        var editable = DeskPlateParameterResolver.IsBackEditable(values);
        block.Chips = editable
            ? new[]
            {
                new DeskPlateChip(CadTexts["DeskPlate.Face.EditFront"], "", "Design.DeskPlate.Face.Front",
                    new RelayCommand(() => SetDeskPlateFace("front")), _deskFace == "front"),
                new DeskPlateChip(CadTexts["DeskPlate.Face.EditBack"], "", "Design.DeskPlate.Face.Back",
                    new RelayCommand(() => SetDeskPlateFace("back")), _deskFace == "back"),
            }
            : Array.Empty<DeskPlateChip>();
        // In QR use the rule follows qrLink, and otherwise it follows faceMode. The two share the
        // mode strings "front" and "same".
        var mode = use == "qr"
            ? DeskPlateParameterResolver.E(values, "qrLink")
            : DeskPlateParameterResolver.E(values, "faceMode");
        // The tuple match picks the rule text. For example, ("qr", "samecode") gives RuleSameCode,
        // while ("classic", "samecode") matches no earlier arm and falls to RuleSeparate, like
        // every other combination.
        var rule = (use, mode) switch
        {
            ("qr" or "classic", "front") => CadTexts["DeskPlate.Face.RuleFront"],
            ("qr" or "classic", "same") => CadTexts["DeskPlate.Face.RuleSame"],
            ("qr", "samecode") => CadTexts["DeskPlate.Face.RuleSameCode"],
            _ => CadTexts["DeskPlate.Face.RuleSeparate"],
        };
        // The caption names the back face only when _deskFace is "back" and the back is editable.
        // A stale "back" selection on a plate without an editable back still reads as front.
        block.Caption = CadTexts.Format("DeskPlate.Face.Caption",
            CadTexts[_deskFace == "back" && editable ? "DeskPlate.Face.Back" : "DeskPlate.Face.Front"]);
        block.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, rule, "Design.DeskPlate.Face.Rule") };
        // The view button always targets the same face the caption names, so it never asks to view
        // a back face that cannot be edited.
        var actions = new List<DeskPlateAction>
        {
            new(CadTexts[_deskFace == "back" && editable ? "DeskPlate.Face.ViewBack" : "DeskPlate.Face.ViewFront"],
                new RelayCommand(() => ViewDeskPlateFace(_deskFace == "back" && editable ? "back" : "front")),
                "Design.DeskPlate.Face.View", "ghost"),
        };
        // Copying front text to the back is offered only for classic use with separate faces. That
        // is the only case where the back keeps its own text fields.
        if (use == "classic" && mode == "separate")
        {
            actions.Add(new DeskPlateAction(CadTexts["DeskPlate.Face.CopyFront"],
                new RelayCommand(CopyDeskPlateFrontToBack),
                "Design.DeskPlate.Face.CopyFront", "ghost"));
        }
        block.Actions = actions;
        TemplateSettings?.SetBlock("face-target", block);
    }

    /// <summary>
    /// Stores the chosen face, then refreshes the template resolution before the panel is rebuilt,
    /// so the rebuilt blocks reflect the new face.
    /// </summary>
    private void SetDeskPlateFace(string face)
    {
        _deskFace = face;
        TemplateSettings?.RefreshResolution();
        RefreshDeskPlatePanel();
    }

    /// <summary>请求编辑器把视口聚焦到桌面板的某一面。</summary>
    public event EventHandler<TemplateFaceView>? DeskPlateViewRequested;

    /// <summary>
    /// Raises DeskPlateViewRequested with a view frame for the given face of the last generated
    /// instance.
    /// </summary>
    private void ViewDeskPlateFace(string face)
    {
        var shown = _deskResult;
        if (shown is null)
        {
            return;
        }
        // Looks for the first output whose role is "panel" or "body". Its item id lets FrontFrame
        // compute the frame from the preview document.
        var bodyId = shown.Outputs.FirstOrDefault(o => o.Role is "panel" or "body")?.ItemId;
        var frame = bodyId.HasValue
            ? FrontFrame(_session.PreviewDocument, bodyId.Value, AssemblyViewActive, face)
            : null;
        // If there is no body output or FrontFrame returns null, the frame comes from the
        // generator's face frame for the instance parameters. Its Z axis becomes the first vector
        // and its Y axis the second, each narrowed from double to float.
        if (frame is null)
        {
            var local = DeskPlateGenerator.FaceFrame(shown.Parameters, face).Item2;
            frame = new TemplateFaceView(
                new System.Numerics.Vector3((float)local.Z.X, (float)local.Z.Y, (float)local.Z.Z),
                new System.Numerics.Vector3((float)local.Y.X, (float)local.Y.Y, (float)local.Y.Z));
        }
        DeskPlateViewRequested?.Invoke(this, frame.Value);
    }

    /// <summary>
    /// Copies the five front text and layout parameters onto their back counterparts, for example
    /// frontTitle to backTitle and frontPattern to backPattern. It does nothing without
    /// TemplateSettings.
    /// </summary>
    private void CopyDeskPlateFrontToBack()
    {
        if (TemplateSettings is null)
        {
            return;
        }
        var values = DeskPlateValues();
        var copy = new[] { "Title", "SubOn", "Subtitle", "Layout", "Pattern" };
        var moved = copy.ToDictionary(
            k => "back" + k,
            k => values["front" + k]);
        SetDeskPlateValues(moved);
        // All five values are written in one call, and then a single change is reported for
        // backTitle.
        DeskPlateFieldChanged(this, "backTitle");
    }

    /// <summary>
    /// The null-forgiving access means callers must ensure TemplateSettings is set before calling.
    /// Outside QR use, all five QR blocks are removed and nothing is computed.
    /// </summary>
    private void RefreshDeskPlateQr(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance? shown, string use)
    {
        var s = TemplateSettings!;
        if (use != "qr")
        {
            foreach (var id in new[] { "qr-payload-note", "qr-derived", "qr-preview", "qr-status", "qr-manufacturing" })
            {
                s.SetBlock(id, null);
            }
            return;
        }

        var structure = DeskPlateParameterResolver.E(values, "structure");
        // The back face is used only when the back is editable and currently selected. Otherwise
        // the front face is used, matching the face-target caption logic.
        var face = DeskPlateParameterResolver.IsBackEditable(values) && _deskFace == "back" ? "back" : "front";
        var content = DeskPlateParameterResolver.QrFace(values, face);
        var errorCorrection = DeskPlateParameterResolver.E(values, "qrErrorCorrection");
        var payloadText = DeskPlateParameterResolver.Payload(content);
        var ascii = DeskPlateQrEncoder.IsAscii(payloadText);
        // The hint compares the UTF-8 byte count with the capacity for the chosen error
        // correction, with non-ASCII payloads using the non-ASCII capacity. For example, "é" is
        // not ASCII and counts 2 bytes.
        var payloadBytes = System.Text.Encoding.UTF8.GetByteCount(payloadText);
        var capacity = DeskPlateQrEncoder.Capacity(errorCorrection, !ascii);
        // The hint is attached to the text field named by the payload prefix, such as qrFrontText,
        // so the back face can point at the front's field.
        s.Fields[content.PayloadPrefix + "Text"].InputHint = CadTexts.Format("DeskPlate.Qr.InputHint",
            payloadBytes, capacity, errorCorrection,
            CadTexts[ascii ? "DeskPlate.Qr.Ascii" : "DeskPlate.Qr.Utf8"]);

        var notices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["DeskPlate.Qr.Local"], "Design.DeskPlate.Qr.Local") };
        if (content.Type == "wifi")
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["DeskPlate.Qr.WifiLimited"], "Design.DeskPlate.Qr.WifiLimited"));
        }
        // On the back face, a front payload prefix means the back reuses the front payload, so an
        // info notice says so.
        if (face == "back" && content.PayloadPrefix == "qrFront")
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DeskPlate.Qr.SharedPayload"], "Design.DeskPlate.Qr.SharedPayload"));
        }
        var payloadNote = Block("qr-payload-note");
        payloadNote.Notices = notices;
        s.SetBlock("qr-payload-note", payloadNote);

        // qrCode is the snapshot for the face being edited. The loop below lists derived figures
        // for every content face that has a code.
        var qrCode = shown?.QrCodes.GetValueOrDefault(face);
        var derived = Block("qr-derived");
        var lines = new List<DeskPlateLine>();
        var quietModules = (int)DeskPlateParameterResolver.N(values, "qrQuietZone");
        foreach (var qrFace in DeskPlateParameterResolver.ContentFaces(values))
        {
            var code = shown?.QrCodes.GetValueOrDefault(qrFace);
            // Faces without an encoded code are skipped, so the list can be empty when nothing has
            // been generated.
            if (code is null || shown is null)
            {
                continue;
            }
            var measurements = shown.Measurements;
            // Each line formats version, size, module, matrix and total sizes from the
            // measurements named "<face>.qr.module", "<face>.qr.matrix" and "<face>.qr.total". A
            // missing measurement comes through GetValueOrDefault as the default.
            lines.Add(new DeskPlateLine(
                CadTexts[qrFace == "back" ? "DeskPlate.Face.Back" : "DeskPlate.Face.Front"],
                CadTexts.Format("DeskPlate.Qr.Derived", code.Version, code.Size,
                    F(measurements.GetValueOrDefault($"{qrFace}.qr.module"), "0.###"),
                    F(measurements.GetValueOrDefault($"{qrFace}.qr.matrix"), "0.##"),
                    F(measurements.GetValueOrDefault($"{qrFace}.qr.total"), "0.##"),
                    quietModules, code.ErrorCorrection),
                $"Design.DeskPlate.Qr.Derived.{qrFace}"));
        }
        derived.Lines = lines;
        derived.Caption = CadTexts[DeskPlateParameterResolver.E(values, "qrSizeMode") == "total"
            ? "DeskPlate.Qr.AuthorityTotal"
            : "DeskPlate.Qr.AuthorityModule"];
        // Unifying module size is offered only for structure S03 with separate links in module
        // size mode. The action copies qrFrontModule into qrBackModule and reports that field as
        // changed.
        derived.Actions = structure == "S03"
            && DeskPlateParameterResolver.E(values, "qrLink") == "separate"
            && DeskPlateParameterResolver.E(values, "qrSizeMode") == "module"
            ? new[] { new DeskPlateAction(CadTexts["DeskPlate.Qr.UnifyModule"],
                new RelayCommand(() =>
                {
                    SetDeskPlateValues(new Dictionary<string, TemplateParameterValue>
                    {
                        ["qrBackModule"] = DeskPlateValues()["qrFrontModule"],
                    });
                    DeskPlateFieldChanged(this, "qrBackModule");
                }), "Design.DeskPlate.Qr.UnifyModule", "ghost") }
            : Array.Empty<DeskPlateAction>();
        s.SetBlock("qr-derived", derived);

        var preview = Block("qr-preview");
        // With a snapshot, the preview shows the drawn matrix and a caption with mask, the first
        // 12 characters of the matrix SHA-256, the encoder and the charset. Without one, the
        // figure is cleared and a warning is shown instead.
        if (qrCode is not null)
        {
            preview.Figure = QrGeometry(qrCode.Matrix(), quietModules);
            preview.FigureCaption = CadTexts.Format("DeskPlate.Qr.Figure",
                CadTexts[face == "back" ? "DeskPlate.Face.Back" : "DeskPlate.Face.Front"],
                quietModules, qrCode.Mask, qrCode.MatrixSha256[..12], qrCode.EncoderId, qrCode.EncoderVersion,
                qrCode.Charset == "ascii" ? CadTexts["DeskPlate.Qr.Ascii"] : "UTF-8 + ECI 26");
            preview.Notices = Array.Empty<DeskPlateNotice>();
        }
        else
        {
            preview.Figure = null;
            preview.FigureCaption = "";
            preview.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["DeskPlate.Qr.NoMatrix"], "Design.DeskPlate.Qr.NoMatrix") };
        }
        s.SetBlock("qr-preview", preview);

        // The status block is built separately. It also runs and caches the readback checks.
        RefreshDeskPlateQrStatus(values, shown, face, qrCode, content);

        var mfg = Block("qr-manufacturing");
        var drive = DeskPlateParameterResolver.E(values, "structure");
        // The overhang measurement comes from "base.overhang" for S02 and from "body.overhang"
        // otherwise, and defaults to 0 when absent or when there is no result.
        var overhang = shown?.Measurements.GetValueOrDefault((drive == "S02" ? "base" : "body") + ".overhang") ?? 0;
        mfg.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts[DeskPlateParameterResolver.E(values, "qrRelief") == "raise"
                    ? "DeskPlate.Qr.ContrastRaise"
                    : "DeskPlate.Qr.ContrastEngrave"],
                "Design.DeskPlate.Mfg.Contrast"),
            new DeskPlateNotice(PpNoticeKind.Info,
                drive switch
                {
                    "S02" => CadTexts["DeskPlate.Qr.PoseS02"],
                    "S01" => CadTexts.Format("DeskPlate.Qr.PoseS01", F(overhang, "0")),
                    _ => CadTexts.Format("DeskPlate.Qr.PoseS03", F(overhang, "0")),
                },
                "Design.DeskPlate.Mfg.Pose"),
            new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["DeskPlate.Qr.Limits"], "Design.DeskPlate.Mfg.Limits"),
        };
        s.SetBlock("qr-manufacturing", mfg);
    }

    /// <summary>
    /// Maps each readback kind to its status text. Passed and MeshPassed include the decoder name
    /// and details from the snapshot, and ModuleMismatch includes the mismatch count. Any other
    /// kind, including the Unknown set when a mesh check throws, goes to
    /// TemplateSharedText.ResolveFailure with the result detail and the MeshMismatch key.
    /// </summary>
    private string ReadbackText(Brinelor.Desktop.Cad.DeskPlateReadbackResult result, TemplateQrCodeSnapshot code) => result.Kind switch
    {
        Brinelor.Desktop.Cad.DeskPlateReadbackKind.Passed => CadTexts.Format("DeskPlate.Readback.Passed",
            Brinelor.Desktop.Cad.DeskPlateQrReadback.DecoderName, code.PayloadBytes, code.Charset),
        Brinelor.Desktop.Cad.DeskPlateReadbackKind.MeshPassed => CadTexts.Format("DeskPlate.Readback.MeshPassed",
            code.Size, Brinelor.Desktop.Cad.DeskPlateQrReadback.DecoderName),
        Brinelor.Desktop.Cad.DeskPlateReadbackKind.DecodeFailed => CadTexts["DeskPlate.Readback.DecodeFailed"],
        Brinelor.Desktop.Cad.DeskPlateReadbackKind.ContentMismatch => CadTexts["DeskPlate.Readback.ContentMismatch"],
        Brinelor.Desktop.Cad.DeskPlateReadbackKind.NoCode => CadTexts["DeskPlate.Readback.NoCode"],
        Brinelor.Desktop.Cad.DeskPlateReadbackKind.ModuleMismatch => CadTexts.Format("DeskPlate.Readback.ModuleMismatch", result.Mismatches),
        Brinelor.Desktop.Cad.DeskPlateReadbackKind.MeshMismatch => CadTexts["DeskPlate.Readback.MeshMismatch"],
        Brinelor.Desktop.Cad.DeskPlateReadbackKind.MissingMember => CadTexts["DeskPlate.Readback.MissingMember"],
        _ => TemplateSharedText.ResolveFailure(result.Detail, "DeskPlate.Readback.MeshMismatch", (Func<string, string>?)null),
    };

    /// <summary>
    /// Rows are added in a fixed order: encode, digital readback, Wi-Fi (for wifi content only),
    /// layout, size target, mesh readback, and a constant unverified physical row.
    /// </summary>
    private void RefreshDeskPlateQrStatus(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance? shown, string face, TemplateQrCodeSnapshot? code,
        DeskPlateQrFace content)
    {
        var block = Block("qr-status");
        var rows = new List<DeskPlateStatusRow>();
        // freshEdit decides between "passed" and "last valid" wording. Without an edit session, it
        // counts as not fresh.
        var freshEdit = _deskEdit?.CanUseCurrentResult ?? false;
        var qrIssue = TemplateSettings!.Resolution.Issues
            .FirstOrDefault(i => i.Code.StartsWith("C-QR", StringComparison.Ordinal));
        var qrFieldError = TemplateSettings.Fields.Values
            .FirstOrDefault(f => f.HasError && f.Error.Length > 0 && f.Parameter.Id.StartsWith("qr", StringComparison.Ordinal))
            ?.Error;
        const string Passed = "DeskPlate.Status.State.Passed";
        const string LastValid = "DeskPlate.Status.State.LastValid";
        const string Failed = "DeskPlate.Status.State.Failed";

        // With a code, encoding passes, or shows as last valid when stale. Without one, the
        // failure detail is the first issue whose code starts with "C-QR", else the first error on
        // a field whose id starts with "qr", else the generic no-matrix text.
        if (code is not null)
        {
            rows.Add(new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Encode"], CadTexts[freshEdit ? Passed : LastValid],
                CadTexts.Format("DeskPlate.Status.EncodeDetail", code.Version, code.Size, code.PayloadBytes, code.ErrorCorrection, code.Mask),
                freshEdit ? PpSemanticTone.Success : PpSemanticTone.Warning, "Design.DeskPlate.Status.Encode"));
        }
        else
        {
            rows.Add(new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Encode"], CadTexts["DeskPlate.Status.State.Failed"],
                qrIssue is null ? (qrFieldError ?? CadTexts["DeskPlate.Status.NoMatrix"]) : TemplateIssueText(TemplateSettings, qrIssue.Code, qrIssue.Message),
                PpSemanticTone.Danger, "Design.DeskPlate.Status.Encode"));
        }
        // Readbacks are rerun only when the fingerprint changes. With no shown result, the cache
        // is left as it is. Rerunning clears all entries and stores "digital.<face>" and
        // "mesh.<face>" for each face that has a code.
        if (shown is not null && _deskReadbackFingerprint
            != $"{shown.InputFingerprint}{shown.ResultVersion}")
        {
            _deskReadback.Clear();
            foreach (var (qrFace, snapshot) in shown.QrCodes)
            {
                _deskReadback[$"digital.{qrFace}"] = Brinelor.Desktop.Cad.DeskPlateQrReadback.Verify(snapshot);
                try
                {
                    _deskReadback[$"mesh.{qrFace}"] = Brinelor.Desktop.Cad.DeskPlateQrReadback.VerifyMesh(shown, qrFace);
                }
                catch (Exception exception) when (exception is System.IO.InvalidDataException or InvalidOperationException)
                {
                    _deskReadback[$"mesh.{qrFace}"] = new Brinelor.Desktop.Cad.DeskPlateReadbackResult(
                        false, null, exception.Message, Brinelor.Desktop.Cad.DeskPlateReadbackKind.Unknown, 0);
                }
            }
            _deskReadbackFingerprint = $"{shown.InputFingerprint}{shown.ResultVersion}";
        }
        // A readback row reports a result only when the current face has both a code and a cached
        // digital result. Otherwise it shows "not run".
        if (code is not null && _deskReadback.TryGetValue($"digital.{face}", out var readback))
        {
            rows.Add(new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Readback"], CadTexts[readback.Passed ? Passed : Failed],
                ReadbackText(readback, code),
                readback.Passed ? PpSemanticTone.Success : PpSemanticTone.Danger, "Design.DeskPlate.Status.Readback"));
        }
        else
        {
            rows.Add(new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Readback"], CadTexts["DeskPlate.Status.State.NotRun"],
                CadTexts["DeskPlate.Status.NeedMatrix"],
                PpSemanticTone.Neutral, "Design.DeskPlate.Status.Readback"));
        }
        if (content.Type == "wifi")
        {
            rows.Add(new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Wifi"], CadTexts["DeskPlate.Status.State.Limited"], CadTexts["DeskPlate.Status.WifiDetail"],
                PpSemanticTone.Warning, "Design.DeskPlate.Status.Wifi"));
        }
        // The layout row picks the first error on a field that has an issue message containing any
        // of three fixed substrings. That error takes precedence over both the no-result and the
        // passing state.
        var layoutError = TemplateSettings.Fields.Values
            .Where(f => f.HasError
                && f.Issues.Any(i => i.Message.Contains("静区", StringComparison.Ordinal)
                    || i.Message.Contains("标题", StringComparison.Ordinal)
                    || i.Message.Contains("图标", StringComparison.Ordinal)))
            .Select(f => f.Error)
            .FirstOrDefault();
        rows.Add(layoutError is not null
            ? new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Layout"], CadTexts["DeskPlate.Status.State.Failed"], layoutError, PpSemanticTone.Danger, "Design.DeskPlate.Status.Layout")
            : shown is null
                ? new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Layout"], CadTexts["DeskPlate.Status.State.Unknown"], CadTexts["DeskPlate.Status.NoResult"], PpSemanticTone.Neutral, "Design.DeskPlate.Status.Layout")
                : new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Layout"], CadTexts[freshEdit ? Passed : LastValid], CadTexts["DeskPlate.Status.LayoutDetail"],
                    freshEdit ? PpSemanticTone.Success : PpSemanticTone.Warning, "Design.DeskPlate.Status.Layout"));
        var target = DeskPlateParameterResolver.E(values, "qrTarget");
        var module = shown?.Measurements.GetValueOrDefault($"{face}.qr.module") ?? 0;
        var minimum = DeskPlateGeometryRules.QrMinimumModule(target);
        // When the target has no minimum module, the row is "unknown". Otherwise it passes only
        // with a shown result and a module at least the limit minus the tolerance. For example, a
        // limit of 0.4 accepts a module slightly under 0.4, while no result gives module 0 and
        // fails.
        if (minimum is double limit)
        {
            rows.Add(module >= limit - SplitCollarAxisRotationTolerance && shown is not null
                ? new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Target"], CadTexts[Passed],
                    CadTexts.Format("DeskPlate.Status.TargetPass", F(module, "0.###"), F(limit, "0.##")),
                    PpSemanticTone.Success, "Design.DeskPlate.Status.Target")
                : new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Target"], CadTexts["DeskPlate.Status.State.Failed"],
                    CadTexts.Format("DeskPlate.Status.TargetFail", F(module, "0.###"), F(limit, "0.##")),
                    PpSemanticTone.Danger, "Design.DeskPlate.Status.Target"));
        }
        else
        {
            rows.Add(new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Target"], CadTexts["DeskPlate.Status.State.Unknown"], CadTexts["DeskPlate.Status.TargetNone"],
                PpSemanticTone.Neutral, "Design.DeskPlate.Status.Target"));
        }
        // Like the digital row, the mesh row needs the current face's code and a cached
        // "mesh.<face>" entry. Otherwise it shows "not run".
        if (code is not null && _deskReadback.TryGetValue($"mesh.{face}", out var meshReadback))
        {
            rows.Add(new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Mesh"], CadTexts[meshReadback.Passed ? Passed : Failed],
                ReadbackText(meshReadback, code),
                meshReadback.Passed ? PpSemanticTone.Success : PpSemanticTone.Danger, "Design.DeskPlate.Status.Mesh"));
        }
        else
        {
            rows.Add(new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Mesh"], CadTexts["DeskPlate.Status.State.NotRun"],
                CadTexts["DeskPlate.Status.NeedSolid"], PpSemanticTone.Neutral, "Design.DeskPlate.Status.Mesh"));
        }
        rows.Add(new DeskPlateStatusRow(CadTexts["DeskPlate.Status.Physical"], CadTexts["DeskPlate.Status.State.Unverified"], CadTexts["DeskPlate.Status.PhysicalDetail"],
            PpSemanticTone.Neutral, "Design.DeskPlate.Status.Physical"));
        block.Statuses = rows;
        TemplateSettings.SetBlock("qr-status", block);
    }

    /// <summary>
    /// Draws the matrix in module units inside a square of size plus twice the quiet zone, framed
    /// by four 0.08-wide border strips. For example, a 21-module matrix with a quiet zone of 4
    /// gives a 29-unit square, and module (0,0) is drawn at (4,4).
    /// </summary>
    private static Avalonia.Media.Geometry QrGeometry(bool[][] matrix, int quiet)
    {
        var size = matrix.Length;
        var total = size + quiet * 2;
        var geometry = new Avalonia.Media.StreamGeometry();
        using var context = geometry.Open();
        void Rect(double x, double y, double width, double height)
        {
            context.BeginFigure(new Avalonia.Point(x, y), true);
            context.LineTo(new Avalonia.Point(x + width, y));
            context.LineTo(new Avalonia.Point(x + width, y + height));
            context.LineTo(new Avalonia.Point(x, y + height));
            context.EndFigure(true);
        }
        var border = 0.08d;
        Rect(0, 0, total, border);
        Rect(0, total - border, total, border);
        Rect(0, 0, border, total);
        Rect(total - border, 0, border, total);
        // Each dark module becomes a unit square offset by the quiet zone, with row as y and
        // column as x. The matrix is assumed square, since each row's length is taken from the row
        // count.
        for (var row = 0; row < size; row++)
        {
            for (var column = 0; column < size; column++)
            {
                if (matrix[row][column])
                {
                    Rect(quiet + column, quiet + row, 1, 1);
                }
            }
        }
        return geometry;
    }
}
