/*
 * Animation base for light targets: it takes the animation's scene from the first Light target
 * that already belongs to a scene, and rejects Light targets that come from a different scene.
 */
using System;

using Telrabex.SharpEngine.Lights;

namespace Telrabex.SharpEngine.Animation
{
    public abstract class LightTargetsAnimation : TargetsAnimation<ILight>
    {
        internal LightTargetsAnimation(Scene scene, string name)
            : base(scene, name)
        {

        }

        protected override Scene? GetSceneFromTargets()
        {
            foreach (var target in Targets)
            {
                if (target is Light { Scene: not null } target2)
                    return target2.Scene;
            }

            return null;
        }

        protected override void CheckTargetScene(object target)
        {
            // With no scene yet, any target is accepted; targets that are not Light instances are
            // never checked.
            if (scene == null)
                return;

            if (target is Light target2 && target2.Scene != scene)
                throw new InvalidOperationException($"Animation target {target} is not from the same scene where added to the animation");
        }
    }
}
