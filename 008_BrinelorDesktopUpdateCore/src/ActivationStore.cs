using System.Globalization;
using System.Text.Json;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

/// <summary>Component folders of one activation that the slicing runtime loads from.</summary>
public sealed record ActivatedSlicingEnvironment(
    long ActivationSequence,
    string ProfilePackRoot,
    string OrcaComponentRoot,
    string? CuraComponentRoot);

/// <summary>
/// The installation's activations: the current one, and every committed one kept by sequence so
/// that a rollback or a repair can go back to a healthy combination.
/// </summary>
public sealed class ActivationStore(UpdatePaths paths, AtomicJsonFileStore jsonStore)
{
    private string CurrentPath => Path.Combine(paths.State, "activation.json");
    private string HistoryDirectory => Path.Combine(paths.State, "activations");
    internal string LastVerifiedFeedPath => Path.Combine(paths.State, "last-verified-feed.json");

    public string InstallationRoot => paths.Root;

    public Task<ActivationState?> ReadCurrentAsync(CancellationToken cancellationToken = default) =>
        jsonStore.ReadAsync<ActivationState>(CurrentPath, cancellationToken);

    /// <summary>Records the activation in the history, then makes it current.</summary>
    public async Task CommitAsync(ActivationState state, CancellationToken cancellationToken = default)
    {
        await jsonStore.WriteAsync(HistoryPath(state.ActivationSequence), state, cancellationToken).ConfigureAwait(false);
        await jsonStore.WriteAsync(CurrentPath, state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Only the current activation, while still pending, becomes healthy.</summary>
    public async Task MarkHealthyAsync(long activationSequence, CancellationToken cancellationToken = default)
    {
        var current = await ReadCurrentAsync(cancellationToken).ConfigureAwait(false);
        if (current is null || current.ActivationSequence != activationSequence || current.Health != ActivationHealth.PendingHealth)
        {
            return;
        }
        await CommitAsync(current with { Health = ActivationHealth.Healthy }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Goes back to the newest earlier healthy combination that is still on disk and that the last
    /// verified feed still allows; the current activation is marked bad.
    /// </summary>
    public async Task<ActivationState> RollbackAsync(CancellationToken cancellationToken = default)
    {
        var current = await ReadCurrentAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("没有当前激活，无法回滚。");
        var target = (await ReadHistoryAsync(cancellationToken).ConfigureAwait(false))
            .Where(item => item.ActivationSequence < current.ActivationSequence
                && item.Health == ActivationHealth.Healthy
                && !SameComponents(item, current)
                && ComponentsPresent(item))
            .OrderByDescending(item => item.ActivationSequence)
            .FirstOrDefault()
            ?? throw new InvalidOperationException("没有完整健康的可回滚组合。");
        var policy = await jsonStore.ReadAsync<SoftwareFeed>(LastVerifiedFeedPath, cancellationToken).ConfigureAwait(false);
        if (policy is not null)
        {
            SoftwareRollbackPolicy.Validate(target, policy);
        }
        await jsonStore.WriteAsync(HistoryPath(current.ActivationSequence), current with { Health = ActivationHealth.Bad }, cancellationToken).ConfigureAwait(false);
        var rolledBack = target with { ActivationSequence = current.ActivationSequence + 1, CommittedAtUtc = DateTimeOffset.UtcNow };
        await CommitAsync(rolledBack, cancellationToken).ConfigureAwait(false);
        return rolledBack;
    }

    /// <summary>
    /// Keeps a readable, healthy current activation whose folders exist; otherwise makes the newest
    /// such record current again. Null when there is none.
    /// </summary>
    public async Task<ActivationState?> RepairCurrentFromHealthyFallbackAsync(CancellationToken cancellationToken = default)
    {
        ActivationState? current = null;
        try
        {
            current = await ReadCurrentAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
        }
        if (current is not null && current.Health == ActivationHealth.Healthy && ComponentsPresent(current))
        {
            return current;
        }
        var history = await ReadHistoryAsync(cancellationToken).ConfigureAwait(false);
        var fallback = history
            .Where(item => item.Health == ActivationHealth.Healthy && ComponentsPresent(item))
            .OrderByDescending(item => item.ActivationSequence)
            .FirstOrDefault();
        if (fallback is null)
        {
            return null;
        }
        var highest = Math.Max(current?.ActivationSequence ?? 0, history.Max(item => item.ActivationSequence));
        var repaired = fallback with { ActivationSequence = highest + 1, CommittedAtUtc = DateTimeOffset.UtcNow };
        await CommitAsync(repaired, cancellationToken).ConfigureAwait(false);
        return repaired;
    }

    /// <summary>The slicing folders of the given activation, which must be the current one.</summary>
    public async Task<ActivatedSlicingEnvironment> ResolveSlicingEnvironmentAsync(long activationSequence, CancellationToken cancellationToken = default)
    {
        var current = await ReadCurrentAsync(cancellationToken).ConfigureAwait(false);
        if (current is null || current.ActivationSequence != activationSequence)
        {
            throw new InvalidOperationException("激活序列不是当前激活。");
        }
        string? Folder(string componentId, bool required)
        {
            if (!current.Components.TryGetValue(componentId, out var component))
            {
                return required ? throw new InvalidDataException("当前激活缺少组件：" + componentId) : null;
            }
            var directory = paths.GetVersionDirectory(componentId, component.ReleaseSequence, component.Version);
            return Directory.Exists(directory) ? directory : throw new DirectoryNotFoundException("组件目录缺失：" + componentId);
        }
        return new ActivatedSlicingEnvironment(
            activationSequence,
            Folder(UpdateComponentIds.ProfilePack, true)!,
            Folder(UpdateComponentIds.SlicerOrca, true)!,
            Folder(UpdateComponentIds.SlicerCura, false));
    }

    private string HistoryPath(long sequence) =>
        Path.Combine(HistoryDirectory, sequence.ToString("D20", CultureInfo.InvariantCulture) + ".json");

    /// <summary>Unreadable history records are skipped.</summary>
    private async Task<List<ActivationState>> ReadHistoryAsync(CancellationToken cancellationToken)
    {
        var result = new List<ActivationState>();
        if (!Directory.Exists(HistoryDirectory))
        {
            return result;
        }
        foreach (var file in Directory.EnumerateFiles(HistoryDirectory, "*.json"))
        {
            try
            {
                if (await jsonStore.ReadAsync<ActivationState>(file, cancellationToken).ConfigureAwait(false) is { } state)
                {
                    result.Add(state);
                }
            }
            catch (JsonException)
            {
            }
        }
        return result;
    }

    private bool ComponentsPresent(ActivationState state)
    {
        try
        {
            return state.Components.Count > 0 && state.Components.All(item =>
                Directory.Exists(paths.GetVersionDirectory(item.Key, item.Value.ReleaseSequence, item.Value.Version)));
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private static bool SameComponents(ActivationState left, ActivationState right) =>
        left.Components.Count == right.Components.Count
        && left.Components.All(item => right.Components.TryGetValue(item.Key, out var other) && other == item.Value);
}
