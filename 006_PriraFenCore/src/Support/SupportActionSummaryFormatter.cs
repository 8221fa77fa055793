/*
 * Builds a plain-text summary of two headed groups, tried actions first and recommended actions
 * second. Under each fixed heading comes one dash-prefixed, trimmed line per action, and every
 * line ends in '\n'.
 */
using System.Text;

namespace PriraFen.Core.Support;

public static class SupportActionSummaryFormatter
{
    public static string Format(
        IEnumerable<string> triedActions,
        IEnumerable<string> recommendedActions)
    {
        var builder = new StringBuilder();
        AppendGroup(builder, "用户已尝试", triedActions);
        AppendGroup(builder, "系统建议步骤", recommendedActions);
        return builder.ToString();
    }

    private static void AppendGroup(
        StringBuilder builder,
        string title,
        IEnumerable<string> actions)
    {
        builder.Append(title).Append(':').Append('\n');
        // Null-free but blank or whitespace-only entries are skipped, so an empty or all-blank
        // group still prints its heading with no items.
        foreach (var action in actions.Where(action => !string.IsNullOrWhiteSpace(action)))
        {
            builder.Append("- ").Append(action.Trim()).Append('\n');
        }
    }
}
