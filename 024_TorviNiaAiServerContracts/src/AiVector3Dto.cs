/*
 * Immutable three-component vector of doubles, compared by value as a record.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record AiVector3Dto(
    double X,
    double Y,
    double Z);
