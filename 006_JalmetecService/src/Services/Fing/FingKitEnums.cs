/*
 * Defines the enums used to talk to a network-discovery kit: the commands sent, the result
 * categories received, and the states reported for licence validation, address family, engine,
 * discovery run and each node. Every member takes an implicit value counting from zero, so
 * reordering members renumbers them.
 */
namespace Jalmetec.Service.Services.Fing
{
    public enum FingKitCommand
    {
        GetVersion,
        ValidateLicenseKey,
        GetNetworkInterfaces,
        Configure,
        Start,
        Stop,
        RefreshDiscovery
    }

    public enum FingKitResultType
    {
        License,
        NetworkInterfaces,
        Configure,
        Engine,
        Discovery
    }

    public enum FingKitValidateState
    {
        Ok,
        Suspended,
        Revoked
    }

    public enum FingKitNetworkAddressType
    {
        IPv4,
        IPv6
    }

    public enum FingKitEngineState
    {
        Started,
        Refreshed,
        Terminated
    }

    public enum FingKitDiscoveryState
    {
        Started,
        Discovering,
        Completed,
        Failed
    }

    public enum FingKitNodeState
    {
        Up,
        Down
    }
}
