/*
 * Holds a message that is rendered later against a localization service. The message is a raw
 * text, a resource key with arguments, or a list of child messages joined by a newline or by a
 * localized separator. Format walks this tree recursively, so nested messages are localized with
 * the same service.
 */
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

internal sealed class DesktopDisplayMessage
{
    private readonly string _rawText;
    private readonly object[] _arguments;
    private IReadOnlyList<DesktopDisplayMessage>? _lines;
    private string? _separatorKey;

    /// <summary>
    /// Lines and Join copy the sequence when they are called. Lines joins with a newline, while
    /// Join looks up separatorKey as a text key at format time.
    /// </summary>
    internal static DesktopDisplayMessage Lines(IEnumerable<DesktopDisplayMessage> lines) =>
        new(null, string.Empty, [])
        {
            _lines = lines.ToArray()
        };

    internal static DesktopDisplayMessage Join(string separatorKey, IEnumerable<DesktopDisplayMessage> parts) =>
        new(null, string.Empty, [])
        {
            _lines = parts.ToArray(),
            _separatorKey = separatorKey
        };

    private DesktopDisplayMessage(string? key, string rawText, object[] arguments)
    {
        Key = key;
        _rawText = rawText;
        // Copies the arguments so later changes to the caller's params array do not alter this
        // message.
        _arguments = arguments.ToArray();
    }

    internal string? Key { get; }

    internal static DesktopDisplayMessage Empty { get; } = Raw(string.Empty);

    internal static DesktopDisplayMessage Raw(string text)
    {
        return new DesktopDisplayMessage(null, text, []);
    }

    internal static DesktopDisplayMessage Resource(string key, params object[] arguments)
    {
        return new DesktopDisplayMessage(key, string.Empty, arguments);
    }

    internal string Format(IDesktopLocalizationService texts)
    {
        if (_lines is null)
        {
            if (Key is not null)
                return texts.Format(
                    Key,
                    _arguments.Select(argument => argument is DesktopDisplayMessage message
                        ? message.Format(texts)
                        : argument).ToArray());
            return _rawText;
        }

        var separator = _separatorKey is null ? "\n" : texts[_separatorKey];
        return string.Join(separator, _lines.Select(line => line.Format(texts)));
    }
}
