/*
 * Contract for a template source, identified by ProviderId, that asynchronously returns a catalog
 * snapshot for each request.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorviNia.Core.Templates;

public interface IDesignTemplateProvider
{
    string ProviderId { get; }

    Task<DesignTemplateCatalogSnapshot> GetCatalogAsync(DesignTemplateCatalogRequest request, CancellationToken cancellationToken);
}
