/*
 * Nested helper classes for CadEditorViewModel that each bundle the state one editor operation
 * needs, with small predicates, text builders and geometry helpers over that state. The covered
 * operations are pen-choice thumbnails, committing queued photo-plaque edit steps, status and
 * failure texts for plaque builds, bearing-housing dimension and reference-primitive geometry,
 * accent layers on render meshes, and placing photo-plaque dimension points. Most classes reach
 * back into the owning view model for localized texts and for shared fields such as _plqEdit,
 * _plqPanel, _plqQueueGeneration and _plqQueuedSteps. The step-commit path awaits earlier work and
 * rechecks those owner fields after every await, so a step overtaken by a newer edit gives up
 * instead of writing into the wrong session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.PhotoPlaque;
namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Builds the graphic options for one pen field, where id selects which thumbnail outline
        /// is drawn and forms part of the description text key.
        /// </summary>
        private sealed class PenChoiceScope
        {
            public TemplateSettingsFieldViewModel field;
            public string id;
            public CadEditorViewModel owner;
            /// <summary>
            /// String == is an ordinal comparison, so the descriptor id must match id exactly,
            /// including case.
            /// </summary>
            internal bool MatchesId(TorviNia.Core.Templates.TemplateParameterDescriptor p) => p.Id == id;
            /// <summary>
            /// Wraps the value in a PenChoiceValueScope. The label comes from the parameter's
            /// DisplayChoices, and falls back to the raw value when no choice has that value, so a
            /// value "x" with no matching entry is shown as "x".
            /// </summary>
            internal TemplateSettingsGraphicOption CreateOption(string value)
            {
                var a = new PenChoiceValueScope
                {
                    choice = this,
                    value = value
                };
                var choice = field.Parameter.DisplayChoices.FirstOrDefault(c => c.Value == a.value)?.DisplayName ?? a.value;
                CadVector2[][] loops;
                // Any id other than the four listed cases, null included, draws the rim thumbnail.
                switch (id)
                {
                    case "struct":
                        loops = PenStructureThumbnail(a.value);
                        break;
                    case "shape":
                        loops = PenShapeThumbnail(a.value);
                        break;
                    case "basis":
                        loops = PenBasisThumbnail(a.value);
                        break;
                    case "surf":
                        loops = PenSurfaceThumbnail(a.value);
                        break;
                    default:
                        loops = PenRimThumbnail(a.value);
                        break;
                }
                // The automation id is the field's automation id, a dot and the value, so field
                // "F" with value "v" gives "F.v".
                return new TemplateSettingsGraphicOption(a.value, choice, NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(a.value, 1, loops, "")), field.AutomationId + "." + a.value)
                {
                    IsSolid = true,
                    IsWide = field.IsWideChoice,
                    DescriptionPresentation = () => owner.CadTexts[("PenHolder.Panel.Choice." + id + ".") + a.value],
                    Description = owner.CadTexts[("PenHolder.Panel.Choice." + id + ".") + a.value]
                };
            }
        }
        /// <summary>
        /// Pairs one choice value with its PenChoiceScope so the description key and value match
        /// can be computed from both.
        /// </summary>
        private sealed class PenChoiceValueScope
        {
            public string value;
            public CadEditorViewModel.PenChoiceScope choice;
            /// <summary>
            /// Builds the same key format as CreateOption, so both paths resolve the same text.
            /// </summary>
            internal string DescriptionText() => choice.owner.CadTexts[("PenHolder.Panel.Choice." + choice.id + ".") + value];
            internal bool MatchesValue(TemplateParameterChoice c) => c.Value == value;
        }

        /// <summary>
        /// State for one photo-plaque edit step: the session and panel it belongs to, the queue
        /// generation when it was made, the values before and after the change, and the draft field
        /// and hold to release on commit.
        /// </summary>
        private sealed class PhotoPlaqueStepScope
        {
            public TemplateEditSession<CadPartSetTemplateInstance> edit;
            public CadEditorViewModel owner;
            public TemplateSettingsViewModel vm;
            /// <summary>
            /// Compared with the owner's current queue generation in IsStale; any later increment
            /// marks this step as superseded.
            /// </summary>
            public long generation;
            /// <summary>
            /// Set once the step is committed; further CommitAsync calls then return true at once.
            /// </summary>
            public bool registered;
            /// <summary>
            /// When true, CommitAsync first waits for earlier work and folds the queued values
            /// before registering.
            /// </summary>
            public bool queued;
            public Task priorCommit;
            public Task earlier;
            public object token;
            public string field;
            public Dictionary<string, TemplateParameterValue> before;
            public Dictionary<string, TemplateParameterValue> values;
            public string draftField;
            /// <summary>
            /// Only structural steps end the edit on the session when committed.
            /// </summary>
            public bool structural;
            /// <summary>
            /// Passed to ReleaseStep as the last commit action.
            /// </summary>
            public string hold;
            /// <summary>
            /// Uses reference comparison for the session and panel, so even an equal but new
            /// session or panel object makes the step stale.
            /// </summary>
            internal bool IsStale() => !ReferenceEquals(edit, owner._plqEdit) || !ReferenceEquals(vm, owner._plqPanel) || generation != owner._plqQueueGeneration;

            /// <summary>
            /// Returns true once the step is registered and false if it went stale during any
            /// await. Staleness is checked after every await, because the owner's session, panel or
            /// queue may change while awaiting.
            /// </summary>
            internal async Task<bool> CommitAsync()
            {
                if (registered)
                {
                    return true;
                }
                if (queued)
                {
                    // The task is cleared before awaiting, so a repeated call does not wait on it
                    // again.
                    if (priorCommit is Task d)
                    {
                        priorCommit = null;
                        await d;
                        if (IsStale())
                        {
                            return false;
                        }
                    }
                    // A task that has already completed is neither awaited nor cleared.
                    if (earlier is Task e && !e.IsCompleted)
                    {
                        earlier = null;
                        await e;
                        if (IsStale())
                        {
                            return false;
                        }
                    }
                    var values = owner.PhotoPlaqueValues();
                    // fold is this step's position in the owner's queue, or -1 when it is not
                    // queued; Math.Max then starts the loop at index 0, so all queued steps are
                    // applied.
                    int fold = owner._plqQueuedSteps.FindIndex(s => s.Item1 == token);
                    // Walks from the newest queued step down to fold, so the lowest index applied
                    // wins each key. For queue [A width=10, B width=20] with fold 0, width ends at
                    // 10.
                    for (int i = owner._plqQueuedSteps.Count - 1; i >= Math.Max(fold, 0); i--)
                    {
                        foreach ((string key, TemplateParameterValue value) in owner._plqQueuedSteps[i].Item3)
                        {
                            values[key] = value;
                        }
                    }
                    // Only when the step is not queued and its field is single-valued is the field
                    // reset to its value from before the step.
                    if (fold < 0 && !IsPhotoPlaqueMultiField(field) && before.TryGetValue(field, out TemplateParameterValue restored))
                    {
                        values[field] = restored;
                    }
                    // Rebuilds only if the step was found in the queue or the field is
                    // single-valued, and the owner reports the session needs values committed
                    // first.
                    if ((fold >= 0 || !IsPhotoPlaqueMultiField(field)) && owner.NeedsPhotoPlaquePriorCommit(edit, values))
                    {
                        await owner.RebuildPhotoPlaqueAsync(values, null);
                        if (IsStale())
                        {
                            return false;
                        }
                    }
                    // Refreshed after a possible rebuild so SnapshotValues and FieldChanged see
                    // the values the rebuild produced.
                    this.values = owner.PhotoPlaqueValues();
                }
                // Set before the session calls that follow, so a second caller returns true
                // without repeating them.
                registered = true;
                // Clears the draft value before resolving it, and releases the hold only after
                // EndEdit and recording whether the last step was structural.
                edit.ChangeDraft(draftField, null);
                edit.ResolveDraft(draftField);
                if (structural)
                {
                    edit.EndEdit();
                }
                owner._plqLastStepStructural = structural;
                edit.ReleaseStep(hold);
                return true;
            }

            /// <summary>
            /// Matches a queue entry by reference equality of its first item with this step's
            /// token.
            /// </summary>
            internal bool IsQueuedStep((object, string, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>) s) => s.Item1 == token;

            /// <summary>
            /// Copies the current values with an ordinal comparer and puts back the field's prior
            /// value, giving the state with only this step's field undone.
            /// </summary>
            internal Dictionary<string, TemplateParameterValue> SnapshotValues()
            {
                var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                if (before.TryGetValue(field, out TemplateParameterValue prior))
                {
                    snapshot[field] = prior;
                }
                return snapshot;
            }

            /// <summary>
            /// False when either dictionary lacks the field. Otherwise it compares with
            /// object.Equals, so a value type compares by value.
            /// </summary>
            internal bool FieldChanged() => before.TryGetValue(field, out var from) && values.TryGetValue(field, out var to) && !Equals(from, to);

            /// <summary>
            /// The index i makes each line's automation id unique, as in
            /// "Design.PhotoPlaque.DimensionChange.Line.0".
            /// </summary>
            internal DeskPlateLine DimensionChangeLine(string line, int i) => new DeskPlateLine(owner.CadTexts["PhotoPlaque.DimensionChange.Line"], PhotoPlaqueArgumentText(line), "Design.PhotoPlaque.DimensionChange.Line." + i);

            /// <summary>
            /// Same token test as IsQueuedStep.
            /// </summary>
            internal bool IsSameStep((object, string, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>) s) => s.Item1 == token;
        }

        /// <summary>
        /// Texts for switching a plaque dimension from one value to another within a step.
        /// </summary>
        private sealed class DimensionSwitchScope
        {
            public string from;
            public string to;
            public PhotoPlaqueSwitchPlan plan;
            public CadEditorViewModel.PhotoPlaqueStepScope step;
            internal string SwitchedText() => step.owner.CadTexts.Format("PhotoPlaque.Host.DimensionSwitched", CadEditorViewModel.PhotoPlaqueDimensionName(step.field, from), CadEditorViewModel.PhotoPlaqueDimensionName(step.field, to));
            /// <summary>
            /// Reads the plan's last line, so plan.Lines must hold at least one entry.
            /// </summary>
            internal string SwitchedDraftText() => step.owner.CadTexts.Format("PhotoPlaque.Host.DimensionSwitchedDraft", CadEditorViewModel.PhotoPlaqueDimensionName(step.field, to), PhotoPlaqueArgumentText(plan.Lines[plan.Lines.Count - 1]));
        }

        private sealed class ClauseScope
        {
            public List<string> lines;
            public CadEditorViewModel.PhotoPlaqueStepScope step;
            /// <summary>
            /// Each line goes through PhotoPlaqueArgumentText and is joined with the localized
            /// clause separator.
            /// </summary>
            internal string JoinedText() => string.Join(step.owner.CadTexts["PhotoPlaque.Arg.ClauseSeparator"], lines.Select(PhotoPlaqueArgumentText));
        }

        /// <summary>
        /// Texts and lines for applying a plaque preset identified by presetId.
        /// </summary>
        private sealed class PresetScope
        {
            public CadEditorViewModel owner;
            public string presetId;
            internal string SameText() => owner.CadTexts["PhotoPlaque.Preset.Same"];
            internal string StaleText() => owner.CadTexts["PhotoPlaque.Preset.Stale"];
            internal DeskPlateLine PresetLine(string line, int i) => new DeskPlateLine(owner.CadTexts["PhotoPlaque.Preset.Line"], PhotoPlaqueArgumentText(line), "Design.PhotoPlaque.Preset.Line." + i);
            internal string PresetChangedText() => owner.CadTexts.Format("PhotoPlaque.Host.PresetChanged", owner.PhotoPlaquePresetName(presetId));
        }

        /// <summary>
        /// Shared inputs for one plaque build: device, cancellation token, owner and settings
        /// panel.
        /// </summary>
        private sealed class PhotoPlaqueBuildScope
        {
            public PhotoPlaqueDevice device;
            public CancellationToken token;
            public CadEditorViewModel owner;
            public TemplateSettingsViewModel vm;
            /// <summary>
            /// Reuses the stored item id for role r. An unknown role gets a new Guid on every call,
            /// because it is not stored here.
            /// </summary>
            internal Guid ItemIdFor(string r) => owner._plqItemIds.TryGetValue(r, out Guid id) ? id : Guid.NewGuid();
            internal string DraftAwaitingText() => owner.CadTexts["PhotoPlaque.Identity.DraftAwaiting"];
        }

        /// <summary>
        /// Holds a plaque evaluation and generation request; every call passes the build's
        /// cancellation token.
        /// </summary>
        private sealed class PhotoPlaqueResultScope
        {
            public PhotoPlaqueInputs inputs;
            public PhotoPlaqueResult model;
            public IReadOnlyList<string> roles;
            public PhotoPlaqueGenerationRequest request;
            public bool displayWasApplied;
            public int displayVersion;
            public CadEditorViewModel.PhotoPlaqueBuildScope build;
            internal PhotoPlaqueResult Evaluate() => PhotoPlaqueEvaluator.EvaluateCached(inputs, build.device, build.token);

            internal IReadOnlyDictionary<string, CadMeshData> BuildDiagnostic() => PhotoPlaqueGenerator.BuildDiagnostic(model, build.token);

            internal CadRigidPose PrintFrameFor(KeyValuePair<string, CadMeshData> p) => PhotoPlaqueGenerator.PrintFrame(model, p.Key);

            /// <summary>
            /// With one role the part keeps the plain plaque name; otherwise " · " and the role
            /// name are appended.
            /// </summary>
            internal string PartName(string r) => roles.Count == 1 ? build.owner._plqName : build.owner._plqName + " · " + PhotoPlaqueRoleName(r, "P");

            internal CadPartSetTemplateInstance Generate()
            {
                // Identity is applied to the generated part before it is returned.
                var part = PhotoPlaqueGenerator.Generate(request, build.token);
                PhotoPlaqueGenerator.Identity(part);
                return part;
            }

            /// <summary>
            /// Shows the applied display version when a display update happened, otherwise the
            /// generic preview-valid text.
            /// </summary>
            internal string StatusText() => displayWasApplied ? build.owner.CadTexts.Format("PhotoPlaque.Host.Updated", displayVersion) : build.owner.CadTexts["Template.Host.PreviewValid.PhotoPlaque"];
        }
        private sealed class PhotoPlaqueFailureScope
        {
            public Exception exception;
            public CadEditorViewModel.PhotoPlaqueBuildScope build;
            /// <summary>
            /// Tries plaque generation errors first, then blocked part sets, and any other
            /// exception gets the shared mesh-failure text.
            /// </summary>
            internal string FailureText() => exception is PhotoPlaqueGenerationException pg ? build.owner.TemplateGenerationText(pg.Code, pg.Message) : exception is PartSetBlockedException pb ? PartSetBlockText(pb.Message, pb.Code) : TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.PhotoPlaque");
        }

        private sealed class PhotoPlaqueKeptScope
        {
            /// <summary>
            /// Null means no earlier version was kept, which selects the no-new-preview text.
            /// </summary>
            public int? keptVersion;
            public bool wholeReason;
            public CadEditorViewModel.PhotoPlaqueFailureScope failure;
            internal string StatusText()
            {
                string prior = keptVersion is int value ? failure.build.owner.CadTexts.Format("Template.Host.KeptVersion", value) : failure.build.owner.CadTexts["Template.Host.NoNewPreview"];
                // With wholeReason the full failure text is embedded; otherwise the panel builds
                // the issue status around the prior text.
                return wholeReason ? failure.build.owner.CadTexts.Format("Template.Host.KeptWithReason", prior, failure.FailureText()) : failure.build.vm.GenerationIssueStatus(prior);
            }
        }
        /// <summary>
        /// Predicates that tie locations, outputs and design items to one edit session's instance
        /// and one item id.
        /// </summary>
        private sealed class TemplateItemScope
        {
            public TemplateEditSession<CadPartSetTemplateInstance> edit;
            public Guid itemId;
            internal bool IsEditedInstance(Brinelor.Desktop.Cad.CadPartSetLocation x) => x.Instance.InstanceId == edit.InstanceId;
            internal bool IsItemOutput(CadPartSetTemplateOutput o) => o.ItemId == itemId;
            internal bool IsItem(CadDesignItem i) => i.Id == itemId;
        }
        /// <summary>
        /// Builds viewport dimensions for a bearing-housing model in world space, honouring a key
        /// pose, origin offset and world mapping.
        /// </summary>
        private sealed class BearingHousingDimensionScope
        {
            public BearingHousingEvaluation model;
            public string mode;
            public int progress;
            public System.Numerics.Vector3 o;
            public TemplateWorldMapping map;
            public bool scaled;
            public List<ViewportDimension> items;
            public Func<System.Numerics.Vector3, System.Numerics.Vector3> toWorld;
            internal System.Numerics.Vector3 Point(string key, double x, double y, double z)
            {
                // Local coordinates are shifted by the translation part of the key's pose and by
                // the origin o, then mapped to world space.
                var source = new System.Numerics.Vector3((float)x, (float)y, (float)z) + BearingHousingKeyPose(model, key, mode, progress).Item2 + o;
                return map.Point(source.X, source.Y, source.Z);
            }

            internal void AddLinear(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) offset, double nominal, string tone = null)
            {
                var from = Point("body", a.X, a.Y, a.Z);
                var to = Point("body", b.X, b.Y, b.Z);
                // Dimensions whose endpoints map closer than 0.0001 apart are dropped.
                if (System.Numerics.Vector3.Distance(from, to) < 0.0001)
                {
                    return;
                }
                // The offset point fixes where the dimension line sits, and is passed as a vector
                // relative to from.
                var plus = Point("body", a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z);
                // The measured value is the mapped distance with 3 decimals. When scaled, the
                // nominal value is appended, so both drawn and design sizes show.
                var value = BrhF("Design.BearingHousing.Dim.Value", name, BearingHousingChecks.Fmt(System.Numerics.Vector3.Distance(from, to), 3)) + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", BearingHousingChecks.Fmt(nominal, 3)) : "");
                items.Add(new ViewportDimension(ViewportDimensionKind.Linear, from, to, plus - from, PlantLabelWrapLabel(value, 40), id) { Tone = tone });
            }

            /// <summary>
            /// Diameter dimensions carry no offset vector and wrap labels at 44 characters, against
            /// 40 for linear ones.
            /// </summary>
            internal void AddDiameter(string id, System.Numerics.Vector3 at, System.Numerics.Vector3 toward, string text, string tone = null) => items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, at, toward, System.Numerics.Vector3.Zero, PlantLabelWrapLabel(text, 44), id) { Tone = tone });

            /// <summary>
            /// Like Point but without any key pose, only the origin offset and mapping.
            /// </summary>
            internal System.Numerics.Vector3 WorldPoint(System.Numerics.Vector3 p)
            {
                var source = p + o;
                return map.Point(source.X, source.Y, source.Z);
            }
        }
        private sealed class HardwareScope
        {
            public BearingHousingHardwareItem h;
            internal bool MatchesKey(BearingHousingToolResult t) => t.Key == h.Key;
        }

        /// <summary>
        /// Records the part ids present before registering an assembly part, so IsNew can pick out
        /// those added afterwards.
        /// </summary>
        private sealed class AssemblyPartScope
        {
            public CadEditorViewModel owner;
            public HashSet<Guid> before;
            internal void Register() => owner._session.RegisterAssemblyPart(owner.AssemblyName, owner.AssemblyPurpose);
            internal bool IsNew(AssemblyPartChoice x) => !before.Contains(x.Id);
        }

        /// <summary>
        /// Adds accent layers to meshes of the panel's objects.
        /// </summary>
        private sealed class AccentScope
        {
            public CadPartSetTemplateOutput panel;
            public System.Collections.Generic.HashSet<Guid> objects;
            public int indices;
            public IReadOnlyList<WorkspaceAccentLayer> layers;
            internal bool IsPanelObject(CadObject x) => x.ItemId == panel.ItemId;
            /// <summary>
            /// A mesh gets the layers only when it belongs to the object set and its triangle index
            /// count equals indices; the with expression returns a changed copy and leaves m as is.
            /// </summary>
            internal WorkspaceRenderMesh WithAccent(WorkspaceRenderMesh m) => !objects.Contains(m.ObjectId) || m.Mesh.TriangleIndices.Length != indices ? m : m with { AccentLayers = layers };
        }

        private sealed class ReferencePrimitiveScope
        {
            public BearingHousingReferencePrimitive p;
            /// <summary>
            /// With a non-default axis the coordinates stay as (u, v, a); the default axis swaps
            /// the last two, giving (u, a, v).
            /// </summary>
            internal System.Numerics.Vector3 Point(double u, double v, double a) => p.Axis != default(BearingHousingCellAxis) ? new System.Numerics.Vector3((float)u, (float)v, (float)a) : new System.Numerics.Vector3((float)u, (float)a, (float)v);
            internal System.Numerics.Vector3 RingPoint(double r, double a, int i)
            {
                // Splits the ring into 24 segments, offset by half a step, so i = 0 is at PI/24,
                // that is 7.5 degrees.
                var angle = System.Math.PI * 2 * (i + 0.5) / 24;
                return Point(p.U + r * Math.Cos(angle), p.V + r * Math.Sin(angle), a);
            }

            internal System.Numerics.Vector3 BottomPoint(CookieCutterPoint q) => Point(q.X, q.Y, p.A0);
            internal System.Numerics.Vector3 TopPoint(CookieCutterPoint q) => Point(q.X, q.Y, p.A1);
            internal System.Numerics.Vector3 OuterBottom(int i) => RingPoint(p.Radius, p.A0, i);
            internal System.Numerics.Vector3 OuterTop(int i) => RingPoint(p.Radius, p.A1, i);
            internal System.Numerics.Vector3 InnerBottom(int i) => RingPoint(p.InnerRadius, p.A0, i);
            internal System.Numerics.Vector3 InnerTop(int i) => RingPoint(p.InnerRadius, p.A1, i);
        }

        private sealed partial class PhotoPlaqueDimensionScope
        {
            /// <summary>
            /// Draft meshes and frames by role, used in place of the generated ones when present.
            /// </summary>
            public IReadOnlyDictionary<string, CadMeshData> draftMeshes;
            public IReadOnlyDictionary<string, CadRigidPose> draftFrames;
            public List<CadPartSetTemplateOutput> outputs;
            public PhotoPlaqueResult model;
            public string viewMode;
            public int progress;
            public Dictionary<string, (CadRigidPose, System.Numerics.Matrix4x4)> frames;
            public TemplateWorldMapping map;
            public bool scaled;
            public List<ViewportDimension> items;
            public string P;
            /// <summary>
            /// Swaps in the draft mesh and frame only when a draft mesh exists for the role and
            /// draftFrames is set; draftFrames must then contain that role too.
            /// </summary>
            internal CadPartSetTemplateOutput WithDraft(CadPartSetTemplateOutput o) => draftMeshes is not null && draftMeshes.TryGetValue(o.Role, out CadMeshData mesh) && draftFrames is not null ? o with { Mesh = mesh, PrintFrame = draftFrames[o.Role] } : o;

            internal System.Numerics.Matrix4x4 MemberMatrix(string role)
            {
                // Falls back to the identity matrix when no output has the role or no member
                // matrix is produced.
                var output = outputs.FirstOrDefault(o => o.Role == role);
                return output is null ? System.Numerics.Matrix4x4.Identity : PhotoPlaqueMemberMatrix(output, model, viewMode, progress, outputs) ?? System.Numerics.Matrix4x4.Identity;
            }

            internal (CadRigidPose, System.Numerics.Matrix4x4) FrameFor(string r) => (PhotoPlaqueGenerator.TemplateFrame(model, r), MemberMatrix(r));

            /// <summary>
            /// Roles missing from frames use the panel template frame with no animation.
            /// </summary>
            internal System.Numerics.Vector3 Point(string role, double x, double y, double z)
            {
                (CadRigidPose pose, System.Numerics.Matrix4x4 animation) = frames.TryGetValue(role, out var queued) ? queued : (PhotoPlaqueGenerator.TemplateFrame(model, "panel"), System.Numerics.Matrix4x4.Identity);
                // Plaque coordinates are turned into pose space as (x, -z, y) before the pose is
                // applied.
                var point = pose.Point(new CadVector3(x, -z, y));
                var moved = pdt(point.X, point.Y, point.Z, animation);
                return map.Point(moved.X, moved.Y, moved.Z);
            }
        }
    }
}
