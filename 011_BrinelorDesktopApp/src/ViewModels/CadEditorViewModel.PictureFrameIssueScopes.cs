/*
 * Small private holder classes that carry the values a CadEditorViewModel method needs into the
 * predicates, projections and iterators it hands to LINQ and to other callers. A caller creates a
 * holder, sets its public fields, then passes its methods on as delegates. Some holders keep those
 * delegates in cached fields so that repeated queries reuse one instance. Several holders keep a
 * back reference to the owning view model and read its texts, session or pending-edit state each
 * time a method runs, so results follow the current state rather than a snapshot.
 * AssemblyTreeScope and AssemblyLevelScope work as a pair to walk the assembly's connection tree
 * depth first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class RingPointsScope
    {
        /// <summary>
        /// Centre of the ring in the XY plane. RingAt places points at distance r from this centre
        /// and then adds the offset d.
        /// </summary>
        public double x;
        public double y;
        public double r;
        /// <summary>
        /// Offset added to every ring point. Item3 shifts the height z that is passed to RingAt.
        /// </summary>
        public (double, double, double) d;
        /// <summary>
        /// Builds 24 points spaced PI/12 (15 degrees) apart, starting on the +X side. Example: x=0,
        /// y=0, r=2, d=(1,0,0) and i=6 give angle PI/2, so the point is about (1, 2, z).
        /// </summary>
        internal TorviNia.Core.Models.CadVector3[] RingAt(double z) => System.Linq.Enumerable.Select<int, TorviNia.Core.Models.CadVector3>(System.Linq.Enumerable.Range(0, 24), (i) => new TorviNia.Core.Models.CadVector3(this.x + this.r * System.Math.Cos((double)i * System.Math.PI / 12) + this.d.Item1, this.y + this.r * System.Math.Sin((double)i * System.Math.PI / 12) + this.d.Item2, z + this.d.Item3)).ToArray();
    }

    /// <summary>
    /// Holds what the identity confirmation texts need: the committed instance, an optional draft
    /// with its rebuilt result, and the identity state used when there is no draft.
    /// </summary>
    private sealed class IdentityConfirmScope
    {
        /// <summary>
        /// When this is non-null, fingerprints come from newResult instead of identity.Current.
        /// </summary>
        public System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? draft;

        public TorviNia.Core.Templates.PictureFrameIdentityState identity;

        /// <summary>
        /// Result of building the draft. It may be null, in which case ShapeLine falls back to
        /// saved sizes or to the after-build text.
        /// </summary>
        public TorviNia.Core.Templates.CadPartSetTemplateInstance? newResult;

        public TorviNia.Core.Templates.CadPartSetTemplateInstance committed;

        public CadEditorViewModel owner;

        public string style;

        /// <summary>
        /// Returns the committed revision of a role's output and whether its identity changed. An
        /// existing output with no revision counts as revision 1, and a missing output gives null.
        /// </summary>
        internal (int?, bool) MemberState(string role)
        {
            // With a draft, the fingerprint is read from the rebuilt output. Without one, it is
            // read from the identity state's current map by role.
            string? fingerprint = draft != null ? this.newResult?.Output(role)?.GeometryFingerprint : this.identity.Current?.GetValueOrDefault(role);
            TorviNia.Core.Templates.CadPartSetTemplateOutput? output = this.committed.Output(role);
            int? revision = output?.Revision;
            // The changed flag is true when either fingerprint is unknown or the two differ, so an
            // unbuilt draft role is reported as changed.
            return (revision ?? (output != null ? 1 : default(int?)), fingerprint == null || output == null || fingerprint != output.GeometryFingerprint);
        }

        /// <summary>
        /// A parameter counts as changed only if its key does not start with "id.", the key exists
        /// in the committed parameters, and object.Equals finds the values different. Keys that are
        /// new in the draft are never counted.
        /// </summary>
        internal bool IsChangedParameter(System.Collections.Generic.KeyValuePair<string, TorviNia.Core.Templates.TemplateParameterValue> p) => !p.Key.StartsWith("id.", System.StringComparison.Ordinal) && this.committed.Parameters.TryGetValue(p.Key, out var known) && !object.Equals(known, p.Value);

        internal string? FieldLabel(System.Collections.Generic.KeyValuePair<string, TorviNia.Core.Templates.TemplateParameterValue> p) => this.owner.PictureFrameFieldLabel(p.Key);

        /// <summary>
        /// Item3 selects the identity text over the version text. Item1 and Item2 are passed as the
        /// two numeric format arguments after the role's display name.
        /// </summary>
        internal string MemberLine(System.Collections.Generic.KeyValuePair<string, (int, int, bool)> p) => this.owner.CadTexts.Format(p.Value.Item3 ? "PictureFrame.Identity.Confirm.MemberIdentity" : "PictureFrame.Identity.Confirm.MemberVersion", CadEditorViewModel.PictureFrameRoleName(p.Key, this.style), (object)p.Value.Item1, (object)p.Value.Item2);

        internal string ShapeLine(string role)
        {
            // Saved size of the role, read from the committed instance.
            System.Collections.Generic.IReadOnlyList<double>? saved = CadEditorViewModel.PictureFrameSavedSize(this.committed, role);
            // Without a rebuilt result, the new size is known only when there is no draft, the
            // role has a current fingerprint, and the identity reports the same signature. In that
            // case the saved size is reused. Otherwise it stays null and the after-build text is
            // shown.
            System.Collections.Generic.IReadOnlyList<double>? built = this.newResult is null ? (this.draft is null && this.identity.Current?.GetValueOrDefault(role) is not null ? (CadEditorViewModel.PictureFrameSavedSize(this.committed, role) is { } known && this.identity.SameSignature(role) ? known : null) : null) : CadEditorViewModel.PictureFrameSavedSize(this.newResult, role);
            string oldText = saved is null ? this.owner.CadTexts["PictureFrame.Identity.Confirm.OldUnknown"] : this.owner.CadTexts.Format("PictureFrame.Identity.Confirm.OldFromMesh", CadEditorViewModel.PfgT3(saved));
            string newText = built is null ? this.owner.CadTexts["PictureFrame.Identity.Confirm.AfterBuild"] : CadEditorViewModel.PfgT3(built);
            // Sizes count as the same when each paired component differs by at most 1e-6. Zip
            // stops at the shorter list, so extra components are not compared. Example: saved [10,
            // 20, 3] and built [10.0000005, 20, 3] give ShapeSame.
            if (saved is not null && built is not null && saved.Zip(built).All((System.Func<(double, double), bool>)((p) => System.Math.Abs(p.Item1 - p.Item2) <= 1e-06)))
            {
                return this.owner.CadTexts.Format("PictureFrame.Identity.Confirm.ShapeSame", (object)oldText);
            }
            return this.owner.CadTexts.Format("PictureFrame.Identity.Confirm.ShapeValue", oldText, (object)newText);
        }

        internal string StaleText() => this.owner.CadTexts["PictureFrame.Identity.Confirm.Stale"];
    }

    private sealed class ItemMeshScope
    {
        public System.Guid itemId;

        /// <summary>
        /// Matches only objects that belong to itemId and carry mesh data. An object with no item
        /// id never matches.
        /// </summary>
        internal bool IsItemMesh(CadObject o)
        {
            System.Guid? objectItemId = o.ItemId;
            System.Guid wanted = this.itemId;
            return (objectItemId.HasValue ? (objectItemId.GetValueOrDefault() == wanted) : false) && o.MeshData != null;
        }
    }

    private sealed class RoleNamesScope
    {
        public CadEditorViewModel owner;

        public string style;

        /// <summary>
        /// Joins the translated role names with the localized list separator, using the same style
        /// for every role.
        /// </summary>
        internal string JoinRoleNames(System.Collections.Generic.IEnumerable<string> roles) => string.Join(this.owner.CadTexts["Template.Host.ListSeparator"], System.Linq.Enumerable.Select<string, string>(roles, (r) => CadEditorViewModel.PictureFrameRoleName(r, this.style)));

        internal string RoleName(string r) => CadEditorViewModel.PictureFrameRoleName(r, this.style);
    }

    private sealed class PreparedMeshScope
    {
        public System.Collections.Generic.IReadOnlyList<Brinelor.Desktop.Cad.DesktopDesignItemMesh> prepared;

        public System.Collections.Generic.HashSet<System.Guid> live;

        /// <summary>
        /// Holds the IsStale delegate once a caller creates it, so repeated filters reuse one
        /// instance.
        /// </summary>
        public System.Func<System.Guid, bool>? cachedIsStale;

        /// <summary>
        /// Returns the axis-aligned extent of the first prepared mesh for the item as [X, Y, Z],
        /// each rounded to three decimals. Example: Min (0,0,0) and Max (12.34567,5,2) give
        /// [12.346, 5, 2].
        /// </summary>
        internal double[] ItemSize(System.Guid id)
        {
            Brinelor.Desktop.Cad.DesktopDesignItemMesh? mesh = System.Linq.Enumerable.FirstOrDefault<Brinelor.Desktop.Cad.DesktopDesignItemMesh>(this.prepared, (p) => p.ItemId == id);
            // A missing mesh, or one without vertices, yields an empty array rather than zeros, so
            // callers can tell "no size" from a flat mesh.
            if (mesh is null || mesh.Mesh.Vertices.Length == 0)
            {
                return Array.Empty<double>();
            }
            (TorviNia.Core.Models.CadVector3 Min, TorviNia.Core.Models.CadVector3 Max) = TorviNia.Geometry.Templates.DeskPlate.DeskPlateGeometryKit.Bounds(mesh.Mesh);
            return new double[]
            {
                System.Math.Round(Max.X - Min.X, 3),
                System.Math.Round(Max.Y - Min.Y, 3),
                System.Math.Round(Max.Z - Min.Z, 3)
            };
        }

        /// <summary>
        /// An id is stale when it is absent from the live set.
        /// </summary>
        internal bool IsStale(System.Guid k) => !this.live.Contains(k);
    }

    private sealed class PictureFrameIssuesScope
    {
        public CadEditorViewModel owner;

        public System.Collections.Generic.List<TorviNia.Geometry.Templates.PictureFrame.PictureFrameIssue> errors;

        public TorviNia.Geometry.Templates.PictureFrame.PictureFrameModel model;

        /// <summary>
        /// Jumps to the field of the first issue, or to "ph.w" when that issue has no field. errors
        /// must hold at least one entry, or the index throws.
        /// </summary>
        internal void LocateFirstError() => this.owner.PictureFrameLocate(this.errors[0].Field ?? "ph.w");

        /// <summary>
        /// Only the level "warn" maps to a warning. Any other level, including an unknown one, is
        /// shown as danger. The notice key ends with the issue code.
        /// </summary>
        internal DeskPlateNotice ToNotice(TorviNia.Geometry.Templates.PictureFrame.PictureFrameIssue n) => new DeskPlateNotice(n.Level == "warn" ? Brinelor.Desktop.App.Controls.PpNoticeKind.Warning : Brinelor.Desktop.App.Controls.PpNoticeKind.Danger, this.owner.PictureFrameTipText(n, this.model), "Design.PictureFrame.Tip." + n.Code);
    }

    private sealed class PictureFrameFixScope
    {
        public TorviNia.Geometry.Templates.PictureFrame.PictureFrameFix fix;

        public PictureFrameIssuesScope issues;

        /// <summary>
        /// Passes the fix's action to the owning view model, which is reached through the issues
        /// holder.
        /// </summary>
        internal void ApplyFix() => this.issues.owner.CorrectPictureFrame(this.fix.Action);
    }

    private sealed class LockedMemberScope
    {
        public System.Guid itemId;

        public string text;

        internal bool IsMember(Brinelor.Desktop.Cad.BearingHousingLockedMember m) => m.ItemId == this.itemId;

        internal bool IsItem(CadDesignItem i) => i.Id == this.itemId;

        internal string Text() => this.text;
    }

    private sealed class PieceSplitScope
    {
        public string piece;

        public System.Func<string, bool> cachedIsSuffix;

        /// <summary>
        /// Splits piece at cut, parses each side with PictureFramePart, and rejoins their text
        /// parts. Returns null when either side's third flag is false. cut must lie within
        /// 0..piece.Length, or Substring throws.
        /// </summary>
        internal string? JoinAt(int cut)
        {
            (string, bool, bool) head = CadEditorViewModel.PictureFramePart(this.piece.Substring(0, cut));
            (string, bool, bool) tail = CadEditorViewModel.PictureFramePart(this.piece.Substring(cut, this.piece.Length - cut));
            if (!head.Item3 || !tail.Item3)
            {
                return null;
            }
            // A space is inserted only when the tail text starts with '(' and the head text ends
            // in a letter or digit below '⺀'. Example: head "A2" and tail "(b)" join as "A2 (b)",
            // while head "A-" gives "A-(b)".
            bool spaced = tail.Item1.StartsWith('(') && head.Item1.Length > 0 && char.IsLetterOrDigit(head.Item1[head.Item1.Length - 1]) && head.Item1[head.Item1.Length - 1] < '⺀';
            return head.Item1 + (spaced ? " " : "") + tail.Item1;
        }

        /// <summary>
        /// Counts only proper suffixes: a string equal to the whole piece does not count. The
        /// comparison is ordinal.
        /// </summary>
        internal bool IsSuffix(string f) => f.Length < this.piece.Length && this.piece.EndsWith(f, System.StringComparison.Ordinal);
    }

    private sealed class OutputChoiceScope
    {
        public System.Collections.Generic.IReadOnlyList<System.Guid> ids;

        public System.Collections.Generic.IReadOnlyCollection<System.Guid> recommendedItems;

        public System.Func<TorviNia.Core.Templates.CadPartSetTemplateOutput, bool> cachedIsListed;

        public System.Func<TorviNia.Core.Templates.CadPartSetTemplateOutput, bool> cachedIsRecommended;

        public System.Func<CadOutputItemChoice, bool> cachedIsUnselectedOther;

        /// <summary>
        /// Listed means the output's item is among the ids chosen for this query.
        /// </summary>
        internal bool IsListed(TorviNia.Core.Templates.CadPartSetTemplateOutput o) => this.ids.Contains(o.ItemId);

        internal bool IsRecommended(TorviNia.Core.Templates.CadPartSetTemplateOutput o) => this.recommendedItems.Contains(o.ItemId);

        /// <summary>
        /// A choice is an unselected other when it is neither selected nor among ids.
        /// </summary>
        internal bool IsUnselectedOther(CadOutputItemChoice c) => !c.IsSelected && !this.ids.Contains(c.Id);
    }

    private sealed class ChoiceItemScope
    {
        public CadOutputItemChoice choice;

        internal bool IsChoiceItem(CadDesignItem i) => i.Id == this.choice.Id;
    }

    private sealed class PictureFrameStatusScope
    {
        public TorviNia.Geometry.Templates.PictureFrame.PictureFrameStatus status;

        /// <summary>
        /// Formats one status entry from the layer name and the status text for key k.
        /// </summary>
        internal string StatusItem(string k) => CadEditorViewModel.UiTexts.Format("PictureFrame.Arg.status.item", CadEditorViewModel.PictureFrameLayerName(this.status, k), CadEditorViewModel.PictureFrameStatusText(this.status, k));
    }

    private sealed class GhostScope
    {
        public System.Collections.Generic.HashSet<System.Guid> all;

        public System.Collections.Generic.HashSet<int> indices;

        /// <summary>
        /// Matches by id only. The index in the pair is ignored.
        /// </summary>
        internal bool IsGhosted((System.Guid Id, int Index) p) => this.all.Contains(p.Id);

        /// <summary>
        /// Meshes of ghosted objects get opacity 0.4 and keep their own colour, falling back to a
        /// fixed grey only when none is set. Other meshes are returned unchanged.
        /// </summary>
        internal Brinelor.Desktop.Workspace.WorkspaceRenderMesh GhostMesh(Brinelor.Desktop.Workspace.WorkspaceRenderMesh m) => !this.all.Contains(m.ObjectId) ? m : m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" };

        /// <summary>
        /// Triangles are matched by object index rather than id, so indices has to describe the
        /// same objects as all for meshes and triangles to ghost alike.
        /// </summary>
        internal Brinelor.Desktop.Workspace.WorkspacePreviewTriangle GhostTriangle(Brinelor.Desktop.Workspace.WorkspacePreviewTriangle t) => !this.indices.Contains(t.ObjectIndex) ? t : t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" };
    }

    private sealed class OutputObjectScope
    {
        public TorviNia.Core.Templates.CadPartSetTemplateOutput output;

        internal bool IsOutputObject(CadObject x)
        {
            System.Guid? objectItemId = x.ItemId;
            // An object with no item id is never an output object.
            return objectItemId.HasValue && (objectItemId.GetValueOrDefault() == this.output.ItemId);
        }
    }

    private sealed class AssemblyTreeScope
    {
        public CadPartDefinition? selectedDefinition;

        public CadAssembly? assembly;

        public System.Guid? selectedId;

        public System.Guid? parentId;

        public System.Collections.Generic.HashSet<System.Guid> owned;

        public CadEditorViewModel owner;

        /// <summary>
        /// False whenever no definition is selected.
        /// </summary>
        internal bool IsSelectedDefinition(CadPartOccurrence p)
        {
            System.Guid definitionId = p.DefinitionId;
            System.Guid? selected = this.selectedDefinition?.Id;
            return selected.HasValue && (definitionId == selected.GetValueOrDefault());
        }

        /// <summary>
        /// Yields occurrences depth first: each part at this level, then all of its descendants at
        /// depth + 1, before the next sibling. Root parts are those that no connection names as a
        /// child. Being an iterator, nothing runs until the result is enumerated.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<(CadPartOccurrence Part, int Depth)> Walk(System.Guid? parent, int depth)
        {
            // A new level holder per call keeps each recursion's parent separate from the others.
            AssemblyLevelScope level = new AssemblyLevelScope();
            level.tree = this;
            level.parent = parent;
            if (this.assembly is null)
            {
                yield break;
            }
            // The cached delegate belongs to this level's holder, so it is created once per level,
            // not once per part.
            foreach (CadPartOccurrence part in System.Linq.Enumerable.Where<CadPartOccurrence>(this.assembly.Occurrences, level.cachedIsAtLevel ??= new System.Func<CadPartOccurrence, bool>(level.IsAtLevel)))
            {
                yield return (part, depth);
                foreach ((CadPartOccurrence Part, int Depth) child in this.Walk(part.Id, depth + 1))
                {
                    yield return child;
                }
            }
        }

        internal AssemblyPartChoice ToChoice((CadPartOccurrence Part, int Depth) entry)
        {
            (CadPartOccurrence Part, int Depth) tuple = entry;
            CadPartOccurrence part = tuple.Part;
            int depth = tuple.Depth;
            // Single throws if the part's definition is missing or appears twice.
            CadPartDefinition definition = System.Linq.Enumerable.Single<CadPartDefinition>(this.assembly.Definitions, (x) => x.Id == part.DefinitionId);
            // The parent is found through the first connection that names this part as a child.
            // With no such connection the compared id is null, no occurrence matches, and
            // ParentName stays empty.
            CadPartOccurrence? parentOccurrence = System.Linq.Enumerable.FirstOrDefault<CadPartOccurrence>(this.assembly.Occurrences, (p) => p.Id == System.Linq.Enumerable.FirstOrDefault<CadFixedConnection>(this.assembly.Connections, (c) => c.ChildId == part.Id)?.ParentId);
            // IsSourceLocked is true when any output object belongs to a locked session item, and
            // IsVisible when any output object is visible. GetRequiredObject is used for both, so
            // every output id must exist in the document.
            AssemblyPartChoice choice = new AssemblyPartChoice(part.Id, definition.Name, part.Purpose)
            {
                Depth = depth,
                IsGrounded = part.IsGrounded,
                IsSourceLocked = System.Linq.Enumerable.Any<System.Guid>(definition.OutputIds, (id) => System.Linq.Enumerable.Any<CadDesignItem>(this.owner._session.Items, (item) => item.Id == this.owner._session.Document.GetRequiredObject(id).ItemId && item.IsLocked)),
                ParentName = parentOccurrence is null ? "" : System.Linq.Enumerable.Single<CadPartDefinition>(this.assembly.Definitions, (d) => d.Id == parentOccurrence.DefinitionId).Name,
                AnchorCount = System.Linq.Enumerable.Count<CadAssemblyAnchor>(this.assembly.Anchors, (a) => a.OccurrenceId == part.Id),
                RequiresReview = System.Linq.Enumerable.Any<CadAssemblyAnchor>(this.assembly.Anchors, (a) => a.OccurrenceId == part.Id && a.RequiresReview),
                ConnectionRequiresReview = Brinelor.Desktop.Cad.CadDesignSession.IsConnectionReviewPending(this.assembly, part.Id),
                IsVisible = System.Linq.Enumerable.Any<System.Guid>(definition.OutputIds, (id) => this.owner._session.Document.GetRequiredObject(id).IsVisible),
                HasChildren = System.Linq.Enumerable.Any<CadFixedConnection>(this.assembly.Connections, (c) => c.ParentId == part.Id)
            };
            // The existing row with the same id, if any, is looked up so it can be kept.
            AssemblyPartChoice? existing = System.Linq.Enumerable.FirstOrDefault<AssemblyPartChoice>(this.owner.AssemblyParts, (x) => x.Id == choice.Id);
            // The existing instance is reused only when every shown property matches, so the bound
            // list keeps the same object for unchanged rows. Otherwise the new choice is returned.
            if (existing is not null && existing.Name == choice.Name && existing.Purpose == choice.Purpose && existing.Depth == choice.Depth && existing.IsGrounded == choice.IsGrounded && existing.IsSourceLocked == choice.IsSourceLocked && existing.ParentName == choice.ParentName && existing.AnchorCount == choice.AnchorCount && existing.RequiresReview == choice.RequiresReview && existing.ConnectionRequiresReview == choice.ConnectionRequiresReview && existing.IsVisible == choice.IsVisible && existing.HasChildren == choice.HasChildren)
            {
                choice = existing;
            }
            // Language texts are refreshed on both reused and new choices.
            choice.RefreshLanguage(this.owner.CadTexts);
            return choice;
        }

        internal bool IsSelected(AssemblyPartChoice x)
        {
            System.Guid id = x.Id;
            System.Guid? selected = this.selectedId;
            return selected.HasValue && (id == selected.GetValueOrDefault());
        }

        internal bool IsParent(AssemblyPartChoice x)
        {
            System.Guid id = x.Id;
            System.Guid? parent = this.parentId;
            return parent.HasValue && (id == parent.GetValueOrDefault());
        }

        /// <summary>
        /// True for ids missing from the owned set.
        /// </summary>
        internal bool IsNotOwned(System.Guid id) => !this.owned.Contains(id);
    }

    private sealed class AssemblyLevelScope
    {
        public System.Guid? parent;

        public AssemblyTreeScope tree;

        public System.Func<CadPartOccurrence, bool>? cachedIsAtLevel;

        internal bool IsAtLevel(CadPartOccurrence p)
        {
            // A part that no connection names as a child sits at the root level, which matches
            // only when parent is null. Otherwise the connection's parent must equal parent.
            if (System.Linq.Enumerable.FirstOrDefault<CadFixedConnection>(this.tree.assembly.Connections, (c) => c.ChildId == p.Id) is not { } connection)
            {
                return !this.parent.HasValue;
            }
            System.Guid connectionParent = connection.ParentId;
            System.Guid? wanted = this.parent;
            return wanted.HasValue && (connectionParent == wanted.GetValueOrDefault());
        }
    }

    private sealed class ConnectionChildScope
    {
        public CadPartOccurrence p;

        internal bool IsChildConnection(CadFixedConnection c) => c.ChildId == this.p.Id;
    }

    /// <summary>
    /// Holds one part for per-part lookups. The child-connection predicate is cached on first use
    /// in IsParentOccurrence.
    /// </summary>
    private sealed class AssemblyChoiceScope
    {
        public CadPartOccurrence part;

        public CadPartOccurrence? parentOccurrence;

        public AssemblyPartChoice choice;

        public AssemblyTreeScope tree;

        public System.Func<CadFixedConnection, bool>? cachedIsChildConnection;

        internal bool IsDefinition(CadPartDefinition x) => x.Id == this.part.DefinitionId;

        internal bool IsParentOccurrence(CadPartOccurrence p) => p.Id == System.Linq.Enumerable.FirstOrDefault<CadFixedConnection>(this.tree.assembly.Connections, this.cachedIsChildConnection ??= this.IsChildConnection)?.ParentId;

        internal bool IsChildConnection(CadFixedConnection c) => c.ChildId == this.part.Id;

        /// <summary>
        /// parentOccurrence must be set before this runs.
        /// </summary>
        internal bool IsParentDefinition(CadPartDefinition d) => d.Id == this.parentOccurrence.DefinitionId;

        internal bool IsAnchor(CadAssemblyAnchor a) => a.OccurrenceId == this.part.Id;

        internal bool IsReviewAnchor(CadAssemblyAnchor a) => a.OccurrenceId == this.part.Id && a.RequiresReview;

        internal bool IsParentConnection(CadFixedConnection c) => c.ParentId == this.part.Id;

        internal bool IsSameChoice(AssemblyPartChoice x) => x.Id == this.choice.Id;
    }

    private sealed partial class PlantClipCommitScope
    {
        public TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit;

        public CadEditorViewModel owner;

        public TemplateSettingsViewModel vm;

        /// <summary>
        /// Queue generation captured when this commit was set up, compared in IsSuperseded.
        /// </summary>
        public long generation;

        public bool registered;

        public bool queued;

        public System.Threading.Tasks.Task priorCommit;

        public System.Threading.Tasks.Task earlier;

        /// <summary>
        /// Object that tags this commit's undo and pending steps. IsOwnStep and IsOwnPending
        /// compare against it by reference.
        /// </summary>
        public object token;

        public string @field;

        public System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before;

        public System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values;

        public string draftField;

        public bool structural;

        public string? hold;

        /// <summary>
        /// The commit is out of date once the owner holds a different edit session or panel, or its
        /// queue generation no longer equals the one captured here.
        /// </summary>
        internal bool IsSuperseded() => this.edit != this.owner._pclEdit || this.vm != this.owner._pclPanel || !(this.generation == this.owner._pclQueueGeneration);

        internal bool IsOwnStep((object? Owner, string? Field, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Previous, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Next) s) => s.Item1 == this.token;

        /// <summary>
        /// Copies values with ordinal keys and puts back the field's earlier value, keeping all
        /// other edits. If before lacks the field, the copy equals values.
        /// </summary>
        internal System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> RestoredValues()
        {
            System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> restored = System.Linq.Enumerable.ToDictionary<System.Collections.Generic.KeyValuePair<string, TorviNia.Core.Templates.TemplateParameterValue>, string, TorviNia.Core.Templates.TemplateParameterValue>(this.values, (p) => p.Key, (p) => p.Value, System.StringComparer.Ordinal);
            if (this.before.TryGetValue(this.@field, out TorviNia.Core.Templates.TemplateParameterValue value))
            {
                restored[this.@field] = value;
            }
            return restored;
        }

        /// <summary>
        /// True only when both maps hold the field and their values differ. A field that was added
        /// or removed does not count.
        /// </summary>
        internal bool FieldChanged() => this.before.TryGetValue(this.@field, out var known) && this.values.TryGetValue(this.@field, out var value) && !object.Equals(known, value);

        /// <summary>
        /// Each line's key ends with its index i, so every line gets a distinct key.
        /// </summary>
        internal DeskPlateLine StyleChangeLine(string line, int i) => new DeskPlateLine(this.owner.CadTexts["PlantClip.StyleChange.Line"], CadEditorViewModel.PlantClipArgumentText(line), "Design.PlantClip.StyleChange.Line." + i.ToString());

        /// <summary>
        /// Same shape as StyleChangeLine, but uses the mode-change label and key prefix.
        /// </summary>
        internal DeskPlateLine ModeChangeLine(string line, int i) => new DeskPlateLine(this.owner.CadTexts["PlantClip.ModeChange.Line"], CadEditorViewModel.PlantClipArgumentText(line), "Design.PlantClip.ModeChange.Line." + i.ToString());

        internal bool IsOwnPending((object? Owner, string? Field, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Previous, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Next) s) => s.Item1 == this.token;
    }
}
