using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Which template keys the open bookmark panel holds as fields. A switch plan's draft carries
    /// every key; only the occupied ones are written back into the panel.
    /// </summary>
    private BookmarkPanelOccupancy Occupancy => new(_bmkPanel);

    private readonly record struct BookmarkPanelOccupancy(TemplateSettingsViewModel? Panel)
    {
        public bool this[string key] => Panel?.Fields.ContainsKey(key) == true;
    }
}
