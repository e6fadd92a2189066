/*
 * Builds the set of trigger checks for one run and hands each check the services it needs. A quick
 * run gets six mandatory checks; a full run gets those followed by three optional ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jalmetec.Service.Services.Triggers
{
    public class TriggerChecksProvider : ITriggerChecksProvider
    {
        private readonly IAVDetectorService _avDetectorService;
        private readonly IStorageService _storageService;
        private readonly IWmiService _wmiService;
        private readonly IBrinefenRegistryService _brinefenRegistryService;

        public TriggerChecksProvider(
            IAVDetectorService avDetectorService,
            IStorageService storageService,
            IWmiService wmiService,
            IBrinefenRegistryService brinefenRegistryService
            )
        {
            _avDetectorService = avDetectorService;
            _storageService = storageService;
            _wmiService = wmiService;
            _brinefenRegistryService = brinefenRegistryService;
        }

        public IEnumerable<ITriggerCheck> GetTriggerChecks(bool isFullCheck)
        {
            // New instances are created on every call, so each LowHddSpaceTriggerCheck rebuilds
            // its threshold list, including its WMI disk query, and throws here if the WMI service
            // is null.
            var mandatoryTriggerChecks = new ITriggerCheck[]
            {
                new TimeTriggerCheck(),
                new AvTriggerCheck(_avDetectorService),
                new FirewallTriggerCheck(),
                new LowHddSpaceTriggerCheck(_wmiService, _storageService),
                new DeviceManagerTriggerCheck(),
                new BsodTriggerCheck(),
            };

            var optionalTriggerChecks = new ITriggerCheck[]
            {
                new DefragTriggerCheck(), 
                new AppCrashTriggerCheck(_wmiService, _brinefenRegistryService),
                new SmartFailureTriggerCheck(), 
            };
            
            // Concat is lazy, so each time the caller iterates the full set it yields the
            // mandatory checks first, then the optional ones.
            return !isFullCheck
                ? mandatoryTriggerChecks
                : mandatoryTriggerChecks.Concat(optionalTriggerChecks);

        }
        
    }
}
