/*
 * Converts a chat message's bool flag into horizontal alignment: true aligns its bubble right,
 * false left.
 */
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace Brinelor.Desktop.App.ViewModels;

public static class AiCadAlignment
{
    public static readonly IValueConverter ChatBubble = new FuncValueConverter<bool, HorizontalAlignment>(
        isUser => isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left);
}
