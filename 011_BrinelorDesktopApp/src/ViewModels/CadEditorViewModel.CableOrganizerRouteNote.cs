namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Note after a route action of the routes block (CadEditorViewModel.BookmarkSvgAdopt.cs StepCableOrganizerRoutesAsync): op is add, copy, delete,
    /// up or down, id the route it concerns; keys follow the block's "CableOrganizer.Route.&lt;Name&gt;" pattern.
    /// </summary>
    private string CableOrganizerRouteNote(string op, string id) =>
        CadTexts.Format("CableOrganizer.Route.Note." + op, id);
}
