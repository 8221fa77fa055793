/*
 * Name plus optional bio and avatar, merged field by field by the display policy.
 */
namespace PriraFen.Core.Profiles;

public sealed record ProfileDisplaySnapshot(string Name, string? Bio, string? Avatar);
