/*
 * Shared contract types: a response record plus enums for pipe commands, activation health,
 * transaction stages and launcher failures, recovery actions and startup decisions. Enums carrying
 * the string converter are written to JSON as member names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Update.Contracts;

/// <summary>
/// Message and AcceptedActivationSequence are written as null when absent, while ProcessId,
/// InstallationRoot and AppVersion are left out of the JSON entirely when null.
/// </summary>
public sealed record UpdatePipeResponse(
    string RequestId,
    bool Accepted,
    string State,
    string? Message = null,
    long? AcceptedActivationSequence = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? ProcessId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? InstallationRoot = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? AppVersion = null);

/// <summary>
/// Unlike the converter-marked enums, this one and the next two serialize as numbers unless the
/// serializer options add a converter, so reordering members changes their values.
/// </summary>
public enum LauncherFailureReason
{
    NoAvailableVersion,
    StartupStateDamaged,
    ApplicationStartupFailed,
    DebugBuildInvalid,
    UpdateManagerUnavailable
}

public enum LauncherRecoveryAction
{
    Repair,
    Update,
    RetryApplication,
    RetryUpdateManager,
    OpenInstallDirectory,
    Exit
}

public enum LauncherStartupDecision
{
    Wait,
    Accept,
    Rollback
}

[JsonConverter(typeof(JsonStringEnumConverter<ActivationHealth>))]
public enum ActivationHealth
{
    PendingHealth,
    Healthy,
    Bad,
    Revoked
}

/// <summary>
/// Serialized by member name, so renaming a command changes its text in the JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<UpdatePipeCommand>))]
public enum UpdatePipeCommand
{
    GetActivityState,
    PrepareComponentActivation,
    ReloadSlicingEnvironment,
    RequestSafeExit,
    ApplicationReady,
    NormalUserExit,
    ManagerReady,
    ActivateWindow,
    GetApplicationIdentity,
    BeginComponentActivation,
    EndComponentActivation
}

[JsonConverter(typeof(JsonStringEnumConverter<UpdateTransactionStage>))]
public enum UpdateTransactionStage
{
    Created,
    Downloading,
    Verified,
    Staged,
    Committed,
    Healthy,
    RolledBack,
    Failed
}
