/*
 * Builds and updates the scan window's result view. ViewResult shows the results once a finished
 * scan is waiting to be viewed, and UpdateProgressRing draws the circular progress arc.
 * HardwareRows turns an inventory JSON into hardware tiles by combining EndpointDisplayProjection
 * labels with the physical-disk list from ScannerDiskPresentation. TowerIcon picks artwork from a
 * status colour, and the resize handlers rearrange the hero and sales grids.
 * PresentCollectorDetails rewrites the antivirus row's status text from collector observations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ZennoRio.Security.Engine;
using ZennoRio.Security.UI;
using CockpitIcons = ZennoRio.Security.UI.CockpitElements;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Security.Scanner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs only when a result is pending. It removes the completion overlay, restores the
    /// dashboard's effect and hit testing, enables result navigation and switches to the result
    /// section. The company code card is shown only when finalCode is non-null.
    /// </summary>
    internal void ViewResult(object sender, RoutedEventArgs e)
    {
        if (!resultWaiting)
            return;
        // The flag is cleared before any UI work, so a repeated click or event returns at the
        // guard until resultWaiting is set again.
        resultWaiting = false;
        CompletionOverlay.Visibility = Visibility.Collapsed;
        ScanDashboard.Effect = null;
        ScanDashboard.IsHitTestVisible = true;
        ResultNav.IsEnabled = true;
        ShowSection(ResultSection);
        SalesCard.Visibility = Visibility.Visible;
        CompanyCodeCard.Visibility = finalCode is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateOfferText();
        // Restarts the result animations now that ResultSection is visible, which
        // RefreshResultMotion requires before it starts the float loop.
        RefreshResultMotion();
        // Fade-ins run only when the system allows client-area animation. The sales card's longer
        // 620 ms fade makes it settle after the 420 ms section fade.
        if (SystemParameters.ClientAreaAnimation)
        {
            ResultSection.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)));
            SalesCard.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(620)));
        }
    }

    /// <summary>
    /// The ring is centred at (150,150) with radius 113, so 0% sits at the top point (150,37). The
    /// angle runs clockwise from the top: x uses sine and y subtracts cosine. At 25% the angle is
    /// π/2 and the tip lands at (263,150).
    /// </summary>
    internal void UpdateProgressRing(double percent)
    {
        double clampedPercent = Math.Clamp(percent, 0, 100);
        DrawAcceptedSegments(clampedPercent);
        const double Center = 150, Radius = 113, Start = 37;
        double angle = clampedPercent / 100 * Math.PI * 2;
        var tipPoint = new Point(Center + Radius * Math.Sin(angle), Center - Radius * Math.Cos(angle));
        // Subtracts half the tip's size so the tip's centre, not its corner, sits on the arc
        // point.
        ProgressTipPosition.X = tipPoint.X - ProgressTip.Width / 2;
        ProgressTipPosition.Y = tipPoint.Y - ProgressTip.Height / 2;
        // At zero, no arc is drawn, but the tip has already been moved to the top position.
        if (clampedPercent <= 0)
        {
            ProgressArc.Data = null;
            return;
        }
        var figure = new PathFigure { StartPoint = new Point(Center, Start), IsClosed = false };
        // One ArcSegment whose start and end match draws nothing, so a full ring is built from two
        // half arcs through the bottom point (150,263). The 99.999 threshold also catches values a
        // hair below 100.
        if (clampedPercent >= 99.999)
        {
            figure.Segments.Add(new ArcSegment(new Point(Center, 263), new Size(Radius, Radius), 0, false, SweepDirection.Clockwise, true));
            figure.Segments.Add(new ArcSegment(new Point(Center, Start), new Size(Radius, Radius), 0, false, SweepDirection.Clockwise, true));
        }
        else
        {
            // The large-arc flag turns on past 50% so the arc takes the long way round. At 75% the
            // tip is at (37,150), and the clockwise large arc covers three quarters of the ring.
            figure.Segments.Add(new ArcSegment(tipPoint, new Size(Radius, Radius), 0, clampedPercent > 50, SweepDirection.Clockwise, true));
        }
        ProgressArc.Data = new PathGeometry([figure]);
    }

    // Consequence-oriented, continuous-line identifiers instead of Windows-11-only multicolor glyphs.
    private FrameworkElement HardwareIcon(int kind, double size = 25)
    {
        // Only the listed kinds have their own path data, drawn in a 48×48 coordinate box. Any
        // other kind returns null and falls back to CockpitIcons.Icon.
        string? data = kind switch
        {
            0 => "M10,10 L38,10 38,38 10,38 Z M16,16 L32,16 32,32 16,32 Z M14,5 L14,10 M20,5 L20,10 M28,5 L28,10 M34,5 L34,10 M14,38 L14,43 M20,38 L20,43 M28,38 L28,43 M34,38 L34,43 M5,14 L10,14 M5,20 L10,20 M5,28 L10,28 M5,34 L10,34 M38,14 L43,14 M38,20 L43,20 M38,28 L43,28 M38,34 L43,34",
            1 => "M4,10 L44,10 44,35 4,35 Z M4,30 L44,30 M10,15 L16,15 16,26 10,26 Z M21,15 L27,15 27,26 21,26 Z M32,15 L38,15 38,26 32,26 Z M10,35 L10,41 M16,35 L16,41 M22,35 L22,41 M28,35 L28,41 M34,35 L34,41 M40,35 L40,41",
            2 => "M5,9 L43,9 43,38 5,38 Z M11,14 A2,2 0 1 1 10.99,14 M37,29 A2,2 0 1 1 36.99,29 M11,31 L27,31",
            8 => "M4,10 L21,7 21,23 4,23 Z M24,7 L44,3 44,23 24,23 Z M4,25 L21,25 21,41 4,38 Z M24,25 L44,25 44,45 24,41 Z",
            11 => "M4,11 L42,11 42,35 4,35 Z M4,7 L4,41 M12,35 L12,40 24,40 24,35 M15,16 A7,7 0 1 1 14.99,16 M32,16 A7,7 0 1 1 31.99,16 M15,21 A2,2 0 1 1 14.99,21 M32,21 A2,2 0 1 1 31.99,21 M15,16 L17,21 M22,23 L17,25 M15,30 L13,25 M8,23 L13,21 M32,16 L34,21 M39,23 L34,25 M32,30 L30,25 M25,23 L30,21",
            12 => "M5,5 L43,5 43,43 5,43 Z M9,10 L24,10 24,25 9,25 Z M12,13 L21,13 21,22 12,22 Z M29,9 L33,9 33,30 29,30 Z M37,9 L40,9 40,30 37,30 Z M8,30 L25,30 25,34 8,34 Z M8,38 L25,38 25,41 8,41 Z M29,36 L33,36 33,41 29,41 Z M37,36 L40,36 40,41 37,41 Z",
            20 => "M20,5 L28,5 29,10 34,13 39,12 43,19 39,23 39,28 43,32 39,39 34,38 29,41 28,46 20,46 19,41 14,38 9,39 5,32 9,28 9,23 5,19 9,12 14,13 19,10 Z M24,17 A8,8 0 1 1 23.99,17",
            21 => "M6,27 L16,18 25,23 40,7 M31,7 L40,7 40,16 M7,32 L13,32 13,44 7,44 Z M17,29 L23,29 23,44 17,44 Z M27,24 L33,24 33,44 27,44 Z M37,20 L43,20 43,44 37,44 Z",
            22 => "M24,3 L42,9 39,28 Q35,40 24,45 Q13,40 9,28 L6,9 Z M18,22 L30,22 30,33 18,33 Z M20,22 L20,18 A4,4 0 0 1 28,18 L28,22 M24,26 L24,30",
            _ => null
        };
        if (data is null)
            return CockpitIcons.Icon(kind, size);
        var viewbox = new Viewbox { Width = size, Height = size };
        // Kind 8 is filled and has no stroke. Kinds 20–22 use the lighter stroke colour and the
        // rest use the dark one. The Viewbox scales the 48-unit path to the requested size.
        var icon = new System.Windows.Shapes.Path { Width = 48, Height = 48, Data = Geometry.Parse(data), Fill = kind == 8 ? ColorBrush("#0084ED") : null, Stroke = kind == 8 ? null : ColorBrush(kind == 20 || kind == 21 || kind == 22 ? "#0080FF" : "#17315F"), StrokeThickness = 1.65, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        viewbox.Child = icon;
        return viewbox;
    }
    /// <summary>
    /// Each hardware tuple holds the configuration label to match, the icon kind and the displayed
    /// title. Compact mode puts all six tiles in one row. Otherwise they wrap into two rows of
    /// three.
    /// </summary>
    private FrameworkElement HardwareRows(JsonObject? inventory, bool compact)
    {
        EndpointPresentation? model = EndpointDisplayProjection.Inventory(inventory);
        var panel = new StackPanel();
        var physicalDisks = ScannerDiskPresentation.Read(inventory);
        var hardware = new[] { ("Procesor", 0, T("Procesor","Procesor","Processor")), ("RAM memorija", 1, T("Memorija (RAM)","Memorija (RAM)","Memory (RAM)")), ("Disk", 2, T("Disk","Disk","Storage")), ("Matična ploča", 12, T("Matična ploča","Matična ploča","Motherboard")), ("Grafička kartica", 11, T("Grafička kartica","Grafička kartica","Graphics card")), ("Windows", 8, T("Operativni sistem","Operativni sistem","Operating system")) };
        int columns = compact ? 6 : 3;
        // Example: with compact=false, columns is 3 and the loop runs at i=0 and i=3. With
        // compact=true it runs once.
        for (int i = 0; i < hardware.Length; i += columns)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, compact ? 0 : 8) };
            for (int c = 0; c < columns; c++)
                row.ColumnDefinitions.Add(new());
            // The bound on i + c stops a final partial row from indexing past the array.
            for (int c = 0; c < columns && i + c < hardware.Length; c++)
            {
                var (area, kind, title) = hardware[i + c];
                // Matching is by exact Label. A null model or a missing label leaves value null.
                var value = model?.Configuration.FirstOrDefault(x => x.Label == area);
                var tile = new Grid { Margin = new Thickness(0, 0, 8, 0), MinHeight = compact ? 78 : 62 };
                tile.ColumnDefinitions.Add(new() { Width = new GridLength(compact ? 57 : 80) });
                tile.ColumnDefinitions.Add(new());
                var iconHost = HardwareIcon(kind, compact ? 42 : 42);
                iconHost.VerticalAlignment = VerticalAlignment.Center;
                tile.Children.Add(iconHost);
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(CockpitIcons.Text(title, compact ? 13 : 15, false, "#6E83A5"));
                // When more than one physical disk was read, a count text replaces the
                // projection's single disk value.
                string? valueText = area == "Disk" && physicalDisks.Count > 1 ? DiskCountText(physicalDisks.Count) : value?.Value;
                // Without a value, the fallback tells apart "no inventory yet" (inventory null)
                // from "inventory present but this field missing".
                var total = CockpitIcons.Text(valueText ?? (inventory is null ? T("Čeka očitavanje", "Čeka očitavanje", "Waiting for data") : T("Nema podataka", "Nema podataka", "No data")), compact ? 13 : 18, true, "#081D4E");
                total.TextWrapping = TextWrapping.Wrap;
                // Caps the wrapped height and trims overflow with an ellipsis. The tooltip still
                // carries the full value.
                total.MaxHeight = 43;
                total.TextTrimming = TextTrimming.CharacterEllipsis;
                total.ToolTip = valueText;
                total.Margin = new(0,5,0,0);
                text.Children.Add(total);
                // The secondary line comes from a related label. Motherboard and graphics card
                // have no detail source.
                var detail = area switch
                {
                    "Procesor" => model?.Configuration.FirstOrDefault(x => x.Label == "Jezgra / procesori")?.Value,
                    "RAM memorija" => model?.Configuration.FirstOrDefault(x => x.Label == "RAM moduli / prijavljeni slotovi")?.Value,
                    "Disk" => model?.Configuration.FirstOrDefault(x => x.Label == "Tip diska")?.Value,
                    "Windows" => model?.Configuration.FirstOrDefault(x => x.Label == "Build")?.Value,
                    _ => null
                };
                // With several disks, the single-disk type would be misleading, so a generic
                // caption replaces it.
                if (area == "Disk" && physicalDisks.Count > 1) detail = T("Pronađeni diskovi", "Pronađeni diskovi", "Detected drives");
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    var subtitle = CockpitIcons.Text(detail, compact ? 12 : 14, false, "#6E83A5");
                    subtitle.Margin = new(0,4,0,0);
                    text.Children.Add(subtitle);
                }
                Grid.SetColumn(text, 1);
                tile.Children.Add(text);
                // Compact cards drop rounded corners and draw only a left divider, and only when c
                // > 0. Standard cards get a full one-pixel border and right margin.
                var card = new Border { Child = tile, Padding = new(compact ? 5 : 16), CornerRadius = new(compact ? 0 : 8), BorderBrush = ColorBrush("#DFEAF8"), BorderThickness = compact ? new(c > 0 ? 1 : 0, 0, 0, 0) : new(1), Background = ColorBrush("#FFFFFF"), Margin = new(0, 0, compact ? 0 : 7, 0) };
                Grid.SetColumn(card, c);
                row.Children.Add(card);
            }
            panel.Children.Add(row);
        }
        // Disk cards are appended when several disks exist, or when an inventory was read but
        // yields no disks.
        if (physicalDisks.Count > 1 || (inventory is not null && physicalDisks.Count == 0)) panel.Children.Add(AllDiskCards(physicalDisks));
        return panel;
    }
    /// <summary>
    /// The result page always uses the compact single-row layout for the inventory currently
    /// displayed.
    /// </summary>
    private void RefreshResultHardware() => ResultConfiguration.Content = HardwareRows(displayedInventory, true);
    /// <summary>
    /// Three listed colours map to slice 0, one to slice 1 and one to slice 2. Any other colour
    /// gives an empty Grid of the same 290×380 size, so the layout does not shift.
    /// </summary>
    private FrameworkElement TowerIcon(string color)
    {
        var sheet = new BitmapImage(new Uri("pack://application:,,,/ZennoRio.Security.Scanner;component/Assets/AcceptedTowerStates.png"));
        // Each state occupies one third of the transparent sheet.
        int state = color == "#EC1228" || color == "#B73C4F" || color == "#A32F46" ? 0 : color == "#96621A" ? 1 : color == "#176B50" ? 2 : -1;
        if (state < 0) return new Grid { Width = 290, Height = 380 };
        // Integer division drops any remainder pixels at the sheet's right edge. A 900-pixel-wide
        // sheet gives slices 300 pixels wide, starting at x = 0, 300 and 600.
        int third = sheet.PixelWidth / 3;
        return new Image { Source = new CroppedBitmap(sheet, new Int32Rect(state * third, 0, third, sheet.PixelHeight)), Width = 290, Height = 380, Stretch = System.Windows.Media.Stretch.Uniform };
    }
    /// <summary>
    /// Loads a named file from the application's Assets resources through a pack URI and scales it
    /// uniformly into the given box.
    /// </summary>
    private static Image ProductionImage(string name, double width, double height) => new() { Source = new BitmapImage(new Uri("pack://application:,,,/ZennoRio.Security.Scanner;component/Assets/" + name)), Width = width, Height = height, Stretch = System.Windows.Media.Stretch.Uniform };
    private FrameworkElement PdfIcon() => ProductionImage("ReportOrbit.png", 280, 300);
    /// <summary>
    /// Clears running animations first by passing null, which returns each property to its base
    /// value. It then restarts the float only under the conditions below. The OfferScale animations
    /// are cleared here but not restarted.
    /// </summary>
    private void RefreshResultMotion()
    {
        // Returns early when the named element is not yet assigned.
        if (PdfFloat is null) return;
        RefreshGlowMotion();
        PdfFloat.BeginAnimation(TranslateTransform.YProperty, null);
        OfferScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        OfferScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        // The float runs only while the window is shown, not minimized, on the result section, and
        // with system animation enabled. This avoids animating an unseen view.
        if (IsVisible && WindowState != WindowState.Minimized && ResultSection.Visibility == Visibility.Visible && SystemParameters.ClientAreaAnimation)
        {
            PdfFloat.BeginAnimation(TranslateTransform.YProperty, Loop(-4,4,2.4, true));
        }
    }
    /// <summary>
    /// Below 850 pixels, the sales card stacks under the hero in row 1 and the configuration card
    /// moves to row 2. When wider, the sales card sits beside the hero in column 1 and the
    /// configuration card spans both columns in row 1.
    /// </summary>
    private void ResultSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Size events can fire before the named elements are assigned. The guard skips layout
        // until they exist.
        if (SalesCard is null || ResultConfigurationCard is null) return;
        bool narrow = e.NewSize.Width < 850;
        ResultHeroGrid.ColumnDefinitions[0].Width = new GridLength(1.28, GridUnitType.Star);
        // A zero-width second column hides it in narrow mode instead of removing it.
        ResultHeroGrid.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        while (ResultHeroGrid.RowDefinitions.Count < 3) ResultHeroGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(SalesCard, narrow ? 0 : 1); Grid.SetRow(SalesCard, narrow ? 1 : 0);
        SalesCard.Margin = new Thickness(narrow ? 0 : 14, narrow ? 14 : 0, 0, 0);
        Grid.SetColumn(ResultConfigurationCard, 0); Grid.SetColumnSpan(ResultConfigurationCard, narrow ? 1 : 2); Grid.SetRow(ResultConfigurationCard, narrow ? 2 : 1);
        ResultConfigurationCard.Margin = new Thickness(0,14,0,0);
        ResultBox.Margin = new Thickness(0);
    }
    /// <summary>
    /// Whatever the size, columns 1 and 2 are collapsed and the actions are placed under the text
    /// in column 0, row 1.
    /// </summary>
    private void SalesSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (OfferActions is null) return;
        // The decorative document visual is hidden; both actions remain fully inside the introduction card.
        SalesGrid.ColumnDefinitions[2].Width = new GridLength(0);
        SalesGrid.ColumnDefinitions[1].Width = new GridLength(0);
        PdfStage.Visibility = Visibility.Collapsed;
        Grid.SetColumn(OfferActions, 0); Grid.SetRow(OfferActions, 1);
        OfferActions.Margin = new Thickness(0,0,0,0);
    }

    internal void PresentCollectorDetails(IReadOnlyDictionary<string, CollectorResult> results)
    {
        // Both the ANTIVIRUS collector result and its scan row must exist. Otherwise the row is
        // left unchanged.
        if (!results.TryGetValue("ANTIVIRUS", out var anti) || !scanRows.TryGetValue("ANTIVIRUS", out var avRow)) return;
        var facts = anti.Observations;
        // Entries that are not JSON objects are dropped, and a missing or non-array observation
        // yields an empty array.
        var products = (facts.FirstOrDefault(x => x.Key == "antivirus.products")?.Value as JsonArray)?.OfType<JsonObject>().ToArray() ?? Array.Empty<JsonObject>();
        // Products reported active by Windows Security Center are preferred. If there are none,
        // names come from all products.
        var securityCenterProducts = products.Where(p => p["source"]?.ToString() == "windows_security_center" && (p["active"]?.ToString().Equals("true", StringComparison.OrdinalIgnoreCase) ?? false)).ToArray();
        // Keeps at most three distinct, non-blank names in their original order.
        var namedProducts = (securityCenterProducts.Length == 0 ? products : securityCenterProducts).Select(p => p["name"]?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(3).ToArray();
        // Protection counts as on only when both facts are explicitly true. An unknown (null) fact
        // counts as not protected.
        bool? enabled = ReadBooleanFact("antivirus.enabled", facts), realtime = ReadBooleanFact("antivirus.realtime", facts); bool protectedNow = enabled == true && realtime == true;
        string names = namedProducts.Length == 0 ? T("Antivirus nije prepoznat", "Antivirus nije prepoznat", "Antivirus not identified") : string.Join(", ", namedProducts);
        // Three outcomes: both true gives active; either explicitly false gives not fully enabled;
        // anything else, such as enabled true and realtime null, gives unconfirmed.
        string protectionLine = protectedNow
            ? T("Aktivna zaštita · zaštita u realnom vremenu uključena", "Aktivna zaštita · zaštita u realnom vremenu uključena", "Active protection · real-time protection enabled")
            : (enabled is false || realtime is false)
                ? T("Zaštita nije potpuno uključena", "Zaštita nije potpuno uključena", "Protection is not fully enabled")
                : T("Stanje aktivne zaštite nije potvrđeno", "Stanje aktivne zaštite nije potvrđeno", "Active protection state is not confirmed");
        // Freshness is judged only when at least one Security Center product exists and every such
        // product has a JSON value for signaturesUpToDate. It is true only if all of them read
        // "true". Two products reading "true" and "false" give false. Otherwise it is null.
        bool? signatureFresh = securityCenterProducts.Length > 0 && securityCenterProducts.All(p => p["signaturesUpToDate"] is JsonValue)
            ? securityCenterProducts.All(p => p["signaturesUpToDate"]?.ToString().Equals("true", StringComparison.OrdinalIgnoreCase) ?? false)
            : null;
        string signatureLine = signatureFresh is true
            ? T("Definicije: ažurne", "Definicije: ažurne", "Definitions: current")
            : signatureFresh is false ? T("Definicije: potrebna provjera", "Definicije: potrebna provera", "Definitions: require attention") : T("Ažurnost definicija: nema potvrđenog podatka", "Ažurnost definicija: nema potvrđenog podatka", "Definition freshness: no confirmed data");
        protectionLine += "\n" + signatureLine;
        // Preserve the measured AV identity/state.
        avRow.Status.Text = names + "\n" + protectionLine;
        // Removes the width cap and shrinks the font so the name line and both status lines fit.
        avRow.Status.MaxWidth = double.PositiveInfinity;
        avRow.Status.FontSize = 11;
        // The colour reflects only protectedNow, not signature freshness.
        avRow.Status.Foreground = ColorBrush(protectedNow ? "#176B50" : "#96621A");
    }

    /// <summary>
    /// Shows the relief image at 68% opacity, snapped to device pixels.
    /// </summary>
    private static FrameworkElement FadedWpMonogram() => new Image { Source = new BitmapImage(new Uri("pack://application:,,,/ZennoRio.Security.Scanner;component/Assets/ZennoRioReliefApproved.png")), Stretch = System.Windows.Media.Stretch.Uniform, Opacity = .68, SnapsToDevicePixels = true };
}
