/*
 * Sets a TextBlock to show the computer and company names on two lines in bold 17-point black
 * text.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace ZennoRio.Security.Agent.Desktop;

internal static class AgentHeaderPresentation
{
 public static void Apply(TextBlock endpoint, string computer, string company)
 {
  endpoint.Text=computer+"\n"+company;
  endpoint.FontSize=17;
  endpoint.Foreground=Brushes.Black;
  endpoint.FontWeight=System.Windows.FontWeights.Bold;
  endpoint.LineHeight=20;
 }
}
