namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Customer and shop names the service tags its remote log with.
    /// </summary>
    public static class RegistryServiceForService
    {
        /// <summary>
        /// No installer step writes a customer id, so this is "" unless the value was set by hand.
        /// </summary>
        public static string GetCustomerId(RegistryService registryService) => registryService.Read("customer_id");

        public static string GetCustomerName(RegistryService registryService) => registryService.Read("OwnerName");

        public static string GetShopName(RegistryService registryService) => registryService.Read("shop_name");
    }
}
