/*
 * Drives the napkin-ring viewing tools of the CAD editor: the chip bar (view modes, reference
 * strength, translucency, thread progress with a readout), the 2D overlay for section and layout
 * views, and the matrices that move the ring's workspace objects in the "use" and "print" modes.
 * Refresh methods read shared view-state fields such as _nkrViewMode, _nkrSection, _nkrLayoutView,
 * _nkrReference, _nkrTranslucent and _nkrProgress, and write into NapkinRingView; chip commands
 * call the matching Set... methods. ProjectNapkinRingObservation rewrites a workspace snapshot by
 * swapping in diagnostic meshes, applying the matrices from NapkinRingObservationTransforms, and
 * fading the ring when it is translucent or its edit is blocked.
 */
using Avalonia.Media;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.NapkinRing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Flipped by the translucent chip; it is read both by the mode note and by
        /// ProjectNapkinRingObservation, which fades the ring's meshes to 0.4 opacity while it is
        /// set.
        /// </summary>
        private bool _nkrTranslucent;
        /// <summary>
        /// Created lazily on the first thread-mode refresh and then reused, so the bar keeps a
        /// single progress object across refreshes.
        /// </summary>
        private DeskPlateProgress _nkrBarProgress;

        /// <summary>
        /// An unknown mode falls back to the "whole" label key, so a stale mode string still gets a
        /// readable name.
        /// </summary>
        private static string NapkinRingViewName(string mode)
        {
            return NkrT("Design.NapkinRing.Mode." + (NapkinRingViewModes.Contains(mode) ? mode : "whole"));
        }

        /// <summary>
        /// When enabled is false, each chip gets a null command and is never marked selected, so
        /// the row is shown but inert.
        /// </summary>
        private List<DeskPlateChip> NapkinRingModeChips(string prefix, bool enabled = true)
        {
            return NapkinRingViewModes.Select((string mode) => new DeskPlateChip(NapkinRingViewName(mode), "", prefix + mode, enabled ? new RelayCommand(delegate
            {
                SetNapkinRingViewMode(mode);
            }) : null, enabled && mode == _nkrViewMode)).ToList();
        }

        /// <summary>
        /// A stored layout view that is no longer in NapkinRingLayoutViews is replaced by the first
        /// entry, so a valid view is always reported.
        /// </summary>
        private string NapkinRingLayoutNow => NapkinRingLayoutViews.Contains(_nkrLayoutView) ? _nkrLayoutView : NapkinRingLayoutViews[0];

        private List<DeskPlateChip> NapkinRingLayoutChips(string prefix)
        {
            string now = NapkinRingLayoutNow;
            return NapkinRingLayoutViews.Select((string view) => new DeskPlateChip(NkrT("Design.NapkinRing.Layout." + view), "", prefix + view, new RelayCommand(delegate
            {
                SetNapkinRingLayoutView(view);
            }), view == now)).ToList();
        }

        /// <summary>
        /// Returns "" when the model yields no planes, and the first plane's Id ("x0" in
        /// NapkinRingSectionPlanes) when the stored section is absent, for example after the text
        /// plane "xt" disappears.
        /// </summary>
        private string NapkinRingSectionNow(NapkinRingEvaluation model)
        {
            IReadOnlyList<NapkinRingSectionPlane> planes = NapkinRingSectionPlanes(model);
            if (planes == null || planes.Count <= 0)
            {
                return "";
            }
            if (!planes.Any((NapkinRingSectionPlane p) => p.Id == _nkrSection))
            {
                return planes[0].Id;
            }
            return _nkrSection;
        }

        /// <summary>
        /// Selection is decided by NapkinRingSectionNow, so when the stored id is stale the
        /// fallback plane's chip shows as active.
        /// </summary>
        private List<DeskPlateChip> NapkinRingSectionChips(NapkinRingEvaluation model, string prefix)
        {
            string now = NapkinRingSectionNow(model);
            return (from p in NapkinRingSectionPlanes(model)
                    select new DeskPlateChip(NkrT("Design.NapkinRing.Section." + p.Id), "", prefix + p.Id, new RelayCommand(delegate
                    {
                        SetNapkinRingSection(p.Id);
                    }), p.Id == now)).ToList();
        }

        /// <summary>
        /// Without an instance or an open edit session the bar is cleared. Otherwise the mode chips
        /// are followed by a reference chip and a translucent chip, and progress and readout are
        /// filled only in thread mode.
        /// </summary>
        private void RefreshNapkinRingViewBar(CadPartSetTemplateInstance instance, NapkinRingEvaluation model)
        {
            NapkinRingViewViewModel nr = NapkinRingView;
            if (instance == null && _nkrEdit == null)
            {
                nr.ClearBar();
                return;
            }
            List<DeskPlateChip> list = NapkinRingModeChips("Design.NapkinRing.Bar.");
            int nkrReference = _nkrReference;
            // _nkrReference 0 maps to the hidden label, 1 to strong, and any other value to faint;
            // the chip counts as active for any value above zero.
            string text = ((nkrReference != 0) ? ((nkrReference != 1) ? "Design.NapkinRing.View.ReferenceFaint" : "Design.NapkinRing.View.ReferenceStrong") : "Design.NapkinRing.View.ReferenceHidden");
            list.Add(new DeskPlateChip(NkrT(text), "", "Design.NapkinRing.Bar.Reference", new RelayCommand(CycleNapkinRingReference), _nkrReference > 0));
            list.Add(new DeskPlateChip(NkrT("Design.NapkinRing.View.Translucent"), "", "Design.NapkinRing.Bar.Translucent", new RelayCommand(delegate
            {
                SetNapkinRingTranslucent(!_nkrTranslucent);
            }), _nkrTranslucent));
            nr.Modes = list;
            nr.IsBar = true;
            bool isThread = _nkrViewMode == "thread";
            if (isThread)
            {
                DeskPlateProgress progress = _nkrBarProgress ?? (_nkrBarProgress = new DeskPlateProgress("Design.NapkinRing.Bar.ProgressValue", SetNapkinRingProgress));
                progress.Show(_nkrProgress, NkrF("Design.NapkinRing.Proc.ProgressLabel", _nkrProgress));
                nr.Progress = progress;
            }
            nr.HasProgress = isThread;
            // The readout has three cases: thread mode with a model gives a brief for the current
            // progress, thread mode without a model gives the "None" text, and any other mode
            // clears every field.
            if (isThread && model != null)
            {
                NapkinRingBriefText napkinRingBriefText = NapkinRingBrief(model, _nkrProgress);
                nr.ReadoutHead = napkinRingBriefText.Head;
                nr.ReadoutBody = napkinRingBriefText.Body;
                nr.ReadoutFull = napkinRingBriefText.Full;
                nr.IsReadoutDanger = napkinRingBriefText.Danger;
            }
            else if (isThread)
            {
                nr.ReadoutHead = NkrT("Design.NapkinRing.Proc.None");
                nr.ReadoutBody = "";
                nr.ReadoutFull = nr.ReadoutHead;
                nr.IsReadoutDanger = false;
            }
            else
            {
                nr.ReadoutHead = "";
                nr.ReadoutBody = "";
                nr.ReadoutFull = "";
                nr.IsReadoutDanger = false;
            }
            nr.ModeNote = NapkinRingModeNote(model);
        }

        /// <summary>
        /// Notes are chosen by priority: a viewport issue wins, then translucency, then the print
        /// note when the model is drawable, and otherwise the per-mode note, where an unknown mode
        /// falls back to "whole".
        /// </summary>
        private string NapkinRingModeNote(NapkinRingEvaluation model)
        {
            NapkinRingIssue napkinRingIssue = NapkinRingViewportIssue(model);
            if (napkinRingIssue != null)
            {
                return NkrF("Design.NapkinRing.View.Note.Block", NapkinRingArgumentText(napkinRingIssue.Head));
            }
            if (_nkrTranslucent)
            {
                return NkrT("Design.NapkinRing.View.Note.Translucent");
            }
            if (!(_nkrViewMode == "print") || model == null || !model.Drawable)
            {
                return NkrT("Design.NapkinRing.View.Note." + (NapkinRingViewModes.Contains(_nkrViewMode) ? _nkrViewMode : "whole"));
            }
            return NkrF("Design.NapkinRing.View.Note.print", NapkinRingRoleName("body"), NapkinRingPoseName(model.Spec.Output.Pose), NkrT3(model.OutputEnvelope()));
        }

        /// <summary>
        /// The "nkHit" issue is reported only in the whole, use and thread modes; every other mode,
        /// and a null model, gives no issue.
        /// </summary>
        private NapkinRingIssue NapkinRingViewportIssue(NapkinRingEvaluation model)
        {
            if (model != null && (_nkrViewMode == "whole" || _nkrViewMode == "use" || _nkrViewMode == "thread"))
            {
                return model.Issue("nkHit");
            }
            return null;
        }

        /// <summary>
        /// The overlay is shown only for a 2D view mode with a drawable model that has a Model and
        /// an instance or edit session; anything else clears it.
        /// </summary>
        private void RefreshNapkinRingViewOverlay(CadPartSetTemplateInstance instance, NapkinRingEvaluation model)
        {
            NapkinRingViewViewModel nr = NapkinRingView;
            if (!IsNapkinRing2DView(_nkrViewMode) || ((instance == null && _nkrEdit == null) || model == null || !model.Drawable || model.Model == null))
            {
                nr.ClearOverlay();
                return;
            }
            // The back command is created once and kept, since it always returns to "whole".
            if (nr.BackCommand == null)
            {
                nr.BackCommand = new RelayCommand(delegate
                {
                    SetNapkinRingViewMode("whole");
                });
            }
            nr.BackText = NkrT("Design.NapkinRing.View.Back3D");
            if (_nkrViewMode == "section")
            {
                string now = NapkinRingSectionNow(model);
                NapkinRingSectionPlane napkinRingSectionPlane = NapkinRingSectionPlanes(model).FirstOrDefault((NapkinRingSectionPlane p) => p.Id == now);
                if (napkinRingSectionPlane == null)
                {
                    nr.ClearOverlay();
                    return;
                }
                // While the panel is open, the live panel values are drawn instead of the saved
                // instance parameters; with no instance and no panel this is null.
                IReadOnlyDictionary<string, TemplateParameterValue> parameterValues = ((_nkrPanel != null) ? NapkinRingValues() : instance?.Parameters);
                Geometry accent;
                Geometry warning;
                Geometry danger;
                Geometry fig = NapkinRingSectionFigure(model, napkinRingSectionPlane, parameterValues, out accent, out warning, out danger);
                nr.Figure = fig;
                nr.FigureAccent = accent;
                nr.FigureMuted = null;
                nr.FigureWarning = warning;
                nr.FigureDanger = danger;
                nr.Caption = NapkinRingSectionCaption(model, napkinRingSectionPlane);
                nr.Options = NapkinRingSectionChips(model, "Design.NapkinRing.Viewport.Section.");
            }
            else
            {
                // In non-section 2D views the layout figure carries a muted layer but no danger
                // layer, which is the reverse of the section branch.
                string layoutView = NapkinRingLayoutNow;
                Geometry fig = NapkinRingLayoutFigure(model, layoutView, out Geometry accent, out Geometry muted, out Geometry warning);
                nr.Figure = fig;
                nr.FigureAccent = accent;
                nr.FigureMuted = muted;
                nr.FigureWarning = warning;
                nr.FigureDanger = null;
                nr.Caption = NapkinRingLayoutCaption(model, layoutView);
                nr.Options = NapkinRingLayoutChips("Design.NapkinRing.Viewport.Layout.");
            }
            nr.Mode = _nkrViewMode;
            nr.IsOverlay = true;
        }

        /// <summary>
        /// Yields null for a missing or undrawable model. Otherwise the print layout, built from
        /// the model, output pose and rotation, is kept in NapkinRingLayoutCache per evaluation
        /// object, so it is generated only once.
        /// </summary>
        internal static NapkinRingPrintSlot NapkinRingPrintSlotOf(NapkinRingEvaluation model)
        {
            NapkinRingModel napkinRingModel;
            if (model == null || !model.Drawable || (napkinRingModel = model.Model) == null)
            {
                return null;
            }
            return NapkinRingLayoutCache.GetValue(model, (NapkinRingEvaluation r) => new StrongBox<NapkinRingPrintSlot>(NapkinRingGenerator.PrintLayout(napkinRingModel, r.Spec.Output.Pose, r.Spec.Output.Rotation))).Value;
        }

        /// <summary>
        /// Both branches first move the template frame origin to zero. "use" applies a rotation and
        /// centring, "print" applies the print slot's pose and offset, and any other mode, or print
        /// with no slot, returns null.
        /// </summary>
        internal static Matrix4x4? NapkinRingBodyMatrix(NapkinRingEvaluation model, string mode)
        {
            NapkinRingModel napkinRingModel;
            if (model == null || !model.Drawable || (napkinRingModel = model.Model) == null)
            {
                return null;
            }
            CadVector3 origin = NapkinRingGenerator.TemplateFrame(napkinRingModel).Origin;
            Matrix4x4 toOrigin = Matrix4x4.CreateTranslation((float)(0.0 - origin.X), (float)(0.0 - origin.Y), (float)(0.0 - origin.Z));
            if (!(mode == "use"))
            {
                if (mode == "print")
                {
                    NapkinRingPrintSlot napkinRingPrintSlot = NapkinRingPrintSlotOf(model);
                    if (napkinRingPrintSlot != null)
                    {
                        return toOrigin * PoseMatrix(napkinRingPrintSlot.Frame) * Matrix4x4.CreateTranslation((float)napkinRingPrintSlot.Dx, (float)napkinRingPrintSlot.Dy, (float)napkinRingPrintSlot.Dz);
                    }
                }
            }
            else
            {
                // A null envelope box becomes the default value, so the centring translation then
                // uses that box's coordinates.
                HandStampBox3 envelopeBox = model.EnvelopeBox.GetValueOrDefault();
                // Under System.Numerics row vectors this maps (x, y, z) to (x, -z, y), a quarter
                // turn about X.
                Matrix4x4 value = new Matrix4x4(1f, 0f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, -1f, 0f, 0f, 0f, 0f, 0f, 1f);
                // After the rotation, a point at the box's X midpoint, Y0 and Z midpoint lands at
                // the origin; e.g. box X 10..30, Y0 2, Z 0..8: (20,2,4) rotates to (20,-4,2), then
                // the translation (-20,4,-2) gives (0,0,0).
                return toOrigin * value * Matrix4x4.CreateTranslation((float)(0.0 - (envelopeBox.X0 + envelopeBox.X1) / 2.0), (float)((envelopeBox.Z0 + envelopeBox.Z1) / 2.0), (float)(0.0 - envelopeBox.Y0));
            }
            return null;
        }

        /// <summary>
        /// Yields an empty map unless the mode is use or print and the observed instance is a
        /// napkin ring with a ready model; an unevaluated model triggers WarmNapkinRing instead.
        /// </summary>
        internal Dictionary<Guid, Matrix4x4> NapkinRingObservationTransforms(CadDocument document)
        {
            Dictionary<Guid, Matrix4x4> dictionary = new Dictionary<Guid, Matrix4x4>();
            string nkrViewMode = _nkrViewMode;
            if ((nkrViewMode == "use" || nkrViewMode == "print") && document.Items != null)
            {
                CadPartSetTemplateInstance cadPartSetTemplateInstance = NapkinRingObservedInstance(document);
                if (cadPartSetTemplateInstance == null || cadPartSetTemplateInstance.TemplateId != "kitchen-bath.napkin-ring")
                {
                    return dictionary;
                }
                NapkinRingEvaluation napkinRingEvaluation = NapkinRingDisplayedModel(cadPartSetTemplateInstance);
                if (napkinRingEvaluation == null)
                {
                    WarmNapkinRing(cadPartSetTemplateInstance);
                    return dictionary;
                }
                Matrix4x4? bodyMatrix = NapkinRingBodyMatrix(napkinRingEvaluation, _nkrViewMode);
                if (!bodyMatrix.HasValue)
                {
                    return dictionary;
                }
                Matrix4x4 value = bodyMatrix.Value;
                CadVector3 origin = cadPartSetTemplateInstance.Origin;
                foreach (CadPartSetTemplateOutput item in cadPartSetTemplateInstance.Outputs)
                {
                    CadDesignItem cadDesignItem = document.Items.FirstOrDefault((CadDesignItem i) => i.Id == item.ItemId);
                    if (cadDesignItem == null)
                    {
                        continue;
                    }
                    // matrix is the item's edit pose relative to its source frame. Items whose
                    // matrix can't be inverted are skipped, because their geometry can't be taken
                    // back to the source frame.
                    Matrix4x4 matrix = PoseMatrix(cadDesignItem.EditPose.Compose(cadDesignItem.SourceFrame.Inverse()));
                    if (!Matrix4x4.Invert(matrix, out var result))
                    {
                        continue;
                    }
                    // Row vectors apply left to right: undo the item pose, move the instance
                    // origin to zero, apply the body matrix, move back, and reapply the pose. The
                    // body motion therefore acts on source geometry about the instance origin.
                    Matrix4x4 transform = result * Matrix4x4.CreateTranslation((float)(0.0 - origin.X), (float)(0.0 - origin.Y), (float)(0.0 - origin.Z)) * value * Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z) * matrix;
                    // Every object of one output item shares a single transform.
                    foreach (CadObject cadObject in document.Objects.Where((CadObject x) => x.ItemId == item.ItemId))
                    {
                        dictionary[cadObject.Id] = transform;
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Outputs with no objects in the document are ignored; if none remain, the snapshot is
        /// returned unchanged.
        /// </summary>
        private ModelWorkspaceSnapshot ProjectNapkinRingObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
        {
            TemplateEditSession<CadPartSetTemplateInstance> nkrEdit = _nkrEdit;
            CadPartSetTemplateInstance cadPartSetTemplateInstance = NapkinRingObservedInstance(document);
            if (cadPartSetTemplateInstance == null || cadPartSetTemplateInstance.TemplateId != "kitchen-bath.napkin-ring")
            {
                return snapshot;
            }
            var nkrDiagnostic = _nkrDiagnostic;
            HashSet<Guid> hashSet = new HashSet<Guid>();
            foreach (CadPartSetTemplateOutput item in cadPartSetTemplateInstance.Outputs)
            {
                HashSet<Guid> itemObjects = document.Objects.Where((CadObject x) => x.ItemId == item.ItemId).Select((CadObject x) => x.Id).ToHashSet();
                if (itemObjects.Count == 0)
                {
                    continue;
                }
                hashSet.UnionWith(itemObjects);
                // A diagnostic mesh replaces an output's mesh only when the diagnostic has one for
                // that output's role.
                if (nkrDiagnostic.HasValue && nkrDiagnostic.Value.Meshes.TryGetValue(item.Role, out var value))
                {
                    snapshot = ReplaceCableOrganizerMesh(snapshot, itemObjects, item.Mesh, value, cadPartSetTemplateInstance.Origin);
                }
            }
            if (hashSet.Count == 0)
            {
                return snapshot;
            }
            Dictionary<Guid, Matrix4x4> dictionary = NapkinRingObservationTransforms(document);
            if (dictionary.Count > 0)
            {
                // Transformed snapshots are marked as not being an interaction preview.
                snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, dictionary) with { IsInteractionPreview = false };
            }
            // Blocked means no diagnostic is shown and the edit session can't use its current
            // result because of draft errors or an invalid state; a blocked ring is faded like a
            // translucent one.
            bool blocked = !nkrDiagnostic.HasValue && nkrEdit != null && !nkrEdit.CanUseCurrentResult && (nkrEdit.DraftErrors.Count > 0 || nkrEdit.State == TemplateEditState.Invalid);
            if (!_nkrTranslucent && !blocked)
            {
                return snapshot;
            }
            // Preview triangles refer to objects by position, so the ring's object ids are turned
            // into indices in snapshot.Objects order.
            HashSet<int> indices = snapshot.Objects.Select((ModelWorkspaceObject x, int i) => (Id: x.Id, Index: i)).Where(p => hashSet.Contains(p.Id)).Select(p => p.Index)
                .ToHashSet();
            return snapshot with
            {
                RenderMeshes = [.. snapshot.RenderMeshes.Select((WorkspaceRenderMesh m) => !hashSet.Contains(m.ObjectId) ? m : (m with
                {
                    Opacity = 0.4,
                    BaseColorHex = m.BaseColorHex ?? "#9AA6B4"
                }))],
                PreviewTriangles = [.. snapshot.PreviewTriangles.Select((WorkspacePreviewTriangle t) => !indices.Contains(t.ObjectIndex) ? t : (t with
                {
                    Opacity = 0.4,
                    BaseColorHex = t.BaseColorHex ?? "#9AA6B4"
                }))]
            };
        }

        /// <summary>
        /// Planes come in a fixed order: "x0" at X 0, "xt" at the text-crossing X when there is
        /// text, "z1" at half of Tp only for a chain that isn't Plain, and "zm" at half of L. A
        /// model without a Plan gets no planes.
        /// </summary>
        internal static IReadOnlyList<NapkinRingSectionPlane> NapkinRingSectionPlanes(NapkinRingEvaluation result)
        {
            NapkinRingModel model = result.Model;
            if (model == null || model.Plan == null)
            {
                return Array.Empty<NapkinRingSectionPlane>();
            }
            NapkinRingChain chain = model.Chain;
            List<NapkinRingSectionPlane> list = new List<NapkinRingSectionPlane>();
            list.Add(new NapkinRingSectionPlane("x0", 0.0, null));
            double? textX = NapkinRingTextX(model);
            if (textX.HasValue)
            {
                double valueOrDefault = textX.GetValueOrDefault();
                list.Add(new NapkinRingSectionPlane("xt", valueOrDefault, null));
            }
            if (!chain.Plain)
            {
                list.Add(new NapkinRingSectionPlane("z1", null, chain.Tp / 2.0));
            }
            list.Add(new NapkinRingSectionPlane("zm", null, chain.L / 2.0));
            return list;
        }

        /// <summary>
        /// Searches outward from the text bounds' centre for an X that LineCut reports as crossing
        /// the text, trying the right offset before the left at each step. With bounds 0..66 the
        /// step is 1, so it tries 33, 34, 32, 35, 31 and so on up to 65 and 1.
        /// </summary>
        internal static double? NapkinRingTextX(NapkinRingModel model)
        {
            if (model.Content.Text.Count == 0)
            {
                return null;
            }
            // 016's napkin ring model has no whole-text part (only Item and per-glyph Glyph parts): the text region is Content.Text.
            Paths64 paths = model.Content.Text;
            CookieCutterBounds? bounds = CookieCutterPlanar.Bounds(paths);
            if (!bounds.HasValue)
            {
                return null;
            }
            CookieCutterBounds value = bounds.Value;
            double center = (value.X0 + value.X1) / 2.0;
            double half = (value.X1 - value.X0) / 2.0;
            // i stops at 32 of 33 steps, so the bounds' edges are never tried; if nothing is
            // crossed, the centre is returned.
            for (int i = 0; i <= 32; i++)
            {
                double step = half * (double)i / 33.0;
                if (NapkinRingPlanar.LineCut(paths, center + step, 0.0, 0.0, 1.0).Count > 0)
                {
                    return center + step;
                }
                // At i 0 both offsets are the centre, so the left probe is skipped to avoid
                // cutting twice.
                if (i > 0 && NapkinRingPlanar.LineCut(paths, center - step, 0.0, 0.0, 1.0).Count > 0)
                {
                    return center - step;
                }
            }
            return center;
        }
    }
}
