/*
 * Records where an imported geometry fragment came from. An import-source entry holding a new id,
 * the bare file name, the lower-cased extension, a hash of the raw bytes and the ids of the
 * fragment's objects is appended to the design semantics. Semantics are then captured under
 * "import", and that result is validated before it is returned.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

public static class CadImportProvenance
{
    public static CadDocument Attach(CadDocument fragment, string fileName, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        ArgumentNullException.ThrowIfNull(bytes);
        var data = fragment.DesignData ?? new CadDesignArchiveData();
        var imported = new CadDesignImportSource(
            Guid.NewGuid().ToString("N"),
            Path.GetFileName(fileName),
            Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant(),
            CadDesignArchiveContract.Hash(bytes),
            fragment.Objects.Select(x => x.Id).ToArray(),
            "retained_geometry");
        var appended = fragment with
        {
            DesignData = data with
            {
                DesignSemantics = data.DesignSemantics with
                {
                    Imports = [.. data.DesignSemantics.Imports, imported]
                }
            }
        };
        // Capture runs after the import entry is appended, so the captured semantics include it.
        var captured = CadDesignSemanticsProducer.Capture(appended, "import");
        CadDesignArchiveContract.Validate(captured);
        return captured;
    }
}
