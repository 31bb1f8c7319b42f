/*
 * Lists the probes a provider can be asked to read, covering OS, boot, updates, protection,
 * accounts, network and installed software.
 */
namespace ZennoRio.SecurityCheck.Collectors;

/// <summary>
/// No member has an explicit value, so numbering runs from zero in declaration order, and inserting
/// a member shifts every later value.
/// </summary>
public enum ProbeCode
{
    Os,
    Boot,
    Tpm,
    DeviceGuard,
    Activation,
    Disk,
    DiskHealth,
    SecurityEvents,
    UpdateFast,
    UpdateHistory,
    UpdateMissing,
    Antivirus,
    Defender,
    Firewall,
    Encryption,
    Accounts,
    Join,
    Lockout,
    AccessRegistry,
    Smb,
    Listeners,
    Netbios,
    Office,
    Software,
    Databases,
    Backup,
    CloudSync,
    Wifi,
    AvBaseline,
    FirewallBaseline,
    NetworkConfiguration,
    NetworkProfile,
    NetworkDiscovery,
    NetworkDns,
    NetworkAdapters
}
