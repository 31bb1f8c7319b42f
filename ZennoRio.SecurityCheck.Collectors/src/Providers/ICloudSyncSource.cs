/*
 * Supplies installed products and whether a process with a given name is running.
 */
namespace ZennoRio.SecurityCheck.Collectors.Providers;

public interface ICloudSyncSource
{
    IReadOnlyList<InstalledProduct> Installed();
    bool Running(string processName);
}
