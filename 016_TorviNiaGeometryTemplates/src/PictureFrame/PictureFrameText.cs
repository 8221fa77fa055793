using System;
using System.Text;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// Коды сообщений аналитики: для ошибок префикс C-PFR-, для остальных N-PFR-;
/// перед заглавной буквой, идущей после строчной или цифры, ставится «-»,
/// весь код переводится в верхний регистр.
/// </summary>
public static class PictureFrameText
{
    public static string Code(string level, string proto)
    {
        var sb = new StringBuilder(level == "error" ? "C-PFR-" : "N-PFR-");
        // An empty proto yields just the prefix; a null proto throws on Length.
        for (int i = 0; i < proto.Length; i++)
        {
            char c = proto[i];
            // Only a lower-to-upper or digit-to-upper step inserts a dash, so "ab2Cd" becomes
            // "AB2-CD" and runs of capitals stay joined.
            if (char.IsUpper(c) && i > 0 && (char.IsLower(proto[i - 1]) || char.IsDigit(proto[i - 1])))
                sb.Append('-');
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }
}
