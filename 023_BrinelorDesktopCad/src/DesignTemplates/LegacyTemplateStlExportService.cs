/*
 * Generates a template's document through the desktop generator registry and writes it as an STL
 * file named after the template id. GenerateAsync resolves and creates the output directory, then
 * runs generation with a fixed context. It then takes the triangle limit from the contract's
 * capabilities and passes it to the mesh compiler for export. The result combines the file path,
 * the exported triangle count, the proposal's deterministic hash and the catalog key.
 */
using Brinelor.Desktop.Content;
using TorviNia.Core.Exporting;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad.DesignTemplates;

public sealed record LegacyTemplateStlExportResult(
    string Path,
    int TriangleCount,
    string DeterministicHash,
    string CatalogKey);

/// <summary>Real catalog legacy generation followed by canonical STL compile/export.</summary>
public sealed class LegacyTemplateStlExportService {
    private readonly DesktopTemplateGeneratorRegistry _generators;
    private readonly DesktopCadMeshCompiler _meshCompiler;

    public LegacyTemplateStlExportService(
        DesktopTemplateGeneratorRegistry generators,
        DesktopCadMeshCompiler meshCompiler) {
        _generators = generators ?? throw new ArgumentNullException(nameof(generators));
        _meshCompiler = meshCompiler ?? throw new ArgumentNullException(nameof(meshCompiler));
    }

    public async Task<LegacyTemplateStlExportResult> GenerateAsync(
        DesignTemplateDefinition template,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        string outputDirectory,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        // A relative directory is resolved against the current working directory; CreateDirectory
        // does nothing if the directory already exists.
        string directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        // Any character other than a letter, digit, '-' or '_' becomes '_', so "m3/bolt v2" yields
        // "m3_bolt_v2.stl". Ids such as "a.b" and "a b" therefore share one file name.
        string filename = new(template.Id
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')
            .ToArray());
        string outputPath = Path.Combine(directory, $"{filename}.stl");

        TemplateGenerationProposal proposal = await _generators.GenerateAsync(
            template.Contract,
            new TemplateGenerationContext(110d, 120d, false, 1, EmbeddedCadTypefaceProvider.AssetFingerprint),
            parameters,
            cancellationToken).ConfigureAwait(false);

        // Capabilities come from the same contract that was generated, so the triangle cap passed
        // to the exporter belongs to this template.
        TemplateGenerationCapabilities capabilities = _generators.GetCapabilities(template.Contract);
        StlExportResult exported = await _meshCompiler.ExportStlAsync(
            proposal.Document,
            outputPath,
            capabilities.MaximumTriangleCount,
            cancellationToken).ConfigureAwait(false);

        return new LegacyTemplateStlExportResult(
            outputPath,
            exported.TriangleCount,
            proposal.DeterministicHash,
            template.Contract.CatalogKey);
    }
}
