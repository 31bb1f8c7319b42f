using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>
/// Checks a vendor library in the system folder before it is loaded: the file and every folder up
/// to the root must pass the tool path checks of LocalIntegrationInventory.ValidateServicePaths.
/// </summary>
public static class NvmlLibrary
{
    /// <summary>
    /// The library is checked as the executable of an enforced tool, as BundledSmartctl checks
    /// smartctl; a failed check throws UnauthorizedAccessException("TOOL_PERMISSION_UNSAFE").
    /// </summary>
    public static void ValidateInstalledFile(string path) =>
        LocalIntegrationInventory.ValidateServicePaths(new IntegrationTool { Provider = "SMARTCTL", Executable = path }, true);
}
