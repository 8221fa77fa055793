/*
 * Contracts for template generation and editing. A generator, identified by id and version and
 * advertising its capabilities, turns a definition, context and parameter map into a proposal. An
 * edit gate exposes project, instance, revision and edit state, draft errors, and flags for using
 * results or output. It also offers a call to end the edit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorviNia.Core.Templates;

public interface ILocalTemplateGenerator
{
    string GeneratorId { get; }
    int GeneratorVersion { get; }
    TemplateGenerationCapabilities Capabilities { get; }

    ValueTask<TemplateGenerationProposal> GenerateAsync(
        ParametricTemplateDefinition definition,
        TemplateGenerationContext context,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        CancellationToken cancellationToken);
}

public interface ITemplateEditGate
{
    Guid ProjectId { get; }
    long ProjectGeneration { get; }
    Guid InstanceId { get; }
    long Revision { get; }
    TemplateEditState State { get; }
    bool IsApplied { get; }
    IReadOnlyDictionary<string, string> DraftErrors { get; }
    bool CanUseCurrentResult { get; }
    bool CanOutput { get; }

    void EndEdit();
}
