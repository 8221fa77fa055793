using System.Security.Cryptography;
using System.Text;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

/// <summary>
/// Display meshes derived by the model worker, kept on disk under <c>displays/&lt;key&gt;.ppmesh</c>
/// and bound to their key, with one <c>work/&lt;guid&gt;</c> folder per worker run.
/// </summary>
public sealed class WorkspaceDerivedMeshCache
{
    private readonly string _root;

    public WorkspaceDerivedMeshCache(string root)
    {
        _root = Path.GetFullPath(root);
    }

    private string DisplayDirectory => Path.Combine(_root, "displays");

    /// <summary>SHA-256 (hexadecimal) of the source fingerprint and the target triangle count.</summary>
    public static string CreateKey(string fingerprint, int target) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"display|{fingerprint}|{target}")));

    /// <summary>The cached display for the key, or null; an unreadable entry is dropped.</summary>
    internal CadMeshData? TryRead(string key, CancellationToken token)
    {
        string path = Path.Combine(DisplayDirectory, key + ".ppmesh");
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            return WorkspaceMeshFile.Read(path, token, key);
        }
        catch (InvalidDataException)
        {
            File.Delete(path);
            return null;
        }
    }

    /// <summary>A fresh work folder, once the disk holds the requested bytes.</summary>
    internal WorkLease CreateWork(long requestedBytes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(_root);
        long available = new DriveInfo(_root).AvailableFreeSpace;
        if (requestedBytes > available)
        {
            throw new ResourceBudgetException(ResourceFailureReason.DiskBudgetUnavailable, "DerivedMeshCache", requestedBytes, available);
        }
        string directory = Path.Combine(_root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return new WorkLease(directory);
    }

    /// <summary>Moves the work folder's validated display.ppmesh into the cache under the key.</summary>
    internal bool TryPromoteValidated(string key, WorkLease work, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string source = Path.Combine(work.Directory, "display.ppmesh");
        string target = Path.Combine(DisplayDirectory, key + ".ppmesh");
        if (!File.Exists(source) || File.Exists(target))
        {
            return false;
        }
        Directory.CreateDirectory(DisplayDirectory);
        File.Move(source, target);
        return true;
    }

    /// <summary>Deletes every cached display and work folder.</summary>
    public Task ClearAsync() => Task.Run(() =>
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    });

    /// <summary>A worker's folder, deleted with everything left in it when disposed.</summary>
    public sealed class WorkLease : IDisposable
    {
        internal WorkLease(string directory) => Directory = directory;

        public string Directory { get; }

        public void Dispose()
        {
            if (System.IO.Directory.Exists(Directory))
            {
                System.IO.Directory.Delete(Directory, recursive: true);
            }
        }
    }
}
