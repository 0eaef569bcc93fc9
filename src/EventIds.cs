/*
 * Event IDs for the entries that CustomLogger.EventLogManager writes to the Windows event log.
 * Each member's integer becomes the entry's event ID and its name becomes the entry's first line,
 * so renaming or renumbering a member changes what the log shows.
 */
namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Event log IDs of the update agent.
    /// </summary>
    internal enum EventIds
    {
        /// <summary>
        /// The values are grouped by hundreds: 1000s for version reports, 1100s for schedule and
        /// certificate checks, 1200s for upgrade results, 1300s for downloads and 1400s for the
        /// VDA_Upgrade_ events.
        /// </summary>
        OtherEvents = 1000,
        VersionReportSuccess = 1001,
        VersionReportUnknown = 1002,
        UpdateAvailable = 1100,
        CertValidationFailed = 1101,
        MetadataValidationFailed = 1102,
        VdaUpgradeSuccess = 1200,
        VdaUpgradeFail = 1201,
        VdaDownloadOrValidationFail = 1202,
        PluginPackUpgradeSuccess = 1210,
        PluginPackUpgradeFail = 1211,
        PluginPackDownloadOrValidationFail = 1212,
        DownloadDefaultLocationSpecified = 1300,
        DownloadCustomerLocationSpecified = 1301,
        DownloadCustomerLocationSuccessful = 1302,
        DownloadCustomerLocationSpecifiedFailed = 1303,
        DownloadUpdatedFileSuccessful = 1304,
        DownloadFailed = 1305,
        UpdateFileNotFound = 1306,
        PackageValidationFailed = 1307,
        VDA_Upgrade_Info = 1400,
        VDA_Upgrade_State_CriticalError = 1401,
        VDA_Upgrade_Package_Downloaded = 1402,
        VDA_Upgrade_Package_CannotBeDownloaded = 1403,
        VDA_Upgrade_Package_ValidationFailed = 1404,
        VDA_Upgrade_Package_CannotBeValidated = 1405
    }
}
