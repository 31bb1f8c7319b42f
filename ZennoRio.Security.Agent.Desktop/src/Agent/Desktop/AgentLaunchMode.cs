/*
 * Turns command-line arguments into launch flags: none gives tray plus window, "--tray" gives tray
 * only, and "--setup" gives an elevated window without tray.
 */
namespace ZennoRio.Security.Agent.Desktop;

internal sealed record AgentLaunchMode(
    bool Tray,
    bool ShowWindow,
    bool RequiresElevation)
{
    /// <summary>
    /// Any other single argument, or two or more, returns null, so callers must check for it.
    /// </summary>
    internal static AgentLaunchMode Parse(string[] args) => args.Length == 0
        ? new(true, true, false)
        : args.Length == 1
            ? args[0] switch
            {
                "--tray" => new(true, false, false),
                "--setup" => new(false, true, true),
                _ => null!
            }
            : null!;
}
