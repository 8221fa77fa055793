/*
 * Nested classes hold state captured for the tube-cap template editor's callbacks, and each
 * exposes small methods that read only its own fields or the objects it links to. cey holds the
 * per-edit state, and several classes reach the editor through it or through a
 * TubeCapRebuildClosure. The diagnostic closure reads its model and token from a generate closure,
 * and the kept-status closure reaches the owner and settings view model through a failure closure.
 * Matching classes compare instance and item identifiers for lookups, and TubeCapDimensionBuilder
 * turns tube-cap coordinates into viewport dimensions through a placement, a matrix and a world
 * mapping.
 */
using System.Numerics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using TorviNia.AiClient;
using TorviNia.Core.Templates;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.TubeCap;
using Brinelor.Desktop.Slicing;
using TorviNia.Importing;
using Clipper2Lib;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class cey
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit = null!;
        public CadEditorViewModel ajya = null!;
        public TemplateSettingsViewModel vm = null!;
        public long generation;
        public bool registered;
        public bool queued;
        public Task? priorCommit;
        public Task? earlier;
        public object token = null!;
        public string @field = null!;
        public Dictionary<string, TemplateParameterValue> before = null!;
        public Dictionary<string, TemplateParameterValue> values = null!;
        public string? draftField;
        public bool structural;
        public string hold = null!;

        internal Dictionary<string, TemplateParameterValue> ValuesWithCommittedField() {
                Dictionary<string, TemplateParameterValue> prior = values.ToDictionary(
                    p => p.Key, p => p.Value, StringComparer.Ordinal);
                if (before.TryGetValue(@field, out TemplateParameterValue committedYet))
                    prior[@field] = committedYet;
                return prior;
            }

    }
    private sealed class StyleSwitchClosure
    {
        public Dictionary<string, TemplateParameterValue> prior;
        public string to;
        public TubeCapStyleChange change;
        public string firstIssues;
        public cey scope;
        /// <summary>
        /// Asks the resolver for the change from prior to the target style in to. StatusText reads
        /// the change and firstIssues fields instead, so those must be set before it is called.
        /// </summary>
        internal TubeCapStyleChange SwitchStyle() {
                return TubeCapParameterResolver.StyleSwitch(prior, to);
            }

        /// <summary>
        /// Uses the switched message when the change has a valid result, otherwise the draft
        /// message, which also carries firstIssues. Both messages name the target style through
        /// TubeCapChoiceName with the "style" key.
        /// </summary>
        internal string StatusText() {
                        return change.ResultValid
                            ? scope.ajya.CadTexts.Format("TubeCap.Host.StyleSwitched", TubeCapChoiceName("style", to))
                            : scope.ajya.CadTexts.Format("TubeCap.Host.StyleSwitchedDraft", TubeCapChoiceName("style", to), firstIssues);
                    }
    }
    private sealed class BasisTextClosure
    {
        public TubeCapBasisChange change;
        public cey scope;
        /// <summary>
        /// Delegates to the editor's TubeCapBasisText for the stored change, reaching the editor
        /// through scope.
        /// </summary>
        internal string BasisText() {
            return scope.ajya.TubeCapBasisText(change);
        }
    }
    private sealed class BasisNoticeClosure
    {
        public TubeCapBasisChange change;
        public cey scope;
        /// <summary>
        /// Same delegation as BasisTextClosure: the editor, reached through scope, formats the
        /// stored change.
        /// </summary>
        internal string BasisText() {
                return scope.ajya.TubeCapBasisText(change);
            }
    }
    private sealed class TubeCapRebuildClosure
    {
        public Dictionary<string, TemplateParameterValue> values;
        public CancellationToken token;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;
        /// <summary>
        /// Evaluates the model from the captured values through the resolver's cached path and
        /// passes the captured token, so the evaluation can be cancelled.
        /// </summary>
        internal TubeCapModel Evaluate() {
                    return TubeCapParameterResolver.EvaluateCached(values, token);
                }

        internal string DraftAwaitingText() {
                    return owner.CadTexts["TubeCap.Identity.DraftAwaiting"];
                }
    }
    private sealed class TubeCapGenerateClosure
    {
        public TubeCapModel model;
        public TubeCapGenerator generator;
        public TubeCapGenerationRequest request;
        public bool displayWasApplied;
        public int displayVersion;
        public TubeCapRebuildClosure rebuild;
        /// <summary>
        /// Generates with the rebuild closure's token, so one cancellation covers both the
        /// evaluation and this generation.
        /// </summary>
        internal CadPartSetTemplateInstance Generate() {
                            return generator.Generate(request, rebuild.token);
                        }

        /// <summary>
        /// When displayWasApplied is set, the status carries displayVersion, so version 7 is
        /// formatted into the updated message. Otherwise it shows the generic valid-preview text.
        /// </summary>
        internal string StatusText() {
                        return displayWasApplied
                            ? rebuild.owner.CadTexts.Format("TubeCap.Host.Updated", displayVersion)
                            : rebuild.owner.CadTexts["Template.Host.PreviewValid.TubeCap"];
                    }
    }
    private sealed class TubeCapDiagnosticClosure
    {
        public TubeCapGenerator generator0;
        public TubeCapGenerateClosure generation;
        internal CadMeshData BuildDiagnostic() {
                    // Uses generator0 rather than generation.generator, but with the same model
                    // and token, so the diagnostic mesh follows the generated model and is
                    // cancelled with it.
                    return generator0.BuildDiagnostic(generation.model, generation.rebuild.token);
                }
    }
    private sealed class TubeCapFailureClosure
    {
        public Exception exception;
        public TubeCapRebuildClosure rebuild;
        /// <summary>
        /// Chooses the text by exception type. Generation errors go through the editor's template
        /// text with code and message, and part-set blocks go through PartSetBlockText. Anything
        /// else goes to the shared resolver with the tube-cap mesh-failed key.
        /// </summary>
        internal string FailureText() {
            return exception switch
            {
                TubeCapGenerationException tce => rebuild.owner.TemplateGenerationText(tce.Code, tce.Message),
                PartSetBlockedException pbe => PartSetBlockText(pbe.Message, pbe.Code),
                _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.TubeCap")
            };
        }
    }
    private sealed class TubeCapKeptClosure
    {
        public int? keptVersion;
        public bool wholeReason;
        public TubeCapFailureClosure failure;
        /// <summary>
        /// Builds the kept phrase first: a version such as 3 is formatted into the kept-version
        /// text, and null gives the no-new-preview text. With wholeReason the phrase is combined
        /// with FailureText; otherwise the settings view model builds the status from the phrase
        /// alone.
        /// </summary>
        internal string StatusText() {
                var kept = keptVersion is int v ? failure.rebuild.owner.CadTexts.Format("Template.Host.KeptVersion", v) : failure.rebuild.owner.CadTexts["Template.Host.NoNewPreview"];
                return wholeReason
                    ? failure.rebuild.owner.CadTexts.Format("Template.Host.KeptWithReason", kept, failure.FailureText())
                    : failure.rebuild.vm.GenerationIssueStatus(kept);
            }
    }
    private sealed class PartSetItemMatch
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public Guid itemId;
        /// <summary>
        /// Compares only instance identifiers, so every location of the edited instance matches,
        /// whichever item it holds.
        /// </summary>
        internal bool IsSameInstance(CadPartSetLocation x) {
                        return x.Instance.InstanceId == edit.InstanceId;
                    }

        internal bool IsItemOutput(CadPartSetTemplateOutput o) {
                                    return o.ItemId == itemId;
                                }

        internal bool IsItem(CadDesignItem i) {
                                        return i.Id == itemId;
                                    }
    }
    private sealed class TubeCapDimensionBuilder
    {
        public CadRigidPose placement;
        public Matrix4x4 own;
        public TemplateWorldMapping map;
        public bool scaled;
        public List<ViewportDimension> items;
        public double gap;
        public string section;
        public Func<CadVector3, CadVector3> placePoint;
        public Func<CadVector3, Vector3> mapPoint;
        /// <summary>
        /// Applies three steps in a fixed order: the rigid placement, then prd with the own matrix,
        /// then the world mapping. AddLinear, AddRadius and square-profile AddProfile send their
        /// endpoints through this.
        /// </summary>
        internal Vector3 ToWorld(double x, double y, double z) {
                CadVector3 w = placement.Point(new CadVector3(x, y, z));
                Vector3 local = prd(w.X, w.Y, w.Z, own);
                return map.Point(local.X, local.Y, local.Z);
            }
        internal void AddLinear(string id, string name, (double, double, double) a, (double, double, double) b, (double, double, double) offset, double nominal) {
                var start = ToWorld(a.Item1, a.Item2, a.Item3); var end = ToWorld(b.Item1, b.Item2, b.Item3);
                // Coincident or nearly coincident endpoints, closer than 0.0001 after mapping, add
                // no dimension.
                if (Vector3.Distance(start, end) < 0.0001) return;
                // The offset point is mapped and then the mapped start is subtracted, so the
                // offset becomes a world-space vector that already includes placement and mapping.
                var off = ToWorld(a.Item1 + offset.Item1, a.Item2 + offset.Item2, a.Item3 + offset.Item3) - start;
                // The label shows the measured world distance, and when scaled is set it also
                // shows the nominal value through the scaled suffix. The label is wrapped at 40.
                items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, off,
                    TubeCapWrapLabel(name + " " + TcMm(Vector3.Distance(start, end)) + " mm" + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", TcMm(nominal)) : ""), 40), id));
            }
        /// <summary>
        /// Uses the diameter kind with a zero offset, and the caller supplies the whole label text.
        /// </summary>
        internal void AddRadius(string id, (double, double, double) at, (double, double, double) toward, string text) {
                items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, ToWorld(at.Item1, at.Item2, at.Item3), ToWorld(toward.Item1, toward.Item2, toward.Item3), Vector3.Zero, TubeCapWrapLabel(text, 40), id));
            }
        /// <summary>
        /// A round profile gets one diameter line across the diagonal at depth z, labelled Ø2H:
        /// with H 10 the ends lie near (-7.07,-7.07) and (7.07,7.07). A square profile gets a width
        /// from -H to H at height y with nominal 2H, plus a radius callout when R is above 1e-6.
        /// </summary>
        internal void AddProfile(string id, string name, TubeCapProfile p, double z, double y) {
            if (!p.Square)
            {
                items.Add(new ViewportDimension(ViewportDimensionKind.Diameter,
                    ToWorld(-p.H * 0.7071, -p.H * 0.7071, z), ToWorld(p.H * 0.7071, p.H * 0.7071, z), Vector3.Zero,
                    TubeCapWrapLabel(name + " Ø" + TcMm(2 * p.H) + " mm", 40), id));
                return;
            }
            AddLinear(id, name, (-p.H, y, z), (p.H, y, z), (0, 0, 0), 2 * p.H);
            if (p.R > 1e-6)
                AddRadius(id + ".r", (p.H - p.R * (1 - 0.7071), p.H - p.R * (1 - 0.7071), z),
                    (p.H + gap * 0.6, p.H + gap * 0.6, z), "R " + TcMm(p.R) + " mm");
            }
        /// <summary>
        /// Applies only prd with own, without placement or mapping, which gives the space
        /// AddLocalLinear expects for its inputs.
        /// </summary>
        internal Vector3 ToLocal(CadMeshVertex v) {
            return prd(v.Position.X, v.Position.Y, v.Position.Z, own);
        }
        /// <summary>
        /// Unlike AddLinear, it applies only the world mapping. It has no zero-length check, no
        /// label wrapping and no scaled suffix.
        /// </summary>
        internal void AddLocalLinear(string id, string name, Vector3 a, Vector3 b, Vector3 offset) {
            var start = map.Point(a.X, a.Y, a.Z); var end = map.Point(b.X, b.Y, b.Z);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end,
                map.Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start, name + " " + TcMm(Vector3.Distance(start, end)) + " mm", id));
        }
        internal bool IsSection(TubeCapSectionPlane p) {
                        return p.Id == section;
                    }
        internal CadVector3 Place(CadVector3 p) {
                            return placement.Point(p);
                        }

        internal Vector3 MapPoint(CadVector3 p) {
                            return map.Point(p.X, p.Y, p.Z);
                        }
    }
    private sealed class IdentityConfirmClosure
    {
        public CadPartSetTemplateInstance committed;
        public CadEditorViewModel owner;
        public IReadOnlyDictionary<string, TemplateParameterValue> draft;
        /// <summary>
        /// A parameter counts as changed only when its key does not start with "id.", the committed
        /// instance has that key, and Equals finds the values different. Keys missing from the
        /// committed parameters never count.
        /// </summary>
        internal bool IsChanged(KeyValuePair<string, TemplateParameterValue> p) {
            return !p.Key.StartsWith("id.", StringComparison.Ordinal)
                   && committed.Parameters.TryGetValue(p.Key, out var before)
                   && !Equals(before, p.Value);
        }
        internal string FieldLabel(KeyValuePair<string, TemplateParameterValue> p) {
                            return owner.TubeCapFieldLabel(p.Key);
                        }
        /// <summary>
        /// Compares the committed env.x, env.y and env.z measurements (missing ones read as 0) with
        /// the draft's cached envelope. With no draft, no cached result, an envelope whose length
        /// is not 3, or every axis within 1e-6, it returns the unchanged text. Example: 40,40,12
        /// against 40,40,15 differs on z, so both triples are formatted.
        /// </summary>
        internal string SizeText() {
                    var measured = committed.Measurements;
                    double[] was = [measured.GetValueOrDefault("env.x"), measured.GetValueOrDefault("env.y"), measured.GetValueOrDefault("env.z")];
                    var envelope = draft is null ? null : TubeCapParameterResolver.TryCached(draft)?.EnvelopeSize;
                    if (envelope is null || envelope.Length != 3
                        || !envelope.Zip(was, (a, b) => (a, b)).Any(p => Math.Abs(p.a - p.b) > 1e-6))
                        return owner.CadTexts["TubeCap.Identity.Confirm.Unchanged"];
                    return owner.CadTexts.Format("TubeCap.StyleChange.SizeValue", TcT3(was), TcT3(envelope));
                }
        internal string StaleText() {
                return owner.CadTexts["TubeCap.Identity.Confirm.Stale"];
            }
    }
    private sealed class TubeCapItemMatch
    {
        public Guid itemId;
        public Func<CadPartSetTemplateOutput, bool> matchesItem;
        internal bool IsItem(CadDesignItem i) {
            return i.Id == itemId;
        }
        /// <summary>
        /// Matches tube-end-cap instances whose outputs include the item. When matchesItem is null
        /// it is set to IsItemOutput on first use and reused afterwards.
        /// </summary>
        internal bool IsTubeCapOfItem(CadPartSetLocation x) {
                    return x.Instance.TemplateId == "home-hardware.tube-end-cap"
                           && x.Instance.Outputs.Any(matchesItem ??= IsItemOutput);
                }

        internal bool IsItemOutput(CadPartSetTemplateOutput o) {
                                            return o.ItemId == itemId;
                                        }

        internal bool OutputHasItem(CadPartSetTemplateOutput o) {
                        return o.ItemId == itemId;
                    }
    }
    private sealed partial class cgr
    {
        public IReadOnlyList<DesktopDesignItemMesh> prepared;
        public HashSet<Guid> live;
        public Func<Guid, bool> isLive;
    }
}
