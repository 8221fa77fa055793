/*
 * Reports a template host failure together with the field it concerns and a display message that
 * can be rendered again in another language. One constructor builds from a resource key and
 * formats the exception text in the current language. The other wraps a TemplateFontException,
 * reusing its message and presentation and adding an optional correction.
 */
namespace Brinelor.Desktop.App.Services;

internal sealed class TemplateHostFailureException : InvalidOperationException
{
    internal TemplateHostFailureException(string field, string resourceKey, params object?[] arguments)
        : base(DesktopDisplayMessage.Resource(resourceKey, arguments)
            .Format(ControlLanguageSubscription.ResolveTexts()))
    {
        Field = field;
        // The unformatted resource message is kept so the UI can format it again after a language
        // change, unlike the base Message, which is fixed at construction.
        Presentation = DesktopDisplayMessage.Resource(resourceKey, arguments);
    }

    internal TemplateHostFailureException(string field, TemplateFontException error, string? correction = null)
        : base(error.Message, error)
    {
        Field = field;
        Presentation = error.Presentation;
        Correction = correction;
    }

    internal string Field { get; }
    internal DesktopDisplayMessage Presentation { get; }
    internal string? Correction { get; }
}
