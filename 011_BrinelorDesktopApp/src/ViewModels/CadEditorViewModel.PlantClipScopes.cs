/*
 * Nested helper classes for the plant clip template editor, each holding the state one operation
 * needs, usually including the owning view model. PlantClipCommitScope finishes a queued parameter
 * step. It awaits earlier work, rebuilds from restored values when the owner asks for it, and then
 * resolves the draft and releases the step hold. The status, build, failure and kept scopes turn
 * build outcomes into localized text through owner.CadTexts. The dimension scopes map
 * template-local points through the placement, a member matrix and the world mapping into
 * ViewportDimension items. The identity, issues, fix and style scopes compare committed and new
 * outputs, turn issues into notices, apply fixes and test style substitutions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantClip;
using TorviNia.Geometry.Templates.DeskPlate;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class PlantClipCommitScope
    {
        /// <summary>
        /// Returns true at once if the step is already registered. After each await it checks
        /// IsSuperseded and returns false if a newer step took over; in that case registered stays
        /// false and the hold is not released.
        /// </summary>
        internal async Task<bool> CommitQueuedStepAsync()
        {
            if (registered)
            {
                return true;
            }
            if (queued)
            {
                // The field is cleared before the await, so a second call made while this one is
                // suspended does not await the same task again.
                if (priorCommit != null)
                {
                    Task prior = priorCommit;
                    priorCommit = null;
                    await prior;
                    if (IsSuperseded())
                    {
                        return false;
                    }
                }
                // The earlier task is awaited only if it has not already completed, and its field
                // is cleared first for the same reason.
                if (earlier != null && !earlier.IsCompleted)
                {
                    Task pending = earlier;
                    earlier = null;
                    await pending;
                    if (IsSuperseded())
                    {
                        return false;
                    }
                }
                // Starts from the current values, then applies each queued step's Item3 from the
                // last entry down to this step's index. Lower indexes are applied last, so they
                // win on shared keys. For example, with queue [A, B(this), C], C is applied and
                // then B, so a key in both takes B's value. If the token is not found, Math.Max
                // makes the loop cover the whole queue.
                Dictionary<string, TemplateParameterValue> restored = owner.PlantClipValues();
                int index = owner._pclQueuedSteps.FindIndex(s => s.Item1 == token);
                for (int i = owner._pclQueuedSteps.Count - 1; i >= Math.Max(index, 0); i--)
                {
                    foreach (var (key, value) in owner._pclQueuedSteps[i].Item3)
                    {
                        restored[key] = value;
                    }
                }
                // Only when the token is no longer queued and the field is single-valued is the
                // field reset to its value from before.
                if (index < 0 && !CadEditorViewModel.IsPlantClipMultiField(field) && before.TryGetValue(field, out TemplateParameterValue previous))
                {
                    restored[field] = previous;
                }
                // A rebuild happens only if the step is still queued or the field is
                // single-valued, and the owner reports a prior commit is needed for these restored
                // values. The second argument is passed as null.
                if ((index >= 0 || !CadEditorViewModel.IsPlantClipMultiField(field)) && owner.NeedsPlantClipPriorCommit(edit, restored))
                {
                    await owner.RebuildPlantClipAsync(restored, null);
                    if (IsSuperseded())
                    {
                        return false;
                    }
                }
                // Captures the values after any rebuild, so they reflect the state this step
                // commits against.
                values = owner.PlantClipValues();
            }
            // Set before the draft calls, so any later call returns true without repeating them.
            registered = true;
            edit.ChangeDraft(draftField, null);
            edit.ResolveDraft(draftField);
            // Only structural steps end the edit; the flag is recorded on the owner before the
            // hold is released last.
            if (structural)
            {
                edit.EndEdit();
            }
            owner._pclLastStepStructural = structural;
            edit.ReleaseStep(hold);
            return true;
        }
    }

    /// <summary>
    /// Builds the status messages for a style switch to the target style.
    /// </summary>
    private sealed class StyleSwitchStatus
    {
        public string to;

        public PlantClipStyleSwitch plan;

        public PlantClipCommitScope step;

        internal string SwitchedText()
        {
            return step.owner.CadTexts.Format("PlantClip.Host.StyleSwitched", PlantClipChoiceName("style", to));
        }

        /// <summary>
        /// Only the first two problems of the plan are listed, joined with the localized clause
        /// separator.
        /// </summary>
        internal string SwitchedDraftText()
        {
            return step.owner.CadTexts.Format("PlantClip.Host.StyleSwitchedDraft", PlantClipChoiceName("style", to), string.Join(step.owner.CadTexts["PlantClip.Arg.ClauseSeparator"], plan.Problems.Take(2).Select(new Func<string, string>(PlantClipArgumentText))));
        }
    }

    /// <summary>
    /// Builds the status text for a mode switch by joining every line of the plan.
    /// </summary>
    private sealed class ModeSwitchStatus
    {
        public PlantClipModeSwitch plan;

        public PlantClipCommitScope step;

        internal string LinesText()
        {
            return string.Join(step.owner.CadTexts["PlantClip.Arg.ClauseSeparator"], plan.Lines.Select(new Func<string, string>(PlantClipArgumentText)));
        }
    }

    /// <summary>
    /// Joins an arbitrary list of argument lines with the localized clause separator.
    /// </summary>
    private sealed class LinesStatus
    {
        public List<string> lines;

        public PlantClipCommitScope step;

        internal string LinesText()
        {
            return string.Join(step.owner.CadTexts["PlantClip.Arg.ClauseSeparator"], lines.Select(new Func<string, string>(PlantClipArgumentText)));
        }
    }

    /// <summary>
    /// Carries the values, device and cancellation token for one build, plus the owner and settings
    /// view model used for text.
    /// </summary>
    private sealed class PlantClipBuildScope
    {
        public Dictionary<string, TemplateParameterValue> values;

        public PlantClipDevice device;

        public CancellationToken token;

        public CadEditorViewModel owner;

        public TemplateSettingsViewModel vm;

        internal PlantClipModel Evaluate()
        {
            // Uses the cached evaluator, so repeated calls with the same inputs can reuse a
            // result; the third argument is null.
            return PlantClipEvaluator.EvaluateCached(values, device, null, token);
        }

        internal CadRigidPose PrintFrameFor(KeyValuePair<string, CadMeshData> p)
        {
            // Reads the pose parameter named after the mesh key from the values and converts it
            // into a print frame.
            return PlantClipGenerator.PrintFrame(PlantClipParameterResolver.E(values, PlantClipTemplateDefinition.PoseParameter(p.Key)));
        }

        internal Guid ItemIdFor(string r)
        {
            // An unknown role gets a fresh Guid that is not stored here, so repeated calls for it
            // give different ids.
            Guid item;
            if (!owner._pclItemIds.TryGetValue(r, out item))
            {
                return Guid.NewGuid();
            }
            return item;
        }

        internal string DraftAwaitingText()
        {
            return owner.CadTexts["PlantClip.Identity.DraftAwaiting"];
        }
    }

    /// <summary>
    /// Holds the outcome of a successful evaluation, used to name items, generate geometry and
    /// report status.
    /// </summary>
    private sealed class PlantClipBuildResultScope
    {
        public PlantClipModel model;

        public IReadOnlyList<string> roles;

        public PlantClipGenerationRequest request;

        public bool displayWasApplied;

        public int displayVersion;

        public PlantClipBuildScope build;

        internal IReadOnlyDictionary<string, CadMeshData> BuildDiagnostic()
        {
            return PlantClipGenerator.BuildDiagnostic(model, build.token);
        }

        internal string ItemName(string r)
        {
            // With one role the item takes the plain clip name; with several, each becomes "name ·
            // role name" using the model's style.
            if (roles.Count != 1)
            {
                return build.owner._pclName + " · " + PlantClipRoleName(r, model.Style);
            }
            return build.owner._pclName;
        }

        internal CadPartSetTemplateInstance Generate()
        {
            // Identity is applied to the generated instance before it is returned, so callers get
            // the result after that step.
            CadPartSetTemplateInstance result = PlantClipGenerator.Generate(request, build.token);
            PlantClipGenerator.Identity(result);
            return result;
        }

        internal string StatusText()
        {
            // If the display was not applied, the generic valid-preview text is shown instead of
            // an updated version number.
            if (!displayWasApplied)
            {
                return build.owner.CadTexts["Template.Host.PreviewValid.PlantClip"];
            }
            return build.owner.CadTexts.Format("PlantClip.Host.Updated", displayVersion);
        }
    }

    private sealed class PlantClipFailureScope
    {
        public Exception exception;

        public PlantClipBuildScope build;

        /// <summary>
        /// Checks in order: a generation exception uses its code and message, a blocked part set
        /// uses the block text, and anything else falls back to the shared resolver with the plant
        /// clip mesh-failure key.
        /// </summary>
        internal string FailureText()
        {
            PlantClipGenerationException ex = exception as PlantClipGenerationException;
            if (ex == null)
            {
                PartSetBlockedException ex2 = exception as PartSetBlockedException;
                if (ex2 == null)
                {
                    return TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.PlantClip");
                }
                return PartSetBlockText(ex2.Message, ex2.Code);
            }
            return build.owner.TemplateGenerationText(ex.Code, ex.Message);
        }
    }

    private sealed class PlantClipKeptScope
    {
        public int? keptVersion;

        public bool wholeReason;

        public PlantClipFailureScope failure;

        internal string StatusText()
        {
            // Names the kept version when one exists, otherwise says there is no new preview.
            string text = ((!keptVersion.HasValue) ? failure.build.owner.CadTexts["Template.Host.NoNewPreview"] : failure.build.owner.CadTexts.Format("Template.Host.KeptVersion", keptVersion.Value));
            // Without wholeReason the settings view model phrases the issue; with it, the full
            // failure text is appended.
            if (!wholeReason)
            {
                return failure.build.vm.GenerationIssueStatus(text);
            }
            return failure.build.owner.CadTexts.Format("Template.Host.KeptWithReason", text, failure.FailureText());
        }
    }

    /// <summary>
    /// Collects viewport dimensions for one model, mapping local coordinates into world space with
    /// the placement and mapping.
    /// </summary>
    private sealed class PlantClipDimensionScope
    {
        public CadPartSetTemplateInstance instance;

        public IReadOnlyDictionary<string, CadMeshData> draftMeshes;

        public IReadOnlyDictionary<string, CadRigidPose> draftFrames;

        public PlantClipModel model;

        public string viewMode;

        public int progress;

        public CadRigidPose placement;

        public TemplateWorldMapping map;

        public Matrix4x4 ownBody;

        public bool scaled;

        public List<ViewportDimension> items;

        internal Matrix4x4 MemberMatrix(string role)
        {
            CadPartSetTemplateOutput source = instance.Output(role);
            // Roles with no output get the identity matrix.
            if (source == null)
            {
                return Matrix4x4.Identity;
            }
            CadMeshData mesh;
            CadPartSetTemplateOutput cadPartSetTemplateOutput;
            // The draft mesh is used only when draftMeshes has the role and draftFrames exists.
            // The record copy keeps the committed output unchanged, and draftFrames must hold an
            // entry for every role found in draftMeshes.
            if (draftMeshes == null || !draftMeshes.TryGetValue(role, out mesh) || draftFrames == null)
            {
                cadPartSetTemplateOutput = source;
            }
            else
            {
                cadPartSetTemplateOutput = source with {};
                cadPartSetTemplateOutput.Mesh = mesh;
                cadPartSetTemplateOutput.PrintFrame = draftFrames[role];
            }
            // A null matrix from the member calculation falls back to identity.
            return PlantClipMemberMatrix(cadPartSetTemplateOutput, model, viewMode, progress) ?? Matrix4x4.Identity;
        }

        internal Vector3 OwnPoint(double x, double y, double z, Matrix4x4 own)
        {
            // Order is placement first, then the member's own matrix, then the world mapping.
            CadVector3 cadVector = placement.Point(new CadVector3(x, y, z));
            Vector3 world = TransformPoint(cadVector.X, cadVector.Y, cadVector.Z, own);
            return map.Point(world.X, world.Y, world.Z);
        }

        /// <summary>
        /// Skips the member matrix, so reference dimensions stay fixed to the placed frame.
        /// </summary>
        internal Vector3 PlacedPoint(double x, double y, double z)
        {
            CadVector3 cadVector = placement.Point(new CadVector3(x, y, z));
            return map.Point(cadVector.X, cadVector.Y, cadVector.Z);
        }

        internal void AddLinear(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) offset, double nominal, Matrix4x4? own = null, bool isReference = false)
        {
            Matrix4x4 matrix4x = own ?? ownBody;
            Vector3 vector = (isReference ? PlacedPoint(a.X, a.Y, a.Z) : OwnPoint(a.X, a.Y, a.Z, matrix4x));
            Vector3 vector2 = (isReference ? PlacedPoint(b.X, b.Y, b.Z) : OwnPoint(b.X, b.Y, b.Z, matrix4x));
            // Endpoints closer than 0.0001 after mapping are skipped, since a zero-length
            // dimension has nothing to show.
            if (!((double)Vector3.Distance(vector, vector2) < 0.0001))
            {
                // The offset is found by transforming a+offset and subtracting the transformed a,
                // so it goes through the same transforms as the endpoints.
                Vector3 offset2 = (isReference ? PlacedPoint(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) : OwnPoint(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z, matrix4x)) - vector;
                // The label shows the mapped distance, and adds the nominal value as a suffix only
                // when the view is scaled.
                string label = CadEditorViewModel.PlantClipWrapLabel(CadEditorViewModel.UiTexts.Format(isReference ? "PlantClip.Dim.RefValue" : "PlantClip.Dim.Value", name, CadEditorViewModel.PcMm(Vector3.Distance(vector, vector2))) + (scaled ? CadEditorViewModel.UiTexts.Format("Template.Dim.ScaledSuffix", CadEditorViewModel.PcMm(nominal)) : ""));
                items.Add(new ViewportDimension(ViewportDimensionKind.Linear, vector, vector2, offset2, label, id));
            }
        }

        internal void AddDiameter(string id, (double X, double Y, double Z) at, (double X, double Y, double Z) toward, string text, Matrix4x4? own = null, bool isReference = false)
        {
            Matrix4x4 matrix4x = own ?? ownBody;
            // Diameter dimensions use a zero offset and have no length check.
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, isReference ? PlacedPoint(at.X, at.Y, at.Z) : OwnPoint(at.X, at.Y, at.Z, matrix4x), isReference ? PlacedPoint(toward.X, toward.Y, toward.Z) : OwnPoint(toward.X, toward.Y, toward.Z, matrix4x), Vector3.Zero, CadEditorViewModel.PlantClipWrapLabel(text), id));
        }

        internal Vector3 ToWorld(CadVector3 p)
        {
            return PlacedPoint(p.X, p.Y, p.Z);
        }
    }

    /// <summary>
    /// Dimension helper for a single member role, sharing the parent scope's mapping and item list.
    /// </summary>
    private sealed class PlantClipMemberDimensionScope
    {
        public Matrix4x4 own;

        public string role;

        public PlantClipDimensionScope dimensions;

        internal Vector3 VertexPoint(CadMeshVertex v)
        {
            // Applies only the member matrix, not the placement.
            return TransformPoint(v.Position.X, v.Position.Y, v.Position.Z, own);
        }

        internal void AddPrintLinear(string id, string name, Vector3 a, Vector3 b, Vector3 offset, ref PlantClipOutputScope c)
        {
            // The points are taken as already placed and only go through the world mapping. The id
            // is suffixed with the output role, and c is only read.
            Vector3 vector = dimensions.map.Point(a.X, a.Y, a.Z);
            Vector3 vector2 = dimensions.map.Point(b.X, b.Y, b.Z);
            dimensions.items.Add(new ViewportDimension(ViewportDimensionKind.Linear, vector, vector2, dimensions.map.Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - vector, UiTexts.Format("PlantClip.Dim.PrintValue", role, name, CadEditorViewModel.PcMm(Vector3.Distance(vector, vector2))), id + "." + c.output.Role));
        }
    }

    private sealed class PlantClipIdentityScope
    {
        public IReadOnlyDictionary<string, TemplateParameterValue> draft;

        public PlantClipIdentityState identity;

        public CadPartSetTemplateInstance newResult;

        public CadPartSetTemplateInstance committed;

        public CadEditorViewModel owner;

        public string style;

        /// <summary>
        /// Old is the committed revision, or 1 when the output exists without a revision, or null
        /// when it is absent. Stale is true when either fingerprint is missing or they differ.
        /// While a draft exists, the new fingerprint comes from the new result rather than the
        /// identity state.
        /// </summary>
        internal (int? Old, bool Stale) RoleState(string r)
        {
            string text;
            if (draft != null)
            {
                text = newResult?.Output(r)?.GeometryFingerprint;
            }
            else
            {
                IReadOnlyDictionary<string, string> readOnlyDictionary = identity.Current;
                text = ((readOnlyDictionary == null) ? null : readOnlyDictionary.GetValueOrDefault(r));
            }
            string text2 = text;
            CadPartSetTemplateOutput cadPartSetTemplateOutput = committed.Output(r);
            return (cadPartSetTemplateOutput?.Revision ?? ((cadPartSetTemplateOutput != null) ? new int?(1) : default(int?)), text2 == null || cadPartSetTemplateOutput == null || text2 != cadPartSetTemplateOutput.GeometryFingerprint);
        }

        internal bool IsChangedParameter(KeyValuePair<string, TemplateParameterValue> p)
        {
            TemplateParameterValue value;
            // Ignores keys starting with "id." and keys absent from the committed parameters, and
            // compares values with object.Equals.
            return !p.Key.StartsWith("id.", StringComparison.Ordinal) && committed.Parameters.TryGetValue(p.Key, out value) && !object.Equals(value, p.Value);
        }

        internal string ParameterLabel(KeyValuePair<string, TemplateParameterValue> p)
        {
            return owner.PlantClipFieldLabel(p.Key);
        }

        internal string MemberText(KeyValuePair<string, (int Old, int New, bool Identity)> p)
        {
            return owner.CadTexts.Format(p.Value.Identity ? "PlantClip.Identity.Confirm.MemberIdentity" : "PlantClip.Identity.Confirm.MemberVersion", CadEditorViewModel.PlantClipRoleName(p.Key, style), p.Value.Old, p.Value.New);
        }

        internal string ShapeText(string role)
        {
            IReadOnlyList<double> readOnlyList = CadEditorViewModel.PlantClipSavedSize(committed, role);
            IReadOnlyList<double> readOnlyList3;
            // Without a new result, the committed size is reused only when there is no draft, a
            // current fingerprint exists and the signature matches. Otherwise the new size is
            // unknown until after the build.
            if (newResult != null)
            {
                readOnlyList3 = CadEditorViewModel.PlantClipSavedSize(newResult, role);
            }
            else if (draft == null && identity.Current?.GetValueOrDefault(role) != null)
            {
                IReadOnlyList<double> saved = CadEditorViewModel.PlantClipSavedSize(committed, role);
                readOnlyList3 = (saved != null && identity.SameSignature(role)) ? saved : null;
            }
            else
            {
                readOnlyList3 = null;
            }
            string value = ((readOnlyList == null) ? owner.CadTexts["PlantClip.Identity.Confirm.OldUnknown"] : owner.CadTexts.Format("PlantClip.Identity.Confirm.OldFromMesh", CadEditorViewModel.PcT3(readOnlyList)));
            string value2 = ((readOnlyList3 == null) ? owner.CadTexts["PlantClip.Identity.Confirm.AfterBuild"] : CadEditorViewModel.PcT3(readOnlyList3));
            // Zip stops at the shorter list, so sizes of different length are compared only over
            // their common prefix, each within 1e-6.
            if (readOnlyList != null && readOnlyList3 != null && readOnlyList.Zip(readOnlyList3).All(p => Math.Abs(p.First - p.Second) <= 1E-06))
            {
                return owner.CadTexts.Format("PlantClip.Identity.Confirm.ShapeSame", value);
            }
            return owner.CadTexts.Format("PlantClip.Identity.Confirm.ShapeValue", value, value2);
        }

        internal string StaleText()
        {
            return owner.CadTexts["PlantClip.Identity.Confirm.Stale"];
        }
    }

    private sealed class PlantClipIssuesScope
    {
        public CadEditorViewModel owner;

        public List<PlantClipIssue> errors;

        public PlantClipModel model;

        /// <summary>
        /// Needs at least one error; an error with no field points at "style".
        /// </summary>
        internal void LocateFirstError()
        {
            owner.PlantClipLocate(errors[0].Field ?? "style");
        }

        internal DeskPlateNotice Notice(PlantClipIssue n)
        {
            // Any level other than "warn" becomes a danger notice; the tip key is built from the
            // issue code.
            return new DeskPlateNotice((n.Level != "warn") ? PpNoticeKind.Danger : PpNoticeKind.Warning, owner.PlantClipTipText(n, model), "Design.PlantClip.Tip." + n.Code);
        }
    }

    private sealed class PlantClipFixScope
    {
        public PlantClipFix fix;

        public PlantClipIssuesScope issues;

        internal void Apply()
        {
            // Hands the fix's action to the owner, which performs the correction.
            issues.owner.CorrectPlantClip(fix.Action);
        }
    }

    private sealed partial class PlantClipStyleScope
    {
        public Dictionary<string, TemplateParameterValue> values;

        public PlantClipDevice device;

        public Dictionary<string, Dictionary<string, TemplateParameterValue>> drafts;

        public CadEditorViewModel owner;

        public TemplateSettingsFieldViewModel field;

        internal Dictionary<string, TemplateParameterValue> WithStyle(string style)
        {
            // Overlays only the style on a copy built from the current values, so other parameters
            // keep their values.
            var templateValues = PlantClipParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue> { ["style"] = new TemplateEnumValue(style) });
            return templateValues;
        }

        internal bool IsValid(Dictionary<string, TemplateParameterValue> d)
        {
            // A null result from TryCached means evaluation found no problem, so the values count
            // as valid.
            return PlantClipEvaluator.TryCached(d, device, null) == null;
        }
    }
}
