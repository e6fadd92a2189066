/*
 * Initializes, runs a script from ScriptSettings and downloads required files. RunScript returns
 * the same ProcessUtils.ProcessResult type as ExecuteHiddenApp.
 */
using System.Collections.Generic;
using Jalmetec.Service.Services.Api.WebModels;
using Jalmetec.Service.Services.Api.WebModels.ActionModels;
using Jalmetec.Contracts.Models;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services
{
    public interface IScriptService
    {
        void Initialize();
        ProcessUtils.ProcessResult RunScript(ScriptSettings settings);
        bool DownloadRequiredFiles(List<RequiredFile> files);
    }
}
