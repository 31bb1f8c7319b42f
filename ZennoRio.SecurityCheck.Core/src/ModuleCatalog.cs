/*
 * Loads the embedded module catalog once and weights the selected modules by their expected run
 * time.
 */
namespace ZennoRio.SecurityCheck.Core;
using System.Reflection;
using System.Text.Json.Nodes;
public static class ModuleCatalog {
 /// <summary>
 /// Each weight sums "expectedSeconds" over that module's items, with a minimum of 1.
 /// </summary>
 public static Dictionary<string,double> Weights(IEnumerable<string> selected)=>selected.ToDictionary(m=>m,m=>(double)Math.Max(1,Contracts.WireJson.Items(Data).Where(k=>Contracts.WireJson.Text(k["module"])==m).Sum(k=>Contracts.WireJson.Number(k["expectedSeconds"]))));
 public static JsonNode Data{get;}=JsonNode.Parse(typeof(ModuleCatalog).Assembly.GetManifestResourceStream("ZennoRio.SecurityCheck.Core.catalog.json")!)!;
}
