/*
 * Picks the question text for support: a non-blank recent error wins and is trimmed, then a
 * trimmed order question, else an empty string.
 */
namespace PriraFen.Core.Support;

public static class SupportContextPolicy
{
    public static string ResolveUserQuestion(string? recentError, string? orderQuestion)
    {
        if (!string.IsNullOrWhiteSpace(recentError))
        {
            return recentError.Trim();
        }

        return string.IsNullOrWhiteSpace(orderQuestion) ? string.Empty : orderQuestion.Trim();
    }
}
