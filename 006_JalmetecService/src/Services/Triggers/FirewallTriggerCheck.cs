/*
 * Reports a clearable alert when the Windows firewall's private or public profile is turned off,
 * and a clearable silent trigger otherwise or on any error. It creates the HNetCfg.FwPolicy2 COM
 * object and queries it through late-bound dynamic calls. It logs all three profile states and
 * reads the alert's window flag from a registry key named after the trigger.
 */
using System;
using System.Management;
using PeltaVio;

namespace Jalmetec.Service.Services.Triggers
{
    public class FirewallTriggerCheck : ITriggerCheck
    {
        public string Key => FirewallTriggerName;

        private const string FirewallTriggerName = "firewall_trigger";

        public Trigger Check()
        {
            SyncProgressService.Current.SetStatus("Checking Firewall Status");

            try
            {
                // The debug line below labels the profile codes 1, 2 and 4 as domain, private and
                // public; only private and public decide the outcome, and domain is only logged.
                var firewallFunction = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                dynamic firewallPolicies2 = Activator.CreateInstance(firewallFunction);
                bool domainEnabled = firewallPolicies2.FirewallEnabled(1);
                bool privateEnabled = firewallPolicies2.FirewallEnabled(2);
                bool publicEnabled = firewallPolicies2.FirewallEnabled(4);
                DebugHandler.write_debug($"\nThe Domain firewall profile is turned on: {domainEnabled}\nThe Private firewall profile is turned on: {privateEnabled}\nThe Public firewall profile is turned on: {publicEnabled}");

                if (!publicEnabled || !privateEnabled)
                {
                    SyncProgressService.Current.SetStatus("Alert - Firewall issues detected");
                    // A registry value that is not a boolean makes Convert.ToBoolean throw inside
                    // the try, which lands in the general catch and ends in the silent result.
                    return AlertedTrigger.CreateClearableAlert(
                        FirewallTriggerName,
                        "The public static and private static Windows Firewalls are currently disabled.",
                        Convert.ToBoolean(RegistryHandler.read_key(FirewallTriggerName, "false")));
                }
            }
            catch (ManagementException management_exception)
            {
                Serilog.Log.Warning(management_exception, "Management Exception during Firewall Check");
            }
            catch (Exception exception)
            {
                // This one HRESULT is logged as a warning and every other failure as an error;
                // both fall through to the silent result.
                if (exception.HResult == unchecked((int)0x800706D9))
                {
                    Serilog.Log.Warning(exception, "Error during Firewall Check.");
                }
                else
                {
                    Serilog.Log.Error(exception, "Jalmetec - Firewall Trigger Error");
                }
            }

            return SilentTrigger.CreateClearableSilent(FirewallTriggerName);
        }
    }
}
