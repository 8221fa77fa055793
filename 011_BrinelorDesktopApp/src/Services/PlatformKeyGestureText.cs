/*
 * Formats keyboard gestures as display text, with a XAML converter that uses macOS glyph notation
 * when the app runs on macOS.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Input;

namespace Brinelor.Desktop.App.Services;

/// <summary>按当前平台的修饰键记法显示统一字母快捷键。</summary>
public sealed class PlatformKeyGestureText : IValueConverter
{
    public static PlatformKeyGestureText Instance { get; } = new();

    /// <summary>平台修饰键顺序与符号均由系统绘图键盘约定定义。</summary>
    public static string Format(KeyGesture gesture, bool isMac)
    {
        ArgumentNullException.ThrowIfNull(gesture);
        if (!isMac) return gesture.ToString();

        // Modifier glyphs are written in a fixed order (Control, Alt, Shift, Meta), whatever order
        // the gesture has, so Control+Shift+S becomes ⌃⇧S.
        var modifiers = gesture.KeyModifiers;
        var symbols = (modifiers.HasFlag(KeyModifiers.Control) ? "⌃" : string.Empty) +
                      (modifiers.HasFlag(KeyModifiers.Alt) ? "⌥" : string.Empty) +
                      (modifiers.HasFlag(KeyModifiers.Shift) ? "⇧" : string.Empty) +
                      (modifiers.HasFlag(KeyModifiers.Meta) ? "⌘" : string.Empty);
        // Digit keys become bare digits (Key.D5 gives 5), a few editing keys become glyphs, and
        // any other key uses its enum name.
        var key = gesture.Key switch
        {
            >= Key.D0 and <= Key.D9 => ((int)gesture.Key - (int)Key.D0).ToString(CultureInfo.InvariantCulture),
            Key.Back => "⌫",
            Key.Delete => "⌦",
            Key.Enter => "↩",
            Key.Escape => "⎋",
            Key.Tab => "⇥",
            _ => gesture.Key.ToString(),
        };
        return symbols + key;
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is KeyGesture gesture ? Format(gesture, OperatingSystem.IsMacOS()) : null;
    /// <summary>
    /// The converter is one-way; converting back always throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
