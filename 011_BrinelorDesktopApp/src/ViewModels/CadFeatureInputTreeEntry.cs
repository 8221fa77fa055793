/*
 * Describes one input of a CAD feature as a tree entry, deriving its tone, automation ids and
 * whether it can be removed from a group.
 */
using Brinelor.Desktop.App.Controls;
namespace Brinelor.Desktop.App.ViewModels;

public sealed record CadFeatureInputTreeEntry(
    string NodeId,
    Guid ObjectId,
    string Name,
    bool IsCutter,
    bool IsHidden,
    bool IsSelectable)
{
    public Guid? OwnerObjectId { get; init; }
    public string RoleText { get; init; } = string.Empty;
    public PpSemanticTone Tone => IsCutter
        ? PpSemanticTone.Warning
        : PpSemanticTone.Brand;
    /// <summary>
    /// With a null OwnerObjectId the owner segment formats as empty, giving two dots in a row; the
    /// N format writes each Guid without hyphens.
    /// </summary>
    public string AutomationId =>
        $"Design.FeatureTree.Input." +
        $"{OwnerObjectId:N}.{NodeId}.{ObjectId:N}." +
        $"{(IsCutter ? "B" : "A")}";
    /// <summary>
    /// True only for a selectable cutter whose NodeId yields a group id.
    /// </summary>
    public bool CanRemoveGroupInput =>
        IsCutter &&
        IsSelectable &&
        CadGroupedBooleanProjection.TryGetGroupId(
            NodeId,
            out _);
    public string RemoveAutomationId =>
        AutomationId + ".Remove";
}
