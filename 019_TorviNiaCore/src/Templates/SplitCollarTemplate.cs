/*
 * Declares split collar enums: six id owner kinds including dormant print members and purchased
 * parts, member table status from Ok to InvalidEntry, a three-value source condition status, and
 * two structures.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

public enum SplitCollarIdOwnerKind
{
    Item,
    Instance,
    PrintMember,
    PurchasedPart,
    DormantPrintMember,
    DormantPurchasedPart
}

public enum SplitCollarMemberTableStatus
{
    Ok,
    Missing,
    Unreadable,
    UnknownFormat,
    InvalidEntry
}

public enum SplitCollarSourceConditionStatus
{
    Ok,
    Missing,
    Unreadable
}

public enum SplitCollarStructure
{
    S01,
    S02
}
