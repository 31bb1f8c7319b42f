/*
 * Builds a fixed-size WPF donut chart of two non-negative counts, one pie series each, with
 * legend, tooltips and hover pushout off. Animation starts disabled and runs at 280 ms only while
 * the chart is visible and the system's client-area animation setting is on. The accessible name
 * spells out both labels and counts.
 */
using LiveChartsCore;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using System;
using System.Windows;
using System.Windows.Automation;

namespace ZennoRio.Security.UI;

public static class EvidenceChartView
{
    public static PieChart Create(int confirmed, int remaining, string confirmedLabel, string remainingLabel)
    {
        // A zero total throws, as do negatives: (0,5) passes, (0,0) fails; the exception always
        // names the confirmed parameter.
        if (confirmed < 0 || remaining < 0 || confirmed + remaining == 0) throw new ArgumentOutOfRangeException(nameof(confirmed));
        var chart = new PieChart { Height = 150, Width = 150, LegendPosition = LegendPosition.Hidden, TooltipPosition = TooltipPosition.Hidden, AnimationsSpeed = TimeSpan.Zero };
        chart.Series = new ISeries[] { new PieSeries<double> { Name = confirmedLabel, Values = [confirmed], InnerRadius = 48, HoverPushout = 0, Fill = new SolidColorPaint(SkiaSharp.SKColor.Parse("#216AFF")) }, new PieSeries<double> { Name = remainingLabel, Values = [remaining], InnerRadius = 48, HoverPushout = 0, Fill = new SolidColorPaint(SkiaSharp.SKColor.Parse("#E6EEFC")) } };
        // Re-run on load and each visibility change, so a hidden chart falls back to zero speed.
        void UpdateMotion() => chart.AnimationsSpeed = chart.IsVisible && SystemParameters.ClientAreaAnimation ? TimeSpan.FromMilliseconds(280) : TimeSpan.Zero;
        chart.IsVisibleChanged += (_, _) => UpdateMotion();
        chart.Loaded += (_, _) => UpdateMotion();
        chart.Unloaded += (_, _) => chart.AnimationsSpeed = TimeSpan.Zero;
        // Set once from the arguments, so screen readers hear the counts as given at creation.
        AutomationProperties.SetName(chart, $"{confirmedLabel}: {confirmed}; {remainingLabel}: {remaining}");
        return chart;
    }
}
