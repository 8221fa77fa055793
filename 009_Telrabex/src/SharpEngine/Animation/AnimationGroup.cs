/*
 * Holds a named set of animations and reports the longest member duration, both plain and total.
 */
using System.Linq;

namespace Telrabex.SharpEngine.Animation;

public class AnimationGroup
{
    public string          Name       { get; }
    public IAnimation[]    Animations { get; }

    /// <summary>
    /// Max throws InvalidOperationException when Animations is empty.
    /// </summary>
    public float Duration      => Animations.Max(a => a.Duration);
    public float TotalDuration => Animations.Max(a => a.TotalDuration);

    public AnimationGroup(string name, IAnimation[] animations)
        => (Name, Animations) = (name, animations);
}
