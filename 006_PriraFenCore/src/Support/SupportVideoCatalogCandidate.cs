/*
 * Holds one video catalog entry's key, title, URL, image, machine name and language.
 */
namespace PriraFen.Core.Support;

public sealed record SupportVideoCatalogCandidate(
    string VideoKey,
    string Title,
    string Url,
    string Image,
    string MachineName,
    string Language);
