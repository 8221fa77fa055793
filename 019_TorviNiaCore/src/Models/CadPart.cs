/*
 * Names what a part is for, and how its reference workspace is chosen.
 */
using System.Runtime.CompilerServices;
using TorviNia.Core.Exporting;
using TorviNia.Core.Layout;

namespace TorviNia.Core.Models;

public enum CadPartPurpose
{
    Printed,
    Purchased,
    Reference
}

public enum CadReferenceWorkspaceMode
{
    FollowSlicingTarget,
    PrinterProfile,
    Custom,
    Generic
}
