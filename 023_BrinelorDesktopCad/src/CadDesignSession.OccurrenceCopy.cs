using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Utilities;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Duplicates an occurrence and returns the id the chosen copy path returns. The checks run in
    /// priority order, so only the first matching kind of copy is made.
    /// </summary>
    public async Task<Guid> DuplicateOccurrenceAsync(
        Guid occurrenceId,
        CancellationToken cancellationToken = default)
    {
        // An output of a multi-output (internal twin) template wins even if the occurrence also
        // belongs to a part set; a null procedural program skips this branch.
        if (Document.Procedural?.Program.Nodes.Any(node => node.MultiTemplate?.Outputs.Any(output => output.ItemId == occurrenceId) == true) == true)
            return await AdvanceInternalMultiExampleAsync(occurrenceId, cancellationToken);

        if (FindPartSetByItem(occurrenceId, false) is not null)
            return await CopyProceduralItemAsync(occurrenceId, cancellationToken);

        // Reached only when neither check matched; the copy stays in its assembly.
        return await DuplicateItemCoreAsync(Document, occurrenceId, keepAssembly: true, cancellationToken);
    }

    /// <summary>The plain assembly copy of a registered part; the copy stays in its assembly.</summary>
    public Task<Guid> CopyAssemblyPartAsync(Guid itemId, CancellationToken cancellationToken = default)
        => DuplicateItemCoreAsync(Document, itemId, keepAssembly: true, cancellationToken);

    /// <summary>
    /// Copies one item of a procedural or assembly document through the assembly copy. An item
    /// without an occurrence is registered as a part first, and the copy then leaves the assembly
    /// as it was.
    /// </summary>
    private Task<Guid> CopyProceduralItemAsync(Guid itemId, CancellationToken cancellationToken)
    {
        var source = Document;
        if (source.Assembly?.Occurrences.Any(occurrence => occurrence.Id == itemId) == true)
            return DuplicateItemCoreAsync(source, itemId, keepAssembly: true, cancellationToken);
        var item = Items.Single(candidate => candidate.Id == itemId);
        Guid[] outputs = [.. TorviNia.Core.Editing.CadAssemblyService.OutputRoots(source).Where(id => source.GetRequiredObject(id).ItemId == itemId)];
        return DuplicateItemCoreAsync(TorviNia.Core.Editing.CadAssemblyService.Register(source, outputs, item.Name, item.Purpose), itemId, keepAssembly: false, cancellationToken);
    }
}
