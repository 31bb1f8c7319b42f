using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>
/// Parameters of one inventory collection for an installation.
/// </summary>
public sealed record InventoryRequest(
    string Nonce,
    string Section,
    string InstallationId,
    string? IntegrationId = null,
    IntegrationNetworkPermit? NetworkPermit = null,
    bool ScannerSensors = false);
