/*
 * Checks that the authorization guard rejects, with InvalidDataException, a candidate document
 * whose procedural state records a direct edit on one object. The baseline is the empty document
 * with no procedural state, so the program carried by the candidate is new to it.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Tests;

public class EditAuthorizationGuardTests
{
    [Fact]
    public void DirectEditOfAProtectedObjectIsRejectedWhenTheProgramIsNew()
    {
        var locked = Guid.NewGuid();
        var baseline = CadDocument.Empty;
        var program = new CadProceduralProgram(Guid.NewGuid(), [], new Dictionary<string, double>(), []);
        var candidate = baseline with
        {
            Procedural = new CadProceduralState(program, CadDocument.Empty, [], new Dictionary<string, Guid>(), "")
            {
                DirectEdits = [new CadDirectObjectEdit(locked, "move")]
            }
        };
        // The edit's action "move" appears among the listed actions, object creation is allowed,
        // and the edited object's id goes in the fourth list.
        var authorization = new CadEditAuthorization("human", [], ["move"], [locked], [], [], AllowCreateObjects: true);

        Assert.Throws<InvalidDataException>(() => CadEditAuthorizationGuard.Validate(baseline, candidate, authorization));
    }
}
