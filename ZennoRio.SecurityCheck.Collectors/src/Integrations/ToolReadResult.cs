/*
 * Holds a tool run's optional exit code, JSON output and error code.
 */
namespace ZennoRio.SecurityCheck.Collectors.Integrations;
public sealed record ToolReadResult(int? ExitCode,byte[]? Json,string? ErrorCode);
