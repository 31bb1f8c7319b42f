using System.Net;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>What a reply says about the kind of device, and which protocol said it.</summary>
public sealed record DeviceHint(string Kind, string Source);

/// <summary>
/// One answer of a discovery protocol. Hints compare by sequence, so equal rows collapse under
/// Distinct.
/// </summary>
public sealed record DiscoveryReply(IPAddress Address, string Protocol, IReadOnlyList<DeviceHint> Hints, string? Mac, bool Answered, string? Name, string? Detail)
{
    public bool Equals(DiscoveryReply? other) => other is not null && Address.Equals(other.Address) && Protocol == other.Protocol && Hints.SequenceEqual(other.Hints)
        && Mac == other.Mac && Answered == other.Answered && Name == other.Name && Detail == other.Detail;
    public override int GetHashCode() => HashCode.Combine(Address, Protocol, Hints.Count, Mac, Answered, Name, Detail);
}

public static class NetworkDiscoveryProtocols
{
    /// <summary>DNS-SD service types asked for over mDNS (lower-case PTR names).</summary>
    public static readonly IReadOnlySet<string> MdnsServices = new HashSet<string>(StringComparer.Ordinal)
    {
        "_ipp._tcp.local", "_ipps._tcp.local", "_printer._tcp.local", "_pdl-datastream._tcp.local", "_scanner._tcp.local", "_uscan._tcp.local",
        "_http._tcp.local", "_https._tcp.local", "_smb._tcp.local", "_afpovertcp._tcp.local", "_airplay._tcp.local", "_googlecast._tcp.local",
        "_raop._tcp.local", "_workstation._tcp.local", "_device-info._tcp.local", "_ssh._tcp.local", "_hap._tcp.local"
    };
}
