/*
 * Gates removal of a managed printer behind two presses: the first TryConfirm arms a ten-second
 * window, and a second press with an equal context inside it confirms.
 */
using System;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

internal sealed record ManagedPrinterRemovalContext(
    string StableId,
    string? CloudDeviceId,
    string SerialNumber,
    bool AccountMode,
    bool Authenticated,
    string? Account,
    string? UserId,
    string? Region);

internal sealed class ManagedPrinterRemovalConfirmation
{
    private static readonly TimeSpan ConfirmationWindow = TimeSpan.FromSeconds(10);
    private ManagedPrinterRemovalContext? _context;

    public DateTimeOffset? ExpiresAt { get; private set; }

    public bool Synchronize(ManagedPrinterRemovalContext context)
    {
        // Records compare by value, so any changed field, such as account or region, is a new
        // context and drops the armed window.
        if (_context == context) return false;
        _context = context;
        ExpiresAt = null;
        return true;
    }

    public bool TryConfirm(ManagedPrinterRemovalContext context, DateTimeOffset now)
    {
        Synchronize(context);
        if (ExpiresAt is { } expiresAt && now < expiresAt)
        {
            ExpiresAt = null;
            return true;
        }
        // Not armed, expired or just reset, so arm again: a press at t=3 s lets a second press
        // confirm while now is before t=13 s.
        ExpiresAt = now + ConfirmationWindow;
        return false;
    }

    public bool Expire(DateTimeOffset expectedExpiration, DateTimeOffset now)
    {
        // Clears only the window the caller scheduled, and only once it has passed; a re-armed
        // window is left alone.
        if (ExpiresAt != expectedExpiration || now < expectedExpiration) return false;
        ExpiresAt = null;
        return true;
    }
}

public sealed record NapkinRingBatchLine(
    string Text,
    Controls.PpNoticeKind Kind,
    bool IsNotice,
    string? AutomationId);
