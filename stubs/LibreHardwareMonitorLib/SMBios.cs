// Stand-in for LibreHardwareMonitor.Hardware.SMBios and BiosInformation of the LibreHardwareMonitorLib
// package. It reads no firmware table, so Bios is null.
namespace LibreHardwareMonitor.Hardware;

public sealed class BiosInformation
{
    public string? Vendor { get; init; }
    public string? Version { get; init; }
    public DateTime? Date { get; init; }
}

public sealed class SMBios
{
    public BiosInformation? Bios => null;
}
