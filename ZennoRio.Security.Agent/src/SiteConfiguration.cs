namespace ZennoRio.Security.Agent;

/// <summary>Site scanning settings for a location, including the segments authorized for routed scans.</summary>
public sealed record SiteConfiguration(bool Enabled, string LocationId, string Revision, string[]? AuthorizedSegments = null,
    int NameEnrichmentVersion = 0);
