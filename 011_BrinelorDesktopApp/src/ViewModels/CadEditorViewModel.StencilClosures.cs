/*
 * Holds the state that CadEditorViewModel's callbacks need for sponge-rack fixes and style cards,
 * part-set ghosting, stencil step commits, switch and rebuild status text, and re-anchoring 2D
 * stencil bridges. Each class keeps public fields that its methods read, and several reach back
 * through an owner reference to the view model's texts and its current stencil session. The
 * stencil step commit checks the owner's current edit session, settings panel and queue
 * generation, so a step whose session was replaced gives up instead of writing into the new one.
 * Rebuild, failure and kept-version helpers chain through shared rebuild state, so one
 * cancellation token and one owner serve every status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Stencil;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Pairs one sponge-rack fix with the scope it was offered in, so the fix can run later as a
    /// parameterless action.
    /// </summary>
    private sealed class SpongeRackFixClosure
    {
        public TorviNia.Core.Templates.SpongeRackFix fix;
        public CadEditorViewModel.SpongeRackFixScope scope;

        /// <summary>
        /// Passes only the fix's Action to the scope owner's CorrectSpongeRack, so fix and scope
        /// must both be set before this runs.
        /// </summary>
        internal void ApplyFix()
        {
            scope.owner.CorrectSpongeRack(fix.Action);
        }
    }

    /// <summary>
    /// Shared state for building one picker option per sponge-rack style from the same base
    /// parameter values and settings field.
    /// </summary>
    private sealed class SpongeRackStyleOptionClosure
    {
        public Dictionary<string, TemplateParameterValue> values;
        public CadEditorViewModel owner;
        public TemplateSettingsFieldViewModel field;

        /// <summary>
        /// Builds the card for one style. It resolves the geometry with that style forced in, marks
        /// the card drawable only when the section has at least one outline, and uses the matching
        /// choice's DisplayName or else the raw style. The automation id is the field's id plus the
        /// style, so "Rack.Style" and "A" give "Rack.Style.A".
        /// </summary>
        internal TemplateSettingsGraphicOption CreateOption(string style)
        {
            CadEditorViewModel.SpongeRackStyleCardClosure card = new CadEditorViewModel.SpongeRackStyleCardClosure();
            card.parent = this;
            card.style = style;
            // Copies the base values with ordinal keys before overriding "style", so the shared
            // dictionary stays unchanged across calls and SyncDerived recomputes dependent values
            // for this style only.
            CadVector2[][] array = SpongeRackCoverGeometry.Section(SpongeRackParameterResolver.SyncDerived(
                new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal) {
                    ["style"] = new TemplateEnumValue(card.style)
                }
            ));
            // An empty section array means the style cannot be drawn with these values; the
            // thumbnail is then null and the description uses the not-drawable text.
            card.drawable = array.Length != 0;
            return new
            TemplateSettingsGraphicOption(card.style, this.field.Parameter.DisplayChoices.FirstOrDefault((TemplateParameterChoice c) => c.Value == card.style)?.DisplayName ?? card.style, card.drawable ? NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(card.style, 1, array, "")) : null, this.field.AutomationId + "." + card.style)
            {
                // DescriptionPresentation keeps the Describe delegate so the text can be produced
                // again later, while Description holds the text produced now.
                IsSolid = true,
                IsWide = this.field.IsWideChoice,
                DescriptionPresentation = card.Describe,
                Description = card.Describe()
            };
        }
    }

    /// <summary>
    /// Per-style state that Describe reads, linked back to the option builder for the owner's
    /// localized texts.
    /// </summary>
    private sealed class SpongeRackStyleCardClosure
    {
        public bool drawable;
        public string style;
        public CadEditorViewModel.SpongeRackStyleOptionClosure parent;

        internal string Describe()
        {
            // Chooses the description key by drawability and fills it with the usage text found
            // under "SpongeRack.StyleCard.Usage." plus the style's usage category.
            return parent.owner.CadTexts.Format(drawable ? "SpongeRack.StyleCard.Description" : "SpongeRack.StyleCard.DescriptionNotDrawable", new object[]{parent.owner.CadTexts["SpongeRack.StyleCard.Usage." + SpongeRackTemplateDefinition.StyleUsage(style)]});
        }
    }

    /// <summary>
    /// Predicates and mappers that fade the objects of one part-set output so the other objects
    /// stand out.
    /// </summary>
    private sealed class PartSetGhostClosure
    {
        public CadPartSetTemplateOutput output;
        public HashSet<Guid> objects;
        public HashSet<int> indices;

        /// <summary>
        /// Matches an object only when its ItemId is set and equals the output's ItemId; objects
        /// with no ItemId never match.
        /// </summary>
        internal bool IsOutputObject(CadObject x)
        {
            Guid? itemId = x.ItemId;
            Guid outputItemId = output.ItemId;
            return itemId.HasValue && itemId.GetValueOrDefault() == outputItemId;
        }

        /// <summary>
        /// Tests only the Guid half of the pair; the index is ignored.
        /// </summary>
        internal bool IsGhostedPair((Guid ObjectId, int ObjectIndex) p)
        {
            return objects.Contains(p.ObjectId);
        }

        /// <summary>
        /// Ghosted meshes become copies at opacity 0.4 that keep their own base colour and fall
        /// back to the grey hex only when none is set; other meshes are returned unchanged.
        /// </summary>
        internal WorkspaceRenderMesh GhostMesh(WorkspaceRenderMesh m)
        {
            return objects.Contains(m.ObjectId) ? m with {
                Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4"
            } : m;
        }

        /// <summary>
        /// Triangles are matched by ObjectIndex against the index set rather than by Guid, so the
        /// two sets must describe the same objects.
        /// </summary>
        internal WorkspacePreviewTriangle GhostTriangle(WorkspacePreviewTriangle t)
        {
            return indices.Contains(t.ObjectIndex) ? t with {
                Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4"
            } : t;
        }
    }

    /// <summary>
    /// State of one stencil parameter step. token identifies its entry in the owner's queued steps,
    /// before and values are parameter snapshots, hold is the key handed back to ReleaseStep, and
    /// registered stops a second commit from repeating its work.
    /// </summary>
    private sealed class StencilStepClosure
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;
        public long generation;
        public bool registered;
        public bool queued;
        public Task priorCommit;
        public Task earlier;
        public object token;
        public string field;
        public Dictionary<string, TemplateParameterValue> before;
        public Dictionary<string, TemplateParameterValue> values;
        public string draftField;
        public bool structural;
        public string hold;

        /// <summary>
        /// Reports stale when the owner's current edit session or panel is a different object, or
        /// when the queue generation has moved since the step was created; any one of these is
        /// enough.
        /// </summary>
        internal bool IsStale()
        {
            return !ReferenceEquals(this.edit, this.owner._stcEdit) || !ReferenceEquals(this.vm, this.owner._stcPanel) || this.generation != this.owner._stcQueueGeneration;
        }

        /// <summary>
        /// Commits the step at most once. A queued step first awaits the commit before it and any
        /// unfinished earlier task, rebuilds the stencil from the merged queued values when needed,
        /// and then resolves the draft and releases its hold. Returning false means the session
        /// went stale while it waited, and registered stays false.
        /// </summary>
        internal async Task<bool> CommitAsync()
        {
            if (this.registered)
            {
                return true;
            }
            if (this.queued)
            {
                // Each pending task is cleared before it is awaited, so a later call on the same
                // step does not wait on it again.
                if (this.priorCommit != null)
                {
                    Task task = this.priorCommit;
                    this.priorCommit = null;
                    await task;
                    if (this.IsStale())
                    {
                        return false;
                    }
                }
                if (this.earlier != null && !this.earlier.IsCompleted)
                {
                    Task task2 = this.earlier;
                    this.earlier = null;
                    await task2;
                    if (this.IsStale())
                    {
                        return false;
                    }
                }
                // The list is walked from its end down to this step's own entry, so lower
                // positions are written last and win. With steps queued at 0, 1 and 2 and this
                // step at 1, step 2's changes go in first and step 1's overwrite them, while step
                // 0 is left out. An unknown token gives -1, so the walk runs down to 0.
                Dictionary<string, TemplateParameterValue> dictionary = this.owner.StencilValues();
                int num = this.owner._stcQueuedSteps.FindIndex(s => ReferenceEquals(s.Item1, this.token));
                for (int i = this.owner._stcQueuedSteps.Count - 1; i >= Math.Max(num, 0); i--)
                {
                    foreach (KeyValuePair<string, TemplateParameterValue> change in this.owner._stcQueuedSteps[i].Item3)
                    {
                        dictionary[change.Key] = change.Value;
                    }
                }
                TemplateParameterValue templateParameterValue;
                // When this single-field step has left the queue, its field goes back to the
                // before value so the rebuild check sees the state from before the edit.
                if (num < 0 && !CadEditorViewModel.IsStencilMultiField(this.field) && this.before.TryGetValue(this.field, out templateParameterValue))
                {
                    dictionary[this.field] = templateParameterValue;
                }
                // Multi-field steps that have left the queue skip the rebuild; otherwise the
                // stencil is rebuilt only when NeedsStencilPriorCommit asks for it, followed by
                // another stale check.
                if (!(num < 0 && CadEditorViewModel.IsStencilMultiField(this.field)) && this.owner.NeedsStencilPriorCommit(this.edit, dictionary))
                {
                    await this.owner.RebuildStencilAsync(dictionary, null);
                    if (this.IsStale())
                    {
                        return false;
                    }
                }
                // Refreshes the snapshot after any rebuild, so ValuesBefore and FieldChanged
                // compare against the values that were actually applied.
                this.values = this.owner.StencilValues();
            }
            // Marked registered before the draft calls, so a call made while they run returns true
            // at once instead of committing a second time.
            this.registered = true;
            // Clears the draft value and then resolves the draft; EndEdit runs only for structural
            // steps, and the owner records whether the last step was structural before the hold is
            // released.
            this.edit.ChangeDraft(this.draftField, null);
            this.edit.ResolveDraft(this.draftField);
            if (this.structural)
            {
                this.edit.EndEdit();
            }
            this.owner._stcLastStepStructural = this.structural;
            this.edit.ReleaseStep(this.hold);
            return true;
        }

        /// <summary>
        /// Matches queued entries by reference to this step's token alone; the other tuple items
        /// are not compared.
        /// </summary>
        internal bool IsOwnStep((object, string, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>) s)
        {
            return ReferenceEquals(s.Item1, this.token);
        }

        /// <summary>
        /// Returns the post-step values with only the edited field rolled back to its before value;
        /// every other field keeps its new value, and the field is left as it is when before has no
        /// entry for it.
        /// </summary>
        internal Dictionary<string, TemplateParameterValue> ValuesBefore()
        {
            Dictionary<string, TemplateParameterValue> dictionary = this.values.ToDictionary((KeyValuePair<string, TemplateParameterValue> p) => p.Key, (KeyValuePair<string, TemplateParameterValue> p) => p.Value, StringComparer.Ordinal);
            TemplateParameterValue templateParameterValue;
            if (this.before.TryGetValue(this.field, out templateParameterValue))
            {
                dictionary[this.field] = templateParameterValue;
            }
            return dictionary;
        }

        /// <summary>
        /// False when either snapshot lacks the field; object.Equals treats two nulls as equal, so
        /// null to null is no change.
        /// </summary>
        internal bool FieldChanged()
        {
            TemplateParameterValue left;
            TemplateParameterValue right;
            return this.before.TryGetValue(this.field, out left) && this.values.TryGetValue(this.field, out right) && !object.Equals(left, right);
        }

        /// <summary>
        /// Builds one line of the switch summary; index 2 gives the automation id
        /// "Design.Stencil.Switch.Line.2".
        /// </summary>
        internal DeskPlateLine SwitchLine(string line, int i)
        {
            return new DeskPlateLine(this.owner.CadTexts["Design.Stencil.Switch.Line"], CadEditorViewModel.StencilArgumentText(line), "Design.Stencil.Switch.Line." + i.ToString());
        }

        internal bool IsOwnQueuedStep((object, string, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>) s)
        {
            return ReferenceEquals(s.Item1, this.token);
        }
    }

    /// <summary>
    /// State for describing one switch of the step's field from one value to another, using the
    /// plan computed for that switch.
    /// </summary>
    private sealed class StencilSwitchClosure
    {
        public Dictionary<string, TemplateParameterValue> prior;
        public string from;
        public string to;
        public StencilSwitchPlan plan;
        public CadEditorViewModel.StencilStepClosure step;

        /// <summary>
        /// A side change is any key other than the switched field that is new, or whose value
        /// differs from the prior snapshot under object.Equals.
        /// </summary>
        internal bool IsSideChange(KeyValuePair<string, TemplateParameterValue> p)
        {
            TemplateParameterValue templateParameterValue;
            return p.Key != this.step.field && (!this.prior.TryGetValue(p.Key, out templateParameterValue) || !object.Equals(templateParameterValue, p.Value));
        }

        internal string SwitchedStatus()
        {
            return this.step.owner.CadTexts.Format("Design.Stencil.Host.Switched", new object[]{this.step.owner.StencilSwitchName(this.step.field, this.from), this.step.owner.StencilSwitchName(this.step.field, this.to)});
        }

        /// <summary>
        /// Shows the target name and the last line of the plan, so plan.Lines must have at least
        /// one entry.
        /// </summary>
        internal string SwitchedDraftStatus()
        {
            Brinelor.Desktop.Localization.IDesktopLocalizationService cadTexts = this.step.owner.CadTexts;
            string key = "Design.Stencil.Host.SwitchedDraft";
            object[] array = new object[2];
            array[0] = this.step.owner.StencilSwitchName(this.step.field, this.to);
            IReadOnlyList<string> lines = this.plan.Lines;
            array[1] = CadEditorViewModel.StencilArgumentText(lines[lines.Count - 1]);
            return cadTexts.Format(key, array);
        }
    }

    private sealed class StencilLinesClosure
    {
        public IReadOnlyList<string> lines;
        public CadEditorViewModel.StencilStepClosure step;

        /// <summary>
        /// Joins the lines with the localized clause separator after each line passes through
        /// StencilArgumentText.
        /// </summary>
        internal string JoinLines()
        {
            return string.Join(this.step.owner.CadTexts["Design.Stencil.Arg.ClauseSeparator"], this.lines.Select(CadEditorViewModel.StencilArgumentText));
        }
    }

    /// <summary>
    /// Rebuild state shared by the result and failure helpers, so they use one cancellation token
    /// and one owner.
    /// </summary>
    private sealed class StencilRebuildClosure
    {
        public CancellationToken token;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;

        internal string DraftAwaitingText()
        {
            return this.owner.CadTexts["Design.Stencil.Identity.DraftAwaiting"];
        }
    }

    private sealed class StencilRebuildResultClosure
    {
        public StencilEvaluation model;
        public StencilGenerationRequest request;
        public bool displayWasApplied;
        public int displayVersion;
        public CadEditorViewModel.StencilRebuildClosure rebuild;

        internal IReadOnlyDictionary<string, CadMeshData> DiagnosticMeshes()
        {
            return CadEditorViewModel.StencilDiagnosticMeshes(this.model, this.rebuild.token);
        }

        /// <summary>
        /// Generates with the rebuild's cancellation token and runs Identity on the instance before
        /// returning it.
        /// </summary>
        internal CadPartSetTemplateInstance GenerateInstance()
        {
            CadPartSetTemplateInstance instance = StencilGenerator.Generate(this.request, this.rebuild.token);
            StencilGenerator.Identity(instance, null);
            return instance;
        }

        /// <summary>
        /// Names the display version only when the display was applied; otherwise it reports that
        /// the preview is valid.
        /// </summary>
        internal string UpdatedStatus()
        {
            return this.displayWasApplied ? this.rebuild.owner.CadTexts.Format("Design.Stencil.Host.Updated", new object[]{this.displayVersion}) : this.rebuild.owner.CadTexts["Design.Stencil.Host.PreviewValid"];
        }
    }

    private sealed class StencilRebuildFailureClosure
    {
        public Exception exception;
        public CadEditorViewModel.StencilRebuildClosure rebuild;

        /// <summary>
        /// Stencil generation errors are checked first and pass code, then message; part-set blocks
        /// pass message, then code; anything else goes to the shared resolver with the mesh-failed
        /// key.
        /// </summary>
        internal string FailureText()
        {
            StencilGenerationException exception = this.exception as StencilGenerationException;
            if (exception != null)
            {
                return CadEditorViewModel.StencilIssueTextOf(exception.Code, exception.Message);
            }
            PartSetBlockedException ex = this.exception as PartSetBlockedException;
            if (ex != null)
            {
                return CadEditorViewModel.PartSetBlockText(ex.Message, ex.Code);
            }
            return TemplateSharedText.ResolveFailure(this.exception, "Design.Stencil.Host.MeshFailed");
        }
    }

    private sealed class StencilKeptVersionClosure
    {
        public int? keptVersion;
        public bool wholeReason;
        public CadEditorViewModel.StencilRebuildFailureClosure failure;

        /// <summary>
        /// With keptVersion 3 the kept text is KeptVersion filled with 3, and with none it is
        /// NoNewPreview. Unless wholeReason is set, the panel turns that text into its own issue
        /// status; otherwise the failure text is appended as the reason.
        /// </summary>
        internal string KeptStatus()
        {
            string kept = this.keptVersion.HasValue ? this.failure.rebuild.owner.CadTexts.Format("Template.Host.KeptVersion", new object[]{this.keptVersion.GetValueOrDefault()}) : this.failure.rebuild.owner.CadTexts["Template.Host.NoNewPreview"];
            if (!this.wholeReason)
            {
                return this.failure.rebuild.vm.GenerationIssueStatus(kept);
            }
            return this.failure.rebuild.owner.CadTexts.Format("Template.Host.KeptWithReason", new object[]{kept, this.failure.FailureText()});
        }
    }

    /// <summary>
    /// Predicates that find the part-set location of the edited instance and the output with the
    /// given item id.
    /// </summary>
    private sealed class PartSetLookupClosure
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public Guid itemId;

        internal bool IsEditedInstance(CadPartSetLocation x)
        {
            return x.Instance.InstanceId == edit.InstanceId;
        }

        internal bool IsItem(CadPartSetTemplateOutput o)
        {
            return o.ItemId == itemId;
        }
    }

    private sealed class StencilOuterNoteClosure
    {
        public int count;
        public string ids;
        public CadEditorViewModel owner;

        internal string AppliedOuterNote()
        {
            return owner.CadTexts.Format("Design.Stencil.2D.Note.AppliedOuter", new object[]{count, ids});
        }
    }

    private sealed class StencilBridgeAnchorClosure
    {
        public StencilTextInputs text;
        public Dictionary<string, StencilBridge> old;
        public StencilFrameResolver frames;
        public IReadOnlyDictionary<string, TemplateParameterValue> values;
        public StencilModel m;
        public Dictionary<string, TemplateParameterValue> bare;
        public Func<CookieCutterPoint, StencilIslandState> islandAt;

        /// <summary>
        /// Ignores the values passed in and always returns the captured text inputs.
        /// </summary>
        internal StencilTextInputs TextInputs(IReadOnlyDictionary<string, TemplateParameterValue> a)
        {
            return this.text;
        }

        /// <summary>
        /// Decides whether an edited bridge keeps its anchor. A bridge with no old counterpart is
        /// re-anchored. Unchanged JSON or a changed anchor island or target keeps it. Otherwise the
        /// old bridge is carried from its stored frame to the island's current frame, or left where
        /// it was when any part is missing, and the anchor is kept only if the new bridge sits at
        /// that spot.
        /// </summary>
        internal bool KeepsAnchor(StencilBridge b)
        {
            StencilBridge stencilBridge;
            if (!this.old.TryGetValue(b.Id, out stencilBridge))
            {
                return false;
            }
            if (b.Json == stencilBridge.Json || b.Anchor?.Island != stencilBridge.Anchor?.Island || b.Anchor?.To != stencilBridge.Anchor?.To)
            {
                return true;
            }
            StencilAnchor anchor = stencilBridge.Anchor;
            StencilBridgePlacement stencilBridgePlacement;
            if (anchor != null && anchor.Frame is StencilFrame origin && anchor.Island is { Length: > 0 } island && this.frames(this.values, island) is StencilFrame frame)
            {
                stencilBridgePlacement = StencilParameterResolver.PlaceBridge(stencilBridge, new StencilFrame?(origin), new StencilFrame?(frame));
            }
            else
            {
                stencilBridgePlacement = new StencilBridgePlacement(stencilBridge.Cx, stencilBridge.Cy, stencilBridge.Angle, stencilBridge.Length, stencilBridge.Width);
            }
            StencilBridgePlacement placement = stencilBridgePlacement;
            return CadEditorViewModel.Stencil2DSamePlace(b, placement);
        }

        /// <summary>
        /// Bridges that keep their anchor come back unchanged. Otherwise both ends are mapped to
        /// the island containing them and ends outside every island are dropped. No hit clears the
        /// anchor, and the first hit becomes the anchor island, in "island" mode when more than one
        /// end hit and "root" mode otherwise.
        /// </summary>
        internal StencilBridge Reanchor(StencilBridge b)
        {
            if (this.KeepsAnchor(b))
            {
                return b;
            }
            // The IslandAt delegate is created on first use and cached in islandAt for later
            // calls.
            StencilIslandState[] array = CadEditorViewModel.Stencil2DEnds(new StencilBridgePlacement(b.Cx, b.Cy, b.Angle, b.Length, b.Width)).Select(this.islandAt ?? (this.islandAt = new Func<CookieCutterPoint, StencilIslandState>(this.IslandAt))).OfType<StencilIslandState>().ToArray();
            if (array.Length == 0)
            {
                return b.WithAnchor(null);
            }
            StencilIslandState island = array[0];
            // The frame is resolved from the bare values, with Identity used when the resolver
            // returns none.
            return b.WithAnchor(new StencilAnchor(island.Key, (array.Length > 1) ? "island" : "root", new StencilFrame?(this.frames(this.bare, island.Key) ?? StencilFrame.Identity)));
        }

        internal StencilIslandState IslandAt(CookieCutterPoint e)
        {
            // Returns the first island whose region contains the point, or null when no island
            // does, in island order.
            return this.m.Islands.FirstOrDefault((StencilIslandState k) => CookieCutterPlanar.Contains(k.Region, e));
        }
    }

    /// <summary>
    /// State for re-anchoring one bridge, chosen by id, at a point clicked in world coordinates.
    /// </summary>
    private sealed class StencilReanchorClosure
    {
        public CookieCutterPoint world;
        public string id;
        public CadEditorViewModel owner;
        public StencilTextInputs text;
        public CadEditorViewModel.Stencil2DSession s;
        public StencilBridge anchored;
        public string name;
        public Func<StencilBridge, StencilBridge> replaceBridge;

        internal bool ContainsWorld(StencilIslandState k)
        {
            return CookieCutterPlanar.Contains(k.Region, this.world);
        }

        /// <summary>
        /// Pairs an island with the distance from the point to its boundary, so islands can be
        /// ranked by nearness.
        /// </summary>
        internal (StencilIslandState Region, double Distance) DistanceToWorld(StencilIslandState k)
        {
            return (k, CookieCutterPlanar.BoundaryDistance(k.Region, this.world));
        }

        internal bool IsTarget(StencilBridge b)
        {
            return b.Id == this.id;
        }

        internal string MissNote()
        {
            return this.owner.CadTexts.Format("Design.Stencil.2D.Note.ReanchorMiss", new object[]{this.id});
        }

        internal StencilTextInputs TextInputs(IReadOnlyDictionary<string, TemplateParameterValue> a)
        {
            return this.text;
        }

        internal void ApplyReanchor()
        {
            CadEditorViewModel.Stencil2DSession stencil2DSession = this.s;
            // Builds a new bridge collection with only the bridge whose id matches replaced, then
            // leaves re-anchor mode by clearing Reanchor, returning to the Select tool and
            // clearing the selected node.
            stencil2DSession.Bridges = [.. this.s.Bridges.Select(this.replaceBridge ?? (this.replaceBridge = new Func<StencilBridge, StencilBridge>(this.ReplaceBridge)))];
            this.s.Reanchor = null;
            this.s.Tool = CookieCutterCanvasTool.Select;
            this.s.Node = default(CookieCutterNodeRef?);
        }

        internal StencilBridge ReplaceBridge(StencilBridge b)
        {
            return (b.Id == this.id) ? this.anchored : b;
        }

        internal string ReanchoredNote()
        {
            return this.owner.CadTexts.Format("Design.Stencil.2D.Note.Reanchored", new object[]{this.id, this.name});
        }
    }

    private sealed partial class Stencil2DTargetClosure
    {
        /// <summary>
        /// Holds the inner transform, global width, 2D session, holes flag, target paths and
        /// point-mapping delegate used when targeting 2D stencil paths.
        /// </summary>
        public CookieCutterInnerTransform transform;
        public double globalWidth;
        public CadEditorViewModel.Stencil2DSession s;
        public CadEditorViewModel owner;
        public bool holesOn;
        public CadEditorViewModel.Stencil2DTargetPaths target;
        public Func<CookieCutterPoint, CookieCutterPoint> mapPoint;
    }
}
