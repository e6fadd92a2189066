/*
 * Names three registry hives that a caller can select as the root key.
 */
namespace Jalmetec.Service.Services
{
    public enum RegistryRootKeyType
    {
        LocalMachine,
        ClassRoot,
        Users
    }
}
