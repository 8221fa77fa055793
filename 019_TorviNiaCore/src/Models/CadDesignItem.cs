using System.Text.Json.Serialization;

namespace TorviNia.Core.Models;

/// <summary>
/// Snapshot résolu envoyé par le frontend au Core. Les propriétés métier appartiennent
/// au projet ; les propriétés APS ont été résolues de la couche vers l'élément avant
/// l'envoi et ne doivent pas être dupliquées dans le backend.
/// </summary>
public sealed record CadDesignItem(Guid Id, string Name, CadPartPurpose Purpose, CadRigidPose EditPose)
{
    /// <summary>
    /// Written only when true; a false value leaves the key out of the JSON, which reads back as
    /// false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool LegacyImplicitContainer { get; init; }

    /// <summary>
    /// Defaults to the identity pose when the JSON has no source frame.
    /// </summary>
    public CadRigidPose SourceFrame { get; init; } = CadRigidPose.Identity;
    /// <summary>
    /// Items are visible unless the JSON says otherwise.
    /// </summary>
    public bool IsVisible { get; init; } = true;
    public bool IsLocked { get; init; }
    /// <summary>
    /// Indique qu'une pose finale valide existe pour cet élément.
    /// </summary>
    public bool AssemblyPoseInitialized { get; init; }
    /// <summary>
    /// Written only when true, like LegacyImplicitContainer.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AssemblyExcluded { get; init; }
    /// <summary>
    /// Omitted while null, so ordinary items carry no auxiliary block.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadAuxiliaryItemInfo? Auxiliary { get; init; }

    /// <summary>
    /// Pose du gabarit dans le rectangle (0,0)-(largeur,hauteur) du support. La pose
    /// d'assemblage/sélection reste dans EditPose ; on ne mélange pas deux repères.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadRigidPose? PrintPose { get; init; }

    /// <summary>
    /// Référence figée : pas de géométrie paramétrée.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadFrozenTemplateInfo? FrozenTemplate { get; init; }
}
