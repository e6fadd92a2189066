/*
 * Maps a Windows Update category, read through the WUApiLib ICategory interface, to the
 * WindowsPatchCategory enum. The category's id string is parsed as a Guid and looked up in a fixed
 * table. A null id, an id missing from the table and any exception during parsing or lookup all
 * give WindowsPatchCategory.Unknown. Unmatched ids are logged as warnings, exceptions as errors,
 * and a null id is not logged at all.
 */
using System;
using System.Collections.Generic;
using Jalmetec.Contracts.Models;
using Serilog;
using WUApiLib;

namespace Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels
{
    public static class WindowsPatchCategoryExtension
    {
        /// <summary>
        /// Keyed by Guid rather than string, so id text that differs only in letter case or in
        /// surrounding braces still matches once parsed.
        /// </summary>
        private static readonly Dictionary<Guid, WindowsPatchCategory> Map = new Dictionary<Guid, WindowsPatchCategory>
        {
            { new Guid("e0789628-ce08-4437-be74-2495b842f43b"), WindowsPatchCategory.DefinitionUpdate },
            { new Guid("b54e7d24-7add-428f-8b75-90a396fa584f"), WindowsPatchCategory.FeaturePack },
            { new Guid("ebfc1fc5-71a4-4f7b-9aca-3b9a503104a0"), WindowsPatchCategory.Driver },
            { new Guid("28bc880e-0592-4cbf-8f95-c79b17911d5f"), WindowsPatchCategory.UpdateRollup },
            { new Guid("68c5b0a3-d1a6-4553-ae49-01d3a7827828"), WindowsPatchCategory.ServicePack },
            { new Guid("b4832bd8-e735-4761-8daf-37f882276dab"), WindowsPatchCategory.Tool },
            { new Guid("3689bdc8-b205-4af4-8d4a-a63924c5e9d5"), WindowsPatchCategory.Upgrades },
            { new Guid("a3c2375d-0c8a-42f9-bce0-28333e198407"), WindowsPatchCategory.Windows10 },
            { new Guid("e6cf1350-c01b-414d-a61f-263d14d133b4"), WindowsPatchCategory.CriticalUpdate },
            { new Guid("cd5ffd1e-e932-4e3a-bf74-18bf0b1bbd83"), WindowsPatchCategory.Update },
            { new Guid("0fa1201d-4330-4fa8-8ae9-b877473b6441"), WindowsPatchCategory.SecurityUpdate },
            { new Guid("8c3fcc84-7410-4a95-8b89-a166a0190486"), WindowsPatchCategory.WindowsDefender },
            { new Guid("d2085b71-5f1f-43a9-880d-ed159016d5c6"), WindowsPatchCategory.Windows10LTSB }
        };

        public static WindowsPatchCategory ToEnum(this ICategory category)
        {
            try
            {
                // A null id returns Unknown at once and writes nothing to the log.
                if (category.CategoryID == null) return WindowsPatchCategory.Unknown;

                // new Guid throws on malformed id text. That exception goes to the catch below
                // rather than out of this method.
                if (Map.TryGetValue(new Guid(category.CategoryID), out WindowsPatchCategory value))
                    return value;

                // The id parsed but matches no table entry. This case is logged as a warning, not
                // an error.
                Log.Warning("Can't parse ICategory " + category.Name + " (ID: " + category.CategoryID + ", Description: " + category.Description + ").");
                return WindowsPatchCategory.Unknown;
            }
            catch (Exception ex)
            {
                // Any exception is logged with the category's name, id and description, and the
                // method still returns Unknown rather than rethrowing.
                Log.Error(ex, "Error parsing ICategory " + category.Name + " (ID: " + category.CategoryID + ", Description: " + category.Description + ").");
                return WindowsPatchCategory.Unknown;
            }
        }
    }
}
