// Stands in for the enums of the Windows Update Agent COM API (WUApiLib); values as in wuapi.h.
namespace WUApiLib
{
    public enum AutomaticUpdatesNotificationLevel
    {
        aunlDisabled = 1,
        aunlScheduledInstallation = 4
    }

    public enum AutomaticUpdatesScheduledInstallationDay
    {
    }

    public enum InstallationRebootBehavior
    {
        irbNeverReboots = 0,
        irbAlwaysRequiresReboot = 1,
        irbCanRequestReboot = 2
    }

    public enum InstallationImpact
    {
        iiNormal = 0
    }

    public enum UpdateType
    {
        utSoftware = 1
    }

    public enum UpdateOperation
    {
        uoInstallation = 1
    }

    public enum OperationResultCode
    {
        orcSucceeded = 2,
        orcSucceededWithErrors = 3
    }
}
