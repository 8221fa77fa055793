/*
 * Immutable records describing a design brief: positional text and array members, plus init-only
 * size, checks and equations that are set through object initializers.
 */
namespace TorviNia.AiServer.Contracts
{
    public sealed record CadDesignBrief(
        string Title,
        string Purpose,
        string Layout,
        string[] Functions,
        CadDesignFact[] Facts,
        string[] Assumptions,
        string[] OpenQuestions,
        string[] Limitations)
    {
        public CadDesignSize? Size { get; init; }
        /// <summary>
        /// Checks and Equations default to empty arrays, so an initializer that omits them leaves
        /// them empty, not null.
        /// </summary>
        public CadEnhancedRequirement[] Checks { get; init; } = [];
        public CadDesignEquation[] Equations { get; init; } = [];
    }

    public sealed record CadDesignSize(double Width, double Depth, double Height);

    public sealed record CadDesignEquation(string Description, double[] Terms, double Result);
}
