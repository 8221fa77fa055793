namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Coverage glyphs appended to a box, lidded-box, pen-holder or tray text when its default label
    // face is chosen: the same label-side set the storage label uses with PreferredLabelFamilies.
    private const string DefaultBoxGlyphs = DefaultLabelGlyphs;
    private const string DefaultLiddedGlyphs = DefaultLabelGlyphs;
    private const string DefaultPenGlyphs = DefaultLabelGlyphs;
    private const string DefaultTrayGlyphs = DefaultLabelGlyphs;
}
