using System.Net.NetworkInformation;
using System.Security;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.Security.Agent;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.Agent;

/// <summary>
/// Network diagnostics hold only flags, counts, a status code and the last scan time.
/// </summary>
public sealed record NetworkDiagnostics(
    bool Enabled,
    int AuthorizedSegments,
    DateTimeOffset? LastScan = null,
    int? ObservedDevices = null,
    string? LastStatus = null,
    bool? LocalAllowed = null,
    bool? ObservedInventoryAccepted = null);
