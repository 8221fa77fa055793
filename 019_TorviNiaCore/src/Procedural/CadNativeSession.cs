/*
 * Defines an asynchronous, cancellable callback that maps one CadDocument to another, and three
 * procedural input kinds.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace TorviNia.Core.Procedural;

public delegate Task<CadDocument> CadProceduralBaseMaterializer(CadDocument document, CancellationToken cancellationToken);

public enum CadProceduralInputKind
{
    Section,
    Path,
    DocumentObject,
}
