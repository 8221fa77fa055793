namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class TemplateSettingsViewModel
{
    /// <summary>How long a template field change waits before it is acted on: the 400 ms every
    /// template's Schedule*Build waits after a change.</summary>
    public static readonly TimeSpan DefaultChangeDelay = TimeSpan.FromMilliseconds(400);
}
