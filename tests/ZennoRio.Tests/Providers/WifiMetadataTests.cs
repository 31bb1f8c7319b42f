/*
 * Tests WifiMetadata. Interpret turns an SSID with raw authentication and cipher codes into a
 * wifi.connection fact plus two derived flags. Read takes a delegate that reports whether an
 * adapter is present.
 */
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Providers;

public class WifiMetadataTests
{
    /// <summary>
    /// Each row pairs raw codes with the expected labels and flags. Open, WEP, and WPA with a WEP
    /// cipher count as weak, and only the WPA2 and WPA3 rows count as strong.
    /// </summary>
    [Theory]
    [InlineData(7, 4, "WPA2", "PERSONAL", "AES", false, true)]
    [InlineData(8, 8, "WPA3", "ENTERPRISE", "GCMP", false, true)]
    [InlineData(1, 0, "OPEN", "UNKNOWN", "NONE", true, false)]
    [InlineData(1, 5, "WEP", "UNKNOWN", "WEP", true, false)]
    [InlineData(4, 1, "WPA", "PERSONAL", "WEP", true, false)]
    public void Interpret_maps_auth_and_cipher(int auth, int cipher, string a, string enterprise, string c, bool weak, bool strong)
    {
        var facts = ProviderAssert.Valid(WifiMetadata.Interpret("office", auth, cipher), "WIFI");
        var connection = facts["wifi.connection"].Value!;
        Assert.Equal(("office", a, enterprise, c), (connection["ssid"]!.GetValue<string>(), connection["auth"]!.GetValue<string>(), connection["enterprise"]!.GetValue<string>(), connection["cipher"]!.GetValue<string>()));
        Assert.Equal(weak, facts["wifi.open_or_wep"].Value!.GetValue<bool>());
        Assert.Equal(strong, facts["wifi.strong_auth"].Value!.GetValue<bool>());
    }

    [Fact]
    public void Unknown_auth_keeps_the_connection_and_leaves_the_flags_unknown()
    {
        // Code 99 is unknown, so the connection is still reported while neither flag can be
        // decided.
        var facts = ProviderAssert.Valid(WifiMetadata.Interpret("x", 99, 4), "WIFI");
        Assert.Equal("UNKNOWN", facts["wifi.connection"].Value!["auth"]!.GetValue<string>());
        Assert.Equal(SafeReason.NOT_SUPPORTED, facts["wifi.open_or_wep"].Reason);
        Assert.Equal(SafeReason.NOT_SUPPORTED, facts["wifi.strong_auth"].Reason);
    }

    [Fact]
    public void Read_without_an_adapter_is_not_applicable_and_a_failing_check_unavailable()
    {
        // A false check yields the three WIFI keys, each not applicable, and a throwing check
        // makes each of them unavailable instead.
        var none = ProviderAssert.Valid(WifiMetadata.Read(() => false), "WIFI");
        Assert.Equal(3, none.Count);
        Assert.All(none.Values, f => Assert.Equal(SafeReason.NOT_APPLICABLE, f.Reason));
        Assert.All(ProviderAssert.Valid(WifiMetadata.Read(() => throw new IOException()), "WIFI").Values, f => Assert.Equal(SafeReason.PROVIDER_UNAVAILABLE, f.Reason));
    }
}
