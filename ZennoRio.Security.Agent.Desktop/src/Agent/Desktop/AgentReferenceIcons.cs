/*
 * Builds the agent's small vector icons and compact status widgets from code, with no XAML or
 * image files. Protection and Warning draw on a fixed 36×36 surface and wrap it in a Viewbox, so
 * one drawing scales to any requested size. NetworkControl pairs a drawn on/off switch with two
 * text lines. RefreshContent lays a circular-arrows glyph beside a label for use as button
 * content. Colours and text go through the shared CockpitElements helpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZennoRio.Security.UI;

namespace ZennoRio.Security.Agent.Desktop;

internal static class AgentReferenceIcons
{
    /// <summary>
    /// The drawing uses 36×36 canvas units whatever the size; the Viewbox returned at the end
    /// scales it uniformly to size×size. The colour is green when good is true, otherwise
    /// grey-blue.
    /// </summary>
    internal static FrameworkElement Protection(bool antivirus, bool good, double size)
    {
        var canvas = new Canvas { Width = 36, Height = 36 };
        string color = good ? "#008944" : "#8296B5";

        // Antivirus draws a filled shield with a white check stroke on top. Order matters here,
        // because the check is added second and so paints over the shield.
        if (antivirus)
        {
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse("M18,2 L32,8 30,23 Q26,31 18,35 Q10,31 6,23 L4,8 Z"),
                Fill = CockpitElements.Paint(color)
            });
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse("M11,17 L16,22 26,11"),
                Stroke = Brushes.White,
                StrokeThickness = 2.6
            });
        }
        else
        {
            // Firewall mark: nine square shield ports.
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    var port = new Rectangle
                    {
                        Width = 10,
                        Height = 9,
                        Fill = CockpitElements.Paint(color)
                    };
                    // Columns start at x = 1, 13 and 25 and rows at y = 3, 14 and 25. With 10×9
                    // ports this leaves 2-unit and 2-unit gaps, and the last port ends at (35,
                    // 34), inside the 36-unit canvas.
                    Canvas.SetLeft(port, 1 + column * 12);
                    Canvas.SetTop(port, 3 + row * 11);
                    canvas.Children.Add(port);
                }
            }
        }

        return new Viewbox { Width = size, Height = size, Child = canvas };
    }

    internal static FrameworkElement Warning(double size)
    {
        // A Grid is used here rather than a Canvas, because Canvas ignores alignment. The Grid
        // lets the "!" centre itself over the triangle without manual offsets.
        var canvas = new Grid { Width = 36, Height = 36 };
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M18,3 L34,32 2,32 Z"),
            Fill = CockpitElements.Paint("#DE9300")
        });
        canvas.Children.Add(new TextBlock
        {
            Text = "!",
            Foreground = Brushes.White,
            FontSize = 24,
            FontWeight = FontWeights.Medium,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        return new Viewbox { Width = size, Height = size, Child = canvas };
    }

    internal static FrameworkElement NetworkControl(bool enabled)
    {
        var root = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The 22-unit knob plus its 3-unit margin on each side fills the 28-unit track height
        // exactly. Enabled aligns the knob right and turns the track green; disabled aligns it
        // left on grey.
        var switchTrack = new Border
        {
            Width = 53,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = CockpitElements.Paint(enabled ? "#78D52A" : "#B6C7DC"),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new Ellipse
            {
                Width = 22,
                Height = 22,
                Fill = Brushes.White,
                Margin = new Thickness(3),
                HorizontalAlignment = enabled
                    ? System.Windows.HorizontalAlignment.Right
                    : System.Windows.HorizontalAlignment.Left
            }
        };
        root.Children.Add(switchTrack);

        var labels = new StackPanel();
        labels.Children.Add(CockpitElements.Text(
            enabled ? "Nadzor mreže uključen" : "Nadzor mreže isključen",
            14,
            true,
            "#172640"));
        labels.Children.Add(CockpitElements.Text("Podešavanja lokalne mreže", 12, false, "#7A91B3"));
        root.Children.Add(labels);

        return root;
    }

    internal static FrameworkElement RefreshContent()
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var icon = new Canvas { Width = 24, Height = 24 };
        // Each path is an 8-radius arc ending in an arrowhead. The second is the first mirrored
        // through the centre (12,12), so together they form a two-arrow refresh loop.
        foreach (string data in new[]
        {
            "M20,10 A8,8 0 0 0 6,5 L3,8 M3,3 L3,8 L8,8",
            "M4,14 A8,8 0 0 0 18,19 L21,16 M21,21 L21,16 L16,16"
        })
        {
            icon.Children.Add(new Path
            {
                Data = Geometry.Parse(data),
                Stroke = CockpitElements.Paint("#006FFF"),
                StrokeThickness = 1.9,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            });
        }
        // The 24-unit drawing is shrunk to 18×18 and centred vertically against the label. The
        // right margin spaces it from the text.
        content.Children.Add(new Viewbox
        {
            Width = 18,
            Height = 18,
            Child = icon,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = "Osveži",
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        return content;
    }
}
