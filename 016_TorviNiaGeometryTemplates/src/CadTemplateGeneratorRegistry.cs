/*
 * Turns validated template parameters into CAD documents using local generators that always
 * produce the same output for the same input. The constructor registers one
 * DelegateLocalTemplateGenerator per generator id, each wrapping a static Create* method.
 * GenerateAsync finds the entry by id and exact version, validates and fingerprints the inputs,
 * and passes a fresh GenerationState to that method. The method reads typed parameters through the
 * state and emits solids, holes and meshes whose ids come from the input hash and the order of
 * creation. The wrapper then checks the object count, attaches template provenance and an optional
 * group, and returns a detached snapshot.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Creative;
using TorviNia.Geometry.Templates.Fasteners;
using TorviNia.Geometry.Templates.Gears;
using TorviNia.Geometry.Templates.Relief;
using TorviNia.Geometry.Templates.Threads;

namespace TorviNia.Geometry.Templates;

/// <summary>
/// Registers and executes deterministic local template generators.
/// </summary>
public sealed class CadTemplateGeneratorRegistry
{
    /// <summary>
    /// Adapts a plain object-building function to ILocalTemplateGenerator by adding validation,
    /// fingerprinting, document assembly and provenance around it. All instances made by this
    /// registry share DefaultCapabilities, the fastener catalog and the image source. They differ
    /// only in id, version and the function.
    /// </summary>
    private sealed class DelegateLocalTemplateGenerator : ILocalTemplateGenerator
    {
        private readonly FastenerStandardCatalog _fasteners;
        private readonly ITemplateImageSource _assetStore;
        /// <summary>
        /// Receives a GenerationState built for one call and returns the objects in creation order.
        /// That order decides both the stable ids and which object names the group.
        /// </summary>
        private readonly Func<GenerationState, IReadOnlyList<CadObject>> _generateObjects;

        public DelegateLocalTemplateGenerator(
            string generatorId,
            int generatorVersion,
            TemplateGenerationCapabilities capabilities,
            FastenerStandardCatalog fasteners,
            ITemplateImageSource assetStore,
            Func<GenerationState, IReadOnlyList<CadObject>> generateObjects)
        {
            GeneratorId = generatorId;
            GeneratorVersion = generatorVersion;
            Capabilities = capabilities;
            _fasteners = fasteners;
            _assetStore = assetStore;
            _generateObjects = generateObjects;
        }

        public string GeneratorId { get; }
        public int GeneratorVersion { get; }
        public TemplateGenerationCapabilities Capabilities { get; }

        /// <summary>
        /// Runs synchronously and wraps the result in a completed ValueTask. Cancellation is
        /// checked before validation and again after the generator function runs. Inside the
        /// function, the state's token covers the long loops.
        /// </summary>
        public ValueTask<TemplateGenerationProposal> GenerateAsync(
            ParametricTemplateDefinition definition,
            TemplateGenerationContext context,
            IReadOnlyDictionary<string, TemplateParameterValue> parameters,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var validation = TemplateParameterValidator.Validate(definition, parameters);
            if (!validation.IsValid)
            {
                // Joins every validation issue message with a full-width semicolon, so one
                // exception reports all problems at once.
                throw new ArgumentException(string.Join("；", validation.Issues.Select(issue => issue.Message)), nameof(parameters));
            }

            // The fingerprint covers definition, context and parameters. Every GUID below is
            // derived from it, so repeating a request gives identical project, object and group
            // ids.
            var inputHash = CreateInputHash(definition, context, parameters);
            var state = new GenerationState(definition, context, parameters, inputHash, _fasteners, _assetStore, cancellationToken);
            var objects = _generateObjects(state);
            cancellationToken.ThrowIfCancellationRequested();
            // Rejects an empty result as well as one above MaximumObjectCount. With the shared
            // capabilities that means 1 to 32 objects.
            if (objects.Count == 0 || objects.Count > Capabilities.MaximumObjectCount)
            {
                throw new InvalidOperationException($"模板对象数量超出 1-{Capabilities.MaximumObjectCount} 的安全边界。");
            }
            // Every generated object id is passed as the second argument, alongside the objects
            // themselves.
            var document = new CadDocument(objects, objects.Select(item => item.Id).ToHashSet())
            {
                ProjectId = StableGuid(inputHash, "project")
            };
            // Records provenance so the document can be traced back to its template: the hash,
            // catalog key, generator id and version, schema version, every parameter as an
            // invariant string (ordinal keys), and the ids of the objects it produced.
            document = document with { DesignData = new CadDesignArchiveData
            {
                DesignSemantics = new CadDesignSemantics
                {
                    Templates =
                    [
                        new CadDesignTemplateSource(
                            inputHash,
                            definition.CatalogKey,
                            definition.GeneratorId,
                            definition.GeneratorVersion,
                            definition.ParameterSchemaVersion,
                            parameters.ToDictionary(x => x.Key, x => x.Value.ToInvariantString(), StringComparer.Ordinal),
                            [.. objects.Select(x => x.Id)])
                    ]
                }
            } };
            // Groups the objects only when the template is not a part set and there are at least
            // two of them. The group takes the first object's name and a GUID derived from the
            // hash, so it is stable too. A single-object result gets an empty group list.
            document = document with { Groups = !definition.GeneratesPartSet && objects.Count > 1
                ? [new CadGroup(
                    StableGuid(inputHash, "template-group"),
                    objects[0].Name,
                    [.. objects.Select(item => item.Id)],
                    IsSelected: false)]
                : [] };
            // Capture runs after groups and provenance are set, so it sees the finished document.
            // The proposal carries a detached snapshot plus the current UTC time. That timestamp
            // is the only value here that is not derived from the inputs.
            document = CadDesignSemanticsProducer.Capture(document, "template");
            return ValueTask.FromResult(new TemplateGenerationProposal(definition, document.CreateDetachedSnapshot(), inputHash, DateTimeOffset.UtcNow));
        }
    }

    /// <summary>
    /// Per-call helper handed to each Create* method. It reads typed parameters, processes images
    /// and creates CAD objects with workspace-centred transforms and deterministic ids. A new
    /// instance is built for every GenerateAsync call, so its object counter always starts at zero.
    /// </summary>
    private sealed class GenerationState
    {
        private readonly ParametricTemplateDefinition _definition;
        private readonly TemplateGenerationContext _context;
        private readonly IReadOnlyDictionary<string, TemplateParameterValue> _parameters;
        private readonly string _inputHash;
        private readonly FastenerStandardCatalog _fasteners;
        private readonly ITemplateImageSource _assetStore;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Incremented by every Solid, Hole and Mesh call. The value becomes part of the id suffix,
        /// so inserting or reordering a creation call shifts the ids of every later object.
        /// </summary>
        private int _objectIndex;

        public GenerationState(
            ParametricTemplateDefinition definition,
            TemplateGenerationContext context,
            IReadOnlyDictionary<string, TemplateParameterValue> parameters,
            string inputHash,
            FastenerStandardCatalog fasteners,
            ITemplateImageSource assetStore,
            CancellationToken cancellationToken)
        {
            _definition = definition;
            _context = context;
            _parameters = parameters;
            _inputHash = inputHash;
            _fasteners = fasteners;
            _assetStore = assetStore;
            _cancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken => _cancellationToken;
        public bool IsPreview => _context.IsPreview;

        public bool Has(string id) => _parameters.ContainsKey(id);

        /// <summary>
        /// Accepts number, integer and range values and widens them to double. Any other kind
        /// throws. A missing key throws from the dictionary indexer; optional parameters must be
        /// checked with Has first.
        /// </summary>
        public double N(string id)
            => _parameters[id] switch
            {
                TemplateNumberValue value => value.Value,
                TemplateIntegerValue value => value.Value,
                TemplateRangeValue value => value.Value,
                _ => throw new InvalidOperationException($"参数 {id} 不是数值。")
            };

        /// <summary>
        /// Unlike N, this accepts only integer values; a number or range parameter is rejected even
        /// if it holds a whole value.
        /// </summary>
        public int I(string id) => _parameters[id] is TemplateIntegerValue value
            ? value.Value
            : throw new InvalidOperationException($"参数 {id} 不是整数。 ");

        public string T(string id) => _parameters[id] is TemplateTextValue value
            ? value.Value
            : throw new InvalidOperationException($"参数 {id} 不是文本。 ");

        public string E(string id) => _parameters[id] is TemplateEnumValue value
            ? value.Value
            : throw new InvalidOperationException($"参数 {id} 不是枚举。 ");

        public bool B(string id) => _parameters[id] is TemplateBooleanValue value
            ? value.Value
            : throw new InvalidOperationException($"参数 {id} 不是布尔值。 ");

        /// <summary>
        /// Copies each path's points into new Vector2 arrays, narrowing the coordinates from double
        /// to float. The returned arrays are independent of the parameter value.
        /// </summary>
        public Vector2[][] Paths(string id)
            => _parameters[id] is TemplatePathSetValue value
                ? value.Paths.Select(path => path.Points.Select(point => new Vector2((float)point.X, (float)point.Y)).ToArray()).ToArray()
                : throw new InvalidOperationException($"参数 {id} 不是二维轮廓。 ");

        /// <summary>
        /// Resolves the image parameter to a height field in the range 0 to 1. It uses the stored
        /// image when the source has one, otherwise a synthetic placeholder, and both go through
        /// the same Process step.
        /// </summary>
        public HeightField ProcessedImageField(string id, double gamma, double brightness, double contrast, int smoothingRadius, string resolution)
        {
            static HeightField Process(HeightField source, double gamma, double brightness, double contrast, int smoothingRadius, string resolution, CancellationToken cancellationToken)
            {
                // Allowed ranges are gamma 0.2 to 5, brightness -1 to 1, contrast 0.1 to 4 and
                // smoothing 0 to 2 passes. NaN and infinities are rejected. Any violation is
                // reported under the gamma argument name.
                if (!double.IsFinite(gamma) || gamma is < 0.2 or > 5.0 || !double.IsFinite(brightness) || brightness is < -1.0 or > 1.0
                    || !double.IsFinite(contrast) || contrast is < 0.1 or > 4.0 || smoothingRadius is < 0 or > 2)
                {
                    throw new ArgumentOutOfRangeException(nameof(gamma));
                }
                // Resolution names map to the longest-edge limit: 48, 72 or 96 samples. Any other
                // name throws.
                var targetSize = resolution switch
                {
                    "Preview" => 48,
                    "Standard" => 72,
                    "Fine" => 96,
                    _ => throw new ArgumentOutOfRangeException(nameof(resolution))
                };
                // 按最长边前适性缩放到处理上限，但保留真实宽高比，避免压扁图案。
                var scale = Math.Min(1.0, (double)targetSize / Math.Max(source.Width, source.Height));
                // Example with a 200×100 source at "Standard": scale = min(1, 72/200) = 0.36,
                // giving width 72 and height 36. The scale is capped at 1, so small images are
                // never enlarged, and each side is at least 2.
                var width = Math.Max(2, (int)Math.Round(source.Width * scale));
                var height = Math.Max(2, (int)Math.Round(source.Height * scale));
                var values = new float[width * height];
                for (var row = 0; row < height; row++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Nearest-neighbour sampling maps the first and last output rows exactly onto
                    // the first and last source rows. With 100 source rows and 36 output rows, row
                    // 35 maps to round(35 × 99 / 35) = 99.
                    var sourceY = Math.Min(source.Height - 1, (int)Math.Round(row * (source.Height - 1.0) / Math.Max(1, height - 1)));
                    for (var column = 0; column < width; column++)
                    {
                        var sourceX = Math.Min(source.Width - 1, (int)Math.Round(column * (source.Width - 1.0) / Math.Max(1, width - 1)));
                        // 亮度和对比度先作用在原始灰度样本上，再按 gamma 调整浮雕高度的主观感受。
                        var adjusted = ((source[sourceX, sourceY] - 0.5) * contrast) + 0.5 + brightness;
                        // Example: sample 0.3, contrast 1.5, brightness 0 gives (−0.2 × 1.5) + 0.5
                        // = 0.2, and gamma 2 turns that into 0.04. Clamping before the power keeps
                        // every stored value between 0 and 1.
                        values[row * width + column] = (float)Math.Pow(Math.Clamp(adjusted, 0.0, 1.0), gamma);
                    }
                }

                // Each pass is a 3×3 box blur written into a new buffer, so later cells are never
                // averaged with values already smoothed in the same pass. Two passes repeat the
                // blur on the first result.
                for (var pass = 0; pass < smoothingRadius; pass++)
                {
                    var smoothed = new float[values.Length];
                    for (var row = 0; row < height; row++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        for (var column = 0; column < width; column++)
                        {
                            double sum = 0;
                            var count = 0;
                            for (var dy = -1; dy <= 1; dy++)
                            {
                                for (var dx = -1; dx <= 1; dx++)
                                {
                                    // Neighbours outside the field are clamped to the nearest edge
                                    // sample rather than skipped, so count is always 9 and border
                                    // cells are weighted towards their edge values.
                                    var x = Math.Clamp(column + dx, 0, width - 1);
                                    var y = Math.Clamp(row + dy, 0, height - 1);
                                    sum += values[y * width + x];
                                    count++;
                                }
                            }
                            smoothed[row * width + column] = (float)(sum / count);
                        }
                    }
                    values = smoothed;
                }
                return new HeightField(width, height, values);
            }
            if (_parameters[id] is not TemplateImageValue reference)
            {
                throw new InvalidOperationException($"参数 {id} 不是图片。 ");
            }
            // A stored image is used only when the lookup succeeds and returns a non-null field.
            // In every other case the placeholder below is used.
            if (_assetStore.TryGetImage(reference, out var stored) && stored is not null)
            {
                return Process(stored, gamma, brightness, contrast, smoothingRadius, resolution, _cancellationToken);
            }

            // The placeholder size follows the reference's pixel dimensions, clamped to 8–96 per
            // side. Process then rescales it like a real image.
            var width = Math.Clamp(reference.PixelWidth, 8, 96);
            var height = Math.Clamp(reference.PixelHeight, 8, 96);
            var bytes = Convert.FromHexString(reference.ContentSha256);
            var generated = new float[width * height];
            for (var row = 0; row < height; row++)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                for (var column = 0; column < width; column++)
                {
                    var x = width == 1 ? 0d : column / (double)(width - 1);
                    var y = height == 1 ? 0d : row / (double)(height - 1);
                    // Radial falloff: 1 at the centre, dropping linearly to 0 at normalised
                    // distance 1/1.6 = 0.625 from it. The corners (distance about 0.707) are
                    // therefore 0.
                    var centralMass = Math.Clamp(1d - Math.Sqrt(Math.Pow(x - 0.5, 2) + Math.Pow(y - 0.5, 2)) * 1.6, 0d, 1d);
                    // Mixes 92% falloff with 8% taken from the decoded hash bytes, cycling through
                    // them by cell position. The placeholder is therefore fixed for a given image
                    // reference.
                    generated[row * width + column] = (float)Math.Clamp(centralMass * 0.92 + (bytes[(column + row * 7) % bytes.Length] / 255d * 0.08), 0d, 1d);
                }
            }
            return Process(new HeightField(width, height, generated), gamma, brightness, contrast, smoothingRadius, resolution, _cancellationToken);
        }

        /// <summary>
        /// Looks up the fastener standard named by the "metricSize" enum parameter. GetRequired
        /// decides what happens for an unknown size.
        /// </summary>
        public MetricFastenerStandard Fastener() => _fasteners.GetRequired(E("metricSize"));

        /// <summary>
        /// Creates a solid primitive. x and y are offsets from the workspace centre. When z is
        /// omitted the centre sits at half the height, so the part rests on the build plane.
        /// </summary>
        public CadObject Solid(
            CadShapeKind kind,
            string name,
            double sizeX,
            double sizeY,
            double sizeZ,
            double x = 0,
            double y = 0,
            double? z = null,
            double rotationX = 0,
            double rotationZ = 0,
            string? text = null,
            CadPrimitiveParameters? primitive = null,
            CadTextFontFamily? textFontFamily = null)
            => Object(kind, name, CadObjectRole.Solid, sizeX, sizeY, sizeZ, x, y, z, rotationX, rotationZ, text, primitive, textFontFamily);

        /// <summary>
        /// Same placement rules as Solid, with the Hole role and no text. Callers usually make
        /// holes 2 taller than the body; with default z, a hole for a part of thickness 3 has
        /// height 5 and spans 0 to 5, reaching past the top face.
        /// </summary>
        public CadObject Hole(
            CadShapeKind kind,
            string name,
            double sizeX,
            double sizeY,
            double sizeZ,
            double x = 0,
            double y = 0,
            double? z = null,
            double rotationX = 0,
            double rotationZ = 0,
            CadPrimitiveParameters? primitive = null)
            => Object(kind, name, CadObjectRole.Hole, sizeX, sizeY, sizeZ, x, y, z, rotationX, rotationZ, null, primitive, null);

        /// <summary>
        /// Wraps a mesh as a Combined object. The geometry is rescaled into a unit box and its real
        /// extent is moved into the transform scale. Only a Z rotation is available, unlike Solid.
        /// </summary>
        public CadObject Mesh(string name, CadMeshData mesh, CadObjectRole role = CadObjectRole.Solid, double x = 0, double y = 0, double? z = null, double rotationZ = 0)
        {
            ArgumentNullException.ThrowIfNull(mesh);
            // Validate runs first, then the vertices are scanned for their extents, so the Min and
            // Max calls below work on a mesh that has passed validation.
            mesh.Validate();
            var minimumX = mesh.Vertices.Min(vertex => vertex.Position.X);
            var maximumX = mesh.Vertices.Max(vertex => vertex.Position.X);
            var minimumY = mesh.Vertices.Min(vertex => vertex.Position.Y);
            var maximumY = mesh.Vertices.Max(vertex => vertex.Position.Y);
            var minimumZ = mesh.Vertices.Min(vertex => vertex.Position.Z);
            var maximumZ = mesh.Vertices.Max(vertex => vertex.Position.Z);
            var sizeX = maximumX - minimumX;
            var sizeY = maximumY - minimumY;
            var sizeZ = maximumZ - minimumZ;
            // A mesh thinner than 1e-6 on any axis would cause a division by almost zero during
            // normalisation, so it is rejected.
            if (sizeX <= 1e-6 || sizeY <= 1e-6 || sizeZ <= 1e-6)
            {
                throw new InvalidDataException("生成网格的包围盒退化。 ");
            }
            var centerX = (minimumX + maximumX) / 2;
            var centerY = (minimumY + maximumY) / 2;
            var centerZ = (minimumZ + maximumZ) / 2;

            // Mesh vertices use their authored world coordinates. Preserve that scale by storing the
            // bounding-box center in the transform and dividing only by the existing box size to keep
            // mesh-local coordinates normalized without contradicting the source geometry.
            var normalized = new CadMeshData(
                mesh.Vertices.Select(vertex => new CadMeshVertex(
                    new CadVector3((vertex.Position.X - centerX) / sizeX, (vertex.Position.Y - centerY) / sizeY, (vertex.Position.Z - centerZ) / sizeZ),
                    vertex.Normal,
                    vertex.TextureCoordinate)).ToArray(),
                (int[])mesh.TriangleIndices.Clone());

            // Example: x values from −10 to 30 give size 40 and centre 10, so a vertex at 30
            // becomes (30 − 10)/40 = 0.5. Every coordinate ends up in −0.5…0.5, and the transform
            // scale restores the 40. The original centre is not kept; the box is placed at the
            // workspace centre plus x and y.
            var index = _objectIndex++;
            return CadObject.Create(CadShapeKind.Combined, name) with
            {
                Id = StableGuid(_inputHash, $"{_definition.GeneratorId}:{index}"),
                Role = role,
                PrimitiveParameters = null,
                MeshData = normalized,
                Transform = new CadTransform(
                    new CadVector3(_context.WorkspaceWidth / 2 + x, _context.WorkspaceDepth / 2 + y, z ?? sizeZ / 2),
                    new CadVector3(0, 0, rotationZ),
                    new CadVector3(sizeX, sizeY, sizeZ))
            };
        }

        /// <summary>
        /// Shared builder for Solid and Hole. It assigns the next deterministic id, then text,
        /// font, primitive parameters and transform, each in its own with-expression.
        /// </summary>
        private CadObject Object(
            CadShapeKind kind,
            string name,
            CadObjectRole role,
            double sizeX,
            double sizeY,
            double sizeZ,
            double x,
            double y,
            double? z,
            double rotationX,
            double rotationZ,
            string? text,
            CadPrimitiveParameters? primitive,
            CadTextFontFamily? textFontFamily)
        {
            var index = _objectIndex++;
            // When no text is given, the default text of a freshly created object of the same kind
            // is kept. When no font is given, the enum default is used.
            var item = CadObject.Create(kind, name) with
            {
                Id = StableGuid(_inputHash, $"{_definition.GeneratorId}:{index}"),
                Role = role,
                Text = text ?? CadObject.Create(kind, name).Text,
                TextFontFamily = textFontFamily ?? default
            };
            // Explicit primitive parameters win. Otherwise Combined shapes get none and every
            // other kind gets its shape defaults.
            item = item with { PrimitiveParameters = primitive ?? (kind == CadShapeKind.Combined
                ? null
                : CadPrimitiveParameters.ForShape(kind)) };
            // Unlike Mesh, this places a rotation about X in addition to Z. Callers use it to tilt
            // faces, flip cones and turn holes sideways.
            item = item with { Transform = new CadTransform(
                new CadVector3(_context.WorkspaceWidth / 2 + x, _context.WorkspaceDepth / 2 + y, z ?? sizeZ / 2),
                new CadVector3(rotationX, 0, rotationZ),
                new CadVector3(sizeX, sizeY, sizeZ)) };
            return item;
        }
    }

    /// <summary>
    /// A single catalog instance shared by every registry and thread generator.
    /// </summary>
    private static readonly ThreadStandardCatalog ThreadStandards = new();
    /// <summary>
    /// All registered generators share these limits. GenerateAsync enforces the 32-object cap.
    /// </summary>
    private static readonly TemplateGenerationCapabilities DefaultCapabilities = new(
        SupportsPreview: true,
        ProducesEditableObjects: true,
        MaximumObjectCount: 32,
        MaximumTriangleCount: 250_000);

    private readonly Dictionary<string, ILocalTemplateGenerator> _generators;
    private readonly FastenerStandardCatalog _fasteners;
    private readonly ITemplateImageSource _assetStore;

    /// <summary>
    /// The fastener catalog is required. Without an image source, an empty source is used, so every
    /// image parameter falls back to the synthetic placeholder.
    /// </summary>
    public CadTemplateGeneratorRegistry(FastenerStandardCatalog fasteners, ITemplateImageSource? assetStore = null)
    {
        _fasteners = fasteners ?? throw new ArgumentNullException(nameof(fasteners));
        _assetStore = assetStore ?? new EmptyTemplateImageSource();
        // Keys are compared ordinally and must match definition.GeneratorId exactly. The metric
        // and unified thread entries share one builder; the thread standard comes from the
        // "standard" parameter, not from the key.
        _generators = new Dictionary<string, ILocalTemplateGenerator>(StringComparer.Ordinal)
        {
            ["builtin.name-tag"] = Generator("builtin.name-tag", 2, CreateNameTag),
            ["builtin.desk-sign"] = Generator("builtin.desk-sign", 2, CreateDeskSign),
            ["builtin.open-box"] = Generator("builtin.open-box", 2, CreateOpenBox),
            ["builtin.star-wheel"] = Generator("builtin.star-wheel", 2, CreateStarWheel),
            ["builtin.photo-frame"] = Generator("builtin.photo-frame", 2, CreatePhotoFrame),
            ["builtin.hollow-jar"] = Generator("builtin.hollow-jar", 2, CreateHollowJar),
            ["builtin.through-hole-block"] = Generator("builtin.through-hole-block", 1, CreateThroughHoleBlock),
            ["builtin.metric-clearance-hole"] = Generator("builtin.metric-clearance-hole", 1, CreateMetricClearanceHole),
            ["builtin.countersink-hole"] = Generator("builtin.countersink-hole", 2, CreateCountersinkHole),
            ["builtin.counterbore-hole"] = Generator("builtin.counterbore-hole", 1, CreateCounterboreHole),
            ["builtin.captive-nut-trap"] = Generator("builtin.captive-nut-trap", 1, CreateCaptiveNutTrap),
            ["builtin.heat-set-insert-boss"] = Generator("builtin.heat-set-insert-boss", 1, CreateHeatSetBoss),
            ["builtin.self-tapping-boss"] = Generator("builtin.self-tapping-boss", 1, CreateSelfTappingBoss),
            ["builtin.round-standoff"] = Generator("builtin.round-standoff", 1, CreateRoundStandoff),
            ["builtin.hex-standoff"] = Generator("builtin.hex-standoff", 1, CreateHexStandoff),
            ["builtin.flat-washer"] = Generator("builtin.flat-washer", 1, CreateWasher),
            ["builtin.l-bracket"] = Generator("builtin.l-bracket", 1, CreateLBracket),
            ["builtin.panel-clip"] = Generator("builtin.panel-clip", 1, CreatePanelClip),
            ["builtin.qr-code"] = Generator("builtin.qr-code", 1, CreateQrCode),
            ["builtin.stamp"] = Generator("builtin.stamp", 1, CreateStamp),
            ["builtin.cookie-cutter"] = Generator("builtin.cookie-cutter", 1, CreateCookieCutter),
            ["builtin.christmas-ornament"] = Generator("builtin.christmas-ornament", 1, CreateOrnament),
            ["builtin.photo-relief"] = Generator("builtin.photo-relief", 1, CreatePhotoRelief),
            ["builtin.planar-lithophane"] = Generator("builtin.planar-lithophane", 1, CreateLithophane),
            ["builtin.metric-thread-rod"] = Generator("builtin.metric-thread-rod", 1, state => CreateThreadPart(state, ThreadPartKind.Rod)),
            ["builtin.metric-hex-bolt"] = Generator("builtin.metric-hex-bolt", 1, state => CreateThreadPart(state, ThreadPartKind.Bolt)),
            ["builtin.metric-hex-nut"] = Generator("builtin.metric-hex-nut", 1, state => CreateThreadPart(state, ThreadPartKind.Nut)),
            ["builtin.unified-thread-rod"] = Generator("builtin.unified-thread-rod", 1, state => CreateThreadPart(state, ThreadPartKind.Rod)),
            ["builtin.unified-hex-bolt"] = Generator("builtin.unified-hex-bolt", 1, state => CreateThreadPart(state, ThreadPartKind.Bolt)),
            ["builtin.unified-hex-nut"] = Generator("builtin.unified-hex-nut", 1, state => CreateThreadPart(state, ThreadPartKind.Nut)),
            ["builtin.threaded-knob"] = Generator("builtin.threaded-knob", 1, CreateThreadedKnob),
            ["builtin.printable-bottle-neck"] = Generator("builtin.printable-bottle-neck", 1, CreatePrintableBottle),
            ["builtin.involute-spur-gear"] = Generator("builtin.involute-spur-gear", 1, CreateSpurGear),
            ["builtin.matching-rack"] = Generator("builtin.matching-rack", 1, CreateRack),
            ["builtin.involute-gear-pair"] = Generator("builtin.involute-gear-pair", 1, CreateGearPair),
        };
    }

    public int Count => _generators.Count;

    /// <summary>
    /// Resolves the same generator as GenerateAsync, so an unknown id or a version mismatch throws
    /// here too.
    /// </summary>
    public TemplateGenerationCapabilities GetCapabilities(ParametricTemplateDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return GetRequiredGenerator(definition).Capabilities;
    }

    /// <summary>
    /// Null checks cover only the three reference arguments. Parameter validation and everything
    /// after it happen in the selected generator.
    /// </summary>
    public ValueTask<TemplateGenerationProposal> GenerateAsync(
        ParametricTemplateDefinition definition,
        TemplateGenerationContext context,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(parameters);
        return GetRequiredGenerator(definition).GenerateAsync(definition, context, parameters, cancellationToken);
    }

    /// <summary>
    /// Every entry is created with DefaultCapabilities and this registry's fastener catalog and
    /// image source.
    /// </summary>
    private DelegateLocalTemplateGenerator Generator(string generatorId, int generatorVersion, Func<GenerationState, IReadOnlyList<CadObject>> generateObjects)
        => new(generatorId, generatorVersion, DefaultCapabilities, _fasteners, _assetStore, generateObjects);

    private ILocalTemplateGenerator GetRequiredGenerator(ParametricTemplateDefinition definition)
    {
        if (!_generators.TryGetValue(definition.GeneratorId, out var generator))
        {
            throw new NotSupportedException($"未注册本地模板生成器：{definition.GeneratorId}。 ");
        }
        // Versions must match exactly. A definition asking for an older or newer version is
        // refused rather than mapped to the registered one.
        if (definition.GeneratorVersion != generator.GeneratorVersion)
        {
            throw new NotSupportedException($"模板要求生成器 {definition.GeneratorId} v{definition.GeneratorVersion}，当前仅支持 v{generator.GeneratorVersion}。");
        }
        return generator;
    }

    /// <summary>
    /// Builds a tag: a rounded base plate, raised text on top of it, and an optional hanging hole.
    /// Size checks run before any object is created.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateNameTag(GenerationState s)
    {
        var width = s.N("width");
        var depth = s.N("depth");
        var thickness = s.N("thickness");
        var textHeight = s.N("textHeight");
        var cornerRadius = s.N("cornerRadius");
        var text = s.T("text").Trim();
        Ensure(!string.IsNullOrWhiteSpace(text), "挂牌文字不能为空。 ");
        Ensure(cornerRadius * 2 < Math.Min(width, depth), "圆角必须小于挂牌短边的一半。 ");
        Ensure(textHeight + 4 <= depth, "字高超过挂牌可用高度。 ");
        // Estimates the text length at 0.62 × height per character, at least 1.2 × height and at
        // most 68% of the width. Example: width 80, height 8, five characters gives min(54.4,
        // max(9.6, 24.8)) = 24.8.
        var textLength = Math.Min(width * 0.68, Math.Max(textHeight * 1.2, text.Length * textHeight * 0.62));
        var cornerRadiusRatio = ToCornerRadiusRatio(cornerRadius, width, depth);
        var objects = new List<CadObject>
        {
            s.Solid(CadShapeKind.RoundedBox, "挂牌底板", width, depth, thickness, primitive: CadPrimitiveParameters.ForShape(CadShapeKind.RoundedBox) with { CornerRadiusRatio = cornerRadiusRatio }),
            s.Solid(CadShapeKind.Text, "挂牌文字", textLength, textHeight, Math.Max(0.8, thickness * 0.35), width * 0.06, 0, thickness + Math.Max(0.8, thickness * 0.35) / 2, 0, 0, text, textFontFamily: Font(s.E("font")))
        };
        if (s.B("holeEnabled"))
        {
            var diameter = s.N("holeDiameter");
            var offsetX = s.N("holeOffsetX");
            var offsetY = s.N("holeOffsetY");
            Ensure(Math.Abs(offsetX) + diameter / 2 + 2 <= width / 2 && Math.Abs(offsetY) + diameter / 2 + 2 <= depth / 2, "挂孔位置或直径超出挂牌安全边缘。 ");
            // The hole must clear the text box, which is offset 6% of the width in x. It passes if
            // it is separated either horizontally or vertically, each with a 1 mm gap.
            Ensure(Math.Abs(offsetX - width * 0.06) >= textLength / 2 + diameter / 2 + 1 || Math.Abs(offsetY) >= textHeight / 2 + diameter / 2 + 1,
                "挂孔与挂牌文字区域冲突。 ");
            objects.Add(s.Hole(CadShapeKind.Cylinder, "挂孔", diameter, diameter, thickness + 2, offsetX, offsetY));
        }
        return objects;
    }

    /// <summary>
    /// Builds a desk sign: a base, a face tilted from vertical by the tilt angle, and text placed
    /// on the face's front surface.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateDeskSign(GenerationState s)
    {
        var width = s.N("width"); var depth = s.N("depth"); var height = s.N("height");
        var tilt = s.N("tiltAngle"); var baseThickness = s.N("baseThickness"); var faceThickness = s.N("faceThickness");
        var margin = s.N("margin"); var textHeight = s.N("textHeight");
        var text = s.T("text").Trim();
        Ensure(!string.IsNullOrWhiteSpace(text), "桌面铭牌文字不能为空。 ");
        Ensure(baseThickness < height / 2 && faceThickness < depth / 2, "底座或立面厚度超过铭牌主体空间。 ");
        Ensure(margin * 2 + 8 < width && margin * 2 + textHeight <= height, "文字边距或字高超过铭牌立面。 ");
        // The face's X rotation is 90 − tilt. The text uses that angle plus 90 and is moved along
        // the face's inclination by 8% of the height and outward by half the face plus text
        // thickness.
        var normal = 90 - tilt;
        var centerY = -(depth - faceThickness) / 2 + Math.Sin(tilt * Math.PI / 180) * faceThickness;
        var label = Math.Max(0.8, faceThickness * 0.3);
        var inclination = normal * Math.PI / 180;
        var zOffset = height * 0.08;
        var labelLength = Math.Min(width - margin * 2, Math.Max(textHeight * 1.2, text.Length * textHeight * 0.62));
        return
        [
            s.Solid(CadShapeKind.RoundedBox, "铭牌底座", width, depth, baseThickness),
            s.Solid(CadShapeKind.Box, "铭牌立面", width, faceThickness, height, 0, centerY, baseThickness + height / 2, normal),
            s.Solid(CadShapeKind.Text, "铭牌文字", labelLength, textHeight, label, 0,
                centerY - Math.Sin(inclination) * zOffset - Math.Cos(inclination) * (faceThickness + label) / 2,
                baseThickness + height / 2 + Math.Cos(inclination) * zOffset - Math.Sin(inclination) * (faceThickness + label) / 2,
                normal + 90, 0, text, textFontFamily: Font(s.E("font")))
        ];
    }

    /// <summary>
    /// Builds a rounded open box whose cavity is split into equal compartments by leaving solid
    /// dividers between the cavity holes.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateOpenBox(GenerationState s)
    {
        var width = s.N("width"); var depth = s.N("depth"); var height = s.N("height");
        var wall = s.N("wall"); var bottom = s.N("bottom"); var corner = s.N("cornerRadius");
        var dividers = s.I("dividerCount"); var dividerThickness = s.N("dividerThickness");
        Ensure(width > wall * 2 + 2 && depth > wall * 2 + 2 && height > bottom + 1, "壁厚或底厚超过收纳盒内部空间。 ");
        Ensure(corner > wall && corner * 2 < Math.Min(width, depth), "圆角必须大于壁厚且小于盒体短边的一半。 ");
        var cavityWidth = width - wall * 2;
        var cavityDepth = depth - wall * 2;
        // Each compartment must be at least 4 wide. Example: cavity 96, two dividers of 2: 2×2 +
        // 3×4 = 16 ≤ 96.
        Ensure(dividers == 0 || dividers * dividerThickness + (dividers + 1) * 4 <= cavityWidth, "分隔板数量或厚度超过收纳盒内部空间。 ");
        var objects = new List<CadObject>
        {
            s.Solid(CadShapeKind.RoundedBox, "收纳盒外壳", width, depth, height,
                primitive: CadPrimitiveParameters.ForShape(CadShapeKind.RoundedBox) with { CornerRadiusRatio = ToCornerRadiusRatio(corner, width, depth) })
        };
        // Each of the n+1 cavities gets an equal share of what is left after the dividers. In the
        // example, (96 − 4)/3 ≈ 30.67.
        var cavityLength = (cavityWidth - dividers * dividerThickness) / (dividers + 1);
        var cavityCorner = CadPrimitiveParameters.ForShape(CadShapeKind.RoundedBox) with { CornerRadiusRatio = ToCornerRadiusRatio(Math.Min(corner - wall, cavityLength / 3), cavityLength, cavityDepth) };
        for (var index = 0; index <= dividers; index++)
        {
            // Cavities are laid out from the left inner wall, one cavity plus one divider apart.
            // In the example the centres are about −32.67, 0 and 32.67. Each cavity starts at the
            // floor thickness and reaches past the top.
            var x = -cavityWidth / 2 + cavityLength / 2 + index * (cavityLength + dividerThickness);
            objects.Add(s.Hole(CadShapeKind.RoundedBox, dividers == 0 ? "收纳盒内腔" : $"分隔内腔 {index + 1}",
                cavityLength, cavityDepth, height, x, 0, bottom + height / 2, primitive: cavityCorner));
        }
        return objects;
    }

    /// <summary>
    /// Builds a star-shaped prism with a through bore. The bore must stay at least 4 smaller than
    /// the inner star diameter.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateStarWheel(GenerationState s)
    {
        var diameter = s.N("diameter");
        var thickness = s.N("thickness");
        var bore = s.N("bore");
        var innerRatio = s.N("innerRadiusRatio");
        Ensure(bore + 4 < diameter * innerRatio, "中心孔必须小于星形轮内径并保留至少 2 mm 实体。 ");
        return
        [
            s.Solid(CadShapeKind.StarPrism, "星形轮", diameter, diameter, thickness,
                primitive: CadPrimitiveParameters.ForShape(CadShapeKind.StarPrism) with { StarPoints = s.I("points"), InnerRadiusRatio = innerRatio }),
            s.Hole(CadShapeKind.Cylinder, "中心孔", bore, bore, thickness + 2)
        ];
    }

    /// <summary>
    /// Builds a frame as a rounded plate minus a rounded opening, leaving a border of the given
    /// width on each side.
    /// </summary>
    private static IReadOnlyList<CadObject> CreatePhotoFrame(GenerationState s)
    {
        var width = s.N("width"); var height = s.N("height"); var thickness = s.N("thickness"); var border = s.N("border"); var corner = s.N("cornerRadius");
        Ensure(width > border * 2 + 4 && height > border * 2 + 4, "边框宽度超过相框内部空间。 ");
        Ensure(corner > 0 && corner * 2 < Math.Min(width, height), "相框圆角必须小于短边的一半。 ");
        var innerWidth = width - border * 2;
        var innerHeight = height - border * 2;
        var outerCorner = CadPrimitiveParameters.ForShape(CadShapeKind.RoundedBox) with { CornerRadiusRatio = ToCornerRadiusRatio(corner, width, height) };
        // The opening's corner radius is the outer radius minus half the border, but never below
        // 0.5.
        var innerCorner = CadPrimitiveParameters.ForShape(CadShapeKind.RoundedBox) with { CornerRadiusRatio = ToCornerRadiusRatio(Math.Max(0.5, corner - border / 2), innerWidth, innerHeight) };
        return
        [
            s.Solid(CadShapeKind.RoundedBox, "相框", width, height, thickness, primitive: outerCorner),
            s.Hole(CadShapeKind.RoundedBox, "相框开口", innerWidth, innerHeight, thickness + 2, primitive: innerCorner)
        ];
    }

    /// <summary>
    /// The jar comes as one mesh from TemplateSolidBuilder, after the wall, floor and rim sizes are
    /// checked against the diameters and height.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateHollowJar(GenerationState s)
    {
        var diameterX = s.N("diameterX"); var diameterY = s.N("diameterY"); var height = s.N("height");
        var wall = s.N("wall"); var bottom = s.N("bottom"); var rimHeight = s.N("rimHeight"); var rimThickness = s.N("rimThickness");
        Ensure(diameterX > wall * 2 + 2 && diameterY > wall * 2 + 2 && height > bottom + 1, "壁厚或底厚超过罐体内部空间。 ");
        Ensure(rimHeight < height / 2 && wall + rimThickness < Math.Min(diameterX, diameterY) / 4, "口沿高度或增厚超过罐体安全范围。 ");
        return
        [
            s.Mesh("空心罐体与口沿", TemplateSolidBuilder.Jar(diameterX, diameterY, height, wall, bottom, rimHeight, rimThickness))
        ];
    }
    /// <summary>
    /// Converts a radius into a fraction of half the shorter side, clamped to 0.01–0.95. Example:
    /// radius 5 on 60×30 gives 5/15 ≈ 0.33.
    /// </summary>
    private static double ToCornerRadiusRatio(double radius, double width, double depth)
        => Math.Clamp(radius / (Math.Min(width, depth) / 2), 0.01, 0.95);

    /// <summary>
    /// Only "sans" and "serif" are accepted. Any other value throws an ArgumentException.
    /// </summary>
    private static CadTextFontFamily Font(string value) => value switch
    {
        "sans" => CadTextFontFamily.NotoSansMonoCjkScBold,
        "serif" => CadTextFontFamily.NotoSerifCjkScRegular,
        _ => throw new ArgumentException("不支持的字体选项：" + value + "。")
    };
    /// <summary>
    /// Builds a block with a vertical through hole, keeping at least 2 of material on each side.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateThroughHoleBlock(GenerationState s)
    {
        var width = s.N("width"); var depth = s.N("depth"); var height = s.N("height"); var diameter = s.N("holeDiameter");
        Ensure(diameter + 4 < Math.Min(width, depth), "通孔必须小于块体并保留至少 2 mm 边缘。 ");
        return
        [
            s.Solid(CadShapeKind.RoundedBox, "通孔块", width, depth, height),
            s.Hole(CadShapeKind.Cylinder, "通孔", diameter, diameter, height + 2)
        ];
    }

    /// <summary>
    /// The hole diameter comes from the fastener's clearance hole for the chosen fit. The square
    /// block is that diameter plus the margin on both sides.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateMetricClearanceHole(GenerationState s)
    {
        var diameter = s.Fastener().GetClearanceHole(s.E("fit"));
        var margin = s.N("margin");
        Ensure(margin >= diameter * 0.4, "孔边距必须至少为孔径的 40%，以保留块体边缘。 ");
        var size = diameter + margin * 2;
        return
        [
            s.Solid(CadShapeKind.RoundedBox, "公制间隙孔块", size, size, s.N("depth")),
            s.Hole(CadShapeKind.Cylinder, "间隙孔", diameter, diameter, s.N("depth") + 2)
        ];
    }

    /// <summary>
    /// Builds a block with a clearance hole and a 90° countersink. The cone is flipped by 180°
    /// about X so its wide end meets the top face.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateCountersinkHole(GenerationState s)
    {
        var standard = s.Fastener();
        var through = standard.GetClearanceHole(s.E("fit"));
        var depth = s.N("depth");
        // With a 90° included angle, depth equals the radius difference. Example: head 10, hole
        // 5.5 gives (10 − 5.5)/2 = 2.25.
        var countersinkDepth = (standard.HeadDiameter - through) / 2;
        Ensure(countersinkDepth > 0 && countersinkDepth + 1 <= depth, "90° 沉头必须在块体底部保留至少 1 mm。 ");
        var size = standard.HeadDiameter + s.N("margin") * 2;
        return
        [
            s.Solid(CadShapeKind.RoundedBox, "沉头孔块", size, size, depth),
            s.Hole(CadShapeKind.Cylinder, "通孔", through, through, depth + 2),
            s.Hole(CadShapeKind.Cone, "90° 沉头", standard.HeadDiameter, standard.HeadDiameter, countersinkDepth, 0, 0, depth - countersinkDepth / 2, 180,
                primitive: CadPrimitiveParameters.ForShape(CadShapeKind.Cone) with { TopRadiusRatio = through / standard.HeadDiameter })
        ];
    }

    /// <summary>
    /// Builds a counterbored hole. The head recess is centred at depth − headDepth/2, so it opens
    /// at the top face.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateCounterboreHole(GenerationState s)
    {
        var standard = s.Fastener();
        var through = standard.GetClearanceHole(s.E("fit"));
        var depth = s.N("depth"); var headDepth = s.N("headDepth");
        Ensure(headDepth < depth, "沉孔深度必须小于块厚。 ");
        var size = standard.HeadDiameter + s.N("margin") * 2;
        return
        [
            s.Solid(CadShapeKind.RoundedBox, "沉孔块", size, size, depth),
            s.Hole(CadShapeKind.Cylinder, "通孔", through, through, depth + 2),
            s.Hole(CadShapeKind.Cylinder, "沉孔", standard.HeadDiameter, standard.HeadDiameter, headDepth, 0,0, depth - headDepth / 2)
        ];
    }

    /// <summary>
    /// Builds a block with a hexagonal nut pocket at its base and a screw hole through it. The
    /// pocket is at most nut height + 1 tall.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateCaptiveNutTrap(GenerationState s)
    {
        var standard = s.Fastener();
        // The hex is sized across corners: (across flats + 2 × clearance)/cos 30°. Example: 8 +
        // 0.4 gives about 9.70. The 6-segment cylinder starting at 30° forms the hexagon.
        var width = (standard.NutAcrossFlats + s.N("entryClearance") * 2) / Math.Cos(Math.PI / 6);
        var height = s.N("blockHeight");
        Ensure(height >= standard.NutHeight + 1, "块高必须比螺母厚度至少大 1 mm。 ");
        var size = width + s.N("margin") * 2;
        var nutProfile = CadPrimitiveParameters.ForShape(CadShapeKind.Cylinder) with { RadialSegments = 6, StartAngleDegrees = 30 };
        return
        [
            s.Solid(CadShapeKind.RoundedBox, "螺母陷阱块", size, size, height),
            s.Hole(CadShapeKind.Cylinder, "六角螺母槽", width, width, Math.Min(height + 2, standard.NutHeight + 1), 0, 0, null, 0, 0, nutProfile),
            s.Hole(CadShapeKind.Cylinder, "螺钉通孔", standard.NormalHole, standard.NormalHole, height + 2)
        ];
    }

    /// <summary>
    /// Builds a boss for a heat-set insert. The 2.4 minimum difference leaves at least 1.2 of wall
    /// on each side.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateHeatSetBoss(GenerationState s)
    {
        var inner = s.N("holeDiameter");
        var outer = s.N("outerDiameter");
        var height = s.N("height");
        Ensure(outer >= inner + 2.4, "热熔柱外径必须比安装孔至少大 2.4 mm。 ");
        return
        [
            s.Solid(CadShapeKind.Cylinder, "热熔铜螺母柱", outer, outer, height),
            s.Hole(CadShapeKind.Cylinder, "安装孔", inner, inner, height + 2)
        ];
    }

    /// <summary>
    /// Builds a self-tapping boss as one ribbed mesh. The rib count is passed straight to
    /// TemplateSolidBuilder.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateSelfTappingBoss(GenerationState s)
    {
        var pilot = s.N("pilotHole");
        var outer = s.N("outerDiameter");
        var height = s.N("height");
        Ensure(outer >= pilot + 2.4, "自攻螺钉柱外径必须比导孔至少大 2.4 mm。 ");
        var ribs = s.I("ribCount");
        var mesh = TemplateSolidBuilder.RibbedBoss(outer, pilot, height, ribs);
        return [s.Mesh("自攻螺钉柱与加强筋", mesh)];
    }

    private static IReadOnlyList<CadObject> CreateRoundStandoff(GenerationState s) => CreateStandoff(s, hex: false);
    private static IReadOnlyList<CadObject> CreateHexStandoff(GenerationState s) => CreateStandoff(s, hex: true);
    /// <summary>
    /// Shared builder for both standoff kinds. The hex variant converts across flats to across
    /// corners and uses a 6-segment cylinder.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateStandoff(GenerationState s, bool hex)
    {
        var inner = s.N("innerDiameter");
        var outer = hex ? s.N("acrossFlats") / Math.Cos(Math.PI / 6) : s.N("outerDiameter");
        var height = s.N("height");
        Ensure(outer >= inner + 2, "隔离柱外径必须比内孔至少大 2 mm。 ");
        var profile = hex ? CadPrimitiveParameters.ForShape(CadShapeKind.Cylinder) with
        {
            RadialSegments = 6,
            StartAngleDegrees = 30
        } : null;
        return
        [
            s.Solid(CadShapeKind.Cylinder, hex ? "六角隔离柱" : "圆形隔离柱", outer, outer, height, primitive: profile),
            s.Hole(CadShapeKind.Cylinder, "隔离柱内孔", inner, inner, height + 2)
        ];
    }

    /// <summary>
    /// Builds a washer as a cylinder minus an inner hole at least 2 smaller in diameter.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateWasher(GenerationState s)
    {
        var inner = s.N("innerDiameter"); var outer = s.N("outerDiameter"); var thickness = s.N("thickness");
        Ensure(outer >= inner + 2, "垫圈外径必须比内径至少大 2 mm。 ");
        return
        [
            s.Solid(CadShapeKind.Cylinder, "平垫圈", outer, outer, thickness),
            s.Hole(CadShapeKind.Cylinder, "垫圈内孔", inner, inner, thickness + 2)
        ];
    }

    /// <summary>
    /// Builds an L bracket: a flat base, an upright at the back edge, and one hole in each plate at
    /// ±28% of the length.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateLBracket(GenerationState s)
    {
        var length = s.N("length"); var width = s.N("width"); var height = s.N("height");
        var thickness = s.N("thickness"); var diameter = s.N("holeDiameter");
        Ensure(thickness * 2 < Math.Min(width, height) && diameter + thickness * 2 < Math.Min(width, height), "L 型支架板厚或孔径过大。 ");
        return
        [
            s.Solid(CadShapeKind.Box, "L 型支架底板", length, width, thickness),
            s.Solid(CadShapeKind.Box, "L 型支架立板", length, thickness, height, 0, -(width - thickness) / 2, height / 2),
            s.Hole(CadShapeKind.Cylinder, "底板安装孔", diameter, diameter, thickness + 2, -length * 0.28),
            s.Hole(CadShapeKind.Cylinder, "立板安装孔", diameter, diameter, thickness + 2, length * 0.28, -(width - thickness) / 2, height * 0.55, 90)
        ];
    }

    /// <summary>
    /// Builds a panel clip with a slot for the panel and a round cable hole, both cut through the
    /// full height.
    /// </summary>
    private static IReadOnlyList<CadObject> CreatePanelClip(GenerationState s)
    {
        var panel = s.N("panelThickness"); var width = s.N("clipWidth"); var depth = s.N("clipDepth");
        var wall = s.N("wall"); var cable = s.N("cableDiameter");
        Ensure(panel + wall * 2 < depth && cable + wall * 2 < width, "板厚、线径或壁厚超过夹具内部空间。 ");
        var height = cable + wall * 2;
        return
        [
            s.Solid(CadShapeKind.RoundedBox, "面板线夹", width, depth, height),
            s.Hole(CadShapeKind.Box, "面板卡槽", width - wall * 2, panel, height + 2, y: -depth * 0.25),
            s.Hole(CadShapeKind.Cylinder, "线缆孔", cable, cable, height + 2, y: depth * 0.18)
        ];
    }

    private static IReadOnlyList<CadObject> CreateQrCode(GenerationState s)
    {
        // The parse is case-sensitive and throws for any unknown level name.
        var level = Enum.Parse<QrErrorCorrectionLevel>(s.E("errorCorrection"), ignoreCase: false);
        var contour = QrContourBuilder.Build(new QrContourParameters(
            s.T("content"), level, s.N("moduleSize"), s.I("quietZone"), s.N("baseThickness"), s.N("featureHeight"), s.B("inverted")), s.CancellationToken);
        return [s.Mesh("二维码", contour.Mesh)];
    }

    /// <summary>
    /// Builds a stamp from a relief generator result. Whether the feature is a raised solid or a
    /// cutting hole decides where the base sits.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateStamp(GenerationState s)
    {
        var result = StampReliefGenerator.Generate(
            s.Paths("paths"), s.N("margin"), s.N("baseThickness"), s.N("reliefDepth"), s.B("mirrored"), s.B("recessed"), s.CancellationToken);
        var items = new List<CadObject>
        {
            s.Mesh("印章底座", result.Base, z: s.N("baseThickness") / 2 + (result.FeatureIsHole ? 0 : s.N("reliefDepth"))),
            s.Mesh(result.FeatureIsHole ? "阴文刀具" : "阳文印面", result.Feature, result.FeatureIsHole ? CadObjectRole.Hole : CadObjectRole.Solid, z: s.N("reliefDepth") / 2)
        };
        // The handle is a capsule 18 tall, 45% of the base width but at least 8.1 (0.45 × 18). Its
        // centre at baseThickness + 9 puts it on top of the base, raised by the relief depth when
        // the feature is raised.
        if (s.B("handleEnabled"))
        {
            var handleDiameter = Math.Max(18, result.Base.Vertices.Max(v => v.Position.X) - result.Base.Vertices.Min(v => v.Position.X)) * 0.45;
            items.Add(s.Solid(CadShapeKind.Capsule, "印章手柄", handleDiameter, handleDiameter, 18, z: s.N("baseThickness") + 9 + (result.FeatureIsHole ? 0 : s.N("reliefDepth"))));
        }
        return items;
    }

    private static IReadOnlyList<CadObject> CreateCookieCutter(GenerationState s)
    {
        // When embossing is disabled, inset and height are passed as 0. An embossing wall is added
        // only if the generator returns one.
        var result = CookieCutterWallGenerator.Generate(s.Paths("paths"), s.N("wallThickness"), s.N("wallHeight"), s.N("gripWidth"), s.N("gripHeight"),
            s.B("embossEnabled") ? s.N("embossInset") : 0, s.B("embossEnabled") ? s.N("embossHeight") : 0, s.CancellationToken);
        var items = new List<CadObject>
        {
            s.Mesh("切割壁", result.CuttingWall),
            s.Mesh("握持加强环", result.GripRing)
        };
        if (result.EmbossingWall is not null)
        {
            items.Add(s.Mesh("内部压印壁", result.EmbossingWall));
        }
        return items;
    }

    private static IReadOnlyList<CadObject> CreateOrnament(GenerationState s)
        => [s.Mesh("轮廓挂件", OrnamentGenerator.Generate(s.Paths("paths"), s.N("border"), s.N("thickness"), s.N("holeDiameter"), s.CancellationToken))];

    /// <summary>
    /// Processes the image, then meshes it. The relief is inverted when exactly one of invert and
    /// negativeRelief is set; setting both cancels out.
    /// </summary>
    private static IReadOnlyList<CadObject> CreatePhotoRelief(GenerationState s)
    {
        var field = s.ProcessedImageField("image", s.N("gamma"), s.N("brightness"), s.N("contrast"), s.I("smoothing"), s.E("resolution"));
        var mesh = HeightFieldMeshBuilder.Build(field, new HeightFieldMeshParameters(
            s.N("width"), s.N("height"), s.N("baseThickness"), s.N("maximumThickness"),
            s.B("invert") ^ s.B("negativeRelief"), s.I("borderPixels"), false, s.N("cornerRadius")), s.CancellationToken);
        return [s.Mesh("图片浮雕", mesh)];
    }

    private static IReadOnlyList<CadObject> CreateLithophane(GenerationState s)
    {
        // Gamma is fixed at 1 during image processing and passed to the lithophane builder
        // instead, so it is not applied twice.
        var field = s.ProcessedImageField("image", 1, s.N("brightness"), s.N("contrast"), s.I("smoothing"), s.E("resolution"));
        if (s.B("invert"))
        {
            // Inversion flips each sample to 1 − value before meshing.
            field = new HeightField(field.Width, field.Height, field.Samples.Select(value => 1 - value).ToArray());
        }
        var mesh = LithophaneHeightFieldBuilder.Build(field, s.N("width"), s.N("height"), s.N("minimumThickness"), s.N("maximumThickness"), s.N("gamma"),
            s.I("borderPixels"), s.N("cornerRadius"), s.CancellationToken);
        return [s.Mesh("平面照片灯片", mesh)];
    }
    private enum ThreadPartKind { Rod, Bolt, Nut }

    /// <summary>
    /// Builds a rod, bolt or nut with real thread geometry. Nuts take an internal thread body; rods
    /// and bolts take an external helical mesh, with a hex head added for bolts.
    /// </summary>
    private static List<CadObject> CreateThreadPart(GenerationState s, ThreadPartKind kind)
    {
        var standard = ThreadStandards.GetRequired(s.E("standard"));
        var length = s.N("length");
        var leftHanded = s.B("leftHanded");
        var compensation = s.N("compensation");
        // The nut's across-flats must exceed the nominal diameter by 2.4, leaving 1.2 of wall per
        // side. Preview uses 8 instead of 12 for the second segment count.
        if (kind == ThreadPartKind.Nut)
        {
            var acrossFlats = s.N("acrossFlats");
            Ensure(acrossFlats >= standard.NominalDiameterMm + 2.4, "螺母对边必须为内螺纹保留至少 1.2 mm 壁厚。 ");
            var mesh = InternalThreadedBodyGenerator.Generate(new InternalThreadedBodyParameters(
                standard, length, acrossFlats, ThreadedBodyOuterProfile.Hexagonal,
                leftHanded, compensation, 8, 0.78, 48, s.IsPreview ? 8 : 12, 0.5), s.CancellationToken);
            return [s.Mesh("真实内螺纹六角螺母", mesh, CadObjectRole.Solid, z: length / 2)];
        }
        var threadMesh = BuildThreadMesh(s, standard, length, false, leftHanded, compensation);
        var items = new List<CadObject>
        {
            s.Mesh("真实外螺纹", threadMesh, CadObjectRole.Solid, z: length / 2)
        };
        if (kind == ThreadPartKind.Bolt)
        {
            var acrossFlats = s.N("acrossFlats");
            Ensure(acrossFlats >= standard.NominalDiameterMm + 1.5, "螺栓头对边过小。 ");
            var crossShaped = acrossFlats / Math.Cos(Math.PI / 6);
            // The head is 65% of the nominal diameter, at least 2. Example: nominal 8 gives 5.2.
            // It sits directly above the thread, whose mesh is centred at length/2.
            var headHeight = Math.Max(2, standard.NominalDiameterMm * 0.65);
            var hexProfile = CadPrimitiveParameters.ForShape(CadShapeKind.Cylinder) with { RadialSegments = 6, StartAngleDegrees = 30 };
            items.Add(s.Solid(CadShapeKind.Cylinder, "六角螺栓头", crossShaped, crossShaped, headHeight, z: length + headHeight / 2, primitive: hexProfile));
        }
        return items;
    }

    /// <summary>
    /// Builds a lobed knob with an internal thread. The body height is the smaller of thread length
    /// and knob height.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateThreadedKnob(GenerationState s)
    {
        var standard = ThreadStandards.GetRequired(s.E("standard"));
        var length = s.N("length");
        var diameter = s.N("knobDiameter");
        var height = s.N("knobHeight");
        Ensure(diameter >= standard.NominalDiameterMm + 6, "旋钮外径不足以包围内螺纹。 ");
        var lobes = s.I("lobes");
        // Rounds the segment count up so every lobe gets an equal number of segments. Example: 5
        // lobes gives 50, 6 lobes gives 48.
        var angularSegments = LeastMultipleAtLeast(lobes, 48);
        var mesh = InternalThreadedBodyGenerator.Generate(new InternalThreadedBodyParameters(
            standard, Math.Min(length, height), diameter, ThreadedBodyOuterProfile.Lobed,
            s.B("leftHanded"), s.N("compensation"), lobes, 0.78, angularSegments, s.IsPreview ? 8 : 12, 0.5), s.CancellationToken);
        return [s.Mesh("真实内螺纹多瓣旋钮", mesh, z: Math.Min(length, height) / 2)];
    }
    /// <summary>
    /// Builds a matching neck and cap from an ad-hoc thread standard made from the diameter and
    /// pitch. The two parts are placed on opposite sides of the workspace centre.
    /// </summary>
    private static IReadOnlyList<CadObject> CreatePrintableBottle(GenerationState s)
    {
        var diameter = s.N("diameter");
        var pitch = s.N("pitch");
        var engagement = s.N("engagement");
        var wall = s.N("wall");
        var compensation = s.N("compensation");
        var standard = new ThreadStandard("PrintableBottle", "PrintableBottle", diameter, pitch, null, "Brinelor printable adapter", [], []);
        var bodyOuter = diameter * 0.75 + wall * 2;
        // The bore is the external minor diameter minus twice the compensation. It must exceed two
        // walls plus 1.2.
        var bore = ThreadProfileCalculator.External(standard).MinorDiameter - compensation * 2;
        Ensure(bore > wall * 2 + 1.2, "瓶口壁厚和补偿导致贯通内孔不足 1.2 mm。");
        var externalThreads = ExternalThreadedTubeGenerator.Generate(new ExternalThreadedTubeParameters(
            standard, engagement, wall, false, compensation, s.IsPreview ? 48 : 72,
            s.IsPreview ? 8 : 12, 0.5, wall), s.CancellationToken);
        var internalThreads = InternalThreadedBodyGenerator.Generate(new InternalThreadedBodyParameters(
            standard, engagement + wall, diameter + wall * 4, ThreadedBodyOuterProfile.Circular,
            false, compensation, 8, 0.78, 48, s.IsPreview ? 8 : 12, 0.5), s.CancellationToken);
        return
        [
            s.Mesh("瓶口打印外牙与连接沿", externalThreads, z: (engagement + wall) / 2, x: -bodyOuter),
            s.Mesh("瓶盖打印内牙", internalThreads, z: (engagement + wall) / 2, x: bodyOuter)
        ];
    }

    /// <summary>
    /// Ceiling division times the divisor. The checked context turns an int overflow into an
    /// OverflowException.
    /// </summary>
    private static int LeastMultipleAtLeast(int divisor, int minimum)
        => checked((int)Math.Ceiling(minimum / (double)divisor) * divisor);

    /// <summary>
    /// Applies compensation only to the threaded side being built: the first policy argument for
    /// external threads, the second for internal.
    /// </summary>
    private static CadMeshData BuildThreadMesh(GenerationState s, ThreadStandard standard, double length, bool internalThread, bool leftHanded, double compensation)
    {
        var dimensions = internalThread ? ThreadProfileCalculator.Internal(standard) : ThreadProfileCalculator.External(standard);
        var policy = internalThread
            ? new ThreadFitCompensationPolicy(0, compensation)
            : new ThreadFitCompensationPolicy(compensation, 0);
        return HelicalThreadMeshBuilder.Build(new HelicalThreadParameters(
            dimensions, length, leftHanded, 0, s.IsPreview ? 48 : 72,
            s.IsPreview ? 8 : 12, 0.5, policy), s.CancellationToken);
    }

    /// <summary>
    /// Optional profile shift, hub diameter and hub extension default to 0 when absent. Preview
    /// lowers the last resolution argument from 10 to 5.
    /// </summary>
    private static InvoluteGearParameters GearParameters(GenerationState s, string teethId = "toothCount") => new(
        s.N("module"), s.I(teethId), s.N("pressureAngle"), s.N("faceWidth"), s.N("boreDiameter"), s.N("backlash"), 0.25,
        s.Has("profileShift") ? s.N("profileShift") : 0, s.IsPreview ? 5 : 10,
        s.Has("hubDiameter") ? s.N("hubDiameter") : 0, s.Has("hubExtension") ? s.N("hubExtension") : 0);

    private static IReadOnlyList<CadObject> CreateSpurGear(GenerationState s)
    {
        var gear = InvoluteGearMeshBuilder.Build(GearParameters(s), s.CancellationToken);
        var items = new List<CadObject> { s.Mesh("渐开线直齿轮", gear.Mesh) };
        // The keyslot box is bore-deep and centred at x = bore/2, cut through the face width plus
        // 2. The bore must be non-zero and wider than the slot.
        if (s.B("keyslotEnabled"))
        {
            var slotWidth = s.N("keyslotWidth");
            Ensure(s.N("boreDiameter") > 0 && slotWidth < s.N("boreDiameter"), "键槽需要有效中心孔且宽度必须小于孔径。 ");
            items.Add(s.Hole(CadShapeKind.Box, "键槽", slotWidth, s.N("boreDiameter"), s.N("faceWidth") + 2,
                x: s.N("boreDiameter") / 2));
        }
        return items;
    }

    private static IReadOnlyList<CadObject> CreateRack(GenerationState s)
        => [s.Mesh("匹配渐开线齿条", RackProfileBuilder.Build(new RackParameters(s.N("module"), s.I("toothCount"), s.N("pressureAngle"),
            s.N("faceWidth"), s.N("baseThickness"), s.N("backlash")), s.CancellationToken))];

    /// <summary>
    /// Both gears share every parameter except the tooth count. They are placed ±half the analysed
    /// centre distance apart.
    /// </summary>
    private static IReadOnlyList<CadObject> CreateGearPair(GenerationState s)
    {
        var driver = GearParameters(s, "driverTeeth");
        var driven = GearParameters(s, "drivenTeeth");
        // The driven gear is turned by half a tooth pitch, 180/teeth degrees (9° for 20 teeth), so
        // its teeth mesh with the driver's.
        var analysis = GearPairAnalyzer.Analyze(driver, driven);
        return
        [
            s.Mesh("主动渐开线齿轮", InvoluteGearMeshBuilder.Build(driver, s.CancellationToken).Mesh, x: -analysis.CenterDistance / 2),
            s.Mesh("从动渐开线齿轮", InvoluteGearMeshBuilder.Build(driven, s.CancellationToken).Mesh, x: analysis.CenterDistance / 2, rotationZ: 180d / driven.ToothCount)
        ];
    }

    private static string CreateInputHash(
        ParametricTemplateDefinition definition,
        TemplateGenerationContext context,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters)
        => TemplateInputFingerprint.Compute(definition, context, parameters);

    /// <summary>
    /// Uses the first 16 bytes of SHA-256 over the UTF-8 text "inputHash:suffix". The same hash and
    /// suffix always give the same GUID.
    /// </summary>
    private static Guid StableGuid(string inputHash, string suffix)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes(inputHash + ":" + suffix)).AsSpan(0, 16));

    /// <summary>
    /// Every failed geometry check becomes an ArgumentException with the given message, before or
    /// during object creation.
    /// </summary>
    private static void Ensure(bool condition, string message)
    {
        if (!condition)
        {
            throw new ArgumentException(message);
        }
    }
}
