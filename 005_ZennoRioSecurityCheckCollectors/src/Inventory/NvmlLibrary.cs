using System.Security.AccessControl;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>
/// Checks a vendor library in the system folder before it is loaded: the file and every folder up
/// to the root must pass the tool path checks of LocalIntegrationInventory.ValidateServicePaths.
/// </summary>
public static class NvmlLibrary
{
    public static void ValidateInstalledFile(string path)
    {
        if (!LocalIntegrationInventory.TrustedCodeAcl(new FileInfo(path).GetAccessControl())) throw new UnauthorizedAccessException("TOOL_PERMISSION_UNSAFE");
        // The immediate folder gets the full write check, and higher ones only the ancestor check.
        var ancestor = false;
        for (var parent = new DirectoryInfo(Path.GetDirectoryName(path)!); parent is not null; parent = parent.Parent)
        {
            if ((parent.Attributes & FileAttributes.ReparsePoint) != 0 || !LocalIntegrationInventory.TrustedCodeAcl(parent.GetAccessControl(), ancestor)) throw new UnauthorizedAccessException("TOOL_PERMISSION_UNSAFE");
            ancestor = true;
        }
    }
}
