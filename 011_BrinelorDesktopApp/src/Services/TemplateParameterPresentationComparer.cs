/*
 * Decides whether two parameter descriptors accept the same input, ignoring presentation-only
 * differences. LabelKey, HelpKey and DefaultValue are excluded from the comparison entirely.
 * AllowedValues, ValidationRuleIds and SelectionGroups are left out of the record comparison and
 * instead compared by content.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

public static class TemplateParameterPresentationComparer
{
    public static bool IsSameInputContract(
        TemplateParameterDescriptor current,
        TemplateParameterDescriptor next)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(next);
        // Copies next's six fields into a copy of current, so that == compares only the remaining
        // members.
        var core = current with
        {
            LabelKey = next.LabelKey,
            HelpKey = next.HelpKey,
            DefaultValue = next.DefaultValue,
            AllowedValues = next.AllowedValues,
            ValidationRuleIds = next.ValidationRuleIds,
            SelectionGroups = next.SelectionGroups
        };
        // Example: descriptors that differ only in LabelKey give true. AllowedValues ["a","b"]
        // against ["b","a"] gives false, because order matters.
        return core == next
            && SameSequence(current.AllowedValues, next.AllowedValues)
            && SameSequence(current.ValidationRuleIds, next.ValidationRuleIds)
            && SameGroups(current.SelectionGroups, next.SelectionGroups);
    }

    private static bool SameSequence(
        IReadOnlyList<string>? left,
        IReadOnlyList<string>? right)
    {
        // Null matches only null, so an empty list and a null list count as different.
        if (left is null)
        {
            return right is null;
        }
        return right is not null && left.SequenceEqual(right, StringComparer.Ordinal);
    }

    private static bool SameGroups(
        IReadOnlyDictionary<string, IReadOnlyList<string>>? left,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? right)
    {
        if (left is null)
        {
            return right is null;
        }
        // Equal counts plus every left key being found in right means both maps have the same key
        // set. Each group's values are then compared in order.
        return right is not null
            && left.Count == right.Count
            && left.All(entry =>
                right.TryGetValue(entry.Key, out var values)
                && SameSequence(entry.Value, values));
    }
}
