namespace Brinelor.Desktop.Update.Core;

/// <summary>Release channels: dev, beta and stable; stable is the production default.</summary>
public static class UpdateChannelPolicy
{
    public const string ProductionDefault = "stable";

    public static bool TryNormalize(string? value, out string channel)
    {
        channel = value?.Trim().ToLowerInvariant() switch
        {
            "dev" => "dev",
            "beta" => "beta",
            "stable" => "stable",
            _ => string.Empty
        };
        return channel.Length > 0;
    }

    public static string NormalizeOrProductionDefault(string? value) =>
        TryNormalize(value, out var channel) ? channel : ProductionDefault;
}

/// <summary>
/// The channel an installation follows: an explicit channel wins, then the saved selection, then
/// the production default.
/// </summary>
public sealed class UpdateChannelSelectionStore(UpdatePaths paths, AtomicJsonFileStore jsonStore)
{
    private string SelectionPath => Path.Combine(paths.State, "update-channel.json");

    public async Task<string> ResolveAsync(string? explicitChannel, CancellationToken cancellationToken = default)
    {
        if (UpdateChannelPolicy.TryNormalize(explicitChannel, out var channel))
        {
            return channel;
        }
        var saved = await jsonStore.ReadAsync<UpdateChannelSelection>(SelectionPath, cancellationToken).ConfigureAwait(false);
        return UpdateChannelPolicy.NormalizeOrProductionDefault(saved?.Channel);
    }

    public Task SaveAsync(string channel, CancellationToken cancellationToken = default)
    {
        if (!UpdateChannelPolicy.TryNormalize(channel, out var normalized))
        {
            throw new ArgumentException("未知更新通道。", nameof(channel));
        }
        return jsonStore.WriteAsync(SelectionPath, new UpdateChannelSelection(normalized, DateTimeOffset.UtcNow), cancellationToken);
    }

    private sealed record UpdateChannelSelection(string Channel, DateTimeOffset SavedAtUtc);
}
