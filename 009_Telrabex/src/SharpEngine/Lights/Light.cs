using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;

namespace Telrabex.SharpEngine.Lights;

/// <summary>
/// Base class used for all lights (Light class can not be used directly, but all native SharpEngine lights inherit this class).
/// </summary>
public class Light : ComponentBase, ILight
{
    private Scene? _scene;
    private Color3 _color;
    /// <summary>
    /// Saved only when IsEnabled is set to false. If Color was set to black directly, enabling
    /// restores this value, which is White by default.
    /// </summary>
    private Color3 _lastEnabledColor = Color3.White;

    /// <summary>
    /// Gets the Scene that owns this light.
    /// </summary>
    public Scene? Scene
    {
        get => _scene;
        internal set => _scene = value;
    }
        
    /// <summary>
    /// Gets or sets the Color and Intensity of the light.
    /// </summary>
    public Color3 Color
    {
        get => _color;
        set
        {
            if (_color == value)
                return;

            _color = value;
            NotifyLightPropertiesChanged(); // Notify that light's properties are changed
        }
    }

    /// <summary>
    /// Gets or sets a flag that specifies is this light enabled.
    /// 
    /// Lights are automatically disabled when Color is Black and enabled when Color is set to values other than black.
    /// </summary>
    public bool IsEnabled
    {
        // The enabled state is derived from Color: black means disabled, and any other color means
        // enabled.
        get => Color != Color3.Black;
        set
        {
            if (value)
            {
                // Enable light - restore last defined color
                if (Color == Color3.Black)
                    Color = _lastEnabledColor;
            }
            else
            {
                // Disable light - if we have defined color, then save the color and change the color to black
                if (Color != Color3.Black)
                {
                    // Remember the color so that enabling restores it.
                    _lastEnabledColor = Color;
                    Color = Color3.Black;
                }
            }
        }
    }
        

    /// <summary>
    /// Initializes a new instance of the Light class.
    /// </summary>
    /// <param name="name">optional name string (helpful for debugging).</param>
    protected Light(string? name = null)
        : base(name)
    {
        _color = Color3.White;
    }

    /// <summary>
    /// object finalizer.
    /// </summary>
    ~Light()
    {
        // Exceptions are swallowed because an exception thrown from a finalizer ends the process.
        try
        {
            CheckAndDispose(false);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Notify that light's properties are changed so each object that is using the light will be marked as dirty and its values updated later in the render loop
    /// </summary>
    protected void NotifyLightPropertiesChanged()
    {
        // With no Scene, or after disposal, changes are kept but not reported.
        if (Scene != null && !IsDisposed)
            Scene.NotifyChange(SceneDirtyFlags.LightPropertiesChanged);
    }

    /// <summary>
    /// Called when Dispose method is called to dispose all unmanaged resources.
    /// </summary>
    /// <param name="disposing">false when method is called from finalizer</param>
    protected override void Dispose(bool disposing)
    {
        // Nothing to do here
    }
}
