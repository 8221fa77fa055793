namespace TorviNia.Geometry.Templates.PhotoPlaque;

using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

/// <summary>
/// One solid of the assembly (design §7–§8): its role, its triangle data, the acceptance check
/// and its placement in world space.  Every member is boxed (§8), so placement is an offset of
/// its local box and is exact — no transform of vertices is needed for the box itself.
/// </summary>
public sealed record PhotoPlaqueMember(
   string Role, PhotoPlaqueMesh Mesh, PhotoPlaqueMeshReport Check, (double X, double Y, double Z) Offset,
   PhotoPlaqueSupportBoxes? Boxes, PhotoPlaqueSupportSolid? Solid)
{
   /// <summary>The member's local box moved into world space (the seat direction being <c>+Y</c>).</summary>
   public PhotoPlaqueBox WorldBox =>
      new(Check.Box.X0 + Offset.X, Check.Box.X1 + Offset.X, Check.Box.Y0 + Offset.Y, Check.Box.Y1 + Offset.Y,
         Check.Box.Z0 + Offset.Z, Check.Box.Z1 + Offset.Z);
}

/// <summary>
/// The whole multiple-object assembly of design §7–§8: the panel, the support solid, their
/// roles, and the measured envelope that §11 reports instead of the bare panel thickness [N8].
/// This is a measurement of the built solids, not an arithmetic sum.
/// </summary>
public sealed class PhotoPlaqueAssembly
{
   /// <summary>Assembles the panel and its support from the resolved model and the signal field.</summary>
   public static PhotoPlaqueAssembly Build(PhotoPlaqueModel model, PhotoPlaqueSignalField field,
      System.Func<PhotoPlaqueMesh, PhotoPlaqueMesh>? panelMeshOverride = null)
   {
      ArgumentNullException.ThrowIfNull(model);
      ArgumentNullException.ThrowIfNull(field);

      var panel = PhotoPlaquePanelMesh.Build(model, field);
      // The override replaces only the mesh used for the panel member and its check; the pieces
      // below are still cut from the unaltered panel.
      var panelMesh = panelMeshOverride == null ? panel.Mesh : panelMeshOverride(panel.Mesh);
      var members = new List<PhotoPlaqueMember>
      {
         new("panel", panelMesh, PhotoPlaqueMeshCheck.Check(panelMesh), (0, model.Seat, 0), null, null),
      };

      // A null result means no support is built, so Members keeps only the panel and Support
      // returns null.
      var solid = PhotoPlaqueSupportSolid.Boxes(model);
      var supportSolid = (PhotoPlaqueSupportSolid?)null;
      if (solid != null)
      {
         supportSolid = PhotoPlaqueSupportSolid.Build(solid.Positive, solid.Negative);
         // The support is built in world coordinates already, so its offset is zero.
         members.Add(new PhotoPlaqueMember(solid.Role, supportSolid.Mesh,
            PhotoPlaqueMeshCheck.Check(supportSolid.Mesh), (0.0, 0.0, 0.0), solid, supportSolid));
      }

      // Pieces come from the panel as built, which is why this runs after the override and is
      // independent of it.
      var pieces = PhotoPlaqueFit.PanelPieces(model, panel);
      return new PhotoPlaqueAssembly(model, field, panel, pieces, solid, supportSolid, members);
   }

   /// <summary>Assembles from a request's values.</summary>
   public static PhotoPlaqueAssembly Build(IReadOnlyDictionary<string, TemplateParameterValue> values,
      PhotoPlaqueSignalField field) => Build(PhotoPlaqueModel.Create(values), field);

   private PhotoPlaqueAssembly(PhotoPlaqueModel model, PhotoPlaqueSignalField field, PhotoPlaquePanelMesh panelMesh,
      PhotoPlaquePanelPieces pieces, PhotoPlaqueSupportBoxes? supportBoxes, PhotoPlaqueSupportSolid? supportSolid,
      IReadOnlyList<PhotoPlaqueMember> members)
   {
      Model = model;
      Field = field;
      PanelMesh = panelMesh;
      Pieces = pieces;
      SupportBoxes = supportBoxes;
      SupportSolid = supportSolid;
      Members = members;

      // Members always holds the panel, so the list is never empty and Min and Max cannot throw
      // here.
      var boxes = members.Select(m => m.WorldBox).ToList();
      // The envelope is taken from the members' world boxes, so a support that sticks out past the
      // panel widens it.
      Envelope = new PhotoPlaqueBox(
         boxes.Min(b => b.X0), boxes.Max(b => b.X1),
         boxes.Min(b => b.Y0), boxes.Max(b => b.Y1),
         boxes.Min(b => b.Z0), boxes.Max(b => b.Z1));

      // The infinities make the first vertex set both bounds; with no vertices they stay infinite
      // and atVertex stays -1, which turns ThinnestAt into null.
      var minZ = double.PositiveInfinity;
      var maxZ = double.NegativeInfinity;
      var atVertex = -1;
      for (var i = 0; i < panelMesh.Z.Length; i++)
      {
         var z = panelMesh.Z[i];
         // The strict comparison keeps the first vertex among equal minima, so ThinnestAt is
         // stable when the thinnest level is flat.
         if (z < minZ) { minZ = z; atVertex = i; }
         if (z > maxZ) maxZ = z;
      }
      ActualThickness = (minZ, maxZ);
      // The panel mesh is a grid of (Nx + 1) by (Ny + 1) vertices stored row by row, so a vertex
      // index splits into column i % columns and row i / columns.
      var columns = field.Nx + 1;
      // Each grid step is Wi / Nx in X and Hi / Ny in Y, from the image origin (Ix0, Iy0); with Nx
      // = 4, vertex 7 is column 2, row 1, giving Ix0 + 2·Wi/4 and Iy0 + Hi/Ny.
      ThinnestAt = atVertex < 0
         ? null
         : (model.Ix0 + atVertex % columns * model.Wi / field.Nx,
            model.Iy0 + atVertex / columns * model.Hi / field.Ny);
   }

   /// <summary>The resolved parameter model the members were built from.</summary>
   public PhotoPlaqueModel Model { get; }
   /// <summary>The signal field the panel relief is sampled from.</summary>
   public PhotoPlaqueSignalField Field { get; }
   /// <summary>The panel sheet mesh with its triangle data.</summary>
   public PhotoPlaquePanelMesh PanelMesh { get; }
   /// <summary>The panel given in spans of available stock — its pieces, feasibility and checks.</summary>
   public PhotoPlaquePanelPieces Pieces { get; }
   /// <summary>The two support boxes and their overlap, or <c>null</c> when there is no support.</summary>
   public PhotoPlaqueSupportBoxes? SupportBoxes { get; }
   /// <summary>The measured fused support, or <c>null</c> when there is no support.</summary>
   public PhotoPlaqueSupportSolid? SupportSolid { get; }
   /// <summary>The panel first, then the support if there is one; each boxed in world space.</summary>
   public IReadOnlyList<PhotoPlaqueMember> Members { get; }
   /// <summary>The panel — always the first member.</summary>
   public PhotoPlaqueMember Panel => Members[0];
   /// <summary>The support solid, or <c>null</c> when there is no support.</summary>
   public PhotoPlaqueMember? Support => Members.Count > 1 ? Members[1] : null;

   /// <summary>The whole plaque's bounding box (the assembly envelope of design §8).</summary>
   public PhotoPlaqueBox Envelope { get; }
   /// <summary>Its size along X (relief span), Y (out of the design) and Z (height).</summary>
   public (double Dx, double Dy, double Dz) EnvelopeSize =>
      (Envelope.X1 - Envelope.X0, Envelope.Y1 - Envelope.Y0, Envelope.Z1 - Envelope.Z0);

   /// <summary>
   /// The thinnest and thickest material left after the relief, measured from the panel mesh
   /// vertices in mm.  Together with <see cref="ThinnestAt" /> these give where and how thin the
   /// remaining material is.
   /// </summary>
   public (double Min, double Max) ActualThickness { get; }
   /// <summary>Where the remaining material is thinnest, in design millimetres; <c>null</c> if the mesh has no vertices.</summary>
   public (double X, double Y)? ThinnestAt { get; }
}
