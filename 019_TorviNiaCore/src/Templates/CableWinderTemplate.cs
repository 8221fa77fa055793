/*
 * Callback that reports one cable winder issue by level, code, message, field and context.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

public delegate void CableWinderIssueSink(string level, string code, string message, string @field, CableWinderIssueContext context);
