
/*
 * Implements IViewportDimensionProvider purely by forwarding each member to a delegate passed to
 * the constructor. It holds no values of its own, so every call reads whatever the host's
 * delegates return at that moment.
 */
namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Host-backed <see cref="IViewportDimensionProvider"/>: composes group discovery and
/// dimension derivation over delegates supplied by the settings control. The delegates are plain
/// getters, invoked fresh on every call.</summary>
internal sealed class ViewportDimensionProvider : IViewportDimensionProvider
{
    private readonly Func<IReadOnlyList<ViewportDimensionGroupOption>> _groups;
    private readonly Func<Guid?> _target;
    private readonly Func<string> _autoGroup;
    private readonly Func<string> _banner;
    private readonly Func<TorviNia.Core.Models.CadDocument, Guid, string, bool, ViewportDimensionSet> _build;
    /// <summary>
    /// Optional; it is the only delegate that may be absent.
    /// </summary>
    private readonly Func<TorviNia.Core.Models.CadDocument, Guid, bool, ViewportDimensionSet>? _references;

    public ViewportDimensionProvider(
        Func<IReadOnlyList<ViewportDimensionGroupOption>> groups,
        Func<Guid?> target,
        Func<string> autoGroup,
        Func<string> banner,
        Func<TorviNia.Core.Models.CadDocument, Guid, string, bool, ViewportDimensionSet> build,
        Func<TorviNia.Core.Models.CadDocument, Guid, bool, ViewportDimensionSet>? references = null)
    {
        _groups = groups;
        _target = target;
        _autoGroup = autoGroup;
        _banner = banner;
        _build = build;
        _references = references;
    }

    /// <summary>
    /// The delegate runs on every read of the property, so repeated reads can return different
    /// lists.
    /// </summary>
    public IReadOnlyList<ViewportDimensionGroupOption> Groups => _groups();

    public Guid? Target() => _target();

    public string AutoGroup() => _autoGroup();

    public string Banner() => _banner();

    public ViewportDimensionSet Build(
        TorviNia.Core.Models.CadDocument document,
        Guid targetItem,
        string group,
        bool assemblyView)
        => _build(document, targetItem, group, assemblyView);

    /// <summary>
    /// When no references delegate was supplied, this returns null; the trailing ! only suppresses
    /// the nullable warning.
    /// </summary>
    public ViewportDimensionSet References(
        TorviNia.Core.Models.CadDocument document,
        Guid targetItem,
        bool assemblyView)
        => _references?.Invoke(document, targetItem, assemblyView)!;
}
