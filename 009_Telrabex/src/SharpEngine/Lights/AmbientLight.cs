using System.Numerics;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Lights;

/// <summary>
/// A simple representation of an ambient light.
/// </summary>
/// <remarks>
/// Ambient is a light that is the same color at every point. There is no directional light, so it can't be used to create highlights.
/// </remarks>
public class AmbientLight : Light, IAmbientLight
{
    /// <summary>
    /// Initializes an instance of the AmbientLight class with a default color (Color="0.3, 0.3, 0.3")
    /// </summary>
    public AmbientLight()
        : base()
    {
        // Scene is still null, so setting Color here notifies nothing.
        Color = new Color3(0.3f, 0.3f, 0.3f);
    }

    /// <summary>
    /// Initializes an instance of the AmbientLight class with the specified light color.
    /// </summary>
    public AmbientLight(Color3 color)
        : base()
    {
        Color = color;
    }
        
    /// <summary>
    /// Initializes an instance of the AmbientLight class with specified intensity.
    /// </summary>
    /// <param name="intensity">float value between 0 and 1</param>
    public AmbientLight(float intensity)
        : base()
    {
        SetIntensity(intensity);
    }

    /// <summary>
    /// Method that can be used to set the AmbientLight.Color by specifying a float value between 0 and 1.
    /// </summary>
    /// <param name="intensity">float value between 0 and 1</param>
    public void SetIntensity(float intensity)
    {
        // The value is clamped to [0, 1]. For example, 1.5 gives (1, 1, 1), and -0.2 gives black,
        // which also makes IsEnabled false. NaN passes both checks unchanged.
        if (intensity < 0)
            intensity = 0;

        if (intensity > 1)
            intensity = 1;

        Color = new Color3(intensity, intensity, intensity);
    }

    /// <summary>
    /// Method that returns a string representation of this AmbientLight object.
    /// </summary>
    public override string ToString()
    {
        return string.Format("AmbientLight: {0}{1}", Color, IsEnabled ? "" : " DISABLED");
    }
}
