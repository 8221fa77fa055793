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
        // A feature's target match wins even if the occurrence also belongs to a part set; a null
        // procedural program skips this branch.
        if (Document.Procedural?.Program.Nodes.Any(node => DesignGeometry.FeatureTargetOccurrenceId(node) == occurrenceId) == true)
            return await CopyInternalTwinOutputAsync(occurrenceId, cancellationToken);

        if (FindPartSetByItem(occurrenceId, false) is not null)
            return await CopyProceduralItemAsync(occurrenceId, cancellationToken);

        // Reached only when neither check matched; the copy stays in its assembly.
        return await CopyAssemblyPartCoreAsync(Document, occurrenceId, keepAssembly: true, cancellationToken);
    }
}
