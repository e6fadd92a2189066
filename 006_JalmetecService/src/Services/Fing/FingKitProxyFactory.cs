namespace Jalmetec.Service.Services.Fing
{
    public class FingKitProxyFactory : IFingKitProxyFactory
    {
        public FingKitProxy ConnectToFingKit(string pipeName)
        {
            return new FingKitProxy(pipeName);
        }
    }
}
