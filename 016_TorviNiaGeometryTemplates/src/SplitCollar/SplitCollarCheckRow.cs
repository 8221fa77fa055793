/*
 * Holds one check result as a single row: identity, layer (defaulting to "G"), pass or fail state,
 * code and message, optional field, a hard flag, and the measured value beside its limit.
 */
namespace TorviNia.Geometry.Templates.SplitCollar
{
    public sealed record SplitCollarCheckRow
    {
        public required string Id { get; init; }
        public string Layer { get; init; } = "G";
        public required SplitCollarCheckState State { get; init; }
        public required string Code { get; init; }
        public required string Message { get; init; }
        public string? Field { get; init; }
        public bool Hard { get; init; }
        public double Value { get; init; }
        public double Limit { get; init; }
        /// <summary>
        /// Any state other than Ok reads as "fail".
        /// </summary>
        public string StateKey => State == SplitCollarCheckState.Ok ? "ok" : "fail";
    }
}
