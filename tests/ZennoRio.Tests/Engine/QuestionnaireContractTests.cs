using ZennoRio.Security.Engine;

namespace ZennoRio.Tests.Engine;

public class QuestionnaireContractTests
{
    /// <summary>
    /// Answers every question with its non-risk value: NO where YES is the risk, otherwise YES.
    /// </summary>
    private static List<QuestionnaireAnswer> Safe() =>
        [.. QuestionnaireContract.Questions.Select(q => new QuestionnaireAnswer(q.Id, q.RiskValue == "YES" ? "NO" : "YES"))];

    private static List<QuestionnaireAnswer> With(string id, string value) => [.. Safe().Select(a => a.QuestionId == id ? a with { Value = value } : a)];

    [Fact]
    public void Normalize()
    {
        // One risky answer and one UNKNOWN answer. The risky answer gives a single MEDIUM review
        // finding. The unknown answer is listed as unknown evidence and lowers confidence to
        // 0.917.
        var answers = With("backup_coverage", "NO").Select(a => a.QuestionId == "restore_test" ? a with { Value = "UNKNOWN" } : a);

        var area = QuestionnaireContract.Normalize(answers);

        Assert.Equal(AreaStatus.Warn, area.Status);
        var finding = Assert.Single(area.Findings);
        Assert.Equal(("ORG-NO-BACKUP", "ORGANIZATIONAL", FindingSeverity.MEDIUM, RemediationTimeframe.REVIEW),
            (finding.Code, finding.Family, finding.Severity, finding.Timeframe));
        Assert.Equal(new[] { "restore_test" }, area.UnknownEvidence);
        Assert.Equal(0.917, area.Confidence);
        Assert.Equal(AreaStatus.Ok, QuestionnaireContract.Normalize(Safe()).Status);
        // One missing answer makes the area Unknown, not Ok.
        Assert.Equal(AreaStatus.Unknown, QuestionnaireContract.Normalize(Safe().Skip(1)).Status);
    }

    [Fact]
    public void RejectsBadAnswers()
    {
        // An answer outside the allowed values throws, and so does an unknown question id. Neither
        // is skipped.
        Assert.Throws<ArgumentException>(() => QuestionnaireContract.Normalize(With("restore_test", "PARTIAL")));
        Assert.Throws<ArgumentException>(() => QuestionnaireContract.Normalize([.. Safe(), new QuestionnaireAnswer("favourite_colour", "YES")]));
    }
}
