/*
 * Returns zero when the total is non-positive, used is negative, or used reaches or exceeds the
 * total.
 */
namespace PriraFen.Core.Profiles;

public static class LibraryStorageQuotaPolicy
{
    public static long GetAvailableBytes(long totalBytes, long usedBytes)
    {
        if (totalBytes <= 0L || usedBytes < 0L || usedBytes >= totalBytes)
            return 0L;

        return totalBytes - usedBytes;
    }
}
