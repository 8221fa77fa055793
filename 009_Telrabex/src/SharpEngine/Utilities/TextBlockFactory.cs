using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Creates Text blocks with background
/// </summary>
/// <remarks>
/// <para>Note that this class is marked as IDisposable. To release the resources associated with this instance use the Dispose method.</para>
/// </remarks> 
public class TextBlockFactory: IDisposable
{
    private readonly BitmapTextCreator _bitmapTextCreator;

    // Backing fields for borders properties
    private float _borderThickness = 0.0f;
    private Color4 _borderColor = Color4.Black;

    /// <summary>
    /// Gets a BitmapTextCreator that is used for creating the texts.
    /// </summary>
    public BitmapTextCreator BitmapTextCreator => _bitmapTextCreator;

    /// <summary>
    /// Gets the Scene that is used by the BitmapTextCreator.
    /// </summary>
    public Scene? Scene => _bitmapTextCreator.Scene;

    /// <summary>
    /// Gets or sets the color that defines the text color. Default value is Black (with black color r = g = b = 0, and alpha = 1).
    /// </summary>
    public Color4 TextColor { get; set; } = Color4.Black;

    /// <summary>
    /// Gets or sets the text font size (char height in pixels). The default value is 14.
    /// </summary>
    public float FontSize { get; set; } = 14;

    /// <summary>
    /// Gets or sets a value indicating whether StandardMaterial or SolidColorMaterial instances will be used for the text blocks.
    /// </summary>
    public bool IsSolidColorMaterial { get; set; } = true;

    /// <summary>
    /// Gets or sets the offset of the background plane from the text.
    /// The text will be created on a plane that is BackgroundOffset - BorderThickness in hehind the background plane
    /// and BackgroundOffset in front of the border plane.
    /// The default value is 0.05f.
    /// </summary>
    public float BackgroundOffset { get; set; } = 0.05f;

    /// <summary>
    /// Gets or sets the horizontal padding of the background plane from the text.
    /// The default value is 8.
    /// </summary>
    public float BackgroundHorizontalPadding { get; set; } = 8f;

    /// <summary>
    /// Gets or sets the vertical padding of the background plane from the text.
    /// The default value is 4.
    /// </summary>
    public float BackgroundVerticalPadding { get; set; } = 4f;

    /// <summary>
    /// Gets or sets the color that defines the background color. Default value is Transparent.
    /// </summary>
    public Color4 BackgroundColor { get; set; } = Color4.Transparent;

    /// <summary>
    /// Gets or sets the thickness of a border around the background plane.
    /// The size of the border is automatically calculatad by adding the BorderThickness to the width and height of the background plane.
    /// Default value is 0 (no border).
    /// </summary>
    public float BorderThickness { get => _borderThickness; set => _borderThickness = value; }

    /// <summary>
    /// Gets or sets the color that defines the border color. Default value is Black.
    /// </summary>
    public Color4 BorderColor { get => _borderColor; set => _borderColor = value; }

    /// <summary>
    /// Gets or sets the color of the back material of the background plane and border plane.
    /// </summary>
    public Color4 BackMaterialColor { get; set; } = Color4.Black;


    /// <summary>
    /// Initializes a new TextBlockFactory instance.
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <exception cref="ArgumentNullException">scene is null</exception>
    public TextBlockFactory(Scene scene)
    {
        ArgumentNullException.ThrowIfNull(scene, $"scene is null");

        _bitmapTextCreator = BitmapTextCreator.GetDefaultBitmapTextCreator(scene);
    }


    /// <summary>
    /// Initializes a new TextBlockFactory instance using a BitmapTextCreator.
    /// </summary>
    /// <param name="bitmapTextCreator">BitmapTextCreator</param>
    /// <exception cref="ArgumentNullException">bitmapTextCreator is null</exception>
    public TextBlockFactory(BitmapTextCreator bitmapTextCreator)
    {
        ArgumentNullException.ThrowIfNull(bitmapTextCreator, $"bitmapTextCreator is null");


        _bitmapTextCreator = bitmapTextCreator;
    }


    /// <summary>
    /// CreateTextBlock creates a group node that contains a text, background and optional border.
    /// </summary>
    /// <param name="text">Text to show</param>
    /// <param name="centerPosition">Center position</param>
    /// <param name="textAttitude">Text attitude (calculated from current TextHeading)</param>
    /// <param name="textHeading">Text heading (changes in both DirectionVector and UpDirection properties)</param>
    /// <param name="name">name</param>
    /// <returns>GroupNode</returns>
    public GroupNode CreateTextBlock(string text, System.Numerics.Vector3 centerPosition, float textAttitude = 0.0f, float textHeading = 0.0f, string? name = null)
    {
        return CreateTextBlock(text, centerPosition, positionType: PositionTypes.Center, textAttitude: textAttitude, textHeading: textHeading, name: name);
    }

    /// <summary>
    /// CreateTextBlock creates a group node that contains a text, background and optional border.
    /// </summary>
    /// <param name="text">Text to show</param>
    /// <param name="position">position</param>
    /// <param name="positionType">position type (optional, default value is PositionTypes.Center)</param>
    /// <param name="textAttitude">Text attitude (calculated from current TextHeading)</param>
    /// <param name="textHeading">Text heading (changes in both DirectionVector and UpDirection properties)</param>
    /// <param name="name">name</param>
    /// <returns>GroupNode</returns>
    public GroupNode CreateTextBlock(string text, System.Numerics.Vector3 position, PositionTypes positionType, float textAttitude = 0.0f, float textHeading = 0.0f, string? name = null)
    {
        // textDirection points to (1, 0, 0)
        var textDirection = new System.Numerics.Vector3(1, 0, 0);

        // upDirectionVector points to (0, 0, -1)
        var upDirectionVector = new System.Numerics.Vector3(0, 0, -1);

        if (MathUtils.IsNotZero(textAttitude))
        {
            // create a rotation transformation around vector (1, 0, 0)
            var textAttitudeTransform = new Transformations.AxisAngleRotateTransform(new System.Numerics.Vector3(1, 0, 0), textAttitude);

            upDirectionVector = textAttitudeTransform.TransformNormal(upDirectionVector);
        }

        if (MathUtils.IsNotZero(textHeading))
        {
            // create a rotation around vector(0, 1, 0)
            var textHeadingTransform = new Transformations.AxisAngleRotateTransform(new System.Numerics.Vector3(0, 1, 0), textHeading);

            textDirection = textHeadingTransform.TransformNormal(textDirection);
            upDirectionVector = textHeadingTransform.TransformNormal(upDirectionVector);
        }

        return CreateTextBlock(position, positionType, text, textDirection, upDirectionVector, name: name);
    }

    /// <summary>
    /// CreateTextBlock creates a group node that contains a text, background and optional border.
    /// </summary>
    /// <param name="text">Text to show</param>
    /// <param name="position">position</param>
    /// <param name="positionType">position type (optional, default value is PositionTypes.Center)</param>
    /// <param name="textDirection">Text direction</param>
    /// <param name="upDirection">Text up direction</param>
    /// <param name="name">Name</param>
    /// <returns>GroupNode</returns>
    public GroupNode CreateTextBlock(System.Numerics.Vector3 position, PositionTypes positionType, string text, System.Numerics.Vector3 textDirection, System.Numerics.Vector3 upDirection, string? name = null)
    {
        if (_bitmapTextCreator == null)
            throw new InvalidOperationException("BitmapTextCreator is not initialized. Call Initialize method before calling this method");


        var groupNode = new GroupNode(name == null ? "TextBlock GroupNode" : name + " GroupNode");

        var textSize = _bitmapTextCreator.GetTextSize(text, fontSize: FontSize, maxWidth: 0, fontStretch: 1);

        var centerPosition = MathUtils.GetCenterPosition(in position, positionType, in textDirection, in upDirection, textSize);

        var normal = System.Numerics.Vector3.Cross(textDirection, upDirection);
        normal = System.Numerics.Vector3.Normalize(normal);

        var backgroundOffsetVector = normal * BackgroundOffset;

        var backMaterial = BackMaterialColor == Color4.Transparent
            ? null
            : new StandardMaterial(BackMaterialColor);

        // First create a plane for border
        if (BorderThickness > 0 && BorderColor != Color4.Transparent)
        {
            Material borderMaterial;

            if (IsSolidColorMaterial)
                borderMaterial = new SolidColorMaterial(BorderColor);
            else
                borderMaterial = new StandardMaterial(BorderColor);

            var borderPlaneNode = new PlaneModelNode()
            {
                Position = centerPosition - 2 * backgroundOffsetVector,
                PositionType = PositionTypes.Center,
                Normal = normal,
                HeightDirection = upDirection,
                Size = new System.Numerics.Vector2(textSize.X + 2 * (BackgroundHorizontalPadding + BorderThickness), textSize.Y + 2 * (BackgroundVerticalPadding + BorderThickness)),
                Material = borderMaterial,
                BackMaterial = backMaterial,
                Name = name == null ? "Border" : name + " Border"
            };

            groupNode.Add(borderPlaneNode);
        }

        if (BackgroundColor != Color4.Transparent)
        {
            // Create a plane for a background
            Material backgroundMaterial;

            if (IsSolidColorMaterial)
                backgroundMaterial = new SolidColorMaterial(BackgroundColor);
            else
                backgroundMaterial = new StandardMaterial(BackgroundColor);

            var backgroundPlaneNode = new PlaneModelNode()
            {
                Position = centerPosition - backgroundOffsetVector,
                PositionType = PositionTypes.Center,
                Normal = normal,
                HeightDirection = upDirection,
                Size = new System.Numerics.Vector2(textSize.X + 2 * BackgroundHorizontalPadding, textSize.Y + 2 * BackgroundVerticalPadding),
                Material = backgroundMaterial,
                BackMaterial = backMaterial,
                Name = name == null ? "Background" : name + " Background"
            };

            groupNode.Add(backgroundPlaneNode);
        }
        
        if (!string.IsNullOrEmpty(text))
        {
            // Create text
            var textNode = _bitmapTextCreator.CreateTextNode(text, position, positionType: positionType,
                textDirection: textDirection, upDirection: upDirection, fontSize: this.FontSize, textColor: this.TextColor,
                isSolidColorMaterial: this.IsSolidColorMaterial, 
                maxWidth: 0, fontStretch: 1,
                name: name == null ? "Text" : name + " Text");

            groupNode.Add(textNode);
        }

        return groupNode;
    }


    /// <summary>
    /// Disposes the instance and releases all the associated resources in the BitmapTextCreator.
    /// </summary>
    public void Dispose()
    {
        if (!_bitmapTextCreator.IsDisposed)
            _bitmapTextCreator.Dispose();
    }
}
