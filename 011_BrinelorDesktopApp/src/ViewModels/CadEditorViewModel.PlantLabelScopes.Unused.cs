// Left out of the build (011_remove.txt): decompiler closure classes moved unchanged from
// CadEditorViewModel.PlantLabelScopes.cs. Nothing names them (the rest of 477 stays built: PlantLabelIdentityScope is
// created by PlantMigrations.cs); they hang on closure types no part has (axs = the PlantLabel build
// closure with values/token/agvl, ayo = the shaft-dimension closure struct).
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Holds the state of one plant-label build. The caller fills the fields, and every method
    /// reads through parent, so parent must be set first. model must be set before
    /// BuildDiagnosticMeshes, PrintFrameOf and MemberName run.
    /// </summary>
    private sealed class PlantLabelBuildScope
    {
        public PlantLabelTextInput text;
        public PlantLabelModel model;
        public IReadOnlyList<string> roles;
        public PlantLabelGenerationRequest request;
        public bool displayWasApplied;
        public int displayVersion;
        public axs parent;

        /// <summary>
        /// Evaluates from parent.values and text through the cached evaluator. It does not assign
        /// model, and the other methods read the model field, not this return value.
        /// </summary>
        internal PlantLabelModel EvaluateModel()
        {
            return PlantLabelEvaluator.EvaluateCached(parent.values, text, parent.token);
        }

        internal IReadOnlyDictionary<string, CadMeshData> BuildDiagnosticMeshes()
        {
            return PlantLabelGenerator.BuildDiagnostic(model, parent.token);
        }

        internal CadRigidPose PrintFrameOf(KeyValuePair<string, CadMeshData> p)
        {
            // The "insert" key always gets "back" as the third argument. Every other key gets the
            // value resolved from parent.values under "o.pb".
            return PlantLabelGenerator.PrintFrame(model, p.Key, p.Key == "insert" ? "back" : PlantLabelParameterResolver.E(parent.values, "o.pb"));
        }

        internal string MemberName(string r)
        {
            // With exactly one role the bare name is returned. With more, the role's display name
            // for model.Style is appended after " · ", so two roles yield "Name · Role".
            return roles.Count == 1 ? parent.agvl._pltName : parent.agvl._pltName + " · " + CadEditorViewModel.PlantLabelRoleName(r, model.Style);
        }

        internal CadPartSetTemplateInstance Generate()
        {
            return PlantLabelGenerator.Generate(request, parent.token);
        }

        internal string StatusText()
        {
            // When displayWasApplied is true, the status formats the updated text with
            // displayVersion. Otherwise it shows the preview-valid text, and displayVersion is
            // ignored.
            return displayWasApplied ? parent.agvl.CadTexts.Format("PlantLabel.Host.Updated", [displayVersion]) : parent.agvl.CadTexts["Template.Host.PreviewValid.PlantLabel"];
        }
    }

    /// <summary>
    /// Turns a stored build exception into status text. The two specific exception types are tested
    /// before the shared fallback, so their codes reach the text.
    /// </summary>
    private sealed class PlantLabelFailureScope
    {
        public Exception exception;
        public axs parent;

        internal string FailureText()
        {
            if (exception is PlantLabelGenerationException e)
            {
                return parent.agvl.TemplateGenerationText(e.Code, e.Message);
            }

            if (exception is PartSetBlockedException e2)
            {
                return CadEditorViewModel.PartSetBlockText(e2.Message, e2.Code);
            }

            return TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.PlantLabel");
        }
    }

    /// <summary>
    /// Builds the status for a failed build that may keep an earlier result. failure and
    /// failure.parent must be set.
    /// </summary>
    private sealed class PlantLabelKeptScope
    {
        public int? keptVersion;
        public bool wholeReason;
        public PlantLabelFailureScope failure;

        internal string KeptText()
        {
            // A null keptVersion means there is nothing to fall back to, so the no-new-preview
            // text is used instead of a version number.
            var keep = keptVersion.HasValue
                ? failure.parent.agvl.CadTexts.Format("Template.Host.KeptVersion", [keptVersion.GetValueOrDefault()])
                : failure.parent.agvl.CadTexts["Template.Host.NoNewPreview"];
            // With wholeReason, the kept text and the failure text are combined in one message.
            // Otherwise only the kept text goes to parent.vm.GenerationIssueStatus, and
            // FailureText is never evaluated.
            return wholeReason
                ? failure.parent.agvl.CadTexts.Format("Template.Host.KeptWithReason", [keep, failure.FailureText()]) : failure.parent.vm.GenerationIssueStatus(keep);
        }
    }

    private sealed class ShaftDimensionScope
    {
        public Matrix4x4 own;
        public string role;
        public PlantLabelDimensionScope parent;

        internal Vector3 BodyPoint(CadMeshVertex v)
        {
            // Moves a mesh vertex into the body frame by applying the own matrix through pib.
            return CadEditorViewModel.pib(v.Position.X, v.Position.Y, v.Position.Z, own);
        }

        internal void AddShaftLinear(string id, string name, Vector3 a, Vector3 b, Vector3 offset, ref ayo shaft)
        {
            // Both ends are mapped through parent.map before measuring. The offset is added to a
            // before mapping and then taken relative to the mapped da, so the stored offset lies
            // in mapped space. The label shows the distance between the mapped points, and the
            // dimension id gets shaft.output.Role as a suffix.
            var da = parent.map.Point(a.X, a.Y, a.Z);
            var db = parent.map.Point(b.X, b.Y, b.Z);
            parent.items.Add(new(ViewportDimensionKind.Linear, da, db, parent.map.Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - da, $"{role} {name} {CadEditorViewModel.PlMm(Vector3.Distance(da, db))} mm", $"{id}.{shaft.output.Role}"));
        }
    }
}
