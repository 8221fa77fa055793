namespace Brinelor.Desktop.Cad;

/// <summary>
/// What a B-rep tool workspace may create: new geometry for one project and item, either a single
/// construction or a set of independent new items anchored on that item.
/// </summary>
public sealed record DesktopCadBrepCreationAuthority(Guid Project, Guid Item, bool IndependentItems);
