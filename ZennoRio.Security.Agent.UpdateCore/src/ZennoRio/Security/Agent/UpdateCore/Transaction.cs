/*
 * Record of one update attempt's release, expected version, nonce and phase.
 */
namespace ZennoRio.Security.Agent.UpdateCore;

public sealed record Transaction(string ReleaseId, string ExpectedVersion, string Nonce, string Phase);
