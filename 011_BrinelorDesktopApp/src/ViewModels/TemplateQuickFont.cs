/*
 * Holds one font face with its label, selected flag, automation id and command.
 */
using System.Windows.Input;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record TemplateQuickFont(
    DesktopTemplateFontFace Face,
    string Label,
    bool IsSelected,
    string AutomationId,
    ICommand Command);
