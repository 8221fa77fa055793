/*
 * Groups a CAD project snapshot with its raw bytes and an enhanced baseline.
 */
using System.Text.Json;

namespace TorviNia.Core.Ai;

/// <summary>
/// Record equality compares Bytes by array reference, not by contents.
/// </summary>
public sealed record CadEnhancedSource(
    Models.CadProjectSnapshot Snapshot,
    byte[] Bytes,
    AiServer.Contracts.CadEnhancedBaseline Baseline);
