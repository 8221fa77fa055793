/*
 * Records 2D drawing commands (sprites, filled rectangles and bitmap text) between Begin and End,
 * then turns them into GPU meshes and RenderingItems that are added to a RenderingLayer. Draw
 * methods only append command objects to one ordered list, together with state commands that
 * change the texture, transform or coordinate center for the draw commands after them.
 * CollectRenderingItems replays that list once per rebuild, building a clip-space quad per sprite
 * or rectangle and a vertex-colored mesh per text part. Meshes and materials from the previous
 * rebuild are kept for reuse and disposed if nothing reuses them. Update asks for a rebuild when
 * view-size-dependent positions need recomputing after a resize.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Owns the GPU meshes and materials it creates and releases them in Dispose. The Begin, draw
/// calls, End order is enforced by exceptions from EnsureCanSetCommands.
/// </summary>
public class SpriteBatch : IDisposable
{
    private static readonly string LogArea = typeof(SpriteBatch).FullName!;

    /// <summary>
    /// Also used as the prefix of generated mesh names ("_Mesh" for text parts, "_Quad" for quads);
    /// a null Name gives unnamed meshes.
    /// </summary>
    public readonly string Name;
    /// <summary>
    /// Every RenderingItem built by CollectRenderingItems is added to this layer with the default
    /// SpriteEffect.
    /// </summary>
    public readonly RenderingLayer RenderingLayer;

    /// <summary>
    /// Mode captured into each draw command at record time: true means pixel positions scaled by
    /// DPI, false means fractions of the view size.
    /// </summary>
    private bool _isUsingAbsoluteCoordinates;
    private bool _isUsingDpiScale;

    private bool _useDpiScaleForText;

    /// <summary>
    /// DPI scale read from the SceneView at the start of each CollectRenderingItems; 1 when the
    /// batch belongs to a Scene.
    /// </summary>
    private float _dpiScaleY;
    private float _dpiScaleX;

    /// <summary>
    /// Exactly one of _scene and _sceneView is set, depending on which constructor was used; dirty
    /// notifications go to whichever is set.
    /// </summary>
    private Scene? _scene;                  // is null if used from SceneView
    private SceneView? _sceneView;          // is null if _scene is not null

    /// <summary>
    /// True from Begin, or from Update after a resize, until CollectRenderingItems finishes; while
    /// true, Update does not send another notification.
    /// </summary>
    private bool _shouldFinishCommitUnchangedObjects;

    /// <summary>
    /// Holds command objects of several private types, in the order they were recorded. The list is
    /// reused and cleared by Begin, and it is not cleared by End, so it can be replayed on later
    /// rebuilds.
    /// </summary>
    private List<object>? _spriteCommands;
    private int _drawSpriteCommandsCount;   // number of DrawSprite and DrawRectangle commands
    private int _drawTextCommandsCount;     // number of DrawBitmapText commands

    /// <summary>
    /// Counts SetSpriteTexture calls since Begin; DrawSprite throws while it is zero.
    /// </summary>
    private int _setSpriteCount;            // used to check that SetSpriteTexture was called before DrawSprite

    /// <summary>
    /// Set when a recorded command's position depends on the view size: relative coordinates, a
    /// non-zero coordinate-center offset, or transformed text. Update reads it to decide whether a
    /// resize needs a rebuild.
    /// </summary>
    private bool _hasChangedAbsoluteCoordianteByViewSize;
    private bool _hasChangedPositions;
    /// <summary>
    /// When _hasChangedPositions is false, text vertices are transformed by this matrix instead of
    /// one built from the command. CollectRenderingItems sets the flag to true and this matrix to
    /// identity before replaying.
    /// </summary>
    private Matrix3x2 _absoluteModeStartMatrix;

    private TriangleMesh<PositionTextureColorVertex>? _dummyMesh;

    private List<RenderingItem>? _renderingItems;
    private List<RenderingItem>? _renderingItemsForScenePreparation;

    /// <summary>
    /// Double-buffered ownership: CollectRenderingItems moves the previous _created3DMeshes into
    /// _removed3DMeshes, and reused entries are taken out by nulling their slot. Whatever is left
    /// in the removed list after the replay is disposed.
    /// </summary>
    private List<TriangleMesh<PositionTextureColorVertex>>? _created3DMeshes;
    private List<TriangleMesh<PositionTextureColorVertex>>? _removed3DMeshes;

    /// <summary>
    /// Same created/removed rotation as the mesh lists, keyed by diffuse texture instead of vertex
    /// count.
    /// </summary>
    private List<StandardMaterial>? _created3DMaterials;     // Is set to null when Dispose is called
    private List<StandardMaterial>? _removed3DMaterials;     // Is set to null when Dispose is called
    /// <summary>
    /// Material for plain rectangles, built once on a 1x1 white texture. It is kept outside the
    /// created/removed lists, so it survives every rebuild and is only released in Dispose.
    /// </summary>
    private StandardMaterial? _whiteMaterial;

    // This value indicates if SpriteBatch is between Begin and End command
    private bool _isInBeginEndBlock;

    /// <summary>
    /// Changes the mode for the draw commands recorded after it; commands already recorded keep the
    /// mode they captured.
    /// </summary>
    public bool IsUsingAbsoluteCoordinates
    {
        get => _isUsingAbsoluteCoordinates;
        set
        {
            // Runs before the equality check, so setting true on a batch without a SceneView
            // throws even when nothing would change.
            EnsureScene(value);

            // Assigning the current value is allowed outside Begin-End; only a real change
            // requires the block.
            if (_isUsingAbsoluteCoordinates == value)
                return;  // No change (no need to check begin - end call; we might call this setter ouside Begin-End to set the default mode

            if (!_isInBeginEndBlock)
                throw new InvalidOperationException("SpriteBatch IsUsingAbsoluteCoordinates can only be changed in Begin - End block");

            _isUsingAbsoluteCoordinates = value;
        }
    }

    /// <summary>
    /// True only for batches created from a SceneView, because only a SceneView provides DPI scale
    /// and view rotation.
    /// </summary>
    public bool AreAbsoluteCoordinatesSupported => _sceneView != null;

    public bool IsUsingDpiScale
    {
        get => _isUsingDpiScale;
        set
        {
            _isUsingDpiScale = value;
        }
    }

    /// <summary>
    /// Prefers the SceneView's scene. It returns null only if neither source gives one, and callers
    /// that use "!" rely on that not happening.
    /// </summary>
    private Scene? GetSceneIfExists()
    {
        return _sceneView?.Scene ?? _scene;
    }

    /// <summary>
    /// Center of the last recorded coordinate-center command. Begin resets it to TopLeft, which
    /// matches the zero offset and unit factor that CollectRenderingItems starts with, so no
    /// command is needed for the default.
    /// </summary>
    private PositionTypes _coordinateCenterPosition = PositionTypes.TopLeft;

    /// <summary>
    /// Internal: batches are created by the engine for a Scene; such batches do not support
    /// absolute coordinates.
    /// </summary>
    internal SpriteBatch(Scene scene, RenderingLayer renderingLayer, string name)
    {
        _scene = scene;

        RenderingLayer = renderingLayer;

        Name = name;
    }

    /// <summary>
    /// Internal: SceneView batches support absolute coordinates, DPI scaling and view rotation.
    /// </summary>
    internal SpriteBatch(SceneView sceneView, RenderingLayer renderingLayer, string name)
    {
        _sceneView = sceneView;

        RenderingLayer = renderingLayer;

        Name = name;
    }

    /// <summary>
    /// Finalizer path: Dispose(false) skips all managed cleanup and only touches _dummyMesh.
    /// </summary>
    ~SpriteBatch()
    {
        Dispose(false);
    }

    // Notifies the Scene or SceneView that the content of the sprite textures has changed.
    public void NotifyTextureChange()
    {
        // Exactly one of these calls takes effect, because only one of the two owners is set.
        _scene?.NotifyChange(SceneDirtyFlags.SpriteTextureChanged);
        _sceneView?.NotifyChange(SceneViewDirtyFlags.SpriteTextureChanged);
    }

    /// <summary>
    /// Starts a new recording: previous commands are discarded and counters reset. commandsCount
    /// only pre-sizes the list and does not limit how many commands can be recorded.
    /// </summary>
    public void Begin(bool useAbsoluteCoordinates = false, int commandsCount = 0)
    {
        // Check if useAbsoluteCoordinates is supported in EnsureScene()
        EnsureScene(useAbsoluteCoordinates);

        // The list is created lazily so a batch that is never begun allocates nothing.
        if (_spriteCommands == null)
        {
            _spriteCommands = new List<object>(commandsCount);
        }
        else
        {
            _spriteCommands.Clear();

            // EnsureCapacity only grows the list, so a smaller commandsCount keeps the larger
            // existing buffer.
            if (_spriteCommands.Capacity < commandsCount)   // Ensure the current capacity is at least the new count
                _spriteCommands.EnsureCapacity(commandsCount);
        }


        // Sets the field directly instead of using the property setter, so the mode can be chosen
        // before the in-block flag is set.
        _isUsingAbsoluteCoordinates = useAbsoluteCoordinates;
        _drawSpriteCommandsCount = 0;
        _drawTextCommandsCount = 0;
        _setSpriteCount = 0;

        // From here until End, the draw and set methods accept commands.
        _isInBeginEndBlock = true;

        // Marks a rebuild as pending so Update will not notify again before CollectRenderingItems
        // runs.
        _shouldFinishCommitUnchangedObjects = true;
        _coordinateCenterPosition = PositionTypes.TopLeft;

        // The dirty notification tells the owner to call CollectRenderingItems, which replays the
        // newly recorded commands.
        _scene?.NotifyChange(SceneDirtyFlags.SpritesChanged);
        _sceneView?.NotifyChange(SceneViewDirtyFlags.SpritesChanged);
    }

    /// <summary>
    /// Only closes the block; the recorded commands stay and are what CollectRenderingItems
    /// replays.
    /// </summary>
    public void End()
    {
        _isInBeginEndBlock = false;
    }

    // Called for each frame
    // If we are dependent on sceneView size and it has changed, then we need to tell the scene that this SpriteBatch should be updated
    public void Update()
    {
        // Four conditions must all hold: the previous rebuild has finished, some command depends
        // on the view size, the batch belongs to a SceneView, and that view reports a size change.
        // Batches owned by a Scene never re-notify here.
        if (!_shouldFinishCommitUnchangedObjects && _hasChangedAbsoluteCoordianteByViewSize && _sceneView is not null && _sceneView.DirtyFlags.HasFlag(SceneViewDirtyFlags.ViewSizeChanged))
        {
            _sceneView?.NotifyChange(SceneViewDirtyFlags.SpritesChanged);
            _shouldFinishCommitUnchangedObjects = true;
        }
    }

    /// <summary>
    /// Builds the rendering items for one text command. It places the text in clip space, lets the
    /// BitmapTextCreator build its nodes, then copies each mesh into a PositionTextureColorVertex
    /// mesh colored with the node material's diffuse color. Two layouts exist: untransformed text
    /// is placed directly in clip space, while rotated or scaled text is built around its center in
    /// pixel units and then moved by textTransformMatrix. positionOffset and positionFactor come
    /// from the last coordinate-center command before this one.
    /// </summary>
    private void CreateSpriteMeshAndRenderingItem(RenderingContext renderingContext, DrawTextInfo2 bitmapTextCommand, Vector2 positionOffset, Vector2 positionFactor)
    {
        var text              = bitmapTextCommand.text;
        var bitmapTextCreator = bitmapTextCommand.bitmapTextCreator;

        // Together with localWorldScale, maps the top-left of the view to (-1, 1) and the
        // bottom-right to (1, -1).
        var worldOffset = new Vector2(-1f, 1f);
        Vector2 localWorldScale;

        // FinalWidth/FinalHeight are the render-target size in pixels; every conversion between
        // pixels, fractions and clip space below divides or multiplies by them.
        var localFinalSize = new Vector2(renderingContext.FinalWidth, renderingContext.FinalHeight);


        float posX = bitmapTextCommand.destinationPosition.X;
        float posY = bitmapTextCommand.destinationPosition.Y;
        // Scene-owned batches have no SceneView and so always use NoRotation.
        var viewRotation = _sceneView?.ViewRotation ?? ViewRotationTypes.NoRotation;
        // For example, with an 800-pixel-wide view and Rotate90Degrees, a position of (100, 50)
        // becomes posX = 750, posY = 100.
        if (viewRotation == ViewRotationTypes.Rotate90Degrees)
        {
            // rotates counterclockwise 90 degrees
            (posY, posX) = (posX, (localFinalSize.X - posY));
        }
        else if (viewRotation == ViewRotationTypes.Rotate180Degrees)
        {
            // rotates counterclockwise 180 degrees
            posX = localFinalSize.X - posX;
            posY = localFinalSize.Y - posY;
        }
        else if (viewRotation == ViewRotationTypes.Rotate270Degrees)
        {
            // rotates counterclockwise 270 degrees
            (posX, posY) = (posY, localFinalSize.Y - posX);
        }

        // Reciprocals of the view size, used to turn pixels into fractions of the view.
        var textureScaleX = 1f / localFinalSize.X;
        var textureScaleY = 1f / localFinalSize.Y;

        float fontSize = bitmapTextCommand.fontSize;

        var isUsingAbsoluteCoordinates = bitmapTextCommand.useAbsoluteCoordinatesFlag;

        // DPI scaling applies only to absolute coordinates; relative coordinates are fractions and
        // need no DPI adjustment.
        float dpiScaleX, dpiScaleY;
        if (isUsingAbsoluteCoordinates)
        {
            dpiScaleX = _dpiScaleX;
            dpiScaleY = _dpiScaleY;
        }
        else
        {
            dpiScaleX = 1;
            dpiScaleY = 1;
        }

        float marginX = bitmapTextCommand.marginLeft;
        float marginY = bitmapTextCommand.marginTop;

        // Margins are given in pixels. In relative mode they are converted to fractions so they
        // can be added to a fractional position: a 10-pixel margin on an 800-pixel-wide view
        // becomes 0.0125.
        if (!isUsingAbsoluteCoordinates)
        {
            marginX *= textureScaleX;
            marginY *= textureScaleY;
        }

        // With a negative factor (Right or Bottom center), subtracting here and multiplying by -1
        // later gives W - x + margin. So in both cases the margin moves the text toward +x/+y on
        // screen, inside the background rectangle whose corner stays at the unshifted position.
        if (positionFactor.X > 0)
        {
            posX += marginX;
        }
        else
        {
            posX -= marginX;
        }
        if (positionFactor.Y > 0)
        {
            posY += marginY;
        }
        else
        {
            posY -= marginY;
        }

        // Any rotation or non-unit scale switches to the center-based layout built from a matrix.
        var hasTransformation = bitmapTextCommand.rotationAngleDegrees.IsNotZero() || !bitmapTextCommand.scaleX.IsOne() || !bitmapTextCommand.scaleY.IsOne();

        // Pixel-to-clip scale: 2/W horizontally and -2/H vertically, so a pixel y that grows
        // downward becomes a clip y that decreases.
        if (isUsingAbsoluteCoordinates || hasTransformation)
        {
            localWorldScale = new Vector2(2 * textureScaleX, -2 * textureScaleY);
            _hasChangedAbsoluteCoordianteByViewSize = true; // To update position when view size changes
        }
        else
        {
            // Relative positions are already fractions from 0 to 1, so the scale is just 2 and -2.
            // fontSize is converted from pixels to a fraction of the view height: 30 px on 600 px
            // gives 0.05.
            localWorldScale = new Vector2(2, -2);
            fontSize *= textureScaleY;
        }

        Matrix3x2 textTransformMatrix;

        // In the branch below _hasChangedPositions is false; it forces the transformed path and
        // reuses _absoluteModeStartMatrix unchanged.
        if (!_hasChangedPositions)
        {
            hasTransformation = true;
            textTransformMatrix = _absoluteModeStartMatrix;
        }
        else if (hasTransformation)
        {
            float textCenterPositionX = bitmapTextCommand.size.X * 0.5f;
            float textCenterPositionY = bitmapTextCommand.size.Y * 0.5f;

            // The matrix works in pixels, so relative positions are converted back to pixels
            // first; DPI is then 1 because relative values carry no DPI.
            if (!isUsingAbsoluteCoordinates)
            {
                // first set in pixels - this way we can move the offset with correct sign
                posX *= localFinalSize.X;
                posY *= localFinalSize.Y;

                dpiScaleX = 1;
                dpiScaleY = 1;
            }

            // multiply with scale to apply the draw command scaling
            var xOffset = textCenterPositionX * bitmapTextCommand.scaleX;
            var yOffset = textCenterPositionY * bitmapTextCommand.scaleY;

            // The translation is the text center in pixels: the scaled and anchored position plus
            // half the scaled text size. The size comes from DrawBitmapText's measurement.
            var translateX = posX * dpiScaleX;
            var translateY = posY * dpiScaleY;

            translateX *= positionFactor.X;
            translateY *= positionFactor.Y;

            // The anchor offset is a fraction of the view, such as 1 for Right, so it is
            // multiplied by the view size to get pixels.
            translateX += positionOffset.X * localFinalSize.X;
            translateY += positionOffset.Y * localFinalSize.Y;

            translateX += xOffset * dpiScaleX;
            translateY += yOffset * dpiScaleY;

            // Matrix3x2 multiplies row vectors, so these apply left to right: scale and rotate the
            // text about its center, move the center to its pixel position, then convert pixels to
            // clip space.
            textTransformMatrix = Matrix3x2.CreateScale(bitmapTextCommand.scaleX, bitmapTextCommand.scaleY) *
                                  Matrix3x2.CreateRotation(MathUtils.DegreesToRadians(bitmapTextCommand.rotationAngleDegrees)) *
                                  Matrix3x2.CreateTranslation(translateX, translateY) *
                                  Matrix3x2.CreateScale(localWorldScale.X, localWorldScale.Y) *
                                  Matrix3x2.CreateTranslation(worldOffset.X, worldOffset.Y);

            // the text is created around its center and then transformed by textTransformMatrix
            posX = -textCenterPositionX;
            posY = -textCenterPositionY;
            // The text geometry is now in pixel units relative to its own center, so the later DPI
            // and position steps treat it as absolute.
            isUsingAbsoluteCoordinates = true;
        }
        else
        {
            textTransformMatrix = Matrix3x2.Identity;
        }

        // Scales the text origin and the font size by DPI when the _useDpiScaleForText option is
        // set. The option only affects absolute or transformed text.
        if (_useDpiScaleForText && isUsingAbsoluteCoordinates)
        {
            posX *= dpiScaleX;
            posY *= dpiScaleY;
            fontSize *= dpiScaleY;
        }

        Vector3 textPosition;
        float charScaleFactor;
        Vector3 textUpDirection;

        // Transformed text is built in raw pixel units with a downward up-vector, because pixel y
        // grows downward and textTransformMatrix performs the flip.
        if (hasTransformation)
        {
            textPosition = new Vector3(posX, posY, 0);    // do not change scale
            charScaleFactor = 1;
            textUpDirection = new Vector3(0, -1, 0); // down
        }
        else
        {
            // Applies the coordinate center: factor -1 mirrors the axis and the offset moves the
            // origin to the chosen edge or middle.
            posX *= positionFactor.X;
            posY *= positionFactor.Y;

            // An absolute position is in pixels, so the fractional anchor offset is scaled to
            // pixels; a relative position is already a fraction and takes the offset as it is.
            if (isUsingAbsoluteCoordinates)
            {
                posX += positionOffset.X * localFinalSize.X;
                posY += positionOffset.Y * localFinalSize.Y;
            }
            else
            {
                posX += positionOffset.X;
                posY += positionOffset.Y;
            }

            // Maps to clip space. For example, absolute pixel (200, 150) on an 800x600 view gives
            // (200*2/800 - 1, 150*-2/600 + 1) = (-0.5, 0.5).
            textPosition = new Vector3(posX * localWorldScale.X + worldOffset.X,
                                       posY * localWorldScale.Y + worldOffset.Y,
                                       0);

            // Converts fontSize to clip-space height. Absolute: 30 px × 2/600 = 0.1. Relative: the
            // 0.05 from earlier × 2 = 0.1, so the same pixel font size gives the same height in
            // both modes.
            fontSize = MathF.Abs(fontSize * localWorldScale.Y);
            // Both branches give H/W (0.75 for 800x600). It narrows glyphs horizontally because
            // clip x spans W pixels while clip y spans H pixels, so the glyphs keep their pixel
            // aspect ratio.
            if (isUsingAbsoluteCoordinates)
            {
                charScaleFactor = MathF.Abs(localWorldScale.X / localWorldScale.Y);
            }
            else
            {
                charScaleFactor = localFinalSize.Y / localFinalSize.X;
                _hasChangedAbsoluteCoordianteByViewSize = true;
            }

            // Under 90 or 270 degrees the text runs along the view's y axis, so the width and
            // height roles of the view swap.
            if (viewRotation is ViewRotationTypes.Rotate90Degrees or ViewRotationTypes.Rotate270Degrees)
            {
                // When using 90 or 270 degrees, we also need to take into account proportions
                charScaleFactor = 1f / charScaleFactor;
                fontSize = MathF.Abs(fontSize * localWorldScale.X / localWorldScale.Y);
            }

            textUpDirection = new Vector3(0, 1, 0); // up
        }

        float maxTextWidth;

        // maxWidth is in pixels and is converted to clip-space width, which spans 2 units. Under
        // 90 or 270 degrees the height is used because the text runs vertically. Zero or negative
        // means no wrapping limit.
        if (bitmapTextCommand.maxWidth > 0)
        {
            if (viewRotation is ViewRotationTypes.Rotate90Degrees or ViewRotationTypes.Rotate270Degrees)
            {
                maxTextWidth = bitmapTextCommand.maxWidth * 2 / localFinalSize.Y;
            }
            else
            {
                maxTextWidth = bitmapTextCommand.maxWidth * 2 / localFinalSize.X;
            }
        }
        else
        {
            maxTextWidth = 0;
        }

        // Direction and up vectors are turned with the view rotation so the glyphs follow the
        // rotated view.
        var textDirection = new Vector3(1, 0, 0); // right
        if (viewRotation == ViewRotationTypes.Rotate90Degrees)
        {
            textDirection = new Vector3(0, -1, 0);
            textUpDirection = new Vector3(1, 0, 0);
        }
        else if (viewRotation == ViewRotationTypes.Rotate180Degrees)
        {
            textDirection = new Vector3(-1, 0, 0);
            textUpDirection = new Vector3(0, -1, 0);
        }
        else if (viewRotation == ViewRotationTypes.Rotate270Degrees)
        {
            textDirection = new Vector3(0, 1, 0);
            textUpDirection = new Vector3(-1, 0, 0);
        }

        var textColor = bitmapTextCommand.colorMask;
        // The color was premultiplied when the command was recorded, unless the caller said it
        // already was.
        bool isPremultipliedAlpha = true;

        // The node position is always treated as TopLeft because the coordinate center is already
        // applied to textPosition.
        var textNode = bitmapTextCreator.CreateTextNode(text, textPosition, PositionTypes.TopLeft, textDirection, textUpDirection, fontSize, textColor, isPremultipliedAlpha, maxTextWidth, charScaleFactor, null);

        var spriteEffect = renderingContext.EffectsManager.GetDefault<SpriteEffect>();

        // A GroupNode is flattened into its child nodes; a single node is wrapped in a list so
        // both cases use one loop.
        List<SceneNode> allNodes;
        if (textNode is GroupNode groupNode)
        {
            allNodes = groupNode.ToList();
        }
        else
        {
            allNodes = new List<SceneNode> { textNode };
        }

        // Only ModelNode children produce geometry; other node types are skipped.
        foreach (var node in allNodes)
        {
            if (node is ModelNode modelNode)
            {
                var standardMesh = modelNode.GetMesh() as StandardMesh;
                var diffuseMaterial = modelNode.Material as IDiffuseMaterial;

                // Leaves the whole method, so nodes after this one in allNodes produce no item.
                if (standardMesh == null || diffuseMaterial == null)
                    return;

                // The vertex color comes from the node material's diffuse color and opacity, not
                // directly from the command's color mask.
                var color = diffuseMaterial.DiffuseColor.ToColor4(diffuseMaterial.Opacity);

                var vertexCount = (int)standardMesh.VertexCount;
                var meshVertices = standardMesh.Vertices;

                // Also leaves the method rather than skipping just this node.
                if (vertexCount == 0 || meshVertices == null)
                    return;

                PositionTextureColorVertex[]? new3DMeshVertices = null;

                TriangleMesh<PositionTextureColorVertex>? meshForScene = null;

                // A previous mesh is reused only if its vertex array has exactly this vertex
                // count, so the array can be overwritten in place.
                if (_removed3DMeshes != null)
                {
                    // First try to get a mesh with the same vertex count (and remove it from _removed3DMeshes list)
                    for (int i = 0; i < _removed3DMeshes.Count; i++)
                    {
                        var removedMesh = _removed3DMeshes[i];
                        if (removedMesh is not null && removedMesh.Vertices is not null && removedMesh.Vertices.Length == vertexCount)
                        {
                            meshForScene = removedMesh;
                            new3DMeshVertices = meshForScene.Vertices!; // we can reuse this array later
                            // Nulling the slot takes ownership of the mesh, so the cleanup loop in
                            // CollectRenderingItems will not dispose it.
                            _removed3DMeshes[i] = null!;

                            break;
                        }
                    }
                }

                // A new array is needed when no previous mesh matched.
                if (new3DMeshVertices == null)
                    new3DMeshVertices = new PositionTextureColorVertex[vertexCount];

                // Only X and Y pass through the matrix; Z is set to 0 and the texture coordinates
                // are kept.
                if (hasTransformation)
                {
                    for (var i = 0; i < vertexCount; i++)
                    {
                        var position = meshVertices[i].Position;
                        var position2 = new Vector2(position.X, position.Y);

                        var transformedPos = Vector2.Transform(position2, textTransformMatrix);

                        new3DMeshVertices[i] = new PositionTextureColorVertex(new Vector3(transformedPos.X, transformedPos.Y, 0), meshVertices[i].TextureCoordinate, color);
                    }
                }
                else
                {
                    for (var i = 0; i < vertexCount; i++)
                    {
                        new3DMeshVertices[i] = new PositionTextureColorVertex(meshVertices[i].Position, meshVertices[i].TextureCoordinate, color);
                    }
                }

                // The caller, CollectRenderingItems, has already checked that a scene exists.
                var scene = GetSceneIfExists()!;

                // A new mesh gets GPU resources from the scene. A reused mesh already has them and
                // only uploads the vertices written into its array.
                if (meshForScene == null)
                {
                    var meshName = Name is null ? null : Name + "_Mesh";

                    meshForScene = new TriangleMesh<PositionTextureColorVertex>(new3DMeshVertices, standardMesh.TriangleIndices, meshName);
                    meshForScene.InitializeSceneResources(scene);
                }
                else
                {
                    meshForScene.UpdateMesh();
                }

                // If GPU buffer creation failed, no item is made and the mesh is not recorded in
                // _created3DMeshes.
                if (meshForScene.VertexBuffer != null && meshForScene.IndexBuffer != null)
                {
                    var matricesDescriptorSets = scene.GetMemoryBlockDescriptorSets();


                    // The item comes from the scene's pool and is handed back to it at the next
                    // CollectRenderingItems or in Dispose, through
                    // _renderingItemsForScenePreparation.
                    var absoluteRenderingItem = RenderingItem.CreateFromSpriteBatch(this, GetSceneIfExists()!);
                    absoluteRenderingItem.MatricesDescriptorSets = matricesDescriptorSets;

                    absoluteRenderingItem.IndexBuffer = meshForScene.IndexBuffer.Buffer;
                    absoluteRenderingItem.IndexCount = standardMesh.IndexCount;
                    absoluteRenderingItem.VertexBuffer = meshForScene.VertexBuffer.Buffer;
                    absoluteRenderingItem.VertexBufferDescription = meshForScene.VertexBufferDescription;
                    absoluteRenderingItem.VertexCount = standardMesh.VertexCount;
                    absoluteRenderingItem.InstanceCount = 1;
                    absoluteRenderingItem.PrimitiveTopology = PrimitiveTopology.TriangleList;

                    spriteEffect.ApplyRenderingItemMaterial(absoluteRenderingItem, modelNode.Material!, renderingContext);

                    RenderingLayer.Add(absoluteRenderingItem, spriteEffect);

                    // Recording the mesh here makes it available for reuse, or disposal, at the
                    // next rebuild.
                    _created3DMeshes?.Add(meshForScene);
                    _renderingItemsForScenePreparation?.Add(absoluteRenderingItem);
                }
            }
        }
    }


    /// <summary>
    /// Creates the RenderingItems for the commands recorded between Begin and End and adds them to the RenderingLayer.
    /// Meshes and materials made for the previous commands are reused when they fit, the rest are disposed.
    /// </summary>
    internal void CollectRenderingItems(RenderingContext renderingContext)
    {
        // Does nothing before the first Begin, or while the scene has no GPU device.
        var scene = GetSceneIfExists();
        if (_spriteCommands == null || scene == null || scene.GpuDevice == null)
            return;

        // Items from the previous rebuild go back to the pool before new ones are made.
        if (_renderingItemsForScenePreparation != null)
        {
            foreach (var renderingItem in _renderingItemsForScenePreparation)
                scene.RenderingItemsPool.ReturnObject(renderingItem);
            _renderingItemsForScenePreparation.Clear();
        }
        else
        {
            _renderingItemsForScenePreparation = new List<RenderingItem>();
        }

        // The previous rebuild's meshes and materials become reuse candidates and new lists start
        // empty. Candidates not reused during the replay below are disposed at the end.
        _removed3DMeshes = _created3DMeshes ?? new List<TriangleMesh<PositionTextureColorVertex>>();
        _created3DMeshes = new List<TriangleMesh<PositionTextureColorVertex>>();
        _removed3DMaterials = _created3DMaterials ?? new List<StandardMaterial>();
        _created3DMaterials = new List<StandardMaterial>();

        // Read from the view each rebuild, so a DPI change takes effect on the next rebuild.
        _dpiScaleX = _sceneView?.DpiScaleX ?? 1f;
        _dpiScaleY = _sceneView?.DpiScaleY ?? 1f;
        // Defaults before replay: no anchor offset, unit factor (TopLeft), identity transform and
        // no texture, so these states never carry over from one rebuild to the next.
        _hasChangedPositions = true;
        _absoluteModeStartMatrix = Matrix3x2.Identity;

        var positionOffset = Vector2.Zero;
        var positionFactor = Vector2.One;
        var transform = Matrix3x2.Identity;
        GpuImage? spriteTexture = null;

        // State commands change the values used by later draw commands only, so the recording
        // order matters.
        foreach (var command in _spriteCommands)
        {
            switch (command)
            {
                // Holds until the next coordinate-center command; it applies to quads and text.
                case CoordinateCenterInfo2 coordinateCenter:
                    positionOffset = coordinateCenter.Offset;
                    positionFactor = coordinateCenter.Factor;
                    break;

                // Replaces the previous transform rather than combining with it. Only
                // AddQuadRenderingItem receives it, so text commands are placed without it.
                case SpriteTransformInfo2 transformInfo:
                    transform = transformInfo.transformMatrix;
                    break;

                case SetSpriteTextureInfo2 textureInfo:
                    spriteTexture = textureInfo.spriteTexture;
                    break;

                // This case must stay above the DrawSpriteInfo2 case: DrawTextInfo2 derives from
                // DrawSpriteInfo2 and would otherwise match the sprite case.
                case DrawTextInfo2 textInfo:
                    CreateSpriteMeshAndRenderingItem(renderingContext, textInfo, positionOffset, positionFactor);
                    break;

                // A sprite recorded before any SetSpriteTexture in the list matches no case and is
                // skipped.
                case DrawSpriteInfo2 spriteInfo when spriteTexture != null:
                    var spriteSize = spriteInfo.size;
                    // The scale-only DrawSprite overloads record a zero size, which means "use the
                    // texture's pixel size".
                    if (spriteSize.X <= 0 || spriteSize.Y <= 0)
                        spriteSize = new Vector2(spriteTexture.Width, spriteTexture.Height);
                    // For example, a 64x32 texture with scaleX = scaleY = 2 is drawn as 128x64.
                    spriteSize *= new Vector2(spriteInfo.scaleX, spriteInfo.scaleY);

                    AddQuadRenderingItem(renderingContext, scene, spriteInfo.destinationPosition, spriteSize, spriteInfo.rotationAngleDegrees, spriteInfo.useAbsoluteCoordinatesFlag,
                                         spriteInfo.colorMask, CreateOrGetStandardMaterial(spriteTexture), transform, positionOffset, positionFactor);
                    break;

                // Rectangles share the white material, so the quad's vertex color alone decides
                // their color.
                case DrawRectangleInfo2 rectangleInfo:
                    AddQuadRenderingItem(renderingContext, scene, rectangleInfo.position, rectangleInfo.size, rectangleInfo.rotationAngleDegrees, rectangleInfo.useAbsoluteCoordinatesFlag,
                                         rectangleInfo.color, CreateOrGetStandardMaterial(scene.GpuDevice), transform, positionOffset, positionFactor);
                    break;
            }
        }

        // Leftovers are meshes and materials that no command reused this time. Slots already taken
        // are null, which is why the calls use ?.
        foreach (var removedMesh in _removed3DMeshes)
            removedMesh?.Dispose();
        _removed3DMeshes.Clear();

        foreach (var removedMaterial in _removed3DMaterials)
            removedMaterial?.Dispose();
        _removed3DMaterials.Clear();

        // The rebuild is complete, so Update may notify again after a later resize.
        _shouldFinishCommitUnchangedObjects = false;
    }

    // Adds a quad (top-left position and size in pixels when useAbsoluteCoordinates, else relative to the view size)
    // rotated around its center, colored by color and textured by the material's texture.
    private void AddQuadRenderingItem(RenderingContext renderingContext, Scene scene, Vector2 topLeftPosition, Vector2 size, float rotationAngleDegrees, bool useAbsoluteCoordinates,
                                      Color4 color, StandardMaterial material, Matrix3x2 transform, Vector2 positionOffset, Vector2 positionFactor)
    {
        // Nothing is drawn into a zero-sized view; this also avoids dividing by zero in
        // ToClipSpace.
        var viewSize = new Vector2(renderingContext.FinalWidth, renderingContext.FinalHeight);
        if (viewSize.X <= 0 || viewSize.Y <= 0)
            return;

        Vector2 pixelPosition, pixelSize;
        // Absolute values are DPI-independent pixels scaled to physical pixels. Relative values
        // are fractions: (0.25, 0.5) on 800x600 gives (200, 300).
        if (useAbsoluteCoordinates)
        {
            var dpiScale = new Vector2(_dpiScaleX, _dpiScaleY);
            pixelPosition = topLeftPosition * dpiScale;
            pixelSize = size * dpiScale;
            // In absolute mode only a non-zero anchor offset (center, right or bottom) ties the
            // quad to the view size.
            _hasChangedAbsoluteCoordianteByViewSize |= positionOffset != Vector2.Zero;
        }
        else
        {
            pixelPosition = topLeftPosition * viewSize;
            pixelSize = size * viewSize;
            _hasChangedAbsoluteCoordianteByViewSize = true;
        }

        // With Right (factor -1, offset 1) on an 800-pixel view, x = 10 becomes -10 + 800 = 790
        // for the quad's top-left corner.
        pixelPosition = pixelPosition * positionFactor + positionOffset * viewSize;

        // The quad rotates about its center: corners are taken relative to the center, rotated,
        // moved back, and then the batch transform is applied in pixel space.
        var center = pixelPosition + pixelSize * 0.5f;
        var quadTransform = Matrix3x2.CreateTranslation(-pixelSize * 0.5f) *
                            Matrix3x2.CreateRotation(MathUtils.DegreesToRadians(rotationAngleDegrees)) *
                            Matrix3x2.CreateTranslation(center) *
                            transform;

        // Maps pixels to clip space with y flipped: pixel (200, 300) on 800x600 gives (-0.5, 0),
        // and pixel (0, 0) gives (-1, 1).
        Vector3 ToClipSpace(Vector2 corner)
        {
            var pixel = Vector2.Transform(corner, quadTransform);
            return new Vector3(pixel.X / viewSize.X * 2 - 1, 1 - pixel.Y / viewSize.Y * 2, 0);
        }

        // Corner order is top-left, top-right, bottom-left, bottom-right, with matching texture
        // coordinates; the index list relies on this order.
        var vertices = new[]
        {
            new PositionTextureColorVertex(ToClipSpace(new Vector2(0, 0)), new Vector2(0, 0), color),
            new PositionTextureColorVertex(ToClipSpace(new Vector2(pixelSize.X, 0)), new Vector2(1, 0), color),
            new PositionTextureColorVertex(ToClipSpace(new Vector2(0, pixelSize.Y)), new Vector2(0, 1), color),
            new PositionTextureColorVertex(ToClipSpace(pixelSize), new Vector2(1, 1), color),
        };

        TriangleMesh<PositionTextureColorVertex>? quadMesh = null;
        // Any previous four-vertex mesh fits, because every quad has the same layout and index
        // buffer.
        for (int i = 0; _removed3DMeshes != null && i < _removed3DMeshes.Count; i++)
        {
            var removedMesh = _removed3DMeshes[i];
            if (removedMesh?.Vertices != null && removedMesh.Vertices.Length == 4)
            {
                quadMesh = removedMesh;
                _removed3DMeshes[i] = null!;
                // Overwrites the reused mesh's vertices in place and uploads them; its index
                // buffer is already correct.
                Array.Copy(vertices, quadMesh.Vertices, 4);
                quadMesh.UpdateMesh();
                break;
            }
        }

        if (quadMesh == null)
        {
            // Two triangles, (0,1,2) and (2,1,3), cover the quad.
            quadMesh = new TriangleMesh<PositionTextureColorVertex>(vertices, new[] { 0, 1, 2, 2, 1, 3 }, Name is null ? null : Name + "_Quad");
            quadMesh.InitializeSceneResources(scene);
        }

        // Recorded before the buffer check, so even a mesh without GPU buffers is reused or
        // disposed at the next rebuild.
        _created3DMeshes?.Add(quadMesh);

        if (quadMesh.VertexBuffer == null || quadMesh.IndexBuffer == null)
            return;

        var spriteEffect = renderingContext.EffectsManager.GetDefault<SpriteEffect>();

        var renderingItem = RenderingItem.CreateFromSpriteBatch(this, scene);
        renderingItem.MatricesDescriptorSets = scene.GetMemoryBlockDescriptorSets();
        renderingItem.IndexBuffer = quadMesh.IndexBuffer.Buffer;
        renderingItem.IndexCount = 6;
        renderingItem.VertexBuffer = quadMesh.VertexBuffer.Buffer;
        renderingItem.VertexBufferDescription = quadMesh.VertexBufferDescription;
        renderingItem.VertexCount = 4;
        renderingItem.InstanceCount = 1;
        renderingItem.PrimitiveTopology = PrimitiveTopology.TriangleList;

        spriteEffect.ApplyRenderingItemMaterial(renderingItem, material, renderingContext);

        RenderingLayer.Add(renderingItem, spriteEffect);
        _renderingItemsForScenePreparation?.Add(renderingItem);
    }

    /// <summary>
    /// Returns one material per texture for this rebuild. Sprites sharing a texture share a
    /// material, and a material from the previous rebuild is reused before a new one is created.
    /// </summary>
    StandardMaterial CreateOrGetStandardMaterial(GpuImage texture)
    {
        StandardMaterial standardMaterial;

        // First search _created3DMaterials
        if (_created3DMaterials != null)
        {
            // The first search covers materials already handed out during this rebuild.
            foreach (var material in _created3DMaterials)
            {
                if (material.DiffuseTexture == texture)
                    return material;
            }
        }

        // Next resuse _removed3DMaterials
        if (_removed3DMaterials != null)
        {
            for (int i = 0; i < _removed3DMaterials.Count; i++)
            {
                var removedMaterial = _removed3DMaterials[i];
                // Nulling the slot takes the material out of the disposal list; adding it to the
                // created list keeps it for the next rebuild.
                if (removedMaterial is not null && removedMaterial.DiffuseTexture == texture)
                {
                    _removed3DMaterials[i] = null!;
                    _created3DMaterials?.Add(removedMaterial);   // add to _created3DMaterials so it can be Disposed in Dispose method
                    return removedMaterial;
                }
            }
        }

        // A new material samples the sprite texture with the Mirror sampler.
        standardMaterial = new StandardMaterial(texture, CommonSamplerTypes.Mirror);
        _created3DMaterials?.Add(standardMaterial);   // add to _created3DMaterials so it can be Disposed in Dispose method

        return standardMaterial;
    }


    /// <summary>
    /// Shared for every rectangle and created lazily on the first rectangle; the device parameter
    /// is only used for that first creation.
    /// </summary>
    StandardMaterial CreateOrGetStandardMaterial(VulkanDevice vulkanDevice)
    {
        if (_whiteMaterial != null)
            return _whiteMaterial;

        // We do not have a StandardMaterial that we can use with white texture
        var whiteTexture = TextureFactory.Create1x1Texture(vulkanDevice, Color4.White, "SpriteBatch");
        // The material owns the 1x1 texture it was built with, which Dispose releases through
        // DisposeWithTexture.
        _whiteMaterial = new StandardMaterial(whiteTexture, CommonSamplerTypes.Mirror, "SpriteBatch");

        return _whiteMaterial;
    }

    /// <summary>
    /// Guard for every recording method. The attribute tells the compiler that _spriteCommands is
    /// non-null after it returns.
    /// </summary>
    [MemberNotNull(nameof(_spriteCommands))]
    void EnsureCanSetCommands()
    {
        if (!_isInBeginEndBlock || _spriteCommands == null)
            throw new InvalidOperationException("Batch is not between Begin - End block");
    }

    /// <summary>
    /// Rejects zero, negative or otherwise invalid sizes with a warning, so measured text that
    /// would produce no geometry is not recorded.
    /// </summary>
    bool ValidateSize(Vector2 size)
    {
        if (!size.X.IsNonZeroPositive() || !size.Y.IsNonZeroPositive())
        {
            Log.Warn?.Write($"Invalid size parameter {size.X} {size.Y}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Throws if no texture was set since Begin; the message is shared with the Begin-End guard.
    /// </summary>
    void EnsureSpriteTexture()
    {
        if (_setSpriteCount == 0)
            throw new InvalidOperationException("Batch is not between Begin - End block");
    }

    /// <summary>
    /// Absolute coordinates need DPI scale and the view size, which only a SceneView provides.
    /// </summary>
    void EnsureScene(bool useAbsoluteCoordinates)
    {
        if (useAbsoluteCoordinates && _sceneView is null)
            throw new InvalidOperationException("The SpriteBatch do not support absolute coordinates. Create the SpriteBatch from CreateOverlaySpriteBatch method from SceneView to support absolute coordinates.");
    }

    // Used to specify which texture to use for DrawSprite commands
    public void SetSpriteTexture(GpuImage spriteTexture)
    {
        EnsureCanSetCommands();

        _spriteCommands.Add(new SetSpriteTextureInfo2(spriteTexture));
        // Sprites drawn later use the texture of the last preceding SetSpriteTexture in the
        // command list.
        _setSpriteCount++;
    }

    /// <summary>
    /// Records a sprite of the texture's own size times scaleX/scaleY, with a white color mask; the
    /// size is resolved in CollectRenderingItems.
    /// </summary>
    public void DrawSprite(Vector2 topLeftPosition, float scaleX = 1f, float scaleY = 1f, float rotationAngleDegrees = 0)
    {
        EnsureCanSetCommands();
        EnsureSpriteTexture();

        // The zero size is the signal that CollectRenderingItems uses to substitute the texture
        // size.
        var commandStruct = new DrawSpriteInfo2(topLeftPosition, new Vector2(0, 0), new Vector2(0, 0), new Vector2(1, 1), Color4.White, _isUsingAbsoluteCoordinates) 
                            { scaleX = scaleX, scaleY = scaleY, rotationAngleDegrees = rotationAngleDegrees };

        _spriteCommands.Add(commandStruct);
        _drawSpriteCommandsCount++;
    }

    /// <summary>
    /// Like the overload above, but tinted by colorMask.
    /// </summary>
    public void DrawSprite(Vector2 topLeftPosition, Color4 colorMask, float scaleX = 1f, float scaleY = 1f, float rotationAngleDegrees = 0, bool isPreMultipliedAlpha = false)
    {
        EnsureCanSetCommands();
        EnsureSpriteTexture();

        // colorMask is a by-value copy, so premultiplying it does not change the caller's value.
        if (!isPreMultipliedAlpha)
            colorMask.Premultiply();

        var commandStruct = new DrawSpriteInfo2(topLeftPosition, new Vector2(0, 0), new Vector2(0, 0), new Vector2(1, 1), Color4.White, _isUsingAbsoluteCoordinates)
                            { scaleX = scaleX, scaleY = scaleY, rotationAngleDegrees = rotationAngleDegrees, colorMask = colorMask };

        _spriteCommands.Add(commandStruct);
        _drawSpriteCommandsCount++;
    }

    /// <summary>
    /// Records a sprite stretched to spriteSize, in pixels or in fractions of the view depending on
    /// the current mode. A zero or negative component still falls back to the texture size.
    /// </summary>
    public void DrawSprite(Vector2 topLeftPosition, Vector2 spriteSize, float rotationAngleDegrees = 0)
    {
        EnsureCanSetCommands();
        EnsureSpriteTexture();

        var commandStruct = new DrawSpriteInfo2(topLeftPosition, spriteSize, new Vector2(0, 0), new Vector2(1, 1), Color4.White, _isUsingAbsoluteCoordinates)
                            { rotationAngleDegrees = rotationAngleDegrees };

        _spriteCommands.Add(commandStruct);
        _drawSpriteCommandsCount++;
    }

    /// <summary>
    /// Sized sprite tinted by colorMask; it is premultiplied here unless the caller marks it as
    /// already premultiplied.
    /// </summary>
    public void DrawSprite(Vector2 topLeftPosition, Vector2 spriteSize, Color4 colorMask, float rotationAngleDegrees = 0, bool isPreMultipliedAlpha = false)
    {
        EnsureCanSetCommands();
        EnsureSpriteTexture();

        if (!isPreMultipliedAlpha)
            colorMask.Premultiply();

        var commandStruct = new DrawSpriteInfo2(topLeftPosition, spriteSize, new Vector2(0, 0), new Vector2(1, 1), Color4.White, _isUsingAbsoluteCoordinates)
                            { rotationAngleDegrees = rotationAngleDegrees, colorMask = colorMask };

        _spriteCommands.Add(commandStruct);
        _drawSpriteCommandsCount++;
    }


    /// <summary>
    /// A color-filled rectangle drawn with the shared white material. It needs no SetSpriteTexture
    /// and counts toward the sprite-command total.
    /// </summary>
    public void DrawRectangle(Vector2 topLeftPosition, Vector2 size, Color4 color, float rotationAngleDegrees = 0, bool isPreMultipliedAlpha = false)
    {
        EnsureCanSetCommands();

        if (!isPreMultipliedAlpha)
            color.Premultiply();

        // The rectangle captures the absolute/relative mode that is current at the time of
        // recording.
        var commandStruct = new DrawRectangleInfo2(topLeftPosition, size, color, _isUsingAbsoluteCoordinates, rotationAngleDegrees);

        _spriteCommands.Add(commandStruct);
        _drawSpriteCommandsCount++;
    }

    /// <summary>
    /// Records text without a background. The text size is measured now so the rotation center and
    /// the size check use the current font and maxWidth.
    /// </summary>
    public void DrawBitmapText(string text, Vector2 topLeftPosition, float fontSize, Color4 textColor,
                               float scaleX = 1f, float scaleY = 1f, float maxWidth = 0, float rotationAngleDegrees = 0,
                               bool isPreMultipliedAlpha = false, BitmapTextCreator? bitmapTextCreator = null)
    {
        EnsureCanSetCommands();
        
        // Empty or null text is ignored silently and records no command.
        if (string.IsNullOrEmpty(text))
            return;

        // With no creator given, the scene's default creator is used; it is stored in the command
        // so measuring and mesh building use the same font.
        if (bitmapTextCreator == null)
            bitmapTextCreator = BitmapTextCreator.GetDefaultBitmapTextCreator(GetSceneIfExists()!);

        // maxWidth is passed on so the measured size includes line wrapping.
        var textSize = bitmapTextCreator.GetTextSize(text, fontSize, maxWidth);

        // A text whose measured size is not positive is logged and dropped.
        if (!ValidateSize(textSize))
            return;

        if (!isPreMultipliedAlpha)
            textColor.Premultiply();

        // The zero source offset and unit source scale are placeholders required by the base
        // sprite constructor.
        var commandStruct = new DrawTextInfo2(text, fontSize, bitmapTextCreator, topLeftPosition,
                                                                    textSize,
                                                                    new Vector2(0, 0),
                                                                    new Vector2(1, 1),
                                                                    textColor, _isUsingAbsoluteCoordinates)
                            {
                                scaleX = scaleX,
                                scaleY = scaleY,
                                rotationAngleDegrees = rotationAngleDegrees,
                                maxWidth = maxWidth
                            };

        _spriteCommands.Add(commandStruct);
        _drawTextCommandsCount++;
    }

    /// <summary>
    /// Variant with margins and an optional background rectangle sized to the text plus the
    /// margins.
    /// </summary>
    public void DrawBitmapText(string text, Vector2 topLeftPosition, float fontSize, Color4 textColor,
                               Color4 backgroundColor,
                               float marginLeft = 0, float marginTop = 0, float marginRight = 0, float marginBottom = 0,
                               float scaleX = 1f, float scaleY = 1f, float maxWidth = 0, float rotationAngleDegrees = 0,
                               bool isPreMultipliedAlpha = false, BitmapTextCreator? bitmapTextCreator = null)
    {
        EnsureCanSetCommands();

        if (string.IsNullOrEmpty(text))
            return;

        if (bitmapTextCreator == null)
            bitmapTextCreator = BitmapTextCreator.GetDefaultBitmapTextCreator(GetSceneIfExists()!);

        var textSize = bitmapTextCreator.GetTextSize(text, fontSize, maxWidth);

        if (!ValidateSize(textSize))
            return;

        if (!isPreMultipliedAlpha)
        {
            textColor.Premultiply();
            backgroundColor.Premultiply();
        }

        // A fully transparent background records no rectangle.
        if (backgroundColor != Color4.Transparent)
        {
            // For example, a 100x20 text at scale 1 with 5-pixel margins on every side gives a
            // 110x30 background.
            var backgroundSize = new Vector2(textSize.X * scaleX + marginLeft + marginRight, textSize.Y * scaleY + marginTop + marginBottom);
            // Recorded before the text command, so its rendering item is added to the layer before
            // the text items. It shares the text's top-left corner and rotation.
            var backgroundCommandStruct = new DrawRectangleInfo2(topLeftPosition, backgroundSize, backgroundColor, _isUsingAbsoluteCoordinates, rotationAngleDegrees) { isBackground = true };

            _spriteCommands.Add(backgroundCommandStruct);
            _drawSpriteCommandsCount++;
        }

        // The left and top margins shift the text inside the background during
        // CreateSpriteMeshAndRenderingItem.
        var commandStruct = new DrawTextInfo2(text, fontSize, bitmapTextCreator, topLeftPosition,
                                                                    textSize,
                                                                    new Vector2(0, 0),
                                                                    new Vector2(1, 1),
                                                                    textColor, 
                                                                    _isUsingAbsoluteCoordinates)
                            {
                                scaleX = scaleX,
                                scaleY = scaleY,
                                rotationAngleDegrees = rotationAngleDegrees,
                                marginLeft = marginLeft,
                                marginTop = marginTop,
                                marginRight = marginRight, 
                                marginBottom = marginBottom,
                                maxWidth = maxWidth,
                            };

        _spriteCommands.Add(commandStruct);
        _drawTextCommandsCount++;
    }

    /// <summary>
    /// Measures text without recording anything, so it also works outside Begin-End.
    /// </summary>
    public Vector2 GetBitmapTextSize(string text, float fontSize, float maxWidth = 0, BitmapTextCreator? bitmapTextCreator = null)
    {
        if (bitmapTextCreator == null)
            bitmapTextCreator = BitmapTextCreator.GetDefaultBitmapTextCreator(GetSceneIfExists()!);

        var textSize = bitmapTextCreator.GetTextSize(text, fontSize, maxWidth);

        return textSize;
    }

    /// <summary>
    /// Returns the center set by the last SetCoordinateCenter since Begin, or TopLeft.
    /// </summary>
    public PositionTypes GetCoordinateCenter()
    {
        return _coordinateCenterPosition;
    }

    /// <summary>
    /// Records a coordinate-center change that moves the origin and the axis direction for the draw
    /// commands after it.
    /// </summary>
    public void SetCoordinateCenter(PositionTypes centerPosition)
    {
        EnsureCanSetCommands();

        // Repeating the current center records nothing, which keeps the command list short.
        if (_coordinateCenterPosition == centerPosition)
            return;

        float positionCenterOffsetX, positionCenterFactorX;
        // Left is checked before Right and Top before Bottom. If neither flag is set on an axis,
        // that axis is centered: offset 0.5 and factor 1, measuring from the middle of the view.
        if (centerPosition.HasFlag(PositionTypes.Left))
        {
            positionCenterOffsetX = 0; // no offset
            positionCenterFactorX = 1;
        }
        else if (centerPosition.HasFlag(PositionTypes.Right))
        {
            positionCenterOffsetX = 1;
            positionCenterFactorX = -1;
        }
        else
        {
            positionCenterOffsetX = 0.5f;
            positionCenterFactorX = 1;
        }

        // For example, BottomRight gives offset (1, 1) and factor (-1, -1): positions are measured
        // leftward and upward from the bottom-right corner.
        float positionCenterOffsetY, positionCenterFactorY;
        if (centerPosition.HasFlag(PositionTypes.Top))
        {
            positionCenterOffsetY = 0;
            positionCenterFactorY = 1;
        }
        else if (centerPosition.HasFlag(PositionTypes.Bottom))
        {
            positionCenterOffsetY = 1;
            positionCenterFactorY = -1;
        }
        else
        {
            positionCenterOffsetY = 0.5f;
            positionCenterFactorY = 1;
        }

        // The offset is a fraction of the view size; CollectRenderingItems scales it to pixels or
        // uses it directly, depending on the draw command's mode.
        _spriteCommands.Add(new CoordinateCenterInfo2(
            Offset: new Vector2(positionCenterOffsetX, positionCenterOffsetY), 
            Factor: new Vector2(positionCenterFactorX, positionCenterFactorY)));

        // Updated only after recording, so GetCoordinateCenter and the early return match what is
        // in the list.
        _coordinateCenterPosition = centerPosition;
    }

    /// <summary>
    /// Records a transform applied in pixel space to later sprite and rectangle quads, after their
    /// own rotation. The ref overload avoids copying the matrix on the call.
    /// </summary>
    public void SetTransform(ref Matrix3x2 transformMatrix)
    {
        EnsureCanSetCommands();
        _spriteCommands.Add(new SpriteTransformInfo2(transformMatrix));
    }

    /// <summary>
    /// Same as the ref overload, for callers holding a matrix value.
    /// </summary>
    public void SetTransform(Matrix3x2 transformMatrix)
    {
        EnsureCanSetCommands();
        _spriteCommands.Add(new SpriteTransformInfo2(transformMatrix));
    }

    /// <summary>
    /// Releases pooled items, meshes and materials. The batch must not be drawn or collected
    /// afterward.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Managed cleanup runs only when disposing is true. The finalizer path touches only _dummyMesh
    /// because the other objects may already be finalized.
    /// </summary>
    private void Dispose(bool disposing)
    {
        // Dispose managed components
        if (disposing)
        {
            // Items go back to the scene's pool instead of being destroyed; this requires the
            // scene to still be reachable.
            if (_renderingItems != null)
            {
                var scene = GetSceneIfExists()!;
                foreach (var renderingItem in _renderingItems)
                {
                    scene.RenderingItemsPool.ReturnObject(renderingItem);
                }

                _renderingItems = null;
            }

            if (_renderingItemsForScenePreparation != null)
            {
                var scene = GetSceneIfExists()!;
                foreach (var renderingItem in _renderingItemsForScenePreparation)
                {
                    scene.RenderingItemsPool.ReturnObject(renderingItem);
                }

                _renderingItemsForScenePreparation = null;
            }

            if (_created3DMeshes != null)
            {
                foreach (var mesh in _created3DMeshes)
                {
                    mesh.Dispose();
                }
                _created3DMeshes = null;
            }

            // DisposeWithTexture also frees the 1x1 white texture, which only this material uses.
            if (_whiteMaterial != null)
            {
                _whiteMaterial.DisposeWithTexture();
                _whiteMaterial = null;
            }

            // Sprite materials are disposed without their textures; the textures come from the
            // caller through SetSpriteTexture.
            if (_created3DMaterials != null)
            {
                foreach (var material in _created3DMaterials)
                {
                    material.Dispose();
                }

                _created3DMaterials = null;
            }

            // Materials still in the removed list are not disposed here; the list reference is
            // only dropped.
            _removed3DMaterials = null;
        }

        // Dispose unmanaged components
        if (_dummyMesh != null)
        {
            _dummyMesh.Dispose();
            _dummyMesh = null;
        }
    }

    /// <summary>
    /// Command that replaces the quad transform for the draw commands after it in the list.
    /// </summary>
    [DebuggerDisplay("SpriteTransformInfo({TransformMatrix}")]
    private class SpriteTransformInfo2
    {
        public Matrix3x2 transformMatrix;

        public SpriteTransformInfo2(Matrix3x2 transformMatrix)
        {
            this.transformMatrix = transformMatrix;
        }
    }

    /// <summary>
    /// Command that selects the texture for later DrawSprite commands.
    /// </summary>
    [DebuggerDisplay("SetSpriteTextureInfo('{SpriteTexture}'")]
    private class SetSpriteTextureInfo2
    {
        public GpuImage spriteTexture;

        public SetSpriteTextureInfo2(GpuImage spriteTexture)
        {
            this.spriteTexture = spriteTexture;
        }
    }

    /// <summary>
    /// Sprite draw command. A zero size means the texture size, and scaleX/scaleY multiply the
    /// resolved size. It is also the base class of text commands.
    /// </summary>
    [DebuggerDisplay("DrawSpriteInfo(DestinationPosition: {DestinationPosition}")]
    private class DrawSpriteInfo2
    {
        public Vector2 destinationPosition;
        public Vector2 size;
        public Vector2 sourceOffset;
        public Vector2 sourceScale;
        public Color4 colorMask;
        public float rotationAngleDegrees;
        public bool useAbsoluteCoordinatesFlag;
        /// <summary>
        /// Initializers give 1 so commands built without an explicit scale are not scaled.
        /// </summary>
        public float scaleX = 1f;
        public float scaleY = 1f;

        public DrawSpriteInfo2()
        {
        }

        public DrawSpriteInfo2(Vector2 destinationPosition, Vector2 size, Vector2 sourceOffset, Vector2 sourceScale, Color4 colorMask, bool useAbsoluteCoordinatesFlag)
        {
            this.destinationPosition = destinationPosition;
            this.size = size;
            this.sourceOffset = sourceOffset;
            this.sourceScale = sourceScale;
            this.colorMask = colorMask;
            this.useAbsoluteCoordinatesFlag = useAbsoluteCoordinatesFlag;
        }
    }

    /// <summary>
    /// Text command: measured size in the inherited size field, plus font, creator, margins and
    /// wrapping width.
    /// </summary>
    [DebuggerDisplay("DrawTextInfo('{Text}'")]
    private class DrawTextInfo2 : DrawSpriteInfo2
    {
        public string text;
        public float fontSize;
        public BitmapTextCreator bitmapTextCreator;
        public float marginLeft;
        public float marginTop;
        public float marginRight;
        public float marginBottom;
        public float maxWidth;

        public DrawTextInfo2(string text, float fontSize, BitmapTextCreator bitmapTextCreator, Vector2 destinationPosition, Vector2 size, Vector2 sourceOffset, Vector2 sourceScale, Color4 colorMask, bool useAbsoluteCoordinatesFlag)
            : base(destinationPosition, size, sourceOffset, sourceScale, colorMask, useAbsoluteCoordinatesFlag)
        {
            this.text = text;
            this.fontSize = fontSize;
            this.bitmapTextCreator = bitmapTextCreator;
        }
    }

    /// <summary>
    /// Rectangle command. isBackground marks rectangles created by DrawBitmapText for a text
    /// background.
    /// </summary>
    [DebuggerDisplay("DrawRectangleInfo(Position: {Position}; Size: {Size}")]
    private class DrawRectangleInfo2
    {
        public Vector2 position;
        public Vector2 size;
        public Color4 color;
        public bool useAbsoluteCoordinatesFlag;
        public float rotationAngleDegrees;
        public bool isBackground;

        public DrawRectangleInfo2(Vector2 position, Vector2 size, Color4 color, bool useAbsoluteCoordinatesFlag, float rotationAngleDegrees)
        {
            this.position = position;
            this.size = size;
            this.color = color;
            this.useAbsoluteCoordinatesFlag = useAbsoluteCoordinatesFlag;
            this.rotationAngleDegrees = rotationAngleDegrees;
        }
    }

    /// <summary>
    /// Coordinate-center command: Offset is the origin as a fraction of the view, and Factor is +1
    /// or -1 per axis.
    /// </summary>
    [DebuggerDisplay("CoordinateCenterInfo(Offset: {Offset}; Factor: {Factor}")]
    private record CoordinateCenterInfo2(Vector2 Offset, Vector2 Factor);
}
