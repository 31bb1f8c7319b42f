// Stand-in for LibreHardwareMonitor.PawnIo.PawnIo of the LibreHardwareMonitorLib package, which reports
// the installed PawnIO driver. No driver is known here: not installed, no version.
namespace LibreHardwareMonitor.PawnIo;

public static class PawnIo
{
    public static bool IsInstalled => false;
    public static Version? Version => null;
}
