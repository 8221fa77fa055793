/*
 * Describes one immutable row of the CAD object tree. Objects, groups and items share this shape,
 * and which ids are set decides the row's kind. Init-only flags and texts feed computed properties
 * that pick the row's notes, badge, indentation and expandable feature or B-rep sublists.
 */
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record CadObjectTreeItem(
    Guid? ObjectId,
    Guid? GroupId,
    string Title,
    string Subtitle,
    string Role,
    bool IsLocked,
    bool IsHidden,
    string AutomationId,
    bool IsExpanded = true,
    string ExpandActionText = "",
    string ToggleAutomationId = "",
    bool IsReferenceObject = false)
{
    public Guid? ItemId { get; init; }
    /// <summary>
    /// Needs ItemId set, with ObjectId and GroupId both null.
    /// </summary>
    public bool IsItem => ItemId is not null && ObjectId is null && GroupId is null;
    public bool IsEditingItem { get; init; }
    public bool IsEmptyItem { get; init; }
    /// <summary>
    /// A null ItemPurpose is not equal to Reference, so an item with no purpose also gets the note.
    /// </summary>
    public bool HasItemTreeNote => IsItem && (IsEmptyItem || ItemPurpose != CadPartPurpose.Reference);
    public CadPartPurpose? ItemPurpose { get; init; }
    public bool IsTemplateItem { get; init; }
    public string SuiteHeader { get; init; } = string.Empty;
    public bool HasSuiteHeader => !string.IsNullOrEmpty(SuiteHeader);
    public bool TitleNamesTemplate { get; init; }
    public bool ShowTemplateBadge => IsTemplateItem && !HasSuiteHeader && !TitleNamesTemplate;
    public string SuiteCandidateNote { get; init; } = string.Empty;
    public bool HasSuiteCandidateNote => !string.IsNullOrEmpty(SuiteCandidateNote);
    public string ItemTag { get; init; } = string.Empty;
    public string ItemTagResourceKey { get; init; } = string.Empty;
    public bool HasItemTag => !string.IsNullOrEmpty(ItemTag);
    public bool IsGroup => GroupId is not null && ObjectId is null;
    public int Depth { get; init; }
    /// <summary>
    /// Yields one element per indent level: Depth 2 gives 0 and 1, and Depth 0 gives none. A
    /// negative Depth makes Enumerable.Range throw.
    /// </summary>
    public IEnumerable<int> IndentSteps => Enumerable.Range(0, Depth);
    public int? GroupMemberCount { get; init; }
    public IReadOnlyList<CadFeatureTreeEntry> Features { get; init; } = [];
    public bool HasFeatures => Features.Count > 0;
    public bool AreFeaturesExpanded { get; init; } = true;
    /// <summary>
    /// Format N writes the Guid as 32 hex digits without hyphens, and a null ObjectId leaves the
    /// suffix empty.
    /// </summary>
    public string FeatureExpandAutomationId => $"Design.FeatureTree.Expand.{ObjectId:N}";
    public IReadOnlyList<CadBrepTreeNode> BrepNodes { get; init; } = [];
    public bool IsExactObject => BrepNodes.Count > 0;
    public bool AreBrepNodesExpanded { get; init; } = true;
    public bool HasBrepWarning { get; init; }
    public string BrepExpandAutomationId => $"Design.BrepTree.Expand.{ObjectId:N}";
}
