/*
 * Checks that document validation throws InvalidDataException when the object list or the group
 * list holds a null entry. Each case runs twice, once without an assembly and once with an empty
 * one, so the rejection cannot depend on the assembly being present.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Services;

namespace TorviNia.Core.Tests;

public class DocumentValidatorTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NullObjectEntryIsRejectedAsInvalidData(bool assembly)
    {
        // The null-forgiving null! puts a real null into the list, and the with expression keeps
        // every other field of the empty document.
        var document = CadDocument.Empty with { Objects = [null!], Assembly = assembly ? CadAssembly.Empty : null };

        Assert.Throws<InvalidDataException>(() => CadDocumentValidator.Validate(document));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NullGroupEntryIsRejectedAsInvalidData(bool assembly)
    {
        var document = CadDocument.Empty with { Groups = [null!], Assembly = assembly ? CadAssembly.Empty : null };

        Assert.Throws<InvalidDataException>(() => CadDocumentValidator.Validate(document));
    }
}
