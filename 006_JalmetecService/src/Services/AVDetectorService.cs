using System;
using System.Collections.Generic;
using System.Linq;
using Jalmetec.Contracts.Models.SystemInfo;
using Serilog;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Finds antivirus products by their installed-program names and running processes, and by the
    /// WebRoot service's own detection. Every source may be null and any source may fail; the others
    /// still count. Its callers pass no WMI service.
    /// </summary>
    public class AVDetectorService : IAVDetectorService
    {
        /// <summary>
        /// Name reported, a text its installed-program name contains (null: none), and its process.
        /// </summary>
        private static readonly (string Name, string ProgramKeyword, string ProcessName)[] KnownAntiviruses =
        {
            ("Microsoft Defender Antivirus", null, "MsMpEng"),
            ("Emsisoft Anti-Malware", "Emsisoft", "a2service"),
            ("Bitdefender", "Bitdefender", "bdservicehost"),
            ("Avast Antivirus", "Avast", "AvastSvc"),
            ("AVG Antivirus", null, "AVGSvc"),
            ("ESET", "ESET", "ekrn"),
            ("Kaspersky", "Kaspersky", "avp"),
            ("McAfee", "McAfee", "mcshield"),
            ("Norton", "Norton", "NortonSecurity"),
            ("Sophos", "Sophos", "SophosHealth"),
            ("Malwarebytes", "Malwarebytes", "MBAMService"),
            ("Trend Micro", "Trend Micro", "PccNTMon"),
        };

        private readonly IInstalledProgramsService _installedProgramsService;
        private readonly IProcessService _processService;
        private readonly IWebRootService _webRootService;

        public AVDetectorService(IInstalledProgramsService installedProgramsService, IProcessService processService, IWebRootService webRootService, IWmiService wmiService)
        {
            _installedProgramsService = installedProgramsService;
            _processService = processService;
            _webRootService = webRootService;
        }

        /// <summary>
        /// enabled is false when no antivirus is found.
        /// </summary>
        public (bool enabled, IEnumerable<Antivirus> installedAVs) GetInstalledAVs()
        {
            var found = new List<Antivirus>();

            var programs = _installedProgramsService?.GetInstalledPrograms();
            var programNames = programs != null && programs.Value.IsSuccess ? programs.Value.Value.Where(p => p != null).ToList() : new List<string>();

            foreach (var known in KnownAntiviruses)
            {
                var byProgram = known.ProgramKeyword != null &&
                                programNames.Any(p => p.IndexOf(known.ProgramKeyword, StringComparison.OrdinalIgnoreCase) >= 0);
                var byProcess = _processService != null && _processService.IsProcessRunning(known.ProcessName) is var running &&
                                running.IsSuccess && running.Value;
                if (byProgram || byProcess)
                    found.Add(new Antivirus(known.Name));
            }

            var webRoot = _webRootService?.DetectInstalled();
            if (webRoot != null && webRoot.Value.IsSuccess && webRoot.Value.Value.installed)
                found.Add(webRoot.Value.Value.antivirus);

            Log.Debug("Antiviruses found: {@antiviruses}", found.Select(av => av.Name));
            return (found.Count > 0, found);
        }
    }
}
