/*
 * Blends per-module fractions into one weighted percent; unknown modules are ignored, unset ones
 * count as zero, and no weights means 100.
 */
namespace ZennoRio.SecurityCheck.Core;
public sealed class WeightedProgress(IReadOnlyDictionary<string,double> weights)
{
 readonly Dictionary<string,double> values=[];
 public void Set(string module,double value){if(weights.ContainsKey(module))values[module]=Math.Clamp(value,0,1);}
 public int Percent=>weights.Count==0?100:(int)Math.Round(100*weights.Sum(w=>w.Value*values.GetValueOrDefault(w.Key))/weights.Values.Sum());
}
