/*
 * Turns simple-editor group edits and design-template parameter sets into session previews rather
 * than committed changes. A group transform takes an absolute target for one axis, works out the
 * change from the current group values, and sends the new member transforms to
 * PreviewOperationAsync as one SetTransforms operation. A template preview, fresh or re-edit, asks
 * the session for a proposal, points the presentation context at the proposal's object ids, and
 * refreshes the object tree and viewport. It then checks the refreshed snapshot's triangle total
 * against the template's limit; over the limit, the proposal is discarded and the view restored
 * before the error is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Workspace;
namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Returns silently when editing is not allowed or no group is active, before the
        /// cancellation and value checks run, so a non-finite value is only rejected when an edit
        /// could actually happen.
        /// </summary>
        public async Task ApplySimpleGroupTransformAsync(string kind, TransformAxis axis, double value, CancellationToken cancellationToken = default)
        {
            if (!IsSimpleEditor || !CanEditSelection)
            {
                return;
            }
            CadGroup? activeGroup = ActiveGroup;
            if (activeGroup == null)
            {
                return;
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!double.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException("value");
            }
            CadDocument document = _session.Document;
            // Member ids are copied once so the transform call and the Transforms list below use
            // the same order; the operation pairs transforms with ids by position.
            Guid[] array = activeGroup.MemberObjectIds.ToArray();
            CadDocument transformed;
            switch (kind)
            {
                case "position":
                    {
                        // Example: current X position 10 and value 25 give delta 15 and offset
                        // (15, 0, 0). A difference under 1e-6 is treated as no change and creates
                        // no preview.
                        double delta = value - GetAxisSize(SimpleGroupPosition, axis);
                        if (Math.Abs(delta) < 1E-06)
                        {
                            return;
                        }
                        CadVector3 offset = axis switch
                        {
                            TransformAxis.X => new CadVector3(delta, 0.0, 0.0),
                            TransformAxis.Y => new CadVector3(0.0, delta, 0.0),
                            _ => new CadVector3(0.0, 0.0, delta),
                        };
                        transformed = CadSelectionTransformService.Translate(document, array, offset);
                        break;
                    }
                case "rotation":
                    {
                        if (Math.Abs(value - GetAxisSize(SimpleGroupRotation, axis)) < 1E-06)
                        {
                            return;
                        }
                        CadVector3 currentRotation = SimpleGroupRotation;
                        CadVector3 targetRotation = axis switch
                        {
                            TransformAxis.X => currentRotation with { X = value },
                            TransformAxis.Y => currentRotation with { Y = value },
                            _ => currentRotation with { Z = value },
                        };
                        // With the row-vector convention of System.Numerics, inverse * target
                        // first undoes the current rotation and then applies the target one. The
                        // extracted Euler angles therefore describe only the change that Rotate
                        // applies. The bool returned by Invert is not checked.
                        Matrix4x4.Invert(CadGroupService.CreateRotationMatrix(currentRotation), out Matrix4x4 inverse);
                        CadVector3 euler = CadGroupService.ExtractEulerDegrees(inverse * CadGroupService.CreateRotationMatrix(targetRotation));
                        transformed = CadSelectionTransformService.Rotate(document, array, euler);
                        break;
                    }
                case "size":
                    {
                        if (value <= 0.0)
                        {
                            throw new ArgumentOutOfRangeException("value");
                        }
                        double axisSize = GetAxisSize(SimpleGroupSize, axis);
                        if (!double.IsFinite(axisSize) || axisSize <= 0.0)
                        {
                            throw new InvalidOperationException("零尺寸方向不能按比例缩放。");
                        }
                        // Scaling is uniform on all three axes. Example: current size 40 on the
                        // chosen axis and value 60 give scale 1.5, so the other two axes also grow
                        // by 1.5. A zero or non-finite current size throws above because the ratio
                        // would be undefined.
                        double scale = value / axisSize;
                        if (Math.Abs(scale - 1.0) < 1E-06)
                        {
                            return;
                        }
                        transformed = CadSelectionTransformService.ScaleUniform(document, array, scale);
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException("kind");
            }
            // The transformed document is only read here, for each member's new transform in id
            // order. The preview itself is produced by PreviewOperationAsync.
            await PreviewOperationAsync(new CadOperation
            {
                Id = "group-transform",
                Kind = CadOperationKind.SetTransforms,
                Transforms = array.Select((Guid id) => transformed.GetRequiredObject(id).Transform).ToArray()
            }, array, cancellationToken);
        }

        /// <summary>
        /// Rejects the call while a native draft or a manual command is active. ClearTemplateReedit
        /// runs before the session call, so a fresh preview does not keep an earlier re-edit
        /// target.
        /// </summary>
        public async Task PreviewDesignTemplateAsync(DesignTemplateDefinition template, IReadOnlyDictionary<string, TemplateParameterValue> parameters, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(template, "template");
            ArgumentNullException.ThrowIfNull(parameters, "parameters");
            if (IsNativeDraftActive || IsManualCommandActive)
            {
                throw new InvalidOperationException("请先应用或放弃建模草稿。");
            }
            ClearTemplateReedit();
            // The same selected insert mode is read again at the end to pick between the add and
            // replace status messages.
            TemplateGenerationProposal result = await _session.PreviewTemplateAsync(template.Contract, parameters, cancellationToken, SelectedTemplateInsertModeOption.Mode);
            SetTemplatePresentationContext(template.Name, result.Document.Objects.Select((CadObject item) => item.Id));
            IsTemplatePreviewStale = false;
            RefreshObjectTree();
            // The refresh must come before the limit check because the triangle count is summed
            // from PreviewSnapshot plates. A null snapshot counts as 0 triangles and passes.
            await RefreshPreviewAsync(cancellationToken, true, true);
            TemplateGenerationCapabilities capabilities = _session.GetTemplateCapabilities(template.Contract);
            int triangleCount = PreviewSnapshot?.Plates.Sum((WorkspacePlateSummary plate) => plate.TriangleCount) ?? 0;
            if (triangleCount > capabilities.MaximumTriangleCount)
            {
                // Rollback order: discard the proposal, clear the context, then rebuild the tree
                // and preview. The view is restored before the exception leaves the method.
                _session.DiscardTemplateProposal();
                ClearTemplatePresentationContext();
                RefreshObjectTree();
                await RefreshPreviewAsync(cancellationToken, true, true);
                throw new InvalidOperationException($"模板预览包含 {triangleCount} 个三角面，超过 {capabilities.MaximumTriangleCount} 的安全上限。");
            }
            CadTemplateInsertMode mode = SelectedTemplateInsertModeOption.Mode;
            // AddToCurrent and NewPart are reported as add previews; every other mode is reported
            // as a replace preview.
            bool isAddMode = mode == CadTemplateInsertMode.AddToCurrent || mode == CadTemplateInsertMode.NewPart;
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(isAddMode ? "Cad.Status.TemplatePreviewAdd" : "Cad.Status.TemplatePreviewReplace", DesktopDisplayMessage.Raw(template.Name)), false);
        }

        /// <summary>
        /// Requires an active re-edit context whose definition catalog key matches the dialog
        /// template's key, compared ordinally and case-sensitively. Unlike a fresh preview, it
        /// keeps the re-edit state and passes no insert mode.
        /// </summary>
        public async Task PreviewDesignTemplateReeditAsync(DesignTemplateDefinition template, IReadOnlyDictionary<string, TemplateParameterValue> parameters, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(template, "template");
            ArgumentNullException.ThrowIfNull(parameters, "parameters");
            CadTemplateReeditContext? activeTemplateReedit = ActiveTemplateReedit;
            if (activeTemplateReedit == null)
            {
                throw new InvalidOperationException("当前没有待再编辑的模板记录。");
            }
            if (!string.Equals(template.Contract.CatalogKey, activeTemplateReedit.Definition.CatalogKey, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("参数对话框的模板与再编辑目标不一致。");
            }
            if (IsNativeDraftActive || IsManualCommandActive)
            {
                throw new InvalidOperationException("请先应用或放弃建模草稿。");
            }
            // The session receives the stored record and definition. Only the parameters come from
            // the dialog; the template argument is used only for the key check and the display
            // name.
            TemplateGenerationProposal result = await _session.PreviewTemplateReeditAsync(activeTemplateReedit.Record, activeTemplateReedit.Definition, parameters, cancellationToken);
            SetTemplatePresentationContext(template.Name, result.Document.Objects.Select((CadObject item) => item.Id));
            IsTemplatePreviewStale = false;
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, true, true);
            // The triangle limit comes from the stored definition, not from template.Contract,
            // matching the definition the proposal was generated from.
            TemplateGenerationCapabilities capabilities = _session.GetTemplateCapabilities(activeTemplateReedit.Definition);
            int triangleCount = PreviewSnapshot?.Plates.Sum((WorkspacePlateSummary plate) => plate.TriangleCount) ?? 0;
            if (triangleCount > capabilities.MaximumTriangleCount)
            {
                _session.DiscardTemplateProposal();
                ClearTemplatePresentationContext();
                RefreshObjectTree();
                await RefreshPreviewAsync(cancellationToken, true, true);
                throw new InvalidOperationException($"模板预览包含 {triangleCount} 个三角面，超过 {capabilities.MaximumTriangleCount} 的安全上限。");
            }
            // A preview that passes the check sets a status message but commits nothing; the
            // proposal stays in the session.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.TemplateReeditPreview", DesktopDisplayMessage.Raw(template.Name)), false);
        }
    }
}
