/*
 * Creates a FingKitProxy connected through the pipe whose name the caller supplies.
 */
namespace Jalmetec.Service.Services.Fing
{
    public interface IFingKitProxyFactory
    {
        FingKitProxy ConnectToFingKit(string pipeName);
    }
}
