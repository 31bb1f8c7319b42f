/*
 * Immutable record describing one network adapter's address, prefix, index, type and gateway.
 */
namespace ZennoRio.SecurityCheck.Collectors.Providers;

public sealed record NetworkAdapter(string Id, string Label, string Address,
    int PrefixLength, int Index, string Type, string Gateway);
