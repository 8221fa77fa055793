/*
 * Immutable value record of a course, an optional module, a section route and a nested-page flag.
 */
using PriraFen.Core;

namespace PriraFen.Core;

public sealed record Web2NotebookUrl(
    string Course,
    int? Module,
    string SectionRoute,
    bool IsNestedPage);
