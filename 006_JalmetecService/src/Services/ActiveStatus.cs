/*
 * Three states with no explicit values: Active is 0, Inactive 1, Uninstall 2.
 */
namespace Jalmetec.Service.Services
{
    public enum ActiveStatus
    {
        Active, Inactive, Uninstall
    }
}
