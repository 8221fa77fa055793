using System.Numerics;
using Avalonia.Media;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The layout choices the current shape allows (019 DeskTrayTemplateDefinition.LayoutsFor), in the
    /// FillDeskTrayChoices option form.
    /// </summary>
    private IReadOnlyList<TemplateSettingsGraphicOption> TrayChoiceOptions(TemplateSettingsViewModel vm, TemplateSettingsFieldViewModel field)
    {
        var values = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
        return DeskTrayTemplateDefinition.LayoutsFor(DeskTrayParameterResolver.E(values, "shape"))
            .Select(x => new TemplateSettingsGraphicOption(x, CadTexts["Template.Choice." + x], null,
                "Design.DeskTray." + field.Parameter.Id + "." + x))
            .ToArray();
    }

    private static Vector2[] TrayV(IEnumerable<CadVector2> ring) =>
        ring.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();

    /// <summary>
    /// Plan measure figure (mm, PenMeasureFigure form): the outline ring minus the floor ring, so
    /// their difference is the wall; accent = the opening box.
    /// </summary>
    private static Geometry MeasureFigure(DeskTrayModel model, out Geometry? accent)
    {
        Vector2[] outer = TrayV(model.Outline!.Ring(0));
        Vector2[][] wall = model.FloorRing.Length >= 3
            ? NameplatePlanarGeometry.Difference(new[] { outer }, new[] { TrayV(model.FloorRing) })
            : new[] { outer };
        double seam = Math.Max(0.4, Math.Max(model.Outer.Width, model.Outer.Depth) / 140);
        var opening = model.Opening;
        double left = model.Outer.X0 - 1, below = model.Outer.Y1 + 1;
        accent = FigureGeometry(Outline(new[] { BoxRect(opening.X0, opening.Y0, opening.X1, opening.Y1) }, seam), left, below);
        return FigureGeometry(wall, left, below);
    }

    /// <summary>
    /// Rim section figure (mm): the 019 wall profile (n outward, z up), closed over a floor stub down
    /// to z = 0; accent = the opening width at the top and the floor start.
    /// </summary>
    private static Geometry SectionFigure(DeskTraySection section, out Geometry? accent)
    {
        double stub = Math.Max(4, section.NFloor);
        var profile = TrayV(section.Profile).ToList();
        profile.Add(new Vector2((float)(section.NFloor + stub), (float)section.T));
        profile.Add(new Vector2((float)(section.NFloor + stub), 0));
        if (profile[0].Y != 0)
            profile.Add(new Vector2(profile[0].X, 0));
        double seam = Math.Max(0.2, section.H / 80);
        accent = FigureGeometry(
            [BoxRect(0, section.H, section.NOpen, section.H + seam), BoxRect(section.NFloor - seam / 2, section.T, section.NFloor + seam / 2, section.T + section.H / 6)],
            -1, section.H + 1);
        return FigureGeometry([profile.ToArray()], -1, section.H + 1);
    }

    /// <summary>
    /// Front elevation figure (mm, along the face): the front face over its full width and slant
    /// height; accent = the label area U0..U1 × S0..S1 of 019 DeskTrayFrontArea.
    /// </summary>
    private static Geometry FrontElevationFigure(DeskTrayModel model, DeskTrayFrontArea elevation,
        CadPartSetTemplateInstance? shown, out Geometry? accent)
    {
        double slant = elevation.H / Math.Max(Math.Cos(elevation.Alpha), 1e-6);
        double seam = Math.Max(0.3, elevation.Half / 60);
        double left = -elevation.Half - 1, top = slant + 1;
        accent = FigureGeometry(Outline(new[] { BoxRect(elevation.U0, elevation.S0, elevation.U1, elevation.S1) }, seam), left, top);
        return FigureGeometry([BoxRect(-elevation.Half, 0, elevation.Half, slant)], left, top);
    }
}
