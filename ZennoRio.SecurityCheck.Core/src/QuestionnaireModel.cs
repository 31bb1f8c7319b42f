/*
 * Wraps a versioned questionnaire definition held as JSON and answers questions about a mutable
 * answers object: which questions are active, whether an answer is valid, how long questions take,
 * and what changed since the last confirmed state. The constructor checks the definition's shape
 * and compiles each question's value schema, which Valid later evaluates against. Activation
 * rules, row groups, field rules and timing all live under the definition's presentation node.
 * Normalize edits answers in place and should run before Progress or Patch so that stale rows and
 * inactive fields are gone.
 */
using System.Text.Json.Nodes; using ZennoRio.SecurityCheck.Contracts; using Json.Schema;
namespace ZennoRio.SecurityCheck.Core;
public sealed class QuestionnaireModel
{
 readonly Dictionary<string,JsonSchema> schemas=[];
 public JsonObject Definition{get;}
 public JsonNode Presentation=>Definition["presentation"]!;
 public QuestionnaireModel(JsonObject definition)
 {
  // Any mismatch throws UPGRADE_REQUIRED: questionnaire version 2, maxLogicalQuestions 50 or 51,
  // presentation version 1, and exactly maxLogicalQuestions questions.
  if(WireJson.Number(definition["questionnaireVersion"],0)!=2||WireJson.Number(definition["maxLogicalQuestions"],0) is not (50 or 51)||definition["presentation"] is not {} p||WireJson.Number(p["version"],0)!=1||WireJson.Items(definition["questions"]).Count()!=WireJson.Number(definition["maxLogicalQuestions"],0)) throw new ApiFault("UPGRADE_REQUIRED");
  Definition=definition;
  // A later question with an already seen code replaces the earlier schema.
  foreach(var q in Questions) schemas[WireJson.Text(q["code"])]=JsonSchema.FromText(q["valueSchema"]!.ToJsonString());
 }
 public IEnumerable<JsonNode> Questions=>WireJson.Items(Definition["questions"]);
 /// <summary>
 /// Single throws when no question or more than one question has the code.
 /// </summary>
 public JsonNode Question(string code)=>Questions.Single(q=>WireJson.Text(q["code"])==code);
 public JsonNode? RowGroup(string code)=>WireJson.Items(Presentation["rowGroups"]).FirstOrDefault(g=>WireJson.Items(g["questions"]).Any(q=>WireJson.Text(q)==code));
 public bool IsExclusive(string code)=>WireJson.Items(Presentation["exclusiveOptions"]).Any(v=>WireJson.Text(v)==code);
 public string Label(string code)=>WireJson.Text(Definition["optionLabels"]?[code]) is {Length:>0} s?s:"";
 public IEnumerable<JsonNode> Active(JsonObject answers)=>Questions.Where(q=>q["condition"] is null||Has(answers[WireJson.Text(q["condition"]!["code"])],q["condition"]!["anyOf"]));
 /// <summary>
 /// An array value matches when any element deep-equals an option, so ["A","B"] with anyOf ["B"] is
 /// true; an empty or missing anyOf never matches.
 /// </summary>
 static bool Has(JsonNode? value,JsonNode? a)=>WireJson.Items(a).Any(o=>value is JsonArray v?v.Any(x=>JsonNode.DeepEquals(x,o)):JsonNode.DeepEquals(value,o));
 public JsonNode? FieldRule(string question,string field)=>WireJson.Items(Presentation["fields"]).FirstOrDefault(r=>WireJson.Text(r["question"])==question&&WireJson.Text(r["field"])==field);
 public bool FieldActive(string question,string field,JsonObject row,JsonObject answers)
 {
  var rule=FieldRule(question,field); if(rule is null) return true;
  JsonNode? source=row;
  // With a sourceQuestion, the controlling row is the one in that answer whose identity field
  // equals this row's; if none is found the source is null.
  if(rule["sourceQuestion"] is {}sq) source=WireJson.Items(answers[WireJson.Text(sq)]).FirstOrDefault(r=>JsonNode.DeepEquals(r[WireJson.Text(rule["identity"])],row[WireJson.Text(rule["identity"])]));
  return Has(source?[WireJson.Text(rule["sourceField"])],rule["anyOf"]);
 }
 public bool Valid(JsonNode q,JsonNode? value,JsonObject answers)
 {
  // A missing value never counts as valid.
  if(value is null||!schemas[WireJson.Text(q["code"])].Evaluate(value,new EvaluationOptions{RequireFormatValidation=true}).IsValid)return false;
  if(WireJson.Text(q["code"])=="CONTACT_PHONE"&&!System.Text.RegularExpressions.Regex.IsMatch(WireJson.Text(value),"^[+0-9() .-]{0,40}$"))return false;
  // For MULTIPLE, duplicate options fail, and an exclusive option must be the sole choice, so
  // ["NONE","X"] fails when NONE is exclusive.
  if(WireJson.Text(q["type"])=="MULTIPLE" && value is JsonArray u && (u.Select(v=>WireJson.Text(v)).Distinct().Count()!=u.Count||u.Any(x=>IsExclusive(WireJson.Text(x)))&&u.Count!=1))return false;
  if(RowGroup(WireJson.Text(q["code"])) is {} g)
  {
   var expected=WireJson.Items(answers[WireJson.Text(g["parent"])]).Select(v=>WireJson.Text(v)).ToArray();
   var rows=WireJson.Items(value).Select(v=>WireJson.Text(v[WireJson.Text(g["identity"])])).ToArray();
   // Rows must match the parent answer one to one by identity: same count, no repeated identity,
   // every parent value present.
   if(expected.Length!=rows.Length||rows.Distinct().Count()!=rows.Length||expected.Except(rows).Any())return false;
  }
  // A single object answer is checked as one row.
  var rowsAll=value is JsonObject one?new[]{one}:WireJson.Items(value).OfType<JsonObject>();
  foreach(var row in rowsAll) foreach(var f in WireJson.Items(Presentation["fields"]).Where(r=>WireJson.Text(r["question"])==WireJson.Text(q["code"])))
  {
   string key=WireJson.Text(f["field"]); bool active=FieldActive(WireJson.Text(q["code"]),key,row,answers);
   // Fails when an inactive field is present or a required active field is absent.
   if((!active&&row.ContainsKey(key))||(active&&WireJson.Flag(f["required"])&&!row.ContainsKey(key))) return false;
  }
  return true;
 }
 public void Normalize(JsonObject answers)
 {
  // Liveness is computed once from the answers before any removal.
  var live=Active(answers).Select(q=>WireJson.Text(q["code"])).ToHashSet();
  // Keys are copied first because the object cannot be changed while it is enumerated.
  foreach(var key in answers.Select(p=>p.Key).ToArray()) if(!live.Contains(key)) answers.Remove(key);
  foreach(var group in WireJson.Items(Presentation["rowGroups"]))
  {
   // Exclusive parent choices produce no rows.
   var parents=WireJson.Items(answers[WireJson.Text(group["parent"])]).Where(NotExclusive).Select(v=>WireJson.Text(v)).ToArray();
   foreach(var child in WireJson.Items(group["questions"]).Select(v=>WireJson.Text(v)))
    if(live.Contains(child))
    {
    var old=WireJson.Items(answers[child]).ToArray();
     // Rows are rebuilt in parent order; an existing row with the same identity is deep-copied,
     // otherwise a stub holding only the identity is created, and rows for dropped parents
     // disappear.
     answers[child]=new JsonArray(parents.Select(id=>old.FirstOrDefault(r=>WireJson.Text(r[WireJson.Text(group["identity"])])==id)?.DeepClone()??new JsonObject{[WireJson.Text(group["identity"])]=id}).ToArray());
    }
  }
  // Field pruning runs after row rebuilding so rules that read other questions see the rebuilt
  // rows.
  foreach(var q in Questions)
  {
   var value=answers[WireJson.Text(q["code"])];
   foreach(var row in value is JsonObject one?new[]{one}:WireJson.Items(value).OfType<JsonObject>())
    foreach(var key in row.Select(p=>p.Key).ToArray()) if(!FieldActive(WireJson.Text(q["code"]),key,row,answers)) row.Remove(key);
  }
 }
 public int Seconds(JsonNode q,JsonObject answers)
 {
  var t=Presentation["time"]!;
  if(WireJson.Text(q["type"])=="ROWS")
  {
   var rows=t["rows"]!;var group=RowGroup(WireJson.Text(q["code"]))!;
   var count=answers[WireJson.Text(group["parent"])] is JsonArray a?a.Count:1;
   // For example base 30, perRow 20 and three parent rows give min(maximum, 90).
   return Math.Min(WireJson.Number(rows["maximum"],0),WireJson.Number(rows["base"],0)+WireJson.Number(rows["perRow"],0)*count);
  }
  if(WireJson.Text(q["type"])=="BLOCK")
  {
   var value=answers[WireJson.Text(q["code"])];
   if(WireJson.Items(t["exceptions"]).FirstOrDefault(e=>WireJson.Text(e["question"])==WireJson.Text(q["code"])) is {} ex)
    return WireJson.Number(ex["base"],0)+(Has(value?[WireJson.Text(ex["sourceField"])],ex["anyOf"])?WireJson.Number(ex["increment"],0):0);
   var b=t["block"]!;
   // The short base time applies only when the source field does not match and the non-empty field
   // has no text; otherwise the expanded time is used.
   if(!Has(value?[WireJson.Text(b["sourceField"])],b["anyOf"]) && string.IsNullOrEmpty(value is null?null:WireJson.Text(value[WireJson.Text(b["nonEmptyField"])])))return WireJson.Number(b["base"],0);
   return WireJson.Number(b["expanded"],0);
  }
  return WireJson.Number(q["estimatedSeconds"],0);
 }
 public Progress Progress(JsonObject answers)
 {
  var live=Active(answers).ToArray();
  int answered=live.Count(q=>Valid(q,answers[WireJson.Text(q["code"])],answers));
  // Remaining seconds sum only active questions that are not valid; total seconds sum all active
  // ones.
  return new(live.Length,answered,live.Where(q=>!Valid(q,answers[WireJson.Text(q["code"])],answers)).Sum(q=>Seconds(q,answers)),live.Sum(q=>Seconds(q,answers)));
 }
 /// <summary>
 /// Only active draft questions that differ from the confirmed value and are either cleared or
 /// valid are sent; values are deep-cloned because a JsonNode can belong to only one parent.
 /// </summary>
 public JsonArray Patch(JsonObject draft,JsonObject confirmed)=>new(Active(draft).Select(q=>(q,k:WireJson.Text(q["code"]))).Where(x=>!JsonNode.DeepEquals(draft[x.k],confirmed[x.k])&&(draft[x.k] is null||Valid(x.q,draft[x.k],draft))).Select(x=>new JsonObject{["code"]=x.k,["value"]=draft[x.k]?.DeepClone()}).ToArray());
 bool NotExclusive(JsonNode v)=>!IsExclusive(WireJson.Text(v));
}
public record Progress(int Active,int Answered,int RemainingSeconds,int TotalSeconds)
{
    /// <summary>
    /// 2 of 3 gives 66.67, rounded to 67; 1 of 8 gives 12.5, rounded away to 13.
    /// </summary>
    public int Percent=>Active==0 ? 0 : (int)Math.Round(100.0*Answered/Active,MidpointRounding.AwayFromZero);
    /// <summary>
    /// 61 seconds left shows as 2 minutes.
    /// </summary>
    public int RemainingMinutes=>(int)Math.Ceiling(RemainingSeconds/60.0);
}
