/*
 * Immutable record of network monitoring state, where every field after AuthorizedSegments is
 * optional and defaults to null.
 */
namespace ZennoRio.Security.Agent;
public sealed record NetworkDiagnostics(
    bool Enabled,
    int AuthorizedSegments,
    DateTimeOffset? LastScan=null,
    int? ObservedDevices=null,
    string? LastStatus=null,
    bool? LocalAllowed=null,
    bool? ObservedInventoryAccepted=null);
