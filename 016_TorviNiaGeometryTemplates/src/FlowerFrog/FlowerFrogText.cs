/*
 * Builds an uppercase code from a level and a name, hyphenating before each inner capital letter.
 */
using System.Text;

namespace TorviNia.Geometry.Templates.FlowerFrog;

public static class FlowerFrogText
{
    public static string Code(string level, string proto)
    {
        // Any level other than exactly "error", including a differently cased one, gets the N
        // prefix.
        var builder = new StringBuilder(level == "error" ? "C-FFG-" : "N-FFG-");
        for (var i = 0; i < proto.Length; i++)
        {
            var c = proto[i];
            // For example, "MaxDepth" with level "error" becomes "C-FFG-MAX-DEPTH", and a leading
            // capital gets no hyphen.
            if (char.IsUpper(c) && i > 0) builder.Append('-');
            builder.Append(char.ToUpperInvariant(c));
        }

        return builder.ToString();
    }
}
