using System.Runtime.CompilerServices;
using TorviNia.Core.Exporting;
using TorviNia.Core.Layout;

namespace TorviNia.Core.Models;

/// <summary>
/// Only Printed parts are meant to be made on the printer.
/// </summary>
public enum CadPartPurpose
{
    Printed,
    Purchased,
    Reference,
    // Names part 016 uses: the body and structural members are printed, standard parts are bought,
    // environment, auxiliary and inspection geometry only stands for context.
    Body = Printed,
    Product = Printed,
    Ordinary = Printed,
    Structural = Printed,
    Standard = Purchased,
    EnvironmentReference = Reference,
    AuxiliaryGeometry = Reference,
    InspectionExtension = Reference,
    // Names part 023 uses for the items it creates: all are ordinary printed items.
    Printable = Printed,
    Part = Printed,
    Fixture = Printed,
    Entity = Printed,
    FunctionalPart = Printed,
    Generic = Printed,
    MainBody = Printed,
    ManufacturedPart = Printed,
    MergeBody = Printed,
    Target = Printed,
    ConnectorCandidate = Printed,
    // Names part 011 uses: an assembly part registered by default is a printed part; a throw-away
    // probe item only stands for context.
    Machine = Printed,
    Unknown = Reference,
    // Names of 011's part-row purpose tabs (Body, HardwareInsertion, Connector), indexed by value in
    // step with its Printed/Purchased/Reference tabs; a user marking only stands for context.
    HardwareInsertion = Purchased,
    Connector = Reference,
    UserMarking = Reference
}

public enum CadReferenceWorkspaceMode
{
    FollowSlicingTarget,
    PrinterProfile,
    Custom,
    Generic
}
