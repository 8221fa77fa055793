/*
 * Readonly record struct that pairs a template edit session and its settings panel with a (Guid,
 * long) project key and a draft generation; two tokens are equal only when all four members are
 * equal.
 */
using Clipper2Lib;
using Brinelor.Desktop.App.Services;
using PriraFen.Core.Layout;
using TorviNia.Geometry;
using System.Runtime.CompilerServices;
using CadPartSetTemplateInstance = TorviNia.Core.Templates.CadPartSetTemplateInstance;
using TemplateEditSession = TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>;

namespace Brinelor.Desktop.App.ViewModels;

internal readonly record struct BookmarkOwnerToken(
    TemplateEditSession Edit,
    TemplateSettingsViewModel Panel,
    ValueTuple<Guid, long> Project,
    long DraftGeneration);
