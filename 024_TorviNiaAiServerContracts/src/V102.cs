/*
 * Declares four immutable records: a binding of device, workspace and session IDs with an epoch; a
 * document baseline; a set of capability limits; and a budget. The budget's Validate overloads
 * throw when a limit falls outside its allowed range.
 */
using System;
using System.IO;

namespace TorviNia.AiServer.Contracts;

public sealed record CadEnhancedBinding
(
    string DeviceId,
    string WorkspaceId,
    string SessionId,
    long Epoch
);

public sealed record CadEnhancedBaseline
(
    Guid DocumentId,
    long Revision,
    string ContentHash
);

public sealed record CadEnhancedCapability
(
    string[] Targets,
    string[] Operators,
    string GeometryProfile,
    int MaximumNodes,
    int MaximumOperations,
    int MaximumTriangles,
    int MaximumResponseBytes
);

public sealed record CadEnhancedBudget
(
    int MaximumModelCalls = 3,
    int MaximumServerBuilds = 2,
    int MaximumRepairs = 1,
    int MaximumClientBuilds = 1,
    int DurationSeconds = 180,
    decimal MaximumYuan = 0.10m
)
{
    public void Validate()
    {
        // Checks against the default caps of 0.10 yuan and 180 seconds, so a budget with
        // DurationSeconds 200 fails here.
        Validate(0.10m, 180);
    }

    public void Validate
    (
        decimal authorizedMaximumYuan,
        int authorizedMaximumDurationSeconds = 180
    )
    {
        // Each cap must itself be in range (duration 1–900, yuan above 0 up to 5); budget duration
        // and yuan must be positive and at most their cap.
        if
        (
            MaximumModelCalls < 1 || MaximumModelCalls > 4 ||
            MaximumServerBuilds < 1 || MaximumServerBuilds > 4 ||
            MaximumRepairs < 0 || MaximumRepairs > 3 ||
            MaximumClientBuilds != 1 ||
            authorizedMaximumDurationSeconds < 1 ||
            authorizedMaximumDurationSeconds > 900 ||
            DurationSeconds < 1 ||
            DurationSeconds > authorizedMaximumDurationSeconds ||
            authorizedMaximumYuan <= 0m ||
            authorizedMaximumYuan > 5m ||
            MaximumYuan <= 0m ||
            MaximumYuan > authorizedMaximumYuan
        )
        {
            // Every failed bound throws this same code, so the message does not say which limit
            // failed.
            throw new InvalidDataException("BUDGET_INVALID");
        }
    }
}
