/*
 * Counts of deleted files and directories, plus the bytes a cleanup reclaimed.
 */
namespace Brinelor.Desktop.Update.Core;

public sealed record CleanupResult(int DeletedFiles, int DeletedDirectories, long ReclaimedBytes);
