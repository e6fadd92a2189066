/*
 * Registers this machine with a remote device API. CreateDevice gathers the installed
 * applications, customer details from the installation config and alert trigger names into a
 * dynamic JSON body. It posts that body and returns the parsed reply. All of this runs inside
 * ResultExt.Try under the label "CreateDevice".
 */
using System.Dynamic;
using CSharpFunctionalExtensions;
using Flurl;
using Flurl.Http;
using Jalmetec.Service.Services;
using Jalmetec.Tools;
using PeltaVio;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using Serilog;

namespace LanlaLia.Utils;

public static class DeviceCreator
{
    public static Result<CreateDeviceResponse> CreateDevice(InstallationConfig installationConfig)
    {
        return ResultExt.Try(() =>
        {
            var avDetectorService = new AVDetectorService(new InstalledProgramsService(false), new ProcessService(), null, null);
            var brinefenRegistryService = new BrinefenRegistryServiceBase(null, null, null);
            var systemInformationService = new SystemInformationService(new RegistryService(), avDetectorService);
            var installedApplications = systemInformationService.GetInstalledApplications();

            // dynamic/anonymous type to build up json post body
            dynamic device = new ExpandoObject();
            device.customer_company_name = installationConfig.CompanyName;
            device.customer_name = installationConfig.CustomerName;
            device.customer_email = installationConfig.CustomerEmail;
            device.customer_installed = installationConfig.CustomerFacing;
            device.customer_phone_number = installationConfig.CustomerPhone;
            // BuildTriggers adds "_trigger" to each name and falls back to the full known list
            // when the config's Triggers is null.
            device.requestable_alerts = TriggersUtils.BuildTriggers(installationConfig.Triggers, installationConfig);

            device.applications = installedApplications;
            device.language = installationConfig.Language;

            // computer_uuid is added only when the lookup succeeds with a non-blank value;
            // otherwise the member never exists on the ExpandoObject, so it is left out of the
            // body.
            ResultExtensions.OnSuccess(brinefenRegistryService.GetComputerUuid(), (string computerUuid) =>
            {
                if (!string.IsNullOrWhiteSpace(computerUuid))
                {
                    device.computer_uuid = computerUuid;
                }
            });

            // A zero or negative ID counts as unset, so the field is left out.
            if (installationConfig.CustomerId > 0)
                device.customer_id = installationConfig.CustomerId;

            if (installationConfig.PolicyId > 0)
                device.policy_id = installationConfig.PolicyId;

            // With a positive CustomerId (e.g. 42), the top-level customer_name is null, though
            // device.customer_name still carries the name.
            var customerName = installationConfig.CustomerId > 0 ? null : installationConfig.CustomerName;
            var payload = new
            {
                customer_name = customerName,
                device = (object)device,
                apiKey = installationConfig.ApiKey
            };


            var baseUrl = installationConfig.Url.ToString();
            var response = ConsoleAsyncUtils.ConsoleAwait(() => baseUrl
                .AppendPathSegment("/device_api/device")
                .PostJsonAsync(payload)
                .ReceiveJson<CreateDeviceResponse>());

            Log.Information("Got create device response: {@response}", response);

            return response;
        }, true, "CreateDevice");
    }
}

/// <summary>
/// Holds the uuid and computer_uuid fields read from the server's JSON reply.
/// </summary>
public class CreateDeviceResponse
{
    [JsonProperty("uuid")]
    public string Uuid { get; set; }

    [JsonProperty("computer_uuid")]
    public string ComputerUuid { get; set; }
}
