/*
 * Base for animations over diffuse materials that supplies the target summary text and display
 * names. The summary gives the material count and a blank line. It then writes one line per
 * material with its type name, an optional quoted name, and its color description and opacity in
 * brackets.
 */
using System.Text;

using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;

namespace Telrabex.SharpEngine.Animation;

public abstract class MaterialTargetsAnimation : TargetsAnimation<IDiffuseMaterial>
{
    internal MaterialTargetsAnimation(Scene scene, string name) : base(scene, name)
    {
    }

    protected override void AddTargetsInfoText(StringBuilder sb)
    {
        sb.AppendLine($"Materials count: {targets.Count}");
        sb.AppendLine();

        foreach (var target in targets)
        {
            sb.Append(target.GetType().Name);

            if (target is IComponentBase { Name.Length: > 0 } target3d)
                sb.Append($" '{target3d.Name}'");

            var diffuseColorString = ColorKeyframesTrack.DescribeColor(target.DiffuseColor);

            sb.Append($" [{diffuseColorString} {target.Opacity}]");
            sb.AppendLine();
        }
    }

    protected override string? GetTargetName(object target)
    {
        // The property pattern fails for a null or empty Name, so unnamed materials return null.
        if (target is IComponentBase { Name.Length: > 0 } targetWithName)
            return targetWithName.Name;

        return null;
    }
}
