/*
 * Stores assisted CAD job requests as canonical JSON files under one root folder. It lists those
 * requests, records cancel markers for them, and binds a workspace identity to one device. Reads
 * and writes go through helpers that enforce a size limit. Each write goes to a uniquely named
 * temporary file, is forced to disk, and is then moved into place. Request ids must be "N"-format
 * GUIDs before any file name is built from them.
 */
using System.IO;
using System.Runtime.CompilerServices;
using TorviNia.App.Ai;
using TorviNia.Core.Procedural;
using TorviNia.AiServer.Contracts;

namespace TorviNia.AiClient.Assisted;

public sealed class CadAssistedClient
{
    private readonly TorviNia.App.Ai.IAiAssistedJobGateway _gateway;
    private readonly string _root;
    private readonly bool _mobile;
    private readonly string _session = Guid.NewGuid().ToString("N");
    private readonly CadDesignExecutors? _executors;
    private readonly Func<CancellationToken,CadDesignExecutors>? _executorFactory;
    private CancellationTokenSource? _activeBuild;
    private string? _activeBuildRequest;

    public CadAssistedClient(TorviNia.App.Ai.IAiAssistedJobGateway gateway, string root, bool mobile, CadDesignExecutors? executors=null, Func<CancellationToken,CadDesignExecutors>? executorFactory=null)
    {_gateway=gateway;_root=Path.GetFullPath(root);_mobile=mobile;_executors=executors;_executorFactory=executorFactory;Directory.CreateDirectory(_root);
    }

    public Task<string[]> ListRequestsAsync(CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The [8..] slice drops the "request-" prefix, so "request-<32 hex>" yields the bare id;
        // names whose remainder is not an N-format GUID are skipped.
        return Task.FromResult(Directory.GetFiles(_root,"request-*.json").Select(Path.GetFileNameWithoutExtension).Where(x=>x is not null&&Guid.TryParseExact(x[8..],"N",out _)).Select(x=>x![8..]).ToArray());
    }

    public async Task RequestCancelAsync(string requestId,CancellationToken cancellationToken=default)
    {
        // Reading the request first makes cancelling fail on a missing or malformed request before
        // any marker is written.
        await ReadAsync<Request>(RequestFile(requestId),cancellationToken).ConfigureAwait(false);
        // With overwrite false a repeated cancel collides with the existing marker; that
        // IOException is ignored only when the marker already exists, so repeat cancels succeed.
        try{await WriteAsync(CancelFile(requestId),Guid.NewGuid().ToString("N"),cancellationToken,false).ConfigureAwait(false);}
        catch (IOException) when (File.Exists(CancelFile(requestId))){}
        // Only an in-process build started for this same request is cancelled, and a source that
        // was already disposed is tolerated.
        try{if(_activeBuildRequest==requestId)_activeBuild?.Cancel();}catch(ObjectDisposedException){}
    }

    private sealed record Identity(string Device,string Workspace);
    private sealed record Request(int Version,CadJobPrepare Prepare,CadJobContext Context,byte[] Baseline,Dictionary<string,byte[]> Images,string? JobId,CadExecutionBinding Binding,CadResumeRequest? Resume,string? StartRequestId)
    {
        public Guid? OriginProjectId { get; init; }
        public string? SourceTaskId { get; init; }
    }
    private static string RequestFile(string id)=>Guid.TryParseExact(id,"N",out _)?$"request-{id}.json":throw new InvalidDataException("REQUEST_ID_INVALID");
    /// <summary>
    /// RequestFile is called only for its validation, which throws on a bad id.
    /// </summary>
    private string CancelFile(string id){RequestFile(id);return Path.Combine(_root,$"cancel-{id}.json");}

    private async Task<string> WorkspaceIdentityAsync(string device,CancellationToken token)
    {
        // The first caller stores a fresh workspace id; if another writer created the file first,
        // the IOException is ignored and the stored identity is used.
        var file=Path.Combine(_root,"identity.json");var fresh=new Identity(device,Guid.NewGuid().ToString("N"));if(!File.Exists(file))try{await WriteAsync(file,fresh,token,false).ConfigureAwait(false);}catch(IOException) when (File.Exists(file)){}
        // A workspace created on one device throws when it is opened from a different device.
        var value=await ReadAsync<Identity>(file,token).ConfigureAwait(false);if(value.Device!=device)throw new InvalidDataException("EXECUTION_DEVICE_CHANGED_OLD_TASK_UNAVAILABLE");CadAssistedOutputValidator.Id(value.Workspace);return value.Workspace;
    }

    /// <summary>
    /// 67108864 bytes is 64 MiB; the file length is checked before reading, and the parser gets the
    /// same cap.
    /// </summary>
    private async Task<T> ReadAsync<T>(string file,CancellationToken token){var path=Path.Combine(_root,file);if(new FileInfo(path).Length>67108864L)throw new InvalidDataException("RESOURCE_LIMIT");return CadCanonicalJson.Read<T>(await File.ReadAllBytesAsync(path,token).ConfigureAwait(false),67108864);}

    private async Task WriteAsync<T>(string file,T value,CancellationToken token,bool overwrite=true)
    {
        var path=Path.Combine(_root,file);var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";var bytes=CadCanonicalJson.Write(value);if(bytes.Length>67108864)throw new InvalidDataException("RESOURCE_LIMIT");
        try
        {
            await using (var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough|FileOptions.Asynchronous)) {
                // Flush(true) pushes operating-system buffers to the device before the file is
                // moved.
                await output.WriteAsync(bytes,token).ConfigureAwait(false);await output.FlushAsync(token).ConfigureAwait(false);output.Flush(true);
            }
            // Cancellation is checked before the move, so a cancelled write never replaces the
            // target; the finally block removes any leftover temporary file.
            token.ThrowIfCancellationRequested();File.Move(temporary,path,overwrite);
        }
        finally{try{File.Delete(temporary);}catch(IOException){}catch(UnauthorizedAccessException){}}
    }
}
