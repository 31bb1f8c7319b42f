using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Contracts;
using ZennoRio.SecurityCheck.Core;

namespace ZennoRio.Tests.Core;

public class QuestionnaireModelTests
{
    readonly QuestionnaireModel model = new(CoreData.Definition());
    static JsonObject Answers(string json) => JsonNode.Parse(json)!.AsObject();
    bool Valid(string code, string value, string answers = "{}") => model.Valid(model.Question(code), JsonNode.Parse(value), Answers(answers));

    [Fact]
    public void Constructor()
    {
        Assert.Equal("UPGRADE_REQUIRED", Assert.Throws<ApiFault>(() => new QuestionnaireModel(CoreData.Definition(version: 3))).Code);
        Assert.Equal("UPGRADE_REQUIRED", Assert.Throws<ApiFault>(() => new QuestionnaireModel(CoreData.Definition(count: 49))).Code);
        var definition = CoreData.Definition();
        _ = new QuestionnaireModel(definition);
        _ = new QuestionnaireModel(definition);
    }

    [Fact]
    public void ValidRules()
    {
        Assert.True(Valid("CONTACT_EMAIL", "\"info@acme.example\""));
        Assert.False(Valid("CONTACT_EMAIL", "\"not an email\""));
        Assert.True(Valid("CONTACT_PHONE", "\"+382 (20) 123-456\""));
        Assert.False(Valid("CONTACT_PHONE", "\"call me\""));
        Assert.True(Valid("SYSTEMS", """["A","B"]"""));
        Assert.False(Valid("SYSTEMS", """["A","A"]"""));
        Assert.False(Valid("SYSTEMS", """["A","NONE"]"""));
        Assert.True(Valid("SYSTEMS", """["NONE"]"""));
        Assert.True(Valid("SYSTEM_ROWS", """[{"system":"A"},{"system":"B"}]""", """{"SYSTEMS":["A","B"]}"""));
        Assert.False(Valid("SYSTEM_ROWS", """[{"system":"A"}]""", """{"SYSTEMS":["A","B"]}"""));
    }

    [Fact]
    public void NormalizeDropsInactiveAndBuildsRows()
    {
        var answers = Answers("""{"Q1":"NO","COND":"stale","SYSTEMS":["B","A"],"SYSTEM_ROWS":[{"system":"A","note":"kept"}]}""");
        model.Normalize(answers);
        Assert.False(answers.ContainsKey("COND"));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""[{"system":"B"},{"system":"A","note":"kept"}]"""), answers["SYSTEM_ROWS"]));
        answers["SYSTEMS"] = new JsonArray("NONE");
        model.Normalize(answers);
        Assert.False(answers.ContainsKey("SYSTEM_ROWS"));
    }

    [Fact]
    public void ProgressCountsSecondsAndPercent()
    {
        var progress = model.Progress(Answers("""{"COMPANY_NAME":"ACME","SYSTEMS":["A","B"],"SYSTEM_ROWS":[{"system":"A"},{"system":"B"}]}"""));
        Assert.Equal(new Progress(49, 3, 460, 530), progress);
        Assert.Equal((6, 8), (progress.Percent, progress.RemainingMinutes));
    }

    [Fact]
    public void PatchHoldsChangedValidOrCleared()
    {
        var patch = model.Patch(Answers("""{"COMPANY_NAME":"ACME","CONTACT_EMAIL":"bad","CONTACT_PHONE":"+1 234","Q1":null}"""), Answers("""{"COMPANY_NAME":"ACME","Q1":"YES"}"""));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""[{"code":"CONTACT_PHONE","value":"+1 234"},{"code":"Q1","value":null}]"""), patch), patch.ToJsonString());
    }
}
