/*
 * Drives the scanner window's motion and drawn network view: glow effects on the progress and
 * result visuals, pulsing loading dots, and a topology canvas with animated flow dots.
 * PresentNetworkTopology keeps deep copies of the configuration and observations and rebuilds a
 * fixed 1000-wide canvas with the internet, the gateway and up to four device cards. It records
 * one dot per card in networkFlowDots and then calls RefreshNetworkFlow, which starts or stops
 * those dots' animations. Motion is gated on the window being visible, not minimized, and on
 * SystemParameters.ClientAreaAnimation.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ZennoRio.Security.UI;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Inventory;
using ZennoRio.SecurityCheck.Collectors.Providers;
using Geometry = System.Windows.Media.Geometry;

namespace ZennoRio.Security.Scanner;

public partial class MainWindow
{
    /// <summary>
    /// Recomputes every glow from current window and section state, so it can be called again
    /// whenever visibility, window state or scan state changes.
    /// </summary>
    private void RefreshGlowMotion()
    {
        // Guards the case where the named elements are not yet assigned, such as before the XAML
        // has been loaded.
        if (ProgressArc is null || PriceAmount is null) return;
        // Glows stay off when nothing would be seen or when the system has client-area animation
        // turned off.
        var active = IsVisible && WindowState != WindowState.Minimized && SystemParameters.ClientAreaAnimation;
        var scanActive = active && scanWorkActive && CheckSection.Visibility == Visibility.Visible;
        // The arc, percentage and tip share scanActive, so they glow and stop together.
        ApplyGlow(ProgressArc, "#0074FF", scanActive, 0.85, 0.28, 15, 31, 1.2);
        ApplyGlow(ScanPercent, "#0074FF", scanActive, 0.50, 0.28, 15, 31, 1.2);
        ApplyGlow(ProgressTip, "#0064FF", scanActive, 1.00, 0.55, 10, 30, 1.2);
        var resultActive = active && ResultSection.Visibility == Visibility.Visible;
        // The score glow follows the arc's current stroke color; a stroke that is not a
        // SolidColorBrush falls back to Transparent.
        var scoreColor = (ResultScoreArc.Stroke as SolidColorBrush)?.Color ?? Colors.Transparent;
        // Also requires Data, so an arc that has not been drawn yet gets no glow.
        ApplyGlow(ResultScoreArc, scoreColor.ToString(), resultActive && ResultScoreArc.Data is not null, 0.80, 0.28, 15, 31, 1.2);
        // These two effects are cleared on every call, whatever the state.
        PriceAmount.Effect = null;
        RefreshReportButtonGlow();
        TeamCtaCard.Effect = null;
        RefreshReportRequestMotion();
    }

    /// <summary>
    /// With animate false, the dots are left static at fixed opacities instead of pulsing.
    /// </summary>
    private void RefreshLoadingDotsMotion(bool animate)
    {
        if (ScanLoadingDots is null) return;
        var dots = ScanLoadingDots.Children.OfType<Ellipse>().ToArray();
        for (var index = 0; index < dots.Length; index++)
        {
            var dot = dots[index];
            // Passing null removes any running animation, so the local Opacity set next is the
            // value that shows.
            dot.BeginAnimation(OpacityProperty, null);
            // Static levels by position: 1.0, 0.8, then 0.6 for the third dot and any later ones.
            dot.Opacity = index == 0 ? 1.0 : index == 1 ? 0.8 : 0.6;
            if (!animate) continue;
            dot.Opacity = 0.22;
            // Dots are staggered by 0.2 s: dot 0 starts at 0 s, dot 1 at 0.2 s, dot 2 at 0.4 s.
            // Each 1.2 s cycle rises from 0.22 to 1.0 by 0.3 s, falls back by 0.6 s, then holds
            // until the cycle repeats.
            var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1.2), RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(index * 0.2) };
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.22, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3))) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0.22, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.6))) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.22, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2))));
            // Caps the frame rate at 30 to keep the repaint cost of a looping effect low.
            Timeline.SetDesiredFrameRate(animation, 30);
            dot.BeginAnimation(OpacityProperty, animation);
        }
    }

    internal void PresentNetworkTopology(JsonObject? configuration, JsonArray? observations)
    {
        // Deep copies keep the stored state independent of later edits to the caller's JSON nodes.
        displayedNetworkConfiguration = configuration?.DeepClone().AsObject();
        displayedNetworkObservations = observations?.DeepClone().AsArray();
        // Old dots belong to the canvas being replaced, so their animations are stopped before the
        // list is emptied.
        foreach (var flow in networkFlowDots)
        {
            flow.Dot.BeginAnimation(Canvas.LeftProperty, null);
            flow.Dot.BeginAnimation(Canvas.TopProperty, null);
        }
        networkFlowDots.Clear();
        var canvas = new Canvas { Width = 1000, Height = 230, ClipToBounds = true };
        // Without a selected network, a short 70-high canvas with a message is shown.
        // networkFlowDots stays empty, so later RefreshNetworkFlow calls do nothing.
        if (networkSelection is null)
        {
            var notAvailable = CockpitElements.Text(T("Mrežna provjera nije uključena", "Mrežna provera nije uključena", "Network discovery is not enabled"), 14, false, "#627C9D");
            Canvas.SetLeft(notAvailable, 20);
            Canvas.SetTop(notAvailable, 25);
            canvas.Children.Add(notAvailable);
            canvas.Height = 70;
            ScanNetworkDevices.Content = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = canvas };
            return;
        }
        var interfaces = configuration?["interfaces"] as JsonArray;
        // Uses the first interface whose role is not "rejected".
        var active = interfaces?.OfType<JsonObject>().FirstOrDefault(item => ReadText(item, "role") != "rejected");
        var gateway = ReadText(active, "gateway");
        // A gateway that does not parse as an IP address is dropped and replaced by placeholder
        // text below.
        if (!IPAddress.TryParse(gateway, out _)) gateway = null;
        var internet = new StackPanel { Width = 160, Orientation = Orientation.Horizontal };
        internet.Children.Add(Outline("M12,1.5 A10.5,10.5 0 1 1 11.999,1.5 M1.5,12 L22.5,12 M12,1.5 C6.5,1.5 6.5,22.5 12,22.5 C17.5,22.5 17.5,1.5 12,1.5 M3.4,6.5 Q12,10.1 20.6,6.5 M3.4,17.5 Q12,13.9 20.6,17.5", 32, "#0073FF"));
        var internetText = CockpitElements.Text("Internet", 14, true, "#172640");
        internetText.VerticalAlignment = VerticalAlignment.Center;
        internetText.Margin = new Thickness(12, 0, 0, 0);
        internet.Children.Add(internetText);
        Canvas.SetLeft(internet, 484);
        Canvas.SetTop(internet, 0);
        canvas.Children.Add(internet);

        Line("");
        var gatewayPanel = new Grid();
        gatewayPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
        gatewayPanel.ColumnDefinitions.Add(new ColumnDefinition());
        gatewayPanel.Children.Add(Outline("M3,12 L21,12 21,21 3,21 Z M6,12 L6,3 M18,12 L18,3 M7,16 L8,16 M11,16 L12,16 M15,16 L17,16", 38, "#17315F"));
        var gatewayText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Shows the gateway address, or "Waiting for data" when no configuration was given, or "No
        // data" when a configuration lacked one.
        gatewayText.Children.Add(CockpitElements.Text(gateway ?? (configuration is null ? T("Čeka očitavanje", "Čeka očitavanje", "Waiting for data") : T("Nema podataka", "Nema podataka", "No data")), 14, true, "#172640"));
        gatewayText.Children.Add(CockpitElements.Text(T("Mrežni prolaz", "Mrežni prolaz", "Network gateway"), 13, false, "#758DAF"));
        Grid.SetColumn(gatewayText, 1);
        gatewayPanel.Children.Add(gatewayText);
        var gatewayCard = new Border { Child = gatewayPanel, Width = 250, Height = 62, Padding = new Thickness(14, 8, 14, 8), Background = ColorBrush("#F7FBFF"), BorderBrush = ColorBrush("#CBDDF3"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9) };
        // The 250-wide card at left 375 is centered on x 500, the canvas midline; it spans y 54 to
        // 116.
        Canvas.SetLeft(gatewayCard, 375);
        Canvas.SetTop(gatewayCard, 54);
        canvas.Children.Add(gatewayCard);

        // Takes at most three observed devices that have an IP; with this computer added, there
        // are never more than four nodes.
        var devices = ZennoRio.SecurityCheck.Collectors.Inventory.EndpointDisplayProjection.Devices(observations)
            .Where(device => device.Ip is not null).Take(3).ToArray();
        var nodes = new List<(string Name, string Address, string? Manufacturer, bool Current)>
        {
            (Environment.MachineName, networkSelection.Address, null, true)
        };
        nodes.AddRange(devices.Select(device => (device.Name, device.Ip!, device.Mac, false)));
        // Card center x positions per node count; with four nodes they are 125, 375, 625 and 875.
        // The default arm covers the four-node case.
        double[] points = nodes.Count switch { 1 => [500.0], 2 => [260.0, 740.0], 3 => [160.0, 500.0, 840.0], _ => [125.0, 375.0, 625.0, 875.0] };
        Line("");
        // Horizontal bus at y 134 from the first to the last node; with a single node it has zero
        // length.
        Line($"M{points[0]},134 L{points[^1]},134");
        for (var index = 0; index < nodes.Count; index++)
        {
            var x = points[index]; var node = nodes[index];
            // Drop line from the bus to the card top at y 147.
            Line($"M{x},134 L{x},147");
            var deviceContent = new Grid();
            deviceContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(63) });
            deviceContent.ColumnDefinitions.Add(new ColumnDefinition());
            deviceContent.Children.Add(Outline("M2,3 L22,3 22,17 2,17 Z M12,17 L12,22 M6,22 L18,22", 38, "#17315F"));
            var deviceText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var deviceName = CockpitElements.Text(node.Name, 14, true, "#172640");
            deviceName.TextTrimming = TextTrimming.CharacterEllipsis; deviceName.ToolTip = node.Name; deviceName.MaxHeight = 23;
            deviceText.Children.Add(deviceName);
            deviceText.Children.Add(CockpitElements.Text(node.Address, 13, false, "#758DAF"));
            deviceText.Children.Add(CockpitElements.Text(node.Current ? T("Ovaj računar", "Ovaj računar", "This computer") : T("Tip nije potvrđen", "Tip nije potvrđen", "Type unconfirmed"), 12, false, "#758DAF"));
            Grid.SetColumn(deviceText, 1);
            deviceContent.Children.Add(deviceText);
            // The Manufacturer slot holds the device's Mac, so the tooltip shows "This computer",
            // the MAC, or "MAC unavailable".
            var deviceCard = new Border { Child = deviceContent, Width = 230, Height = 77, Padding = new Thickness(12, 8, 12, 8), Background = ColorBrush("#F7FBFF"), BorderBrush = ColorBrush("#CBDDF3"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), ToolTip = node.Current ? T("Ovaj računar", "Ovaj računar", "This computer") : node.Manufacturer ?? T("MAC nije dostupan", "MAC nije dostupan", "MAC unavailable") };
            // Subtracting half the 230 width centers the card on x.
            Canvas.SetLeft(deviceCard, x - 115);
            Canvas.SetTop(deviceCard, 147);
            canvas.Children.Add(deviceCard);
            var dot = new Ellipse { Width = 7, Height = 7, Fill = ColorBrush("#96D426"), Opacity = 0.9 };
            // The 7x7 dot starts with its center at (500, 124), just below the gateway card, which
            // ends at y 116.
            Canvas.SetLeft(dot, 496.5);
            Canvas.SetTop(dot, 120.5);
            canvas.Children.Add(dot);
            // Subtracting 3.5 puts the dot's center on the node's x, which RefreshNetworkFlow uses
            // as the horizontal target.
            networkFlowDots.Add((dot, x - 3.5));
        }
        // DownOnly lets the Viewbox shrink the 1000-wide canvas to fit but never enlarge it.
        ScanNetworkDevices.Content = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = canvas };
        // The flow animates only while scan work is active, the window is shown and not minimized,
        // the NETWORK module is running, and client-area animation is on.
        RefreshNetworkFlow(scanWorkActive && IsVisible && WindowState != WindowState.Minimized && runningModules.Contains("NETWORK") && SystemParameters.ClientAreaAnimation);

        // A thin connector of the given path data; blank data draws nothing.
        void Line(string data)
        {
            if (string.IsNullOrWhiteSpace(data)) return;
            canvas.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Stroke = ColorBrush("#CBDDF3"), StrokeThickness = 1.2 });
        }
    }

    /// <summary>
    /// Restarts or stops each recorded dot; calling it again is harmless because existing
    /// animations are removed first.
    /// </summary>
    private void RefreshNetworkFlow(bool animate)
    {
        for (var index = 0; index < networkFlowDots.Count; index++)
        {
            var (dot, targetLeft) = networkFlowDots[index];
            dot.BeginAnimation(Canvas.LeftProperty, null);
            dot.BeginAnimation(Canvas.TopProperty, null);
            // When not animating, the dots are collapsed rather than left frozen mid-path.
            dot.Visibility = animate ? Visibility.Visible : Visibility.Collapsed;
            if (!animate) continue;
            // Dots are staggered by 0.28 s each, so with four dots the last starts 0.84 s after
            // the first.
            var offset = TimeSpan.FromSeconds(index * 0.28);
            // Each 2.6 s cycle has three legs. From 0 to 20% the dot drops from 120.5 to 130.5
            // (center y 134, the bus). From 20% to 75% it slides along the bus to targetLeft. From
            // 75% to 100% it descends to 143.5 (center y 147, the card top).
            var horizontal = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(2.6), RepeatBehavior = RepeatBehavior.Forever, BeginTime = offset };
            horizontal.KeyFrames.Add(new LinearDoubleKeyFrame(496.5, KeyTime.FromPercent(0)));
            horizontal.KeyFrames.Add(new LinearDoubleKeyFrame(496.5, KeyTime.FromPercent(0.20)));
            horizontal.KeyFrames.Add(new LinearDoubleKeyFrame(targetLeft, KeyTime.FromPercent(0.75)));
            horizontal.KeyFrames.Add(new LinearDoubleKeyFrame(targetLeft, KeyTime.FromPercent(1)));
            var vertical = new DoubleAnimationUsingKeyFrames { Duration = horizontal.Duration, RepeatBehavior = RepeatBehavior.Forever, BeginTime = offset };
            vertical.KeyFrames.Add(new LinearDoubleKeyFrame(120.5, KeyTime.FromPercent(0)));
            vertical.KeyFrames.Add(new LinearDoubleKeyFrame(130.5, KeyTime.FromPercent(0.20)));
            vertical.KeyFrames.Add(new LinearDoubleKeyFrame(130.5, KeyTime.FromPercent(0.75)));
            vertical.KeyFrames.Add(new LinearDoubleKeyFrame(143.5, KeyTime.FromPercent(1)));
            Timeline.SetDesiredFrameRate(horizontal, 30); Timeline.SetDesiredFrameRate(vertical, 30);
            dot.BeginAnimation(Canvas.LeftProperty, horizontal);
            dot.BeginAnimation(Canvas.TopProperty, vertical);
        }
    }

    private static Image PhoneArtwork(double size, string color)
    {
        var drawing = new DrawingGroup();
        // A transparent 24x24 rectangle fixes the drawing bounds, so Uniform stretch scales the
        // icon by its 24-unit box rather than the path's own extent.
        drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
        var pen = new Pen(ColorBrush(color), 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        drawing.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M5,2 L2,2 2,5 C2,14.4 9.6,22 19,22 L22,22 22,18 16,16 14,19 C10.1,17.3 6.7,13.9 5,10 L8,8 Z")));
        // Freezing makes the drawing unmodifiable, which lets WPF skip change tracking when
        // rendering it.
        drawing.Freeze();
        return new Image { Width = size, Height = size, Stretch = Stretch.Uniform, Source = new DrawingImage(drawing), VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// Any size change of the question area triggers a recalculation of the question card sizes.
    /// </summary>
    private void ReferenceQuestionSizeChanged(object sender, SizeChangedEventArgs e) => ResizeQuestionCards();
}
