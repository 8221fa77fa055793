/*
 * Builds InvalidDataException instances for program compilation failures that carry a code, a
 * symbol and a path in Exception.Data under fixed public keys. Callers can then read structured
 * fields instead of parsing the message. Each internal factory fixes one of the four codes and
 * passes the identifier and path through to Create.
 */
namespace TorviNia.Core.Operations;

using System.IO;

/// <summary>Machine-readable, bounded diagnostic data for program compilation failures.</summary>
public static class CadCompilationDiagnostics
{
    public const string CodeKey = "CadCompilationCode";
    public const string SymbolKey = "CadCompilationSymbol";
    public const string PathKey = "CadCompilationPath";
    public const string UnboundSymbolCode = "UNBOUND_SYMBOL";
    public const string ParameterSymbolInvalidCode = "PARAMETER_SYMBOL_INVALID";
    public const string OperationFieldsInvalidCode = "OPERATION_FIELDS_INVALID";
    public const string ParameterDeclarationInvalidCode = "PARAMETER_DECLARATION_INVALID";

    internal static InvalidDataException InvalidParameterDeclaration(string message,
        string parameterId, string path) => Create(message, ParameterDeclarationInvalidCode,
        parameterId, path);
    internal static InvalidDataException InvalidOperationFields(string message,
        string operationId, string path) => Create(message, OperationFieldsInvalidCode,
        operationId, path);
    internal static InvalidDataException UnboundSymbol(string message, string symbol, string path)
        => Create(message, UnboundSymbolCode, symbol, path);
    internal static InvalidDataException InvalidSymbol(string message, string symbol, string path)
        => Create(message, ParameterSymbolInvalidCode, symbol, path);

    /// <summary>
    /// A null symbol is stored as an empty string so the key is always present. The path is stored
    /// exactly as passed.
    /// </summary>
    private static InvalidDataException Create(string message, string code, string symbol, string path)
        => new(message) { Data = { [CodeKey] = code, [SymbolKey] = symbol ?? string.Empty, [PathKey] = path } };
}
