/*
 * Immutable record with value equality, holding success and already-registered flags plus an
 * optional message and device id.
 */
namespace Brinelor.Desktop.App.Services;

public sealed record ThingsBoardDeviceRegistrationResult(
    bool Succeeded,
    bool AlreadyRegistered,
    string? Message,
    string? ThingsBoardDeviceId);
