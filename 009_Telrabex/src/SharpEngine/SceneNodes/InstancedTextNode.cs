using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

using Buffer = Telrabex.Vulkan.Buffer;

namespace Telrabex.SharpEngine.SceneNodes
{
    /// <summary>
    /// Represents a node that can display 2D or 3D text. Letters of the text are displayed with instanced quads (or triangles)
    /// that display the corresponding character texture that is generated from BitmapFont.
    /// </summary>
    public class InstancedTextNode : RenderedNode, IInstancedNode
    {
        private static readonly string LogCategoryName = typeof(InstancedTextNode).FullName;

        private readonly BitmapFont _bitmapFont;
        private readonly IBitmapIO? _bitmapIO;

        private readonly Material?[] _fontPageMaterials;
        private StandardEffect? _standardEffect;

        private Vector3 _textDirection;
        private Vector3 _upDirection;
        private Vector3 _normalDirection;

        private readonly List<InstancedText> _instancedTexts = new List<InstancedText>();
        private readonly List<GlyphInstanceBatch> _instancedTexts_Chars = new List<GlyphInstanceBatch>();
        private readonly Dictionary<char, int> _characterIndexes = new Dictionary<char, int>();
        private readonly List<int> _texturePageIndices = new List<int>();
        private readonly List<int> _indexInTexturePages = new List<int>();
        private readonly List<int> _linesIndicesToAdjust = new List<int>();

        private bool _isUpdatePositionsAndSizesNeeded;
        private WorldColorInstanceData[]? _emptyTextInstanceData;
        private int _maxInstancesCount;

        private float _alphaClipThreshold = 0.5f;
        private bool _isSolidColorMaterial = true;

        /// <summary>
        /// Gets the font family name used for this InstancedTextNode
        /// </summary>
        public string FontFamily => _bitmapFont.FamilyName;

        /// <summary>
        /// Gets the total number of displayed characters
        /// </summary>
        public int CharactersCount => _instancedTexts_Chars.Sum(batch => batch.instances.Count - batch.pendingIndices.Count);

        /// <summary>
        /// Gets or sets the float value that defines the threshold value to use for Alpha testing.
        /// When the alpha value of an pixel is less than this value, then the pixel will be discarded (i.e. clipped) and not show on the screen.
        /// </summary>
        public float AlphaClipThreshold
        {
            get { return _alphaClipThreshold; }
            set
            {
                // Exact comparison: only a changed value reaches the materials.
                if (_alphaClipThreshold == value)
                    return;

                _alphaClipThreshold = value;

                // Only materials that already exist are updated here. Pages created later take the
                // value in CreateFontPageMaterial.
                foreach (var material in _fontPageMaterials)
                {
                    if (material is IDiffuseTextureMaterial diffuseTextureMaterial)
                        diffuseTextureMaterial.AlphaClipThreshold = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag if kerning is used for text character position calculation.
        /// By defaullt kerning is used, but it can be disabled when exact character spacing is required (e.g. for text on 3D tube surface).
        /// </summary>
        public bool IsKerningUsed { get; set; } = true;

        /// <summary>
        /// Gets or sets an optional additional character space in local coordinate system.
        /// The value is added to all character InstancedText.XAdvance values.
        /// Note that the updated value is applied the next time text positions are calculated with the Update method.
        /// </summary>
        public float AdditionalCharacterSpace { get; set; }

        /// <summary>
        /// Gets or sets an optional additional line space in local coordinate system.
        /// The value is added to the bitmap font LineHeight value that defines the height of a single line.
        /// Note that the updated value is applied the next time text positions are calculated with the Update method.
        /// </summary>
        public float AdditionalLineSpace { get; set; }

        /// <summary>
        /// Gets or sets an optional character that is used when an unknown character is request is used in the BitmapFont.
        /// The default value is space.
        /// </summary>
        public char UnknownChar { get; set; } = ' ';

        /// <summary>
        /// Gets or sets a boolean value that specifies if the BitmapFont pages should be cached in the GPU memory.
        /// The default value is true.
        /// </summary>
        public bool CacheFontGpuImages { get; set; } = true;

        /// <summary>
        /// Gets or sets a value that specifies if texts in this InstancedTextNode are solid color texts (with FontColor set to White)
        /// or multi-color texts where each character has its own color (FontColor is set to Transparent, each character is displayed with its own color).
        /// </summary>
        public bool IsSolidColorMaterial
        {
            get { return _isSolidColorMaterial; }
            set
            {
                if (_isSolidColorMaterial == value)
                    return;

                _isSolidColorMaterial = value;

                NotifyChange(SceneNodeDirtyFlags.MaterialChanged);

                // Before scene initialization _standardEffect is null and this returns early. The
                // flag is then applied when the materials are created.
                UpdateStandardEffectMaterial();
            }
        }


        /// <summary>
        /// Initializes a new InstancedTextNode for the specified bitmapFont.
        /// </summary>
        /// <param name="bitmapFont">A BitmapFont instance that defines how individual characters are rendered</param>
        /// <param name="bitmapIO">IBitmapIO interface to use to read texture image from file</param>
        /// <param name="name">Name of the node</param>
        /// <exception cref="System.ArgumentNullException">Thrown when bitmapFont is null</exception>
        public InstancedTextNode(BitmapFont bitmapFont, IBitmapIO? bitmapIO = null, string? name = null)
            : base(name)
        {
            ArgumentNullException.ThrowIfNull(bitmapFont, nameof(bitmapFont));

            _bitmapFont = bitmapFont;
            _bitmapIO = bitmapIO;

            _fontPageMaterials = new Material[bitmapFont.Pages.Length];

            // Default values
            _textDirection = new Vector3(1, 0, 0);
            _upDirection = new Vector3(0, 1, 0);

            _normalDirection = new Vector3(0, 0, 1);
        }

        /// <summary>
        /// Initializes a new InstancedTextNode with the specified bitmapFont and isSolidColorMaterial.
        /// </summary>
        /// <param name="bitmapFont">A BitmapFont instance that defines how individual characters are rendered</param>
        /// <param name="isSolidColorMaterial">Boolean flag that specifies if text is display with a single color for all text characters
        /// or if each character can have its own color.</param>
        /// <param name="bitmapIO">IBitmapIO interface to use to read texture image from file</param>
        /// <param name="name">Name of the node</param>
        /// <exception cref="System.ArgumentNullException">Thrown when bitmapFont is null</exception>
        public InstancedTextNode(BitmapFont bitmapFont, bool isSolidColorMaterial, IBitmapIO? bitmapIO = null, string? name = null)
            : this(bitmapFont, bitmapIO, name)
        {
            IsSolidColorMaterial = isSolidColorMaterial;
        }

        /// <summary>
        /// Initializes a new InstancedTextNode with the specified bitmapFont, textDirection and upDirection.
        /// </summary>
        /// <param name="bitmapFont">A BitmapFont instance that defines how individual characters are rendered</param>
        /// <param name="textDirection">Text direction in local space</param>
        /// <param name="upDirection">Up direction in local space</param>
        /// <param name="bitmapIO">IBitmapIO interface to use to read texture image from file</param>
        /// <param name="name">Name of the node</param>
        /// <exception cref="System.ArgumentNullException">Thrown when bitmapFont is null</exception>
        public InstancedTextNode(BitmapFont bitmapFont, Vector3 textDirection, Vector3 upDirection, IBitmapIO? bitmapIO = null, string? name = null)
            : this(bitmapFont, bitmapIO, name)
        {
            SetTextDirection(textDirection, upDirection);
        }

        /// <summary>
        /// Initializes a new InstancedTextNode with the specified bitmapFont, textDirection and upDirection.
        /// </summary>
        /// <param name="bitmapFont">A BitmapFont instance that defines how individual characters are rendered</param>
        /// <param name="isSolidColorMaterial">Boolean flag that specifies if text is display with a single color for all text characters
        /// or if each character can have its own color.</param>
        /// <param name="textDirection">Text direction in local space</param>
        /// <param name="upDirection">Up direction in local space</param>
        /// <param name="bitmapIO">IBitmapIO interface to use to read texture image from file</param>
        /// <param name="name">Name of the node</param>
        /// <exception cref="System.ArgumentNullException">Thrown when bitmapFont is null</exception>
        public InstancedTextNode(BitmapFont bitmapFont, bool isSolidColorMaterial, Vector3 textDirection, Vector3 upDirection, IBitmapIO? bitmapIO = null, string? name = null)
            : this(bitmapFont, bitmapIO, name)
        {
            IsSolidColorMaterial = isSolidColorMaterial;
            SetTextDirection(textDirection, upDirection);
        }

        /// <summary>
        /// SetTextDirection sets the text direction vector and up vector.
        /// </summary>
        /// <param name="textDirection">text direction vector</param>
        /// <param name="upDirection">up direction vector</param>
        public void SetTextDirection(Vector3 textDirection, Vector3 upDirection)
        {
            // A zero vector yields NaN components after normalizing, and parallel vectors yield a
            // zero normal. The normal follows the right-hand rule, so the defaults give (0, 0, 1).
            textDirection = Vector3.Normalize(textDirection);
            upDirection = Vector3.Normalize(upDirection);

            _textDirection = textDirection;
            _upDirection = upDirection;
            _normalDirection = Vector3.Cross(textDirection, upDirection);
        }

        /// <summary>
        /// AddText adds a text
        /// </summary>
        /// <param name="text">text to draw</param>
        /// <param name="color">color</param>
        /// <param name="position">position</param>
        /// <param name="fontSize">font size</param>
        /// <param name="hasBackSide">Boolean flag that specifies if the specified text has also a back side</param>
        /// <returns>The created InstancedText</returns>
        public InstancedText AddText(string text, Color4 color, Vector3 position, float fontSize, bool hasBackSide = true)
        {
            CheckIfDisposed();

            if (string.IsNullOrEmpty(text))
                throw new System.ArgumentException("The specified text is null of empty", nameof(text));


            var textIndex = _instancedTexts.Count;

            // The current directions are handed to the new text, and LayoutText reads them from
            // the text, not from this node. A later SetTextDirection therefore affects only texts
            // added afterwards.
            var instancedText = new InstancedText(this, textIndex, text, position, _textDirection, _upDirection, _normalDirection, fontSize, color, hasBackSide);
            _instancedTexts.Add(instancedText);

            // Layout runs immediately so the text gets its indices and size. GPU buffers are
            // filled later, in OnUpdate or CollectRenderingItems, because of the flag set below.
            LayoutText(instancedText, text);

            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundingBoxChanged);

            NotifyChange(SceneNodeDirtyFlags.ChildBoundingBoxChanged | SceneNodeDirtyFlags.MeshChanged);
            _isUpdatePositionsAndSizesNeeded = true;

            return instancedText;
        }

        /// <summary>
        /// Removes the specified instancedText that was previously created from this node
        /// </summary>
        /// <param name="instancedText">instancedText to remove</param>
        public void RemoveText(InstancedText? instancedText)
        {
            if (instancedText == null)
                return;

            // When Detach returns false, neither the instance data nor the text list is touched.
            if (!instancedText.Detach(this))
                return;

            RemoveCharacters(instancedText);
            _instancedTexts.Remove(instancedText);
        }

        /// <summary>
        /// Removes all texts that were previously created from this node
        /// </summary>
        public void RemoveAllTexts()
        {
            for (int t = _instancedTexts.Count - 1; t >= 0; t--)
            {
                var instancedText = _instancedTexts[t];

                if (instancedText.Detach(this))
                {
                    RemoveCharacters(instancedText);
                }
            }

            _instancedTexts.Clear();
        }

        /// <summary>
        /// OnInitializeSceneResources is called when this node is added to the specified scene.
        /// It is also called when the node is added to a SceneNode that is already added to the scene
        /// (the method is called also for all child nodes that are added to that already added SceneNode).
        /// <para>
        /// This method needs to recreate/recalculate all scene resources that are exclusively used by the current GPUDevice.
        /// This is needed because the same SceneNode instance can be used with different GPU devices.
        /// InitializeSceneResources calls this method when needed.
        /// </para>
        /// </summary>
        /// <param name="scene">Scene object where this SceneNode will be added to</param>
        /// <param name="gpuDevice">GPU device that will be used to create resources</param>
        protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
        {
            // The order matters. The effect must be fetched before UpdateStandardEffectMaterial
            // and UpdateContent, because those create materials and write their instance data
            // through it.
            _standardEffect = scene.EffectsManager.GetDefault<StandardEffect>();
            UpdateStandardEffectMaterial();


            UpdateContent(scene, gpuDevice);

            base.OnInitializeSceneResources(scene, gpuDevice);
        }

        /// <summary>
        /// Called when the IsVisible value was changed. Updates RenderingItem's IsVisible value.
        /// </summary>
        /// <param name="newIsVisible"></param>
        protected override void OnIsVisibleChanged(bool newIsVisible)
        {
            foreach (var instancedTextItem in _instancedTexts_Chars)
            {
                if (instancedTextItem.renderingItem != null)
                    instancedTextItem.renderingItem.IsVisible = newIsVisible;

                if (instancedTextItem.filteredRenderingItem != null)
                    instancedTextItem.filteredRenderingItem.IsVisible = newIsVisible;
            }

            base.OnIsVisibleChanged(newIsVisible);
        }

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        protected override void OnWorldMatrixChanged()
        {
            Scene?.UpdateSceneNodeWorldMatrixData(this);


            foreach (var instancedTextItem in _instancedTexts_Chars)
            {
                var renderingItem = instancedTextItem.renderingItem;
                if (renderingItem != null)
                {
                    // Cached rendering items keep their own copy of the matrix index and
                    // descriptor sets, so both must be refreshed whenever the scene reassigns
                    // them.
                    renderingItem.MatrixIndex = MatrixIndex;
                    renderingItem.MatricesDescriptorSets = DescriptorSets;
                }

                renderingItem = instancedTextItem.filteredRenderingItem;
                if (renderingItem != null)
                {
                    renderingItem.MatrixIndex = MatrixIndex;
                    renderingItem.MatricesDescriptorSets = DescriptorSets;
                }
            }

            base.OnWorldMatrixChanged();
        }

        /// <summary>
        /// Called when UpdateBoundingBox is called and recalculates the LocalBoundingBox property.
        /// </summary>
        protected override void UpdateLocalBoundingBox()
        {
            var newBoundingBox = BoundingBox.Undefined;

            foreach (var text in _instancedTexts)
            {
                var textBoundingBox = text.GetBoundingBox();
                newBoundingBox.Add(textBoundingBox);
            }

            // When there are no texts, the box stays undefined and is not transformed.
            if (!newBoundingBox.IsUndefined && Transform != null && !Transform.IsIdentity)
                newBoundingBox.Transform(Transform.Value);

            if (newBoundingBox != localBoundingBox)
            {
                localBoundingBox = newBoundingBox;
                NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
            }

            base.UpdateLocalBoundingBox();
        }

        /// <summary>
        /// Returns the center of the bounding box of all texts (transformed by this node's Transform when applyTransformation is true).
        /// </summary>
        public override Vector3 GetCenterPosition(bool applyTransformation = true, bool updateIfDirty = true)
        {
            var textsBoundingBox = BoundingBox.Undefined;

            foreach (var text in _instancedTexts)
                textsBoundingBox.Add(text.GetBoundingBox());

            if (textsBoundingBox.IsUndefined)
                return Vector3.Zero;

            var centerPosition = textsBoundingBox.GetCenterPosition();

            if (applyTransformation && Transform != null && !Transform.IsIdentity)
                centerPosition = Vector3.Transform(centerPosition, Transform.Value);

            return centerPosition;
        }

        private void RemoveCharacters(InstancedText instancedText)
        {
            instancedText.GetIndices(out var texturePageIndices, out var indexInTexturPage);

            NotifyChange(SceneNodeDirtyFlags.MeshChanged);
            _isUpdatePositionsAndSizesNeeded = true;

            if (texturePageIndices == null || indexInTexturPage == null)
                return; // Not yet added to parent InstancedTextNode

            // Freed slots stay in the instances list. LayoutText pops them from pendingIndices
            // before appending new ones, and CharactersCount subtracts them from the total.
            for (int c = texturePageIndices.Length - 1; c >= 0; c--)
            {
                var instanceCharIndex = texturePageIndices[c];
                var charIndex = indexInTexturPage[c];

                var instancedChar = _instancedTexts_Chars[instanceCharIndex];

                // Save index for reuse
                instancedChar.pendingIndices.Push(charIndex);

                // NOTE:
                // We cannot actually remove the character data because other texts store indices into the instances list.
                // But we can set the instance data to transparent, so that the character will not be displayed.
                instancedChar.instances[charIndex] = new WorldColorInstanceData(Color4.TransparentBlack);

                // This will update instance buffer
                instancedChar.needsUpdate = true;
            }

            // Clearing the indices makes a repeated call return at the null check above, instead
            // of freeing the same slots twice.
            instancedText.SetGeometry(null, null, instancedText.TextSize, Vector2.Zero);
        }

        /// <inheritdoc />
        protected override void OnUpdate()
        {
            // Also skipped while the node has no scene with a GPU device. The flag stays set, so
            // the work happens on a later update.
            if (!_isUpdatePositionsAndSizesNeeded || Scene == null || Scene.GpuDevice == null)
                return;

            UpdateContent(Scene, Scene.GpuDevice);

            base.OnUpdate();
        }

        internal void LayoutText(InstancedText instancedText, string text)
        {
            // Relayout first frees the slots this text already holds, pushing them to
            // pendingIndices. They are popped again below, so laying out the same text again
            // reuses its own slots instead of growing the instance lists.
            RemoveCharacters(instancedText);

            // Converts font pixels to local units. Example: fontSize 20 with BaseHeight 40 gives
            // 0.5, so a glyph 40 pixels tall becomes 20 units tall.
            var scaleToBitmapFontCoordinates = instancedText.FontSize / _bitmapFont.BaseHeight;

            var textDirectionScaled = instancedText.TextDirection * scaleToBitmapFontCoordinates;
            var upDirectionScaled = instancedText.UpDirection * scaleToBitmapFontCoordinates;
            var normalDirectionScale = instancedText.NormalDirection * scaleToBitmapFontCoordinates;

            // Only the text direction is rescaled. Example: StretchedHeight 200 halves it, so
            // glyph widths and advances shrink to half while heights stay as stored in the font.
            if (_bitmapFont.StretchedHeight != 100)
            {
                // if height of a character was altered with stretchH than adjust the scale so that the size of a character would be correct
                textDirectionScaled *= 100f / _bitmapFont.StretchedHeight;
            }

            // Half of the gap between line height and base height. Example: LineHeight 50 and
            // BaseHeight 40 give an offset of 5 font pixels.
            var baseHeightOffset = (_bitmapFont.LineHeight - _bitmapFont.BaseHeight) * 0.5f;

            // Pixel offset within texture
            var onePixelWidth = 1f / _bitmapFont.TextureWidth;
            // Texture coordinates run from 0 to 1. Example: with TextureWidth 512, a glyph at X
            // 100 with paddingLeft 2 starts at u = 102 / 512.
            var onePixelHeight = 1f / _bitmapFont.TextureHeight;


            // Length of the scaled text direction. totalRightShift and textWidth are therefore
            // measured in local units along the text, whatever its direction.
            float textDirectionScaleLength = textDirectionScaled.Length();

            var paddingLeft = _bitmapFont.Padding.Left;
            var paddingRight = _bitmapFont.Padding.Right;
            var paddingTop = _bitmapFont.Padding.Top;
            var paddingBottom = _bitmapFont.Padding.Bottom;

            var xPadding = paddingLeft + paddingRight;
            var yPadding = paddingTop + paddingBottom;

            // clear character position lists
            _texturePageIndices.Clear();
            _indexInTexturePages.Clear();

            var spaceChar = _bitmapFont.Characters[' ']; // X_Advance

            var currentPosition = instancedText.Position;
            var lineStartPosition = currentPosition;

            // Starting from space means the first glyph of the text is kerned against a space.
            var previousChar = ' ';

            // True only until the first printed glyph of each line. It enables the left-edge
            // correction and is set again at every '\n'.
            var checkOutRightBounds = true;

            float totalRightShift = 0;
            int currentLineIndex = 0;

            float textWidth = 0;
            float textHeight = 0;

            // Vertical offset of characters that extend above the first line
            float minYOffset = 0;

            // Horizontal offset of the first characters in the lines that have a negative XOffset
            float minXOffset = 0;

            for (int i = 0; i < text.Length; i++)
            {
                // Control characters other than tab and newline, such as '\r', match no branch.
                // They take no space and do not change previousChar for kerning.
                var character = text[i];
                int fontPageImageIndex;

                // A tab advances by four spaces. Example: space XAdvance 10 and
                // AdditionalCharacterSpace 2 give a shift of 48 font pixels, which the scaled
                // direction turns into local units.
                if (character is ' ' or '\t')
                {
                    // Special handling for space and tab
                    var spaceShift = (character == ' ' ? 1 : 4) * (spaceChar.XAdvance + AdditionalCharacterSpace);

                    currentPosition += spaceShift * textDirectionScaled;

                    totalRightShift += spaceShift * textDirectionScaleLength;
                }
                else if (character == '\n')
                {
                    // Move one line down
                    currentPosition = lineStartPosition - (_bitmapFont.LineHeight + AdditionalLineSpace) * upDirectionScaled;

                    lineStartPosition = currentPosition;

                    // for the first char in a new line we need to set checkOutBounds to true so that overflow of very first character at that line is checked
                    checkOutRightBounds = true;

                    currentLineIndex++;
                    totalRightShift = 0;
                }
                else if (character >= ' ') // we want to skip all other non-printable characters
                {
                    GlyphInstanceBatch instancedChar;
                    BitmapFont.Character fontChar;

                    // The cache key is the requested character, not the substituted UnknownChar.
                    // Each distinct unsupported character therefore gets its own batch and quad
                    // mesh showing the UnknownChar glyph.
                    if (!_characterIndexes.TryGetValue(character, out fontPageImageIndex))
                    {
                        if (!_bitmapFont.Characters.TryGetValue(character, out fontChar))
                        {
                            // Setting UnknownChar to '\0' turns substitution off. Such characters
                            // are then dropped without advancing the position or changing
                            // previousChar.
                            if (UnknownChar == '\0' || !_bitmapFont.Characters.TryGetValue(UnknownChar, out fontChar))
                                continue; // skip if font does not support the requested character
                        }

                        fontPageImageIndex = _instancedTexts_Chars.Count;
                        instancedChar = new GlyphInstanceBatch(fontPageImageIndex, character, fontChar);

                        // calculate texture coordinates by dividing the pixel coordinates with texture width (and height)
                        var charPosXY = new Vector2((fontChar.X + paddingLeft) * onePixelWidth, (fontChar.Y + paddingTop) * onePixelHeight);
                        var charWidth = (fontChar.Width - xPadding) * onePixelWidth;
                        var charHeight = (fontChar.Height - yPadding) * onePixelHeight;

                        var charMesh = CreateCharQuadWithTriangles(charPosXY.X, charPosXY.Y, charWidth, charHeight, $"CharQuadMesh_{character}");
                        instancedChar.mesh = charMesh;

                        _instancedTexts_Chars.Add(instancedChar);
                        _characterIndexes.Add(character, fontPageImageIndex);
                    }
                    else
                    {
                        instancedChar = _instancedTexts_Chars[fontPageImageIndex];
                        fontChar = instancedChar.glyph;
                    }

                    // if IsKerningUsed then apply additional horizontal shift between the two characters if needed
                    var kerning = IsKerningUsed ? _bitmapFont.GetKerning(previousChar, character) : 0;

                    // paddingLeft is added because the quad excludes the transparent padding
                    // columns. They are cut from its width and its texture coordinates as well.
                    float characterCompleteXOffset = fontChar.XOffset + kerning + paddingLeft;

                    // the first character in a line that has a negative offset is moved so that it does not go out of the left bounds
                    if (checkOutRightBounds && fontChar.XOffset + kerning < 0)
                    {
                        // When the first glyph of a line has XOffset plus kerning below zero, this
                        // and the next line cancel that offset. Example: XOffset -3, kerning 0 and
                        // paddingLeft 1 give characterCompleteXOffset -2. currentPosition moves 2
                        // units forward along the text, and charPosition below adds -2 back, so
                        // the quad starts exactly at the line start.
                        currentPosition -= textDirectionScaled * characterCompleteXOffset;
                        totalRightShift -= textDirectionScaleLength * characterCompleteXOffset;
                    }

                    // width and height of the quad are calculated from the font size in scaleToBitmapFontCoordinates
                    // and then it is reduced by the padding values provided by the font because that padding area is transparent
                    var characterWidth = textDirectionScaled * (fontChar.Width - xPadding);
                    var characterHeight = upDirectionScaled * (fontChar.Height - yPadding);
                    var charPosition = currentPosition + textDirectionScaled * characterCompleteXOffset + upDirectionScaled * (paddingTop - fontChar.YOffset - baseHeightOffset);

                    // Moves the quad origin down by one glyph height along the up direction,
                    // because the quad mesh grows upward from its (0,0) vertex. In the matrix
                    // built next, System.Numerics treats a vertex as a row vector, so (x, y, 0, 1)
                    // maps to x * characterWidth + y * characterHeight + charPosition.
                    charPosition -= characterHeight; // translate to upper-left corner

                    // scaleToBitmapFontCoordinates: scale from BitmapFont pixel coordinates to custom font size
                    Matrix4x4 characterMatrix = new Matrix4x4(
                         characterWidth.X, characterWidth.Y, characterWidth.Z, 0,
                         characterHeight.X, characterHeight.Y, characterHeight.Z, 0,
                         normalDirectionScale.X, normalDirectionScale.Y, normalDirectionScale.Z, 0,
                         charPosition.X, charPosition.Y, charPosition.Z, 1);


                    // If instancedText is not visible, then the letter is displayed as Transparent
                    var textColor = instancedText.IsVisible ? instancedText.Color : Color4.TransparentBlack;

                    // world (4x4) matrix, text color (4 floats)
                    var characterInstanceData = new WorldColorInstanceData(characterMatrix, textColor);


                    int charIndex;

                    var emptyIndexStack = instancedChar.pendingIndices;
                    // A freed slot is overwritten in place. The list grows only when no freed slot
                    // is left.
                    if (emptyIndexStack != null && emptyIndexStack.Count > 0)
                    {
                        charIndex = emptyIndexStack.Pop();
                        instancedChar.instances[charIndex] = characterInstanceData;

                        if (instancedText.HasBackSide && !instancedChar.indices.Contains(charIndex))
                            instancedChar.indices.Add(charIndex); // using index so that the renderer can access back face position from a buffer
                    }
                    else
                    {
                        charIndex = instancedChar.instances.Count;
                        instancedChar.instances.Add(characterInstanceData);

                        if (instancedText.HasBackSide)
                            instancedChar.indices.Add(charIndex);
                    }


                    // Make sure the data will be updated in UpdateContent
                    instancedChar.needsUpdate = true;

                    // save the max size of the instance buffer
                    if (_maxInstancesCount < charIndex + 1)
                        _maxInstancesCount = charIndex + 1;

                    // RemoveCharacters, SetTextColor and TranslateTextInstances use this value as
                    // an index into _instancedTexts_Chars. It is paired with the slot index added
                    // on the next line, so both lists must stay in step.
                    _texturePageIndices.Add(instancedChar.codePoint);
                    _indexInTexturePages.Add(charIndex);

                    // prepare new position for next letter
                    characterCompleteXOffset = (fontChar.XAdvance + _bitmapFont.OutlineSize + AdditionalCharacterSpace);

                    // The advance includes OutlineSize and AdditionalCharacterSpace, so outlined
                    // fonts and extra spacing widen every step.
                    currentPosition += textDirectionScaled * characterCompleteXOffset;
                    totalRightShift += textDirectionScaleLength * characterCompleteXOffset;

                    // take max to always have the longest text width.
                    if (textWidth < totalRightShift)
                        textWidth = totalRightShift;

                    // height of the current character without padding
                    var currentTextHeight = (fontChar.Height - yPadding) * scaleToBitmapFontCoordinates;

                    // A positive YOffset pushes the glyph down, so it adds to the height measured
                    // from the line top.
                    if (fontChar.YOffset > 0)
                        currentTextHeight += fontChar.YOffset * scaleToBitmapFontCoordinates;

                    textHeight = (textHeight > currentTextHeight) ? textHeight : currentTextHeight;


                    // if this is the first line of the text then assign minimal y offset if it is smaller than already set one
                    if (currentLineIndex == 0 && fontChar.YOffset < 0)
                    {
                        // Only first-line glyphs with a negative YOffset can rise above the top of
                        // the text. The largest rise, in local units, is kept and added to the
                        // text height.
                        var currentMinYOffset = -fontChar.YOffset * scaleToBitmapFontCoordinates;
                        minYOffset = minYOffset < currentMinYOffset ? currentMinYOffset : minYOffset;
                    }

                    if (checkOutRightBounds && fontChar.XOffset < 0)
                    {
                        var currentMinXOffset = fontChar.XOffset * scaleToBitmapFontCoordinates;
                        minXOffset = minXOffset < currentMinXOffset ? currentMinXOffset : minXOffset;
                    }

                    previousChar = character;
                    checkOutRightBounds = false;
                }
            }


            // textHeight is calculated by multiplaying number of lines with lineHeight and then adding the height of the highest character
            textHeight = currentLineIndex * (_bitmapFont.LineHeight + AdditionalLineSpace) * scaleToBitmapFontCoordinates + textHeight + minYOffset;

            // Example for the height passed here: three lines (currentLineIndex 2), LineHeight 50,
            // AdditionalLineSpace 0 and scale 0.5 give 50 units, plus the tallest glyph, plus
            // minYOffset.
            instancedText.SetGeometry(_texturePageIndices.ToArray(),
                                      _indexInTexturePages.ToArray(),
                                      new Vector2(textWidth, textHeight),
                                      new Vector2(minXOffset, minYOffset)); // TextSize comes in Local space, because TransformationMatrix is set.
        }

        private StandardMesh CreateCharQuadWithTriangles(float x, float y, float width, float height, string name)
        {
            var charVertices = new PositionNormalTextureVertex[4];

            charVertices[0] = new PositionNormalTextureVertex(new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector2(x, y + height)); // In BitmapFont 0,0 is in top-left corner and our 0,0 is in down-left corner!
            charVertices[1] = new PositionNormalTextureVertex(new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector2(x + width, y + height));
            charVertices[2] = new PositionNormalTextureVertex(new Vector3(1, 1, 0), new Vector3(0, 0, 1), new Vector2(x + width, y));
            charVertices[3] = new PositionNormalTextureVertex(new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector2(x, y));

            // Two triangles, 0-1-2 and 0-2-3, both wound counter-clockwise as seen from +Z, the
            // normal direction.
            var indices = new[] { 0, 1, 2, 0, 2, 3 };

            var colorsTextStandardMesh = new StandardMesh(charVertices, indices, name);

            return colorsTextStandardMesh;
        }

        private void UpdateContent(Scene scene, VulkanDevice gpuDevice)
        {
            // To support reusing - do not re-create WorldColorInstanceData[] buffer
            // when instance count gets smaller
            var newMaxInstancesCount = _maxInstancesCount;


            newMaxInstancesCount = Math.Max(2, newMaxInstancesCount); // if the newMaxInstancesCount = 0, then no text is ever added so far; we use min of 2 for case that some text will be added later on
            // The array only grows. A smaller count keeps the old, longer array.
            if (_emptyTextInstanceData == null || _emptyTextInstanceData.Length < newMaxInstancesCount)
                _emptyTextInstanceData = new WorldColorInstanceData[newMaxInstancesCount];

            for (int i = 0; i < _instancedTexts_Chars.Count; i++)
            {
                var labelInstanceIndex = i;
                var textFragment = _instancedTexts_Chars[labelInstanceIndex];

                if (textFragment.needsUpdate)
                {
                    var bufferName = "InstancedChar_" + textFragment.character + "_InstancesData";

                    // List.CopyTo throws when the array is shorter than the list. The array is
                    // sized from _maxInstancesCount, which LayoutText raises to the highest slot
                    // index plus one across all batches and never lowers, so every batch fits.
                    textFragment.instances.CopyTo(_emptyTextInstanceData);

                    int backFaceIndicesCount = textFragment.indices.Count;
                    // When every instance has a back side, one buffer serves both faces. Otherwise
                    // the back sides get a second buffer built only from the slots listed in
                    // indices.
                    bool areAllInstancesFrontAndBackFace = backFaceIndicesCount == textFragment.instances.Count;

                    textFragment.UpdateBuffers(gpuDevice,
                                               textFragment.InstanceCount,
                                               _emptyTextInstanceData,
                                               areAllInstancesFrontAndBackFace,
                                               null,
                                               bufferName);

                    // In case that there are some back face instances, then we create a separate GpuBuffer with these instances
                    // and use a separate Rendering object for rendering these instances
                    if (!areAllInstancesFrontAndBackFace && backFaceIndicesCount > 0)
                    {
                        textFragment.UpdateBuffers(gpuDevice,
                                                   backFaceIndicesCount,
                                                   _emptyTextInstanceData,
                                                   false, // Back face
                                                   textFragment.indices,
                                                   $"{bufferName}_BackFace");
                    }
                }

                // Materials are created lazily, once per font page, and shared through
                // _fontPageMaterials by all batches on that page.
                if (textFragment.material == null)
                {
                    var materialInstance = textFragment.glyph.TexturePage;

                    var fontCharMaterial = _fontPageMaterials[materialInstance];

                    if (fontCharMaterial == null)
                        fontCharMaterial = CreateFontPageMaterial(scene, gpuDevice, materialInstance);

                    textFragment.material = fontCharMaterial;
                }
            }

            _isUpdatePositionsAndSizesNeeded = false;
            return;
        }

        private Material CreateFontPageMaterial(Scene scene, VulkanDevice gpuDevice, int pageTextureIndex)
        {
            ArgumentNullException.ThrowIfNull(gpuDevice, nameof(gpuDevice));

            var gpuImage = _bitmapFont.GetFontPageGpuImage(pageTextureIndex, gpuDevice, onlyExisting: true);

            // Set texture for fontCharQuad
            var diffuseDiffuseTextureMaterial = new StandardMaterial
            {
                DiffuseTextureSamplerType = CommonSamplerTypes.Clamp, // Use Clamp so that texture repeat does not appear when box depth is not 0
                HasTransparency = true,
                AlphaClipThreshold = _alphaClipThreshold,
                IsPreMultipliedAlphaColor = true,
                Name = "InstancedTextTexture-FontPage-" + pageTextureIndex
            };
            diffuseDiffuseTextureMaterial.DiffuseTexture = gpuImage;
            diffuseDiffuseTextureMaterial.DiffuseColor = Colors.White.ToColor3();

            // We will not render the text with the material, but we need to initialize it so that we get the MaterialIndex which is used in CollectRenderingItems.
            diffuseDiffuseTextureMaterial.InitializeSceneResources(scene);

            if (_standardEffect != null)
                _standardEffect.SetMaterialInstanceData(diffuseDiffuseTextureMaterial, _isSolidColorMaterial, isSingleInstanceColor: false);

            // Cached here so that UpdateStandardEffectMaterial, the AlphaClipThreshold setter and
            // Dispose can reach every page material.
            _fontPageMaterials[pageTextureIndex] = diffuseDiffuseTextureMaterial;

            return diffuseDiffuseTextureMaterial;
        }

        private void UpdateStandardEffectMaterial()
        {
            if (_standardEffect == null)
                return;

            var isSolidColorMaterial = _isSolidColorMaterial;

            // Update all StandardEffect materials so that MaterialInstanceDataBuffer contains correct _isSolidColorMaterial value.
            foreach (var material in _fontPageMaterials)
            {
                if (material is StandardMaterial standardMaterial)
                    _standardEffect.SetMaterialInstanceData(standardMaterial, isSolidColorMaterial, isSingleInstanceColor: false);
            }
        }

        /// <inheritdoc />
        public override void CollectRenderingItems(RenderingContext renderingContext)
        {
            // Nothing renders before OnInitializeSceneResources has fetched the effect.
            if (_standardEffect == null)
                return;

            var transparentLayer = renderingContext.Scene.TransparentRenderingLayer;

            // CustomRenderingLayer takes precedence over the transparent layer. When neither
            // exists, nothing is rendered.
            var renderingLayer = this.CustomRenderingLayer ?? transparentLayer;

            if (renderingLayer == null)
                return;


            var scene = renderingContext.Scene;

            // It the text was changed by setting Position (or other properties)
            // then Update() should be called by user code or from CollectRenderingItems:
            if (_isUpdatePositionsAndSizesNeeded)
                this.Update();

            var isWorldMatrixIdentity = IsWorldMatrixIdentity;

            for (int i = 0; i < _instancedTexts_Chars.Count; i++)
            {
                var textFragment = _instancedTexts_Chars[i];

                for (int b = 0; b < 2; b++)
                {
                    // b == 0 handles the back-face item and b == 1 the front-face item. An item is
                    // created only once its mesh and buffer exist, and is then reused on later
                    // frames.
                    var isFrontFace = b != 0;
                    var renderingItem = isFrontFace ? textFragment.renderingItem : textFragment.filteredRenderingItem;

                    if (renderingItem == null)
                    {
                        // Front and back faces are rendered with different GPU buffers,
                        // so each of them needs a separate RenderingItem:
                        var meshToRender = textFragment.mesh;

                        if (meshToRender == null)
                            continue;


                        var instanceBuffer = isFrontFace ? textFragment.InstanceBuffer : textFragment.FilteredInstanceBuffer;

                        if (instanceBuffer == null)
                            continue;

                        if (!meshToRender.IsInitialized)
                            meshToRender.InitializeSceneResources(scene);


                        renderingItem = RenderingItem.CreateFromPool(this);
                        renderingItem.IsVisible = this.IsVisible;
                        renderingItem.MatricesDescriptorSets = DescriptorSets;
                        renderingItem.MatrixIndex = MatrixIndex;
                        renderingItem.AdditionalVertexBuffers = new[] { instanceBuffer.Buffer };

                        renderingItem.FirstInstance = 0;
                        renderingItem.InstanceCount = (uint)instanceBuffer.ItemsCount;

                        if (isWorldMatrixIdentity)
                        {
                            // instancesBounds is used directly as world bounds only when the world
                            // matrix is identity. Otherwise its eight corners are transformed.
                            renderingItem.WorldBoundingBox = textFragment.instancesBounds;
                        }
                        else
                        {
                            // Transform BoundingBox to world space
                            renderingItem.WorldBoundingBox = textFragment.instancesBounds.TransformAllCorners(WorldMatrix);
                        }

                        renderingItem.VertexBuffer = meshToRender.VertexBuffer?.Buffer ?? Buffer.Null;
                        renderingItem.IndexBuffer = meshToRender.IndexBuffer?.Buffer ?? Buffer.Null;
                        renderingItem.IndexBufferType = meshToRender.IndexBufferType;
                        renderingItem.VertexCount = meshToRender.VertexCount;
                        renderingItem.IndexCount = meshToRender.IndexCount;
                        renderingItem.VertexBufferDescription = meshToRender.VertexBufferDescription;
                        renderingItem.PrimitiveTopology = meshToRender.PrimitiveTopology;

                        // Take MaterialIndex from font character material
                        var instancedFontCharMaterial = textFragment.material;
                        if (instancedFontCharMaterial != null)
                            renderingItem.MaterialIndex = instancedFontCharMaterial.MaterialIndex;


                        // The back-face item is flagged so the effect renders it with the
                        // back-face material settings.
                        if (!isFrontFace)
                            renderingItem.Flags |= RenderingItemFlags.IsBackFaceMaterial;
                    }


                    var material = textFragment.material;
                    if (material != null)
                    {
                        _standardEffect.ApplyRenderingItemMaterial(renderingItem, material, renderingContext);
                        renderingLayer.Add(renderingItem, _standardEffect);
                    }
                }
            }
        }

        internal void SetTextColor(InstancedText instancedText, in Color4 fontColor)
        {
            instancedText.GetIndices(out var texturePageIndices, out var indexInTexturPage);

            if (texturePageIndices == null || indexInTexturPage == null)
                return; // Not yet added to parent InstancedTextNode

            for (int i = 0; i < texturePageIndices.Length; i++)
            {
                var instancedChar = _instancedTexts_Chars[texturePageIndices[i]];
                var indexInTexturPage_One = indexInTexturPage[i];

                // Only the color is replaced; the world matrix of each slot is kept.
                instancedChar.instances[indexInTexturPage_One] = new WorldColorInstanceData(instancedChar.instances[indexInTexturPage_One].World, fontColor);

                // This will update instance buffer
                instancedChar.needsUpdate = true;
            }

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);

            _isUpdatePositionsAndSizesNeeded = true;
        }

        internal void QueueInstanceRemoval(int lineIndex)
        {
            _linesIndicesToAdjust.Add(lineIndex);
        }

        internal void TranslateTextInstances(InstancedText instancedText, in Vector3 worldOffset)
        {
            instancedText.GetIndices(out var texturePageIndices, out var indexInTexturPage);

            if (texturePageIndices == null || indexInTexturPage == null)
                return; // Not yet added to parent InstancedTextNode

            for (int i = 0; i < texturePageIndices.Length; i++)
            {
                var instancedChar = _instancedTexts_Chars[texturePageIndices[i]];
                var indexInTexturPage_One = indexInTexturPage[i];

                // M41, M42 and M43 hold the translation in the System.Numerics row-vector layout,
                // so only the position changes. Scale and orientation stay as they are.
                var matrix = instancedChar.instances[indexInTexturPage_One].World;
                matrix.M41 += worldOffset.X;
                matrix.M42 += worldOffset.Y;
                matrix.M43 += worldOffset.Z;

                instancedChar.instances[indexInTexturPage_One] = new WorldColorInstanceData(matrix, instancedChar.instances[indexInTexturPage_One].DiffuseColor);

                // This will update instance buffer
                instancedChar.needsUpdate = true;
            }

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);

            _isUpdatePositionsAndSizesNeeded = true;
        }


        /// <summary>
        /// Frees the resources used by this InstancedTextNode.
        /// </summary>
        /// <param name="disposing">
        /// If set to true, the method also releases the character buffers and font page materials.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                for (int i = 0; i < _instancedTexts_Chars.Count; i++)
                {
                    _instancedTexts_Chars[i].ReleaseResources();
                }

                // clear collection now after all removed
                _instancedTexts_Chars.Clear();


                for (int i = 0; i < _fontPageMaterials.Length; i++)
                {
                    var fontPageMaterial = _fontPageMaterials[i];
                    // Only materials not yet disposed are disposed and cleared from the array.
                    if (fontPageMaterial != null && !fontPageMaterial.IsDisposed)
                    {
                        fontPageMaterial.Dispose();
                        _fontPageMaterials[i] = null;
                    }
                }

                _instancedTexts.Clear();
                _characterIndexes.Clear();
                _texturePageIndices.Clear();
                _indexInTexturePages.Clear();
            }

            base.Dispose(disposing);
        }
    }
}
