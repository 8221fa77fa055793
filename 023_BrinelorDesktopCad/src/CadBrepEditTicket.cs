using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// An open B-rep edit of one object: the project, item, load and history generations it was
/// opened in, and the source and object it started from (both null for a new object).
/// </summary>
public sealed record CadBrepEditTicket(
    Guid ProjectId,
    Guid ItemId,
    Guid ObjectId,
    long Load,
    long History,
    CadBrepObjectSource? Source,
    CadObject? Original);
