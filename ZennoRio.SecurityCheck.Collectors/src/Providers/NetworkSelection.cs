/*
 * Immutable record of a chosen adapter address and whether it was confirmed as a business network.
 */
namespace ZennoRio.SecurityCheck.Collectors.Providers;

public sealed record NetworkSelection(string AdapterId, string Address, int PrefixLength,
    bool BusinessNetworkConfirmed);
