/*
 * Maps an account region to the Door connection options used for its requests.
 */
namespace Brinelor.Desktop.Accounts;

public interface IDesktopDoorOptionsResolver
{
    DesktopDoorOptions Resolve(DesktopAccountRegion region);
}
