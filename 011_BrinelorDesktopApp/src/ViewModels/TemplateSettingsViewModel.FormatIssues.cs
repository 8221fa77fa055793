using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class TemplateSettingsViewModel
{
    /// <summary>Validation issues in the current language (each through LocalizeIssue), joined by the
    /// list separator.</summary>
    public string FormatIssues(IEnumerable<TemplateValidationIssue> issues)
        => string.Join(ControlLanguageSubscription.ResolveTexts()["Template.Host.ListSeparator"],
            issues.Select(issue => LocalizeIssue(issue.Code, issue.Message)));
}
