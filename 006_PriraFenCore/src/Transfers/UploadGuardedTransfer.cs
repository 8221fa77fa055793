/*
 * Bounds and records HTTP requests that belong to an active upload execution, and serializes
 * completion of upload resumes. UploadHttpHandler asks the current execution for the request's
 * intent, sends the request under a deadline, and reports the send to the execution before and
 * after. UploadResumeCoordinator reconciles and completes a resume only while the policy is still
 * in the foreground at the expected generation.
 */
using System.Net;
using System.Threading;
using PriraFen.Core.Connection;

namespace PriraFen.Core.Transfers;

public sealed record UploadDefinition(string Edition,string AccountScope,string Region,string Kind,IReadOnlyList<string> Files,bool LocalDevice,Func<bool> IdentityIsCurrent,string? IdempotentBusinessIdentity=null);
public sealed class UploadHttpHandler:DelegatingHandler
{
    private readonly Func<UploadExecution?> current;
    public UploadHttpHandler(Func<UploadExecution?> current,HttpMessageHandler inner):this(current)=>InnerHandler=inner;
    public UploadHttpHandler(Func<UploadExecution?> current)=>this.current=current;
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token)
    {
        // Without an execution or an intent, the request passes through unguarded.
        var execution=current();var intent=execution?.IntentFor(request);
        if(execution is null||intent is null)return await base.SendAsync(request,token).ConfigureAwait(false);
        // Cancels on the caller's token, the execution's token or the intent timeout, whichever
        // comes first.
        var deadline=CancellationTokenSource.CreateLinkedTokenSource(token,execution.Token);deadline.CancelAfter(intent.Timeout);
        // Forces exactly HTTP/1.1 and closes the connection after this request.
        request.Version=HttpVersion.Version11;request.VersionPolicy=HttpVersionPolicy.RequestVersionExact;request.Headers.ConnectionClose=true;
        if(request.Content is not null)request.Content=new CancellableContent(request.Content,deadline.Token);
        // Stays empty if BeforeSendAsync throws, so no failure is reported in that case.
        var operation=Guid.Empty;
        try
        {
            operation=await execution.BeforeSendAsync(request,intent.Purpose,intent.BusinessKey,intent.ItemIds,intent.Timeout).ConfigureAwait(false);
            var response=await base.SendAsync(request,deadline.Token).ConfigureAwait(false);
            // Any status code, errors included, counts as sent; only exceptions count as failures.
            await execution.AfterSendAsync(operation,true,(int)response.StatusCode).ConfigureAwait(false);
            // The deadline source goes with the response body instead of being disposed here.
            response.Content=new PriraFen.Core.Connection.NetworkPolicyHandler.LifetimeContent(response.Content,deadline);
            return response;
        }
        catch
        {
            deadline.Dispose();if(operation!=Guid.Empty)await execution.AfterSendAsync(operation,false).ConfigureAwait(false);
            throw;
        }
    }
    private sealed class CancellableContent:HttpContent
    {
        private readonly HttpContent inner;private readonly CancellationToken cancellation;
        internal CancellableContent(HttpContent inner,CancellationToken cancellation){this.inner=inner;this.cancellation=cancellation;foreach(var header in inner.Headers)Headers.TryAddWithoutValidation(header.Key,header.Value);}
        /// <summary>
        /// Without a declared Content-Length, the length is reported as unknown.
        /// </summary>
        protected override bool TryComputeLength(out long length){length=inner.Headers.ContentLength??0;return inner.Headers.ContentLength is not null;}
        protected override Task SerializeToStreamAsync(Stream stream,TransportContext? context)=>inner.CopyToAsync(stream,context,cancellation);
        protected override async Task SerializeToStreamAsync(Stream stream,TransportContext? context,CancellationToken token)
        {
            using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,cancellation);await inner.CopyToAsync(stream,context,linked.Token).ConfigureAwait(false);
        }
        protected override void Dispose(bool disposing){if(disposing)inner.Dispose();base.Dispose(disposing);}
    }
}

public sealed class UploadResumeCoordinator
{
    private NetworkActivityPolicy policy;private Func<CancellationToken,Task> reconcile;private readonly SemaphoreSlim gate=new(1,1);
    public UploadResumeCoordinator(NetworkActivityPolicy policy,Func<CancellationToken,Task> reconcile){this.policy=policy;this.reconcile=reconcile;}
    public async Task<bool> CompleteAsync(long generation,CancellationToken token=default,TimeSpan? timeout=null)
    {
        // Five seconds by default, covering the gate wait, the reconcile and the completion.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(timeout??TimeSpan.FromSeconds(5));
        var bounded=deadline.Token;
        // One completion runs at a time, and the outer WaitAsync returns at the deadline even if
        // the work is still queued.
        return await Task.Run(async()=>{await gate.WaitAsync(bounded).ConfigureAwait(false);try
        {
            bounded.ThrowIfCancellationRequested();
            // Asked with generation 3 while the snapshot shows 4, it returns false without
            // reconciling.
            var state=policy.Snapshot();if(!state.Foreground||state.Generation!=generation)return false;
            await reconcile(bounded).ConfigureAwait(false);bounded.ThrowIfCancellationRequested();return policy.CompleteResume(generation);
        }
        finally{gate.Release();}},bounded).WaitAsync(bounded).ConfigureAwait(false);
    }
}
