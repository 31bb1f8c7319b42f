/*
 * Immutable record of the best route chosen between two addresses.
 */
namespace ZennoRio.SecurityCheck.Collectors.Providers;
public sealed record NetworkRouteEvidence(string Destination, int PrefixLength,
    int InterfaceIndex, string NextHop);
