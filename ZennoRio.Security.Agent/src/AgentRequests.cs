/*
 * Request and response shapes for agent enrollment and heartbeats; the diagnostic heartbeat has
 * the same fields as the plain one plus a diagnostics summary.
 */
namespace ZennoRio.Security.Agent;

public sealed record EnrollmentResult(
    string AgentId,
    string AgentMode);

public sealed record HeartbeatBody(
    string AgentVersion,
    string ComputerName,
    string OsVersion,
    string AgentMode,
    string ServiceStartedAt,
    string SentAt);

public sealed record DiagnosticHeartbeatBody(
    string AgentVersion,
    string ComputerName,
    string OsVersion,
    string AgentMode,
    string ServiceStartedAt,
    string SentAt,
    AgentDiagnosticSummary Diagnostics);
