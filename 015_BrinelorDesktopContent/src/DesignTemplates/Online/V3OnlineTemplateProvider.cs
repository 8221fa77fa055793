/*
 * Builds the online template list from the region's modeling catalogue. GetCatalogAsync reads the
 * catalogue cache and fetches only when the entry is missing or stale, sending the cached ETag and
 * Last-Modified with the request. It writes the result back to the cache, then maps each catalogue
 * template through V3ModelingTemplateMapper and ToDefinition. ToDefinition builds each definition
 * and its execution descriptor, taking parameters from Parameters and preview resources from
 * Preview. Templates holds the list from the most recent GetCatalogAsync call, which replaces it
 * every time.
 */
using Brinelor.Desktop.Content.Modeling;
using PriraFen.Modeling.Cache;
using PriraFen.Modeling.Catalog;
using PriraFen.Modeling.Contracts;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.DesignTemplates.Online;

/// <summary>
/// The online ("v3") modeling templates: the region's modeling catalogue, kept in the catalogue
/// cache, mapped to template definitions that the modeling service executes. A failed fetch falls
/// back to the cached catalogue, marked stale.
/// </summary>
public sealed class V3OnlineTemplateProvider : IDesignTemplateProvider
{
    /// <summary>
    /// Prefix of every template id and type id built here, and the only provider tag set on the
    /// definitions, so changing it changes every id.
    /// </summary>
    public const string OnlineProviderId = "v3-online";
    /// <summary>
    /// Part of the cache key, so catalogues cached for another edition are kept apart from these.
    /// </summary>
    private const string Edition = "desktop";
    /// <summary>
    /// Goes into both the cache key and every new envelope; a different value gives a different
    /// key, so entries written under the old value are not read.
    /// </summary>
    private const int CacheSchemaVersion = 1;
    /// <summary>
    /// Passed to the cache read; whether the returned entry is stale decides if a network fetch is
    /// tried.
    /// </summary>
    private static readonly TimeSpan CacheMaximumAge = TimeSpan.FromHours(12);
    private readonly DesktopModelingRegionClients _clients;
    private readonly ModelingCatalogCacheStore _cacheStore;
    /// <summary>
    /// Called on every GetCatalogAsync, so a region change selects a new cache key and a new
    /// catalogue client on the next read.
    /// </summary>
    private readonly Func<string> _region;

    public V3OnlineTemplateProvider(
        DesktopModelingRegionClients clients,
        ModelingCatalogCacheStore cacheStore,
        Func<string> region)
    {
        _clients = clients ?? throw new ArgumentNullException(nameof(clients));
        _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
        _region = region ?? throw new ArgumentNullException(nameof(region));
    }

    public string ProviderId => OnlineProviderId;

    /// <summary>The templates of the last catalogue read; empty until one is read.</summary>
    public IReadOnlyList<ParametricTemplateDefinition> Templates { get; private set; } = [];

    public async Task<DesignTemplateCatalogSnapshot> GetCatalogAsync(
        DesignTemplateCatalogRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var region = _region();
        // One cache entry per region, language, edition and schema version; the same region read
        // in two languages keeps two separate entries.
        var key = new ModelingCatalogCacheKey(region, request.Language, Edition, CacheSchemaVersion);
        var cached = await _cacheStore.ReadAsync(key, CacheMaximumAge, cancellationToken).ConfigureAwait(false);
        ModelingCatalogCacheEnvelope envelope;
        var availability = OnlineTemplateAvailability.Available;
        var diagnostics = new List<string>();
        // A fresh cache entry is used as it is with no network call; a stale or missing entry
        // leads to a fetch.
        if (cached is { IsStale: false })
        {
            envelope = cached.Envelope;
        }
        else
        {
            try
            {
                // With no cached entry both validators are null and the full catalogue is
                // requested.
                var response = await _clients.GetCatalogClient(region).GetCatalogAsync(
                    request.Language, cached?.Envelope.ETag, cached?.Envelope.LastModified, cancellationToken).ConfigureAwait(false);
                // NotModified reuses the cached categories and only renews CollectedAt. The cached
                // check covers a NotModified reply when there is nothing to reuse; every other
                // reply builds a new envelope from the response.
                envelope = response.NotModified && cached is not null
                    ? cached.Envelope with { CollectedAt = DateTimeOffset.UtcNow }
                    : new ModelingCatalogCacheEnvelope(CacheSchemaVersion, DateTimeOffset.UtcNow, response.ETag,
                        response.LastModified, response.ResponseSha256, response.Categories);
                // Written back in both cases, so the next read within the age window skips the
                // network.
                await _cacheStore.WriteAsync(key, envelope, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (cached is not null && exception is HttpRequestException
                or TaskCanceledException or InvalidDataException or InvalidOperationException)
            {
                // Offline or refused: the cached catalogue is still shown, as stale.
                envelope = cached.Envelope;
                // The catch filter only matches when a cache entry exists, so with no cache every
                // exception reaches the caller, and with a cache only the four listed types fall
                // back.
                availability = OnlineTemplateAvailability.CachedStale;
                // For example, an HttpRequestException adds "catalog-stale:HttpRequestException".
                diagnostics.Add($"catalog-stale:{exception.GetType().Name}");
            }
        }

        // Every definition carries the response hash and the availability, so templates served
        // from a stale fallback are all marked CachedStale.
        var templates = V3ModelingTemplateMapper.MapCatalog(envelope.Categories)
            .Select(mapped => ToDefinition(mapped, envelope.ResponseSha256, availability))
            .ToArray();
        // Set before returning, so Templates and the returned snapshot hold the same array.
        Templates = templates;
        return new DesignTemplateCatalogSnapshot(OnlineProviderId, DateTimeOffset.UtcNow, templates, diagnostics);
    }

    private static ParametricTemplateDefinition ToDefinition(
        MappedModelingTemplate mapped,
        string responseSha256,
        OnlineTemplateAvailability availability)
    {
        var template = mapped.Template;
        var family = mapped.Family.ToString();
        // A null, empty or whitespace Text falls back to Name, and this value also becomes the
        // default of the name and text parameters.
        var displayName = string.IsNullOrWhiteSpace(template.Text) ? template.Name : template.Text;
        // Ids are the provider id plus the lower-cased name: Name "Keychain" gives
        // "v3-online.keychain", and CanonicalType builds the type id the same way. The display
        // name and description are passed with the "literal:" prefix.
        return new ParametricTemplateDefinition(
            OnlineProviderId,
            OnlineProviderId + "." + template.Name.ToLowerInvariant(),
            1,
            OnlineProviderId + "." + mapped.CanonicalType.ToLowerInvariant(),
            1,
            1,
            "literal:" + displayName,
            "literal:" + template.Description,
            [OnlineProviderId],
            [template.Name, mapped.CategoryNode, mapped.CanonicalType],
            TemplateResultKind.GeneratedMesh,
            TemplateLifecycleState.Stable,
            TemplateSourceKind.Online,
            Parameters(mapped, displayName),
            "Pp.Brush.Brand.Surface",
            "template.online",
            "Brinelor online",
            OnlineExecution: new OnlineTemplateExecutionDescriptor(
                template.Id,
                template.Name,
                mapped.CategoryNode,
                mapped.CanonicalType,
                family,
                availability,
                RequiresLogin: true,
                PreferLocalExecution: mapped.Family == ModelingExecutionFamily.LocalPhotoEmboss,
                responseSha256,
                Preview(template)));
    }

    /// <summary>
    /// The parameters the modeling task reads (name, text or QR content, font, source mesh); each
    /// default passes the template's own validation.
    /// </summary>
    private static IReadOnlyList<TemplateParameterDescriptor> Parameters(MappedModelingTemplate mapped, string displayName)
    {
        // Every template gets modelName first, up to 128 characters, defaulting to the display
        // name.
        var template = mapped.Template;
        var parameters = new List<TemplateParameterDescriptor>
        {
            new("modelName", TemplateParameterKind.Text, "Template.Online.ModelName", "Template.Online.ModelName.Help",
                new TemplateTextValue(displayName), MaxLength: 128, IsRequired: false, AffectsTopology: false),
        };
        // The QR family adds content, error correction (default Medium), quiet zone (default 4,
        // from 0 to 16 in whole steps) and inversion (default off).
        if (mapped.Family == ModelingExecutionFamily.QrCode)
        {
            parameters.Add(new("content", TemplateParameterKind.Text, "Template.Online.QrContent", "Template.Online.QrContent.Help",
                new TemplateTextValue("https://localhost/"), MaxLength: 512));
            parameters.Add(new("errorCorrection", TemplateParameterKind.Enum, "Template.Online.QrErrorCorrection", "Template.Online.QrErrorCorrection.Help",
                new TemplateEnumValue("Medium"), AllowedValues: ["Low", "Medium", "Quartile", "High"]));
            parameters.Add(new("quietZone", TemplateParameterKind.WholeNumber, "Template.Online.QrQuietZone", "Template.Online.QrQuietZone.Help",
                new TemplateIntegerValue(4), Minimum: 0, Maximum: 16, Step: 1, DecimalPlaces: 0));
            parameters.Add(new("inverted", TemplateParameterKind.Boolean, "Template.Online.QrInverted", "Template.Online.QrInverted.Help",
                new TemplateBooleanValue(false)));
        }
        else if (mapped.Family is ModelingExecutionFamily.TextEngrave or ModelingExecutionFamily.TextEngrave2)
        {
            // Both text-engrave families add a text parameter whose 64-character limit is counted
            // in Unicode scalars.
            parameters.Add(new("text", TemplateParameterKind.Text, "Template.Online.Text", "Template.Online.Text.Help",
                new TemplateTextValue(displayName), MaxLength: 64, CountUnicodeScalars: true));
        }

        // Offered only when the template lists fonts; the first listed font is the default and the
        // list itself is the allowed set.
        if (template.ValidFonts.Count > 0)
        {
            parameters.Add(new("font", TemplateParameterKind.Enum, "Template.Online.Font", "Template.Online.Font.Help",
                new TemplateEnumValue(template.ValidFonts[0]), AllowedValues: template.ValidFonts));
        }

        if (template.SourceMeshes.Count > 0)
        {
            // Source meshes are chosen by name; the first mesh is the default.
            parameters.Add(new("sourceMesh", TemplateParameterKind.Enum, "Template.Online.SourceMesh", "Template.Online.SourceMesh.Help",
                new TemplateEnumValue(template.SourceMeshes[0].Name), AllowedValues: template.SourceMeshes.Select(mesh => mesh.Name).ToArray()));
        }

        return parameters;
    }

    private static OnlineTemplatePreviewResources Preview(ModelingTemplateContract template)
    {
        var draw = template.Draw2D;
        OnlineTemplateDrawLayout? layout = null;
        // A layout is built only when ImageSize has exactly two entries and TextRect exactly four;
        // any other shape leaves the layout null.
        if (draw.ImageSize is { Count: 2 } size && draw.TextRect is { Count: 4 } rect)
        {
            // The casts drop the fraction of the image size, so a width of 512.7 becomes 512.
            var candidate = new OnlineTemplateDrawLayout((int)size[0], (int)size[1], rect[0], rect[1], rect[2], rect[3],
                draw.Overflow ?? string.Empty, draw.FontSize, draw.MaximumLineCharacterCount, draw.MaximumLineCount);
            // A candidate that fails its own IsValid check is discarded, so callers see either a
            // valid layout or none.
            layout = candidate.IsValid ? candidate : null;
        }

        // A missing draw image address becomes an empty string. Part items are flattened into one
        // list, and each item keeps its part's name and text.
        return new OnlineTemplatePreviewResources(
            template.ThumbnailUrl,
            draw.ImageUrl ?? string.Empty,
            template.SourceMeshes.Select(mesh => new OnlineTemplateImageResource(mesh.Name, mesh.Text, mesh.ImageUrl)).ToArray(),
            template.Parts
                .SelectMany(part => part.Items.Select(item => new OnlineTemplateImageResource(item.Name, item.Text, item.ImageUrl, part.Name, part.Text)))
                .ToArray(),
            layout);
    }
}
