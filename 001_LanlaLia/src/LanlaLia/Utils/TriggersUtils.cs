using System;
using System.Collections.Generic;
using System.Linq;
using Jalmetec.Tools;
using PeltaVio;
using Serilog;

namespace LanlaLia.Utils;

public static class TriggersUtils
{
    /// <summary>
    /// The known alert names, used as the default set and as the check for which saved names are
    /// enabled; the wizard's trigger page lists them.
    /// </summary>
    internal static readonly string[] Triggers = { "app_crash", "bsod", "defrag", "device_manager", "firewall", "low_hd_space", "no_av", "smart_failure" };
    public static List<string> BuildTriggers(List<string> list, InstallationConfig installationConfig)
    {
        try
        {
            var triggers = new List<string>(Triggers);
            var fullList = new List<string>();
            // The choice depends on installationConfig.Triggers rather than the list argument.
            // When it is null, all known names are used. An empty list gives an empty result.
            var triggerToList = installationConfig.Triggers == null ? triggers : list;
            foreach (var trigger in triggerToList)
            {
                fullList.Add(trigger + "_trigger");
            }
            return fullList;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting trigger settings: " + ex.Message);
        }
        return list;
    }
    public static void SaveTriggers(InstallationConfig installationConfig)
    {
        try
        {
            //If sent with cli, use the triggers included else use the default and write it out true or false
            if (installationConfig.Triggers == null)
            {
                foreach (var s in Triggers)
                {
                    // Every name here comes from Triggers, so each default is written as "True".
                    RegistryHandler.write_key(s + "_trigger", Triggers.Contains(s).ToString(), Microsoft.Win32.RegistryValueKind.String);
                }
            }
            else
            {
                foreach (var trigger in installationConfig.Triggers)
                {
                    // Names outside the known set are written as "False". A repeated name writes
                    // the same key again with the same value.
                    RegistryHandler.write_key(trigger + "_trigger", Triggers.Contains(trigger).ToString(), Microsoft.Win32.RegistryValueKind.String);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving trigger settings: " + ex.Message);
        }
    }
}
