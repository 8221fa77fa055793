using System.Diagnostics.CodeAnalysis;

namespace Telrabex.SharpEngine.Animation
{
    /// <summary>
    /// Provides methods to create different animation classes with a syntax similar (or analogous) to WPF's animations
    /// </summary>
    public static class AnimationBuilder
    {
        /// <summary>
        /// Creates an animation that will animate values that are defined by provided key frames for an object that has a TransformationBase property (like SceneNode has).
        /// </summary>
        /// <param name="name">Name of the animation</param>
        /// <returns>TransformationAnimation</returns>
        public static TransformationAnimation CreateTransformationAnimation(string? name = null)
        {
            return new TransformationAnimation(null, name);
        }

        /// <summary>
        /// Creates an animation that will animate values that are defined by provided key frames for an object that has a TransformationBase property (like SceneNode has).
        /// </summary>
        /// <param name="scene">Scene</param>
        /// <param name="name">Name of the animation</param>
        /// <returns>TransformationAnimation</returns>
        public static TransformationAnimation CreateTransformationAnimation(Scene? scene, string? name = null)
        {
            return new TransformationAnimation(scene, name);
        }

        /// <summary>
        /// Creates an animation that can animate a camera.
        /// </summary>
        /// <param name="targetCamera">ICamera</param>
        /// <param name="name">Name of the animation</param>
        /// <returns>CameraAnimation</returns>
        public static CameraAnimation CreateCameraAnimation(Telrabex.SharpEngine.Cameras.ICamera targetCamera, string? name = null)
        {
            return new CameraAnimation(targetCamera, name);
        }

        /// <summary>
        /// Creates an animation that can animate the FrontMaterial, BackMaterial or MaterialsGroup of a SceneNode or a StandardMaterial.
        /// </summary>
        /// <param name="name">Name of the animation</param>
        /// <returns>MaterialAnimation</returns>
        public static MaterialAnimation CreateMaterialsAnimation(string? name = null)
        {
            return new MaterialAnimation(null, name);
        }

        /// <summary>
        /// Creates an animation that can animate the FrontMaterial, BackMaterial or MaterialsGroup of a SceneNode or a StandardMaterial.
        /// </summary>
        /// <param name="scene">Scene</param>
        /// <param name="name">Name of the animation</param>
        /// <returns>MaterialAnimation</returns>
        public static MaterialAnimation CreateMaterialsAnimation(Scene? scene, string? name = null)
        {
            return new MaterialAnimation(scene, name);
        }

        /// <summary>
        /// Creates a new light animation.
        /// </summary>
        /// <param name="name">Name of the animation</param>
        /// <returns>LightAnimation</returns>
        public static LightAnimation CreateLightAnimation(string? name = null)
        {
            return new LightAnimation(null, name);                                   
        }

        /// <summary>
        /// Creates a new light animation.
        /// </summary>
        /// <param name="scene">Scene</param>
        /// <param name="name">Name of the animation</param>
        /// <returns>LightAnimation</returns>
        public static LightAnimation CreateLightAnimation(Scene? scene, string? name = null)
        {
            return new LightAnimation(scene, name);
        }

        /// <summary>
        /// Creates an animation that can animate the values of properties of a SceneNode - the animation can animate a derived properties like SceneNode's WorldMatrix or BoundingBox values.
        /// </summary>
        /// <param name="name">Name of the animation</param>
        [RequiresUnreferencedCode("SceneNodeAnimation is incompatible with trimming because it uses Reflection with property names.")]
        public static SceneNodeAnimation CreateSceneNodeAnimation(string? name = null)
        {
            return new SceneNodeAnimation(null, name);
        }

        /// <summary>
        /// Creates an animation that can animate the values of properties of a SceneNode - the animation can animate a derived properties like SceneNode's WorldMatrix or BoundingBox values.
        /// </summary>
        /// <param name="scene">Scene</param>
        /// <param name="name">Name of the animation</param>
        [RequiresUnreferencedCode("SceneNodeAnimation is incompatible with trimming because it uses Reflection with property names.")]
        public static SceneNodeAnimation CreateSceneNodeAnimation(Scene? scene, string? name = null)
        {
            return new SceneNodeAnimation(scene, name);
        }
    }
}
