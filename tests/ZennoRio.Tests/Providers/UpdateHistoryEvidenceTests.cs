/*
 * Tests UpdateHistoryEvidence.Latest, which joins update history rows to installed-update metadata
 * by update ID. It returns the newest usable install with its KB identifier and age, or null when
 * none qualifies.
 */
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Providers;

public class UpdateHistoryEvidenceTests
{
    private static readonly DateTimeOffset Now = new(2026, 10, 20, 12, 0, 0, TimeSpan.Zero);
    private const string A = "11111111-1111-1111-1111-111111111111", B = "22222222-2222-2222-2222-222222222222", C = "33333333-3333-3333-3333-333333333333";

    [Fact]
    public void Latest_takes_the_newest_successful_install_with_a_kb()
    {
        var history = new[]
        {
            new UpdateHistoryRow(A, 1, 2, Now.AddDays(-10)),
            new UpdateHistoryRow(B, 1, 4, Now.AddDays(-1)),   // failed
            new UpdateHistoryRow(B, 2, 2, Now.AddDays(-1)),   // uninstall
            new UpdateHistoryRow(C, 1, 2, Now.AddDays(2)),    // future
        };
        // Update A lists three numbers, and the one reported is the last, KB5043080, even though
        // 5066835 is larger.
        var metadata = new[] { new InstalledSecurityUpdate(A, ["5066835", "12", "5043080"]), new InstalledSecurityUpdate(B, ["5000001"]), new InstalledSecurityUpdate(C, ["5000002"]) };
        var latest = UpdateHistoryEvidence.Latest(history, metadata, Now)!;
        // A, ten days back, is chosen because B's install failed, B's other row is an uninstall
        // and C lies in the future, which gives an age of 10.0 days.
        Assert.Equal(("KB5043080", Now.AddDays(-10), 10.0), (latest.Identifier, latest.InstalledAt, latest.AgeDays));
    }

    [Fact]
    public void Duplicate_or_malformed_update_ids_and_missing_kbs_give_no_evidence()
    {
        var history = new[] { new UpdateHistoryRow(A, 1, 2, Now.AddDays(-1)), new UpdateHistoryRow(B, 1, 2, Now.AddDays(-2)), new UpdateHistoryRow("not-a-guid", 1, 2, Now.AddDays(-3)) };
        // A appears twice once case is ignored, B's KB text is malformed and the third ID is not a
        // GUID, so nothing usable remains.
        var metadata = new[] { new InstalledSecurityUpdate(A, ["5000001"]), new InstalledSecurityUpdate(A.ToUpperInvariant(), ["5000002"]), new InstalledSecurityUpdate(B, ["KB500"]), new InstalledSecurityUpdate("not-a-guid", ["5000003"]) };
        Assert.Null(UpdateHistoryEvidence.Latest(history, metadata, Now));
    }
}
