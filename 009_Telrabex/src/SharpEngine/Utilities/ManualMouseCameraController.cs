using System;

namespace Telrabex.SharpEngine.Utilities
{
    /// <summary>
    /// ManualMouseCameraController is an obsolete class that is kept for backward compatibility.
    /// Use <see cref="ManualPointerCameraController"/> instead.
    /// </summary>
    [Obsolete("ManualMouseCameraController is obsolete. Please use ManualPointerCameraController instead.")]
    public class ManualMouseCameraController : ManualPointerCameraController
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ManualMouseCameraController()
            : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sceneView"></param>
        public ManualMouseCameraController(SceneView sceneView)
            : base(sceneView)
        {
        }
    }
}
