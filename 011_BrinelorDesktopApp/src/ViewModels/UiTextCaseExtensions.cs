using System.Globalization;

namespace Brinelor.Desktop.App.ViewModels;

internal static class UiTextCaseExtensions
{
    // A text fragment placed at the start of a line gets its first letter in upper case.
    public static string AsFirstUpper(this string text)
        => text.Length == 0 ? text : char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];
}
