/*
 * Builds parts of the window's layout in code: info rows with a round icon beside a title and
 * detail text, round icon badges, repeating pulse animation clocks and stroked arcs for the gauge
 * artwork. The info row and arc methods add their elements to a panel, while the badge and the
 * clock are returned for the caller to place or apply.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ZennoRio.Security.UI;
using Path = System.Windows.Shapes.Path;

namespace ZennoRio.Security.Scanner;

public partial class MainWindow
{
    private sealed record QuestionUi(string Code, string Text, string[] Values, string WhenCode, string[] WhenValues, ComboBox Box, TextBlock Label);

    /// <summary>
    /// Builds a two-column grid with a fixed 55-unit column for the 44-unit round icon and a star
    /// column for the stacked title and detail, then appends it to the given panel with a 24-unit
    /// gap below.
    /// </summary>
    private void AddInfoRow(int icon, string title, string detail, Panel panel)
	{
		Grid grid = new Grid
		{
			Margin = new Thickness(0.0, 0.0, 0.0, 24.0)
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(55.0)
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		Border iconBorder = new Border();
		iconBorder.Width = 44.0;
		iconBorder.Height = 44.0;
		iconBorder.CornerRadius = new CornerRadius(22.0);
		iconBorder.Background = ColorBrush("#EFF7FF");
		// Icon code 16 gets an inline outline drawing, and every other code goes to HardwareIcon.
		iconBorder.Child = (icon != 16) ? HardwareIcon(icon, 28.0) : Outline("M5,16 C-2,16 1,6 7,7 C7,-1 20,1 20,8 C27,8 26,16 20,16 M12,23 L12,10 M7,15 L12,10 17,15", 30.0, "#0073FF");
		grid.Children.Add(iconBorder);
		StackPanel stackPanel = new StackPanel();
		stackPanel.Children.Add(CockpitElements.Text(title, 16, true, "#172640"));
		TextBlock textBlock = CockpitElements.Text(detail, 14, false, "#7087AD");
		textBlock.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
		stackPanel.Children.Add(textBlock);
		Grid.SetColumn(stackPanel, 1);
		grid.Children.Add(stackPanel);
		panel.Children.Add(grid);
	}

	/// <summary>
	/// Each half-swing lasts 1.2 seconds and then reverses, so one full pulse takes 2.4 seconds and
	/// repeats without end, capped at 30 frames per second.
	/// </summary>
	internal static AnimationClock PulseClock(double from, double to)
	{
        DoubleAnimation animation = new DoubleAnimation(from, to, TimeSpan.FromSeconds(1.2));
        animation.AutoReverse = true;
        animation.RepeatBehavior = RepeatBehavior.Forever;
        animation.EasingFunction = new SineEase
        {
            EasingMode = EasingMode.EaseInOut
        };
        Timeline.SetDesiredFrameRate(animation, 30);
        return (AnimationClock)animation.CreateClock(true);
	}

	internal static FrameworkElement IconBadge(string data)
	{
        Border badge = new Border();
        badge.Width = 39.0;
        badge.Height = 39.0;
        badge.CornerRadius = new CornerRadius(19.0);
        badge.Background = ColorBrush("#EAF5FF");
        badge.Child = Outline(data, 23.0, "#0073FF");
        return badge;
	}

	private void DrawGaugeArc(double radius, double start, double end, string color, double width)
	{
		double startRadians = start * Math.PI / 180.0;
		double endRadians = end * Math.PI / 180.0;
        PathFigure pathFigure = new PathFigure();
        // Angles are in degrees, measured clockwise from the top around the centre (150,150):
        // start 0 with radius 100 gives (150,50), and end 90 gives (250,150).
        pathFigure.StartPoint = new Point(150.0 + (radius * Math.Sin(startRadians)), 150.0 - (radius * Math.Cos(startRadians)));
        // The large-arc flag is set only when the sweep exceeds 180 degrees, which makes the arc
        // take the longer way between the two points.
        ArcSegment item = new ArcSegment(new Point(150.0 + (radius * Math.Sin(endRadians)), 150.0 - (radius * Math.Cos(endRadians))), new Size(radius, radius), 0.0, (end - start) > 180.0, SweepDirection.Clockwise, true);
        pathFigure.Segments.Add(item);
        Path arc = new Path();
        arc.Data = new PathGeometry(new List<PathFigure>(new PathFigure[] { pathFigure }));
        arc.Stroke = ColorBrush(color);
        arc.StrokeThickness = width;
        arc.StrokeStartLineCap = PenLineCap.Round;
        arc.StrokeEndLineCap = PenLineCap.Round;
        ReferenceGaugeArtwork.Children.Add(arc);
	}
}
