using System.Collections.Generic;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>What the nameplate dimension helpers (Base, Hole, Content) share: the parameter values,
/// the viewport mapping, the list they add to, the layout, its main outline bounds, the base
/// thickness t, the dimension gap and the template instance.</summary>
internal struct NameplateDimensionArgs
{
    public IReadOnlyDictionary<string, TemplateParameterValue> v;
    public ViewportWorldMapping map;
    public List<ViewportDimension> items;
    public NameplateLayout layout;
    public NameplateRectangle main;
    public double t;
    public double gap;
    public CadTemplateInstance instance;
}
