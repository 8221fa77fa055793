using System.Net;

namespace PriraFen.Core.Connection;

/// <summary>
/// Checks a transfer's lease again right before its request goes out and ends the request when the
/// lease ends. Requests without a lease pass through unchanged.
/// </summary>
public sealed class NetworkPolicyHandler : DelegatingHandler
{
    public static readonly HttpRequestOptionsKey<TransferNetworkLease> Transfer = new("PriraFen.Transfer");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (!request.Options.TryGetValue(Transfer, out var lease))
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        lease.Authorize(request.Method, request.RequestUri);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lease.Cancellation);
        return await base.SendAsync(request, linked.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Response content that keeps <c>owned</c> alive until the content is disposed, e.g. the
    /// deadline of the request that produced it.
    /// </summary>
    public sealed class LifetimeContent : HttpContent
    {
        private readonly HttpContent inner;
        private readonly IDisposable owned;

        public LifetimeContent(HttpContent inner, IDisposable owned)
        {
            this.inner = inner;
            this.owned = owned;
            foreach (var header in inner.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            inner.CopyToAsync(stream, context);

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken) =>
            inner.CopyToAsync(stream, context, cancellationToken);

        protected override Task<Stream> CreateContentReadStreamAsync() => inner.ReadAsStreamAsync();

        protected override Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken) =>
            inner.ReadAsStreamAsync(cancellationToken);

        protected override bool TryComputeLength(out long length)
        {
            length = inner.Headers.ContentLength ?? 0;
            return inner.Headers.ContentLength is not null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                owned.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
