using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.Agent;

/// <summary>An enrollment unit: one adapter with its network scope and identity.</summary>
public sealed record SiteScope(NetworkAdapter Adapter,
                               NetworkScope Scope,
                               string Identity,
                               bool ScanServices = true,
                               bool IncludeNames = false);
