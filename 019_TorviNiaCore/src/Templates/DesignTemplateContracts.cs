/*
 * Enumerations shared by design templates: edit states such as Draft, Valid and Stale, lifecycle
 * availability, the parameter kinds a template may declare, the kind of result produced, and its
 * source.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Validation;
using System.Security.Cryptography;

namespace TorviNia.Core.Templates;

public enum TemplateEditState
{
    Draft,
    Building,
    Valid,
    Invalid,
    Stale
}

public enum TemplateLifecycleState
{
    Stable,
    Experimental,
    Deprecated,
    Unavailable
}

public enum TemplateParameterKind
{
    Number,
    WholeNumber,
    Text,
    Enum,
    Boolean,
    Color,
    Range,
    File,
    Image,
    StandardSize,
    PathSet,
    PartSelection
}

public enum TemplateResultKind
{
    EditableCadObjects,
    GeneratedMesh,
    AiProposal
}

public enum TemplateSourceKind
{
    BuiltIn,
    Online,
    User
}
