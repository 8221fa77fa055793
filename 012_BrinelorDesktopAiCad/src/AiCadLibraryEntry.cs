/*
 * Joins a local and a remote copy of one design into a single library row and picks its localized
 * status text. StatusText checks the local copy first. It then checks the remote record's file,
 * activity, expiry and state in that order, and the first match wins.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.AiCad;

public sealed record AiCadLibraryEntry(string Id, string Title, DateTimeOffset UpdatedAt,
    AiCadLocalProject? Local, CadDesignLibraryItem? Remote)
{
    /// <summary>
    /// Gives each row a per-design automation name, e.g. Id abc becomes AiCad.Library.Design.abc.
    /// </summary>
    public string AutomationId => "AiCad.Library.Design." + Id;
    public string Status => StatusText();

    public string StatusText(IDesktopAiCadHost? host = null)
    {
        // The partial prefix reaches only the local statuses and the remaining-days text.
        string prefix = Remote?.Partial == true ? AiCadLibraryText.LText(host, "PartialPrefix") : "";
        if (Local is not null)
            return prefix + (Local.Dirty != default ? AiCadLibraryText.LText(host, "Unsaved")
                : Local.SavedAt is null ? AiCadLibraryText.LText(host, "SavePending") : AiCadLibraryText.LText(host, "Saved"));
        if (Remote is null) return AiCadLibraryText.LText(host, "LocalDesign");
        // A remote design counts as unavailable when it has no file and lacks either its task or
        // its session.
        if (Remote.FileId is null && (Remote.TaskId is null || Remote.SessionId is null)) return AiCadLibraryText.LText(host, "SavedUnavailable");
        if (Remote.Active is true && Remote.State is "queued" or "running") return AiCadLibraryText.LText(host, "Generating");
        // Days left round up with a floor of one: 36 hours gives Ceiling(1.5) = 2, and 2 hours
        // gives 1.
        if (Remote.ExpiresAt is { } expiresAt) return expiresAt <= DateTimeOffset.UtcNow
            ? AiCadLibraryText.LText(host, "Expired") : prefix + AiCadLibraryText.LText(host, "Remaining",
                Math.Max(1, (int)Math.Ceiling((expiresAt - DateTimeOffset.UtcNow).TotalDays)));
        // Without an expiry the state decides, and any unlisted state falls to NoModel.
        return Remote.State switch
        {
            "cancelled" => AiCadLibraryText.LText(host, "Cancelled"),
            "need_information" => AiCadLibraryText.LText(host, "NeedInfo"),
            "queued" or "running" => AiCadLibraryText.LText(host, "Generating"),
            _ => AiCadLibraryText.LText(host, "NoModel")
        };
    }
}
