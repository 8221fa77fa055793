/*
 * Drives the B-rep tool panel and the B-rep node rows of the object tree. CanApplyBrepTool enables
 * the apply command for each tool type key, and ApplyBrepToolAsync sends the apply to the matching
 * feature routine. After the apply, ApplyBrepToolAsync closes the panel once the rebuilt source
 * has a new fingerprint and the draft is clean. CloseBrepToolCore resets the panel state that
 * these methods share, and NotifyBrepTool re-raises the many derived properties that read that
 * state. Tree rows are parsed from each source's JSON and cached per object id, and the order of
 * edge selection is kept in a list that follows the selected edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private bool CanApplyBrepTool()
    {
        // An apply that is already running blocks a second one, because ApplyBrepToolAsync sets
        // _brepToolApplying across its await. A closed panel or a running build also disables
        // apply.
        if (!this.IsBrepToolOpen || this._brepToolApplying || this.BrepBusy) return false;
        // A blocked mixed program disables only non-mesh types, because mesh types hand off to
        // another editor and do not apply the program.
        if (this._session.IsBrepMixedProgramBlocked && !this.IsBrepToolMeshType) return false;
        if (this.BrepToolPreviewState == BrepToolPreviewState.Failed && !this.IsBrepToolMeshType) return false;
        string type = this.BrepToolTypeKey;
        // Each op key uses the enablement of the routine that ApplyBrepToolAsync calls for it, so
        // the panel's button agrees with those commands. The edit types also need IsBrepDraftClean
        // to be false, and unknown keys fall back to CanApplyBrep.
        return type switch
        {
            "op:Fillet" or "op:Equal" or "op:Distances" or "op:Angle" => this.CanCreateBrepEdgeFeature,
            "op:Controlled" => this.ApplyBrepFilletControlCommand.CanExecute(null),
            "op:Variable" => this.CreateBrepVariableFilletCommand.CanExecute(null),
            "op:FaceFillet" or "op:FullRound" => this.CreateBrepFaceFilletCommand.CanExecute(null),
            "op:CornerSetback" => this.CreateBrepCornerSetbackCommand.CanExecute(null),
            "op:Shell" => this.AppendBrepShellCommand.CanExecute(null),
            "op:Mirror" => this.CanAppendBrepMirror,
            "op:SketchFillet" or "op:SketchChamfer" => this.InsertBrepSketchFilletCommand.CanExecute(null),
            "edit:node" or "edit:sew" or "edit:localTrim" => this.CanApplyBrep && !this.IsBrepDraftClean(),
            // メッシュ殻生成（mesh:*）はコマンド1つで完結する。
            { } mesh when mesh.StartsWith("mesh:", StringComparison.Ordinal) => true,
            // インスペクト系（insp:*）は「適用」対象にしない。
            { } insp when insp.StartsWith("insp:", StringComparison.Ordinal) => false,
            _ => this.CanApplyBrep
        };
    }

    [RelayCommand(CanExecute = nameof(CanApplyBrepTool))]
    private async Task ApplyBrepToolAsync()
    {
        // Repeats the failed-preview check from CanApplyBrepTool, because the preview state can
        // change after the command was last enabled.
        if (this.BrepToolPreviewState == BrepToolPreviewState.Failed && !this.IsBrepToolMeshType)
        {
            return;
        }

        string type = this.BrepToolTypeKey;
        if (type.StartsWith("mesh:", StringComparison.Ordinal))
        {
            // Drops the five-character prefix, so "mesh:abc" opens the advanced kind "abc".
            string meshOperation = type[5..];
            // The panel is closed before the advanced editor opens, so no B-rep tool state stays
            // active underneath it.
            this.CloseBrepToolCore();
            await this.OpenAdvancedKindAsync(meshOperation, CancellationToken.None);
            return;
        }

        // Clears the preview first, so an outdated preview is not drawn over the result of the
        // apply.
        ResetBrepToolPreview();
        // The flag makes CanApplyBrepTool return false while the routine awaits, and
        // NotifyBrepTool pushes that change to the button at once.
        this._brepToolApplying = true;
        this.NotifyBrepTool();
        // The fingerprint is captured here so that the code after the apply can tell whether the
        // source really changed.
        string? before = this.CurrentBrepSource?.SourceFingerprint;
        try
        {
            switch (type)
            {
                case "op:Fillet": await this.CreateBrepEdgeFeatureAsync("fillet"); break;
                case "op:Equal": await this.CreateBrepEdgeFeatureAsync("equal"); break;
                case "op:Distances": await this.CreateBrepEdgeFeatureAsync("distances"); break;
                case "op:Angle": await this.CreateBrepEdgeFeatureAsync("distanceAngle"); break;
                case "op:Controlled": await this.ApplyBrepFilletControlAsync(); break;
                case "op:Variable": await this.CreateBrepVariableFilletAsync(); break;
                case "op:FaceFillet": await this.CreateBrepFaceFilletAsync(); break;
                case "op:FullRound": await this.CreateBrepFullRoundAsync(); break;
                case "op:CornerSetback": await this.CreateBrepCornerSetbackAsync(); break;
                case "op:SketchFillet": await this.InsertBrepSketchFilletAsync(); break;
                case "op:SketchChamfer": await this.InsertBrepSketchChamferAsync(); break;
                // Shell and Mirror first append a node to the draft program, then rebuild it
                // through the generic apply.
                case "op:Shell": this.AppendBrepShell(); await this.ApplyBrepAsync(); break;
                case "op:Mirror": this.AppendBrepMirror(); await this.ApplyBrepAsync(); break;
                // The edit types and any other key not listed above apply the current draft as it
                // stands.
                default: await this.ApplyBrepAsync(); break;
            }
        }
        finally
        {
            // The flag is cleared in finally, so a routine that throws does not leave the apply
            // button disabled.
            this._brepToolApplying = false;
        }

        // The status is read before any close, because CloseBrepToolCore sets BrepStatus to an
        // empty string.
        string status = this.BrepStatus;
        if (this.IsBrepToolOpen)
        {
            var source = this.CurrentBrepSource;
            // The panel closes on its own only when the rebuild has no error and needs no rebuild,
            // the fingerprint changed, no build is running, the panel still targets the same
            // object and the draft is clean. Otherwise it stays open, so the error or the pending
            // input stays visible.
            if (source is not null && source.Error is null && !source.NeedsRebuild
                && source.SourceFingerprint != before && !this.BrepBusy
                && this._brepObjectId == source.ObjectId && this.IsBrepDraftClean())
            {
                this.CloseBrepToolCore();
                // A status that only starts with the regenerated text carries extra detail, so it
                // is shown again in the display status after the panel closes. A bare regenerated
                // message is not repeated.
                if (status.StartsWith(this.CadTexts["Brep.Program.Regenerated"], StringComparison.Ordinal)
                    && status != this.CadTexts["Brep.Program.Regenerated"])
                {
                    this.SetCadDisplayStatus(DesktopDisplayMessage.Raw(status), false);
                }
            }
        }

        // Notifies again after the flag is cleared, so the command re-reads CanApplyBrepTool.
        this.NotifyBrepTool();
    }

    [RelayCommand]
    private void CancelBrepTool()
    {
        // While a build runs, cancel stops only the build and leaves the panel open; a later
        // cancel closes it.
        if (this.BrepBusy)
        {
            this.CancelBrepBuild();
            return;
        }

        // Pending parameter input, sketch input, rebinding and local trim are each discarded, in
        // that order, before the panel closes.
        if (this.HasPendingBrepParameters)
        {
            this.DiscardBrepParameterInput();
        }

        if (this.HasPendingBrepSketch)
        {
            this.DiscardBrepSketchInput();
        }

        if (this.HasBrepRebinding)
        {
            this.CancelBrepRebinding();
        }

        if (this.HasBrepLocalTrimPreview)
        {
            this.CancelBrepLocalTrim();
        }

        this.CloseBrepToolCore();
    }

    private void CloseBrepToolCore()
    {
        // Stops the runtime probe and any running build before the input they work on is cleared.
        this._brepRuntimeProbe?.Cancel();
        this._brepCancellation?.Cancel();
        // Raising the input generation marks the input being cleared as superseded.
        this._brepInputGeneration++;
        this._brepInput = null;
        this._brepObjectId = null;
        this._brepLoadedFingerprint = null;
        this._brepLoadedSource = null;
        this._brepHasDraftText = false;
        BrepNodes.Clear();
        this.BrepFields.Clear();
        ResetBrepToolPreview();
        this._activeBrepTool = null;
        this._selectedBrepToolType = null;
        this.BrepToolTypes.Clear();
        this._brepAllToolTypes.Clear();
        this.IsBrepEditorOpen = false;
        this.ClearBrepEdges();
        this.BrepStatus = "";
        // ApplyBrepCommand depends on the state cleared above, so its enablement is refreshed
        // here.
        this.ApplyBrepCommand.NotifyCanExecuteChanged();
        this.NotifyBrepTool();
        this.NotifyExactSelection();
    }

    /// <summary>
    /// Finds the kind's label in the text table and returns the raw id when the label is missing. A
    /// number after the last dash is added to the label, so id "box-3" gives the label plus " 3". A
    /// non-numeric suffix, or a dash only at the start, gives the label alone.
    /// </summary>
    private string DescribeBrepNode(string id, string kind)
    {
        string label;
        try
        {
            label = this.CadTexts["Brep.NodeKind." + kind];
        }
        catch (KeyNotFoundException)
        {
            return id;
        }

        int dash = id.LastIndexOf('-');
        return dash > 0 && int.TryParse(id[(dash + 1)..], out int n) ? label + " " + n : label;
    }

    /// <summary>
    /// Matches the role without regard to case, and "rear" counts as Back. An unknown role, or a
    /// role with no entry in the text table, gives null.
    /// </summary>
    private string? DescribeBrepRole(string role)
    {
        string? key = role.ToLowerInvariant() switch
        {
            "front" => "Front",
            "back" or "rear" => "Back",
            "left" => "Left",
            "right" => "Right",
            "top" => "Top",
            "bottom" => "Bottom",
            "side" => "Side",
            _ => null
        };

        try
        {
            return key is null ? null : this.CadTexts["Brep.Role." + key];
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    private void NotifyBrepTool()
    {
        // These properties are computed and raise no notifications of their own, so each one is
        // raised here by name.
        foreach (string name in new[]
        {
            nameof(ActiveBrepTool), nameof(IsBrepToolOpen), nameof(BrepToolTitle), nameof(HasBrepToolTypes),
            nameof(SelectedBrepToolType), nameof(SelectedBrepToolTab), nameof(ShowBrepToolPreviewRow), nameof(ShowBrepFilletAlongTangent), nameof(BrepFilletAlongTangent),
            nameof(ShowBrepFaceRoundRadius), nameof(ShowBrepCornerSetbackFields), nameof(ShowBrepSketchCornerFirst), nameof(ShowBrepSketchCornerSecond), nameof(BrepSketchCornerFirstLabel),
            nameof(BrepCornerSetbackProblem), nameof(ShowBrepVariableRadii), nameof(BrepToolTypeKey), nameof(IsBrepToolMeshType), nameof(IsBrepToolShowingNode),
            nameof(IsBrepToolModifying), nameof(IsBrepToolInspecting), nameof(IsBrepToolEditing), nameof(IsBrepInspectEdge), nameof(IsBrepInspectWall),
            nameof(IsBrepInspectStl), nameof(IsBrepInspectContinuity), nameof(IsBrepInspectSurface), nameof(ShowBrepEdgeFirst),
            nameof(ShowBrepEdgeSecond), nameof(ShowBrepEdgeAngle), nameof(ShowBrepShellThickness), nameof(ShowBrepMirror), nameof(BrepToolMeshHint),
            nameof(BrepToolApplyText), nameof(BrepToolEmptyHint), nameof(ShowBrepDatumEditor)
        })
        {
            this.OnPropertyChanged(name);
        }
        this.ApplyBrepToolCommand.NotifyCanExecuteChanged();
        this.NotifyBrepToolPreview();

        // Plain CLR property; the tree row's IsEditing must be refreshed explicitly,
        // otherwise row styling never notices the change and can lag by an interaction.
        RefreshBrepTreeEditing();
        SyncBrepFaceRows();
    }

    // エッジ選択は「選択した順」に並べ、番号付きリストとして表示する。
    public string BrepSelectionCountText => this.CadTexts.Format("Brep.Selection.Count", this.BrepSelectedEdgeRows.Count, this.BrepEdges.Count);
    public bool HasBrepSelectedEdges => this.BrepSelectedEdgeRows.Count > 0;
    public string BrepSelectionListHeader => this.CadTexts.Format("Brep.Selection.FromList", this.BrepEdges.Count);

    /// <summary>
    /// Marks the order in which edges were selected. Keys of deselected edges are removed and newly
    /// selected edges are appended. For example, if the order is [A, C] and A is then deselected
    /// while B is selected, the order becomes [C, B] and the rows are numbered 1 C and 2 B.
    /// </summary>
    private void SyncBrepEdgeSelectionOrder()
    {
        // _brepEdgeSelectionOrder のキー集合が選択エッジと常に一致するよう保つ。
        HashSet<string> selected = this.BrepEdges.Where(x => x.IsSelected).Select(x => x.Edge.Key)
            .ToHashSet(StringComparer.Ordinal);
        _brepEdgeSelectionOrder.RemoveAll(key => !selected.Contains(key));
        // Edges newly selected between two calls are appended in their BrepEdges order, because
        // their click order is not known here.
        foreach (BrepEdgeChoice edge in this.BrepEdges.Where(x => x.IsSelected && !_brepEdgeSelectionOrder.Contains(x.Edge.Key)))
        {
            _brepEdgeSelectionOrder.Add(edge.Edge.Key);
        }

        // Rows are rebuilt from the order list. A key with no matching edge is skipped and uses up
        // no number.
        this.BrepSelectedEdgeRows.Clear();
        int index = 1;
        foreach (string key in _brepEdgeSelectionOrder)
        {
            BrepEdgeChoice? matched = this.BrepEdges.FirstOrDefault(x => x.Edge.Key == key);
            if (matched is not null)
            {
                this.BrepSelectedEdgeRows.Add(new BrepSelectedEdgeRow(index++, matched));
            }
        }

        this.OnPropertyChanged(nameof(BrepSelectionCountText));
        this.OnPropertyChanged(nameof(HasBrepSelectedEdges));
        this.OnPropertyChanged(nameof(BrepSelectionListHeader));
        this.OnPropertyChanged(nameof(BrepEdgeVisuals));
        this.OnPropertyChanged(nameof(BrepPickHint));
        this.ClearBrepEdgeSelectionCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void RemoveBrepEdgeSelection(BrepSelectedEdgeRow? row)
    {
        // Clears only the edge's IsSelected flag and does not change the row list here.
        if (row is null || !this.CanEditBrepEdges) return;
        row.Edge.IsSelected = false;
    }

    [RelayCommand(CanExecute = nameof(HasBrepSelectedEdges))]
    private void ClearBrepEdgeSelection()
    {
        if (!this.CanEditBrepEdges) return;
        // Works on a snapshot, so the loop does not enumerate a collection that can be rebuilt
        // while it runs.
        foreach (BrepSelectedEdgeRow row in this.BrepSelectedEdgeRows.ToArray())
        {
            row.Edge.IsSelected = false;
        }
    }

    private double[] BrepVariableRadii => new[] { this.BrepVariableRadius0, this.BrepVariableRadius1, this.BrepVariableRadius2 };
    public bool ShowBrepVariableRadii => this.BrepToolTypeKey == "op:Variable";
    public bool ShowBrepFaceRoundRadius => this.BrepToolTypeKey == "op:FaceFillet";
    public bool ShowBrepCornerSetbackFields => this.BrepToolTypeKey == "op:CornerSetback";
    public bool ShowBrepSketchCornerFirst => this.BrepToolTypeKey is "op:SketchFillet" or "op:SketchChamfer";
    public bool ShowBrepSketchCornerSecond => this.BrepToolTypeKey == "op:SketchChamfer";
    public string BrepSketchCornerFirstLabel => this.CadTexts[this.BrepToolTypeKey == "op:SketchChamfer" ? "Brep.Tool.FirstDistance" : "Brep.Tool.Radius"];
    /// <summary>
    /// The radius order is checked first: every edge radius must be below the corner radius. Then
    /// every distance must be at least twice the corner radius. For example, with a corner radius
    /// of 5, edge radii 2, 3 and 5 fail the order check; with edge radii 2, 3 and 4 and distances
    /// 12, 10 and 9, the distance 9 is below 10 and fails the range check.
    /// </summary>
    public string BrepCornerSetbackProblem
    {
        get
        {
            if (!this.ShowBrepCornerSetbackFields) return "";
            if (this.CornerEdgeRadii.Any(radius => radius >= this.BrepCornerRadius))
            {
                return this.CadTexts["Brep.CornerSetback.RadiusOrder"];
            }

            return this.CornerDistances.Any(distance => distance < 2 * this.BrepCornerRadius)
                ? this.CadTexts["Brep.CornerSetback.DistanceRange"]
                : "";
        }
    }
    private double[] CornerEdgeRadii => new[] { this.BrepCornerEdgeRadius1, this.BrepCornerEdgeRadius2, this.BrepCornerEdgeRadius3 };
    private double[] CornerDistances => new[] { this.BrepCornerDistance1, this.BrepCornerDistance2, this.BrepCornerDistance3 };
    /// <summary>
    /// Refreshes the corner setback problem and its command along with the rest of the panel after
    /// a parameter changes.
    /// </summary>
    private void NotifyBrepToolParameters()
    {
        this.OnPropertyChanged(nameof(BrepCornerSetbackProblem));
        this.CreateBrepCornerSetbackCommand.NotifyCanExecuteChanged();
        this.NotifyBrepTool();
    }

    private IReadOnlyList<CadBrepTreeNode> BuildBrepTreeNodes(Guid objectId)
    {
        // SingleOrDefault throws if two sources share one object id.
        CadBrepObjectSource? source = this._session.Document.Brep?.Sources
            .SingleOrDefault(x => x.ObjectId == objectId);
        if (source is null)
        {
            // Drops the cache entries of an object whose source is gone, so stale rows are not
            // kept.
            this._brepTreeNodes.Remove(objectId);
            this._brepTreeNodeKeys.Remove(objectId);
            return [];
        }

        // キャッシュキーにはプログラム内容に加えてエラー状態と表示テキストを含める。
        string sourceKey = source.SourceFingerprint + "|" + source.Error?.Code + "|" + source.Error?.Node
            + "|" + RuntimeHelpers.GetHashCode(this.CadTexts);
        if (this._brepTreeNodeKeys.TryGetValue(objectId, out string? knownKey) && knownKey == sourceKey
            && this._brepTreeNodes.TryGetValue(objectId, out IReadOnlyList<CadBrepTreeNode>? cached))
        {
            // The editing state is not part of the cache key, so cached rows refresh it on every
            // call.
            foreach (CadBrepTreeNode child in cached)
            {
                child.SetEditing(this.IsEditingBrepTreeNode(child));
            }

            return cached;
        }

        var result = new List<CadBrepTreeNode>();
        try
        {
            // A missing field or a value of the wrong type throws during parsing, and the catch
            // below handles it.
            var root = JsonNode.Parse(source.SourceJson)!;
            foreach (JsonNode? node in root["nodes"]!.AsArray())
            {
                string id = node!["id"]!.GetValue<string>();
                string kind = node["kind"]!.GetValue<string>();
                // Only the node named in the source's error gets a problem text; every other row
                // gets null.
                string? problem = source.Error is { } error && error.Node == id
                    ? this.BrepFailureReason(error.Code)
                    : null;
                result.Add(new CadBrepTreeNode(
                    objectId,
                    id,
                    node["instance"]?.GetValue<string>() ?? id,
                    this.DescribeBrepNode(id, kind),
                    this.DescribeBrepNodeSummary(kind, node["parameters"]),
                    problem,
                    BrepProcessedKinds.Contains(kind)));
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException)
        {
            // A failed parse gives an empty tree, never a partial one. The empty list is still
            // cached under the key, so the same source is not parsed again.
            result.Clear();
        }

        this._brepTreeNodes[objectId] = result;
        this._brepTreeNodeKeys[objectId] = sourceKey;
        foreach (CadBrepTreeNode child in result)
        {
            child.SetEditing(this.IsEditingBrepTreeNode(child));
        }
        return result;
    }

    private bool HasBrepTreeWarning(Guid objectId)
    {
        CadBrepObjectSource? source = this._session.Document.Brep?.Sources
            .SingleOrDefault(x => x.ObjectId == objectId);
        // A source warns when it has an error or needs a rebuild; a missing source gives no
        // warning.
        return source is not null && (source.Error is not null || source.NeedsRebuild);
    }

    private string DescribeBrepNodeSummary(string kind, JsonNode? parameters)
    {
        // Count gives 0 when the named parameter is missing or is not an array.
        int Count(string name) => parameters?[name] is JsonArray values ? values.Count : 0;
        // A missing number reads as blank; a non-number throws and is caught below.
        string ocm(JsonNode? value) => value is null ? "" : FormatBrepNumber(value.GetValue<double>());
        try
        {
            // Each arm fires only when its main parameter is present, and any other kind gives an
            // empty text. For example, a box with size [10, 20, 5] formats all three numbers,
            // while a size array of any other length falls through to the empty text.
            return kind switch
            {
                "datumPlane" => parameters?["name"]?.GetValue<string>() ?? "",
                "box" when parameters?["size"] is JsonArray { Count: 3 } size => this.CadTexts.Format(
                    "Brep.Tree.Summary.Size", ocm(size[0]), ocm(size[1]), ocm(size[2])),
                "cylinder" when parameters?["radius"] is not null => this.CadTexts.Format(
                    "Brep.Tree.Summary.Cylinder", ocm(parameters["radius"]), ocm(parameters["height"])),
                "fillet" when parameters?["radius"] is not null => this.CadTexts.Format(
                    "Brep.Tree.Summary.Fillet", ocm(parameters["radius"]), Count("edges")),
                "controlledFillet" when parameters?["radius"] is not null => this.CadTexts.Format(
                    "Brep.Tree.Summary.Fillet", ocm(parameters["radius"]), Count("chainEdges")),
                "chamfer" when parameters?["first"] is not null => this.CadTexts.Format(
                    "Brep.Tree.Summary.Chamfer", ocm(parameters["first"]), Count("edges")),
                "shell" when parameters?["thickness"] is not null => this.CadTexts.Format(
                    "Brep.Tree.Summary.Shell", ocm(JsonValue.Create(Math.Abs(parameters["thickness"]!.GetValue<double>())))),
                "faceFillet" or "sketchFillet" when parameters?["radius"] is not null => this.CadTexts.Format(
                    "Brep.Tree.Summary.Radius", ocm(parameters["radius"])),
                "cornerSetback" when parameters?["cornerRadius"] is not null => this.CadTexts.Format(
                    "Brep.Tree.Summary.Radius", ocm(parameters["cornerRadius"])),
                _ => ""
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            // Wrong parameter types or a failed text format leave the summary blank instead of
            // breaking the tree.
            return "";
        }
    }

    /// <summary>
    /// A row counts as being edited only when the panel is open in "Edit" mode on that row's object
    /// with that row's node selected.
    /// </summary>
    private bool IsEditingBrepTreeNode(CadBrepTreeNode row)
        => this.IsBrepToolOpen && this._activeBrepTool == "Edit"
            && this._brepObjectId == row.ObjectId && this.SelectedBrepNode?.Value == row.NodeId;

    private void RefreshBrepTreeEditing()
    {
        // Walks the rows of every cached object, not only the object the panel is open on.
        foreach (CadBrepTreeNode row in this._brepTreeNodes.Values.SelectMany(x => x))
        {
            row.SetEditing(this.IsEditingBrepTreeNode(row));
        }
    }

    [RelayCommand]
    private void ToggleBrepTreeObject(Guid objectId)
    {
        // Objects with no cached rows are ignored. HashSet.Add returns false when the id is
        // already present, so the next line turns the collapse off again.
        if (!this._brepTreeNodes.ContainsKey(objectId)) return;
        if (!this._collapsedBrepObjects.Add(objectId))
        {
            this._collapsedBrepObjects.Remove(objectId);
        }

        this.RefreshObjectTree();
    }

    private bool CanOpenBrepTreeNode(CadBrepTreeNode? row)
        => row is not null && this.CanEditActiveDocument && !this.IsManualCommandActive
        && this._session.Document.Brep?.Sources.Any(x => x.ObjectId == row.ObjectId) == true;

    [RelayCommand]
    private async Task EditBrepTreeNodeAsync(CadBrepTreeNode? row)
    {
        if (!this.CanOpenBrepTreeNode(row)) return;
        // If the panel is already editing this object, only the selected node changes, and nothing
        // is reloaded.
        if (this.IsBrepToolOpen && this._brepObjectId == row!.ObjectId
            && this._activeBrepTool == "Edit")
        {
            // If the node is not found, the current selection is kept.
            this.SelectedBrepNode = this.BrepNodes.FirstOrDefault(x => x.Value == row.NodeId)
                ?? this.SelectedBrepNode;
            this.NotifyBrepTool();
            return;
        }

        // Selects the object only when the selection is not already exactly this object, which
        // avoids a needless selection change.
        if (!this._session.Document.SelectedObjectIds.SetEquals([row!.ObjectId]))
        {
            this._session.Select(row.ObjectId);
        }

        // The tool opens only on an exact selection, so the method stops when selecting the object
        // did not give one.
        if (!this.IsExactSelection)
        {
            return;
        }

        // The preferred node is kept in a field while the tool opens, and finally clears it so it
        // cannot affect a later open.
        this._brepPreferredNode = row.NodeId;
        try
        {
            await this.OpenBrepToolAsync("Edit");
            // Opening can fail or be refused, and then no node is selected.
            if (!this.IsBrepToolOpen)
            {
                return;
            }
            this.SelectedBrepNode = this.BrepNodes.FirstOrDefault(x => x.Value == row.NodeId)
                ?? this.SelectedBrepNode;
        }
        finally
        {
            this._brepPreferredNode = null;
        }
        this.NotifyBrepTool();
    }

    [RelayCommand]
    private async Task RebindBrepTreeNodeAsync(CadBrepTreeNode? row)
    {
        // Opens the node for editing first, then starts rebinding only when editing mode is
        // active, this same node is selected and the rebinding command can run.
        if (row is null || !row.CanRebind) return;
        await this.EditBrepTreeNodeAsync(row);
        if (!this.IsBrepToolEditing
            || this.SelectedBrepNode?.Value != row.NodeId
            || !this.StartBrepRebindingCommand.CanExecute(null)) return;
        await this.StartBrepRebindingCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Searches the draft input for a variableFillet node whose id equals the selected node.
    /// SingleOrDefault throws when more than one node matches.
    /// </summary>
    private JsonObject? SelectedVariableFillet =>
        this._brepInput?["nodes"]?.AsArray().OfType<JsonObject>().SingleOrDefault(n =>
            n["id"]?.GetValue<string>() == this.SelectedBrepNode?.Value &&
            n["kind"]?.GetValue<string>() == "variableFillet");
    public bool HasBrepVariableFillet => this.SelectedVariableFillet is not null;
    public string BrepVariableStartSummary
    {
        get
        {
            JsonObject? node = this.SelectedVariableFillet;
            if (node is null) return "";
            // The start face and its instance and role fields are read without checks, so the node
            // must carry them.
            JsonNode startFace = node["parameters"]!["startFace"]!;
            string instance = startFace["instance"]!.GetValue<string>();
            // Resolves the start face instance to the id of the node that declares it, falling
            // back to the missing-source text. An example result is the Start text followed by ":
            // box-1 / top".
            string source = this._brepInput!["nodes"]!.AsArray()
                .FirstOrDefault(x => x?["instance"]?.GetValue<string>() == instance)?["id"]?.GetValue<string>()
                ?? this.CadTexts["Brep.Rebind.MissingSource"];
            return this.CadTexts["Brep.Variable.Start"] + ": " + source + " / " + startFace["role"]!.GetValue<string>();
        }
    }
    /// <summary>
    /// Editing the start needs edges and no draft text typed by hand. It also needs either an edge
    /// query or a rebinding scope that is current.
    /// </summary>
    public bool CanEditBrepVariableStart => !this.BrepBusy && this.HasCurrentBrepEdges &&
        !this._brepHasDraftText && (this.CanQueryBrepEdges || this.RebindingScopeCurrent);
    public bool CanEditBrepVariableStations => this.CanApplyBrep && this.HasBrepVariableFillet;
    private bool CanCreateBrepVariableFillet
    {
        get
        {
            if (!this.CanApplyBrep || !this.CanQueryBrepEdges || !this.HasCurrentBrepEdges) return false;
            // Exactly one edge must be selected, and the chosen start must be one of the starts
            // offered.
            if (this.BrepEdges.Count(x => x.IsSelected) != 1 || this.SelectedBrepVariableStart is null
                || !this.BrepVariableStarts.Contains(this.SelectedBrepVariableStart)) return false;
            Cad.DesktopCadBrepFilletChain? chain = this._brepSelection?.FindFilletChain(this.BrepEdges.Single(x => x.IsSelected).Edge.Key);
            // The chain of the selected edge must be complete, must not be closed and must contain
            // exactly one key.
            if (chain is null || !chain.Complete || chain.Closed || chain.Keys?.Count != 1) return false;
            var sessionDocument = this.CurrentBrepSource!.ReadProgram();
            // The program read from the current source must have fewer than 256 logical bodies.
            return sessionDocument.CountLogicalBodies() < 256;
        }
    }
}
