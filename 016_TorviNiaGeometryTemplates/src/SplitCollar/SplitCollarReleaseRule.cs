/*
 * Turns a release rule's kind into how it is reported in design or install mode: a severity
 * string, whether it gates or is required, and whether it counts as unknown or not evaluated.
 */
namespace TorviNia.Geometry.Templates.SplitCollar
{
    public sealed record SplitCollarReleaseRule(string Code, string Variant, SplitCollarReleaseKind Kind, bool UnknownInDesign = false, bool NotEvaluated = false)
    {
        /// <summary>
        /// Example: a Necessary rule gives "error" on install and "warn" in design, while
        /// InstallOnly gives "error" in both modes.
        /// </summary>
        public string Level(bool install) => Kind switch
        {
            SplitCollarReleaseKind.Necessary => install ? "error" : "warn",
            SplitCollarReleaseKind.Coverage or SplitCollarReleaseKind.Off => install ? "error" : "info",
            SplitCollarReleaseKind.InstallOnly => "error",
            SplitCollarReleaseKind.Hint => "warn",
            SplitCollarReleaseKind.SourceHint => install ? "warn" : "info",
            _ => "info"
        };
        public bool Gate(bool install) => install && Kind is SplitCollarReleaseKind.Necessary or SplitCollarReleaseKind.Coverage or SplitCollarReleaseKind.InstallOnly or SplitCollarReleaseKind.Off;
        public bool Required(bool install) => install && Kind is SplitCollarReleaseKind.Necessary or SplitCollarReleaseKind.Coverage;
        public bool Unknown(bool install) => !install && UnknownInDesign;
        /// <summary>
        /// In install mode an Off rule never reports as not evaluated, while in design mode the
        /// flag alone decides.
        /// </summary>
        public bool NotEvaluatedFor(bool install) => NotEvaluated && (!install || Kind != SplitCollarReleaseKind.Off);
    }
}
