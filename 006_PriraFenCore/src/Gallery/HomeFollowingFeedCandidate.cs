/*
 * Identifies a followed author's model and its publish time for the home feed.
 */
namespace PriraFen.Core.Gallery;

public sealed record HomeFollowingFeedCandidate(string ModelId, string AuthorId, DateTimeOffset PublishedAt);
