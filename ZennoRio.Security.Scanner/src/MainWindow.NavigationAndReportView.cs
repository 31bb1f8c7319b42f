/*
 * Builds the stepped sidebar, the grouped question cards, the question promo panel and the
 * report-request status area of the main window. RefreshReferenceNavigation takes the active step
 * from which step's Expander is visible, and sizes the sidebar, header and footer for that step.
 * RefreshReferenceQuestionGroups joins neighbouring question borders of one topic into a single
 * card, using the topic index from ReferenceQuestionGroup. The report-request methods share the
 * busy, closed and recorded flags, and both the glow and the dot animations are rebuilt from those
 * flags and from window visibility each time they refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.Security.UI;
using ZennoRio.Security;
using Point = System.Windows.Point;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Brushes = System.Windows.Media.Brushes;
namespace ZennoRio.Security.Scanner
{
public partial class MainWindow
{
    // REFERENCJA: Sidebar - krok aktivny i ukonczone etapy.
    private void RefreshReferenceNavigation()
    {
        Button[] steps = new[] { CompanyNav, QuestionnaireNav, CheckNav, ResultNav };
        // The active step is the first button whose Tag names an Expander that is currently
        // visible. The Tag holds an element name, which FindName resolves; a missing Tag becomes
        // an empty name. If no step's Expander is visible, the index is -1 and falls back to the
        // first step.
        int active = Array.FindIndex(steps, b => FindName(b.Tag?.ToString() ?? "") is Expander x && x.Visibility == Visibility.Visible);
        if (active < 0) { active = 0; }
        // Steps 0 and 2 get a 289 px sidebar, step 3 gets 240 px and step 1 gets 260 px.
        ReferenceSidebarColumn.Width = new GridLength(active == 0 || active == 2 ? 289 : active == 3 ? 240 : 260);
        ReferenceScannerHeader.Height = 64;
        ReferenceScannerHeader.Padding = new Thickness(26, 12, 26, 12);
        HeaderSubtitle.Visibility = active == 0 ? Visibility.Visible : Visibility.Collapsed;
        ReferenceScannerFooter.Height = active == 0 ? 101 : active == 1 ? 76 : 54;
        SetReferenceFooterScreen(active);
        ReferenceSidebarBottom.Margin = new Thickness(-14, 0, -14, active <= 1 ? 100 : 0);
        ReferenceWorkStack.Margin = active == 2 ? new Thickness(37, 15, 30, 12) : new Thickness(24, 18, 8, 18);
        SidebarArt.Visibility = Visibility.Visible;
        SidebarArt.Height = 275;
        SidebarFlow.Content = FadedWpMonogram();
        CompanyFlow.Content = null;
        // The promo column only appears on the first step, and only once the composition is
        // already laid out at least 760 px wide. Before the first layout pass ActualWidth is 0, so
        // the promo stays hidden until a later refresh.
        bool companyPromo = active == 0 && CompanyComposition.ActualWidth >= 760;
        CompanyPromo.Visibility = companyPromo ? Visibility.Visible : Visibility.Collapsed;
        CompanyComposition.ColumnDefinitions[1].Width = new GridLength(companyPromo ? 16 : 0);
        CompanyComposition.ColumnDefinitions[2].Width = companyPromo ? new GridLength(.9, GridUnitType.Star) : new GridLength(0);
        CompanyComposition.ColumnDefinitions[0].Width = new GridLength(2.6, GridUnitType.Star);
        ApplyCompanySidebarLayout();
        string[] labels = { T("Nova provjera", "Nova provera", "New check"), T("Pitanja", "Pitanja", "Questions"), T("Tok provjere", "Tok provere", "Check progress"), T("Rezultati", "Rezultati", "Results") };
        string[] details = { T("Podaci o firmi", "Podaci o firmi", "Company details"), T("Odgovorite na pitanja", "Odgovorite na pitanja", "Your answers"), T("Analiza i obrada", "Analiza i obrada", "Analysis and processing"), T("Pregled i preporuke", "Pregled i preporuke", "Overview and recommendations") };
        // Every step's content is rebuilt on each call. Steps before the active one get a green
        // badge with a check mark, the active step gets a blue numbered badge, and later steps get
        // a grey numbered badge. For example, with active = 2, steps 1 and 2 show ✓ and step 3
        // shows "3" in blue.
        for (int i = 0; i < steps.Length; i++)
        {
            var grid = new Grid { MinHeight = 52 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(53) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            bool done = i < active;
            var badge = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(18), Background = ColorBrush(done ? "#67C922" : i == active ? "#0074FF" : "#E4EBF5"), Child = new TextBlock { Text = done ? "✓" : (i + 1).ToString(), FontSize = 18, Foreground = ColorBrush(done || i == active ? "#FFFFFF" : "#587195"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }, VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(badge);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = labels[i], FontSize = 17, FontWeight = FontWeights.Normal, Foreground = ColorBrush(i == active ? "#006BFF" : "#0C2552") });
            text.Children.Add(new TextBlock { Text = details[i], FontSize = 14, Foreground = ColorBrush("#6F84A6"), Margin = new Thickness(0,4,0,0), TextWrapping=TextWrapping.Wrap });
            Grid.SetColumn(text, 1); grid.Children.Add(text);
            steps[i].Content = grid; steps[i].Padding = new Thickness(10, 9, 10, 9);
        }
    }
    /// <summary>
    /// Measures from the earliest start among the given modules. If any module is still running, it
    /// measures to now; otherwise to the latest recorded finish, or to the latest start when none
    /// finished. A span of 125 s gives "02:05". Minutes are truncated from TotalMinutes, so 100
    /// minutes or more prints three digits.
    /// </summary>
    private string ReferencePhaseElapsed(string[] modules)
    {
        long[] starts = modules.Where(moduleStarted.ContainsKey).Select(m => moduleStarted[m]).ToArray();
        // None of these modules has started yet, so a placeholder is shown instead of a time.
        if (starts.Length == 0) { return "--:--"; }
        long[] ends = modules.Where(referenceModuleFinished.ContainsKey).Select(m => referenceModuleFinished[m]).ToArray();
        long end = modules.Any(runningModules.Contains) ? Stopwatch.GetTimestamp() : ends.Length > 0 ? ends.Max() : starts.Max();
        TimeSpan span = Stopwatch.GetElapsedTime(starts.Min(), end);
        return $"{(int)span.TotalMinutes:00}:{span.Seconds:00}";
    }

    // REFERENCJA: Pitanja - datoteke, hardver i mrezna imaju zajednicki okvir, ikone i naslog.
    private static int ReferenceQuestionGroup(string code) => code.Contains("BACKUP") || code.Contains("RESTORE") || code.Contains("COPY") ? 0 : code.Contains("NETWORK") || code.Contains("THIRD_PARTY") || code.Contains("REMOTE") ? 2 : 1;
    /// <summary>
    /// Walks only the visible question borders in their panel order. A border starts a card when
    /// the previous visible border belongs to another topic, and ends it when the next one does.
    /// Only the outer edges get rounded corners and top or bottom borders. Topics are compared by
    /// adjacency, so the same topic split by another becomes two separate cards.
    /// </summary>
    private void RefreshReferenceQuestionGroups()
    {
        var visible = Questions.Children.OfType<Border>().Where(c => c.Visibility == Visibility.Visible).ToArray();
        for (int i = 0; i < visible.Length; i++)
        {
            var container = visible[i];
            int group = ReferenceQuestionGroup(container.Tag?.ToString() ?? "");
            // The topic index comes from ReferenceQuestionGroup, whose keyword checks run in
            // order. A code with both a backup keyword and a network keyword, such as
            // "REMOTE_BACKUP", lands in group 0. A code with no keyword lands in group 1.
            bool first = i == 0 || ReferenceQuestionGroup(visible[i - 1].Tag?.ToString() ?? "") != group;
            bool last = i == visible.Length - 1 || ReferenceQuestionGroup(visible[i + 1].Tag?.ToString() ?? "") != group;
            container.CornerRadius = new CornerRadius(first ? 10 : 0, first ? 10 : 0, last ? 10 : 0, last ? 10 : 0);
            container.BorderThickness = new Thickness(1, first ? 1 : 0, 1, last ? 1 : 0);
            // A 12 px gap goes above each card except the first one in the list, so the list does
            // not start with empty space.
            container.Margin = new Thickness(0, first && i > 0 ? 12 : 0, 0, 0);
            // The topic header is assumed to be the first child of the border's StackPanel. Only
            // the first border of a card shows it, so a merged card has one heading.
            if (container.Child is StackPanel panel && panel.Children[0] is Border header) { header.Visibility = first ? Visibility.Visible : Visibility.Collapsed; }
        }
    }
    /// <summary>
    /// Picks one outline path for group 0, another for group 2, and a shared one for every other
    /// group. The path sits in a 52 px rounded tile that is left-aligned inside the 68 px icon
    /// column of ReferenceQuestionHeading.
    /// </summary>
    private static FrameworkElement ReferenceQuestionHeaderIcon(int group)
    {
        string icon = group == 0 ? "M4,5 C4,1 20,1 20,5 C20,9 4,9 4,5 M4,5 L4,19 C4,23 20,23 20,19 L20,5 M4,10 C4,14 20,14 20,10 M4,15 C4,19 20,19 20,15" : group == 2 ? "M10,2 L14,2 14,6 10,6 Z M2,17 L6,17 6,21 2,21 Z M10,17 L14,17 14,21 10,21 Z M18,17 L22,17 22,21 18,21 Z M12,6 L12,17 M4,17 L4,12 20,12 20,17" : "M2,3 L22,3 22,17 2,17 Z M12,17 L12,22 M6,22 L18,22";
        return new Border { Width = 52, Height = 52, CornerRadius = new CornerRadius(12), Background = ColorBrush("#F0F2F5"), BorderBrush = ColorBrush("#E0E4EA"), BorderThickness = new Thickness(1), Child = Outline(icon, 29, "#202936"), HorizontalAlignment = HorizontalAlignment.Left };
    }
    private FrameworkElement ReferenceQuestionHeading(string code)
    {
        int group = ReferenceQuestionGroup(code);
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(ReferenceQuestionHeaderIcon(group));
        // Group 0 gets the data-and-recovery title. Groups 1 and 2 each get their own title, but
        // they share the subtitle set on the next line.
        var text = new StackPanel(); text.Children.Add(CockpitElements.Text(group == 0 ? T("Podaci i oporavak", "Podaci i oporavak", "Data and recovery") : group == 2 ? T("Lokalna mreža i pristup", "Lokalna mreža i pristup", "Local network and access") : T("Računar i način rada", "Računar i način rada", "Computer and working practices"), 17, true, "#172640"));
        text.Children.Add(CockpitElements.Text(group == 0 ? T("Rezervne kopije štite vaš posao.", "Rezervne kopije štite vaš posao.", "Backups protect your business.") : T("Vaši odgovori dopunjuju provjeru računara.", "Vaši odgovori dopunjuju proveru računara.", "Your answers complete the computer check."), 13, false, "#7087AD"));
        Grid.SetColumn(text, 1); grid.Children.Add(text);
        return grid;
    }

    // REFERENCJA: desni promo baner u pitanjima, slican referentnom prozoru.
    private void RefreshReferenceQuestionPromo()
    {
        // Returns early while the named element is not yet available. Otherwise the panel is built
        // from scratch and replaces the previous child, so repeated calls do not stack content.
        if (ReferenceQuestionPromo is null) { return; }
        var promo = new StackPanel();
        var textStack = new StackPanel();
        var title = CockpitElements.Text(T("Za sigurniji i stabilniji rad", "Za sigurniji i stabilniji rad", "For safer, more stable work"), 26, true, "#172640");
        title.FontWeight = FontWeights.Bold; title.TextWrapping = TextWrapping.NoWrap; title.TextAlignment = TextAlignment.Center;
        // One-line business message: it scales instead of wrapping in the compact form.
        textStack.Children.Add(new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Stretch, Child = title });
        var subtitle = CockpitElements.Text(T("Manje rizika. Više kontinuiteta.", "Manje rizika. Više kontinuiteta.", "Less risk. More continuity."), 15, false, "#7087AD");
        subtitle.TextAlignment = TextAlignment.Center; subtitle.Margin = new Thickness(0, 8, 0, 0);
        textStack.Children.Add(subtitle);
        promo.Children.Add(new Border { Background = ColorBrush("#EAF1F7"), BorderBrush = ColorBrush("#D5E1ED"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(20, 18, 20, 18), Margin = new Thickness(0, 0, 0, 25), Child = textStack });
        // The four info rows are added in this order to the same panel, and they appear above the
        // divider and the final backup block.
        AddInfoRow(4, T("Veća bezbjednost", "Veća bezbednost", "Better security"), T("Zaštita od gubitka podataka, virusa i neovlašćenog pristupa.", "Zaštita od gubitka podataka, virusa i neovlašćenog pristupa.", "Protection against data loss, malware and unauthorized access."), promo);
        AddInfoRow(20, T("Lakše održavanje", "Lakše održavanje", "Easier maintenance"), T("Pravovremeno uočavanje potencijalnih problema.", "Pravovremeno uočavanje potencijalnih problema.", "Timely identification of potential problems."), promo);
        AddInfoRow(21, T("Dugotrajniji rad", "Dugotrajniji rad", "Longer useful life"), T("Računar radi stabilnije i traje duže.", "Računar radi stabilnije i traje duže.", "A more stable computer that lasts longer."), promo);
        AddInfoRow(16, T("Spremni za nadogradnju", "Spremni za nadogradnju", "Ready for upgrades"), T("Lakše planirate buduće potrebe.", "Lakše planirate buduće potrebe.", "Plan your future needs with confidence."), promo);
        promo.Children.Add(new Border { Height = 1, Background = ColorBrush("#D6E4F6"), Margin = new Thickness(0, 0, 0, 18) });
        var last = new Grid { Margin = new Thickness(5, 11, 0, 0) };
        last.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
        last.ColumnDefinitions.Add(new ColumnDefinition());
        last.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(22), Background = ColorBrush("#EAF5FF"), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Child = Outline("M4,5 C4,1 20,1 20,5 C20,9 4,9 4,5 M4,5 L4,15 C4,19 15,19 15,18 M20,5 L20,13 M4,10 C4,14 20,14 20,10 M16,19 L18.5,21.5 23,17", 26, "#0876F9") });
        var lastText = new StackPanel();
        lastText.Children.Add(CockpitElements.Text(T("Rezervne kopije", "Rezervne kopije", "Backups"), 16, true, "#172640"));
        var more = CockpitElements.Text(T("Redovan backup i provjera vraćanja podataka pomažu da se firma brže oporavi poslije incidenta.", "Redovan backup i provera vraćanja podataka pomažu da se firma brže oporavi posle incidenta.", "Regular backups and restore checks help your business recover faster after an incident."), 13, false, "#6E85AB"); more.Margin = new Thickness(0, 6, 0, 0);
        lastText.Children.Add(more);
        Grid.SetColumn(lastText, 1); last.Children.Add(lastText);
        promo.Children.Add(last);
        ReferenceQuestionPromo.Child = promo;
    }

    // REFERENCJA: sto poslovna slika kao u referentnoj aplikaciji.
    private static FrameworkElement ReferenceSidebarGlass()
    {
        // The pack URI loads an image compiled into the scanner assembly. The Int32Rect is x, y,
        // width, height in pixels, so this keeps a 264×266 region starting at (19, 477).
        var source = new BitmapImage(new Uri("pack://application:,,,/ZennoRio.Security.Scanner;component/Assets/AcceptedCompany.png"));
        return new Image { Source = new CroppedBitmap(source, new Int32Rect(19, 477, 264, 266)), Stretch = Stretch.Uniform };
    }
    private static FrameworkElement ReferenceSidebarQuestions()
    {
        var source = new BitmapImage(new Uri("pack://application:,,,/ZennoRio.Security.Scanner;component/Assets/AcceptedQuestions.png"));
        // Keeps a 233×293 pixel region starting at (12, 430) of the questions image. Uniform
        // stretch keeps that aspect ratio when the sidebar sizes it.
        return new Image { Source = new CroppedBitmap(source, new Int32Rect(12, 430, 233, 293)), Stretch = Stretch.Uniform };
    }
    private static FrameworkElement ReferenceSidebarWaves()
    {
        var art = new Canvas { Width = 240, Height = 150 };
        // The two layers are drawn in array order, so the darker second wave paints over the lower
        // part of the first. Both close along the bottom edge of the 240×150 canvas, and the
        // Viewbox then scales that canvas uniformly.
        foreach (var layer in new[] { ("M0,90 C40,55 55,150 100,110 C145,65 160,55 240,105 L240,150 0,150 Z", "#E5F1FC"), ("M0,105 C50,80 65,145 120,130 C170,110 205,95 240,113 L240,150 0,150 Z", "#DDEDFB") })
        {
            art.Children.Add(new Path { Data = Geometry.Parse(layer.Item1), Fill = ColorBrush(layer.Item2) });
        }
        return new Viewbox { Child = art, Stretch = Stretch.Uniform };
    }
    /// <summary>
    /// Any change to the button's enabled state re-evaluates whether the glow should pulse.
    /// </summary>
    private void ReportRequestEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) => RefreshReportButtonGlow();
    /// <summary>
    /// Tears down any running glow first, then rebuilds it from the current state. Repeated calls
    /// therefore never stack clocks. Any earlier effect on the button itself is also cleared.
    /// </summary>
    private void RefreshReportButtonGlow()
    {
        if (ReportRequestGlowLayer is null || ReportRequestGlowShadow is null || ReportRequestButton is null || ResultSection is null) { return; }
        // The old clocks are removed through their controllers and the animated properties are
        // cleared with null. Without this, a previous pulse would keep overriding the base values
        // set below.
        reportButtonGlowOpacityClock?.Controller?.Remove();
        reportButtonGlowBlurClock?.Controller?.Remove();
        reportButtonGlowOpacityClock = reportButtonGlowBlurClock = null;
        ReportRequestGlowLayer.BeginAnimation(OpacityProperty, null);
        ReportRequestGlowShadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
        ReportRequestButton.Effect = null;
        // The glow is active only while the request is not closed, the window is shown and not
        // minimized, the results section is visible and the button is enabled.
        bool active = !reportRequestClosed && IsVisible && WindowState != WindowState.Minimized && ResultSection.Visibility == Visibility.Visible && ReportRequestButton.IsEnabled;
        ReportRequestGlowLayer.Opacity = active ? .35 : 0;
        ReportRequestGlowShadow.BlurRadius = 14;
        // When system client-area animation is off, an active button keeps a static 0.35 glow at a
        // 14 px blur and does not pulse.
        if (!active || !SystemParameters.ClientAreaAnimation) { return; }
        reportButtonGlowOpacityClock = PulseClock(.35, .7);
        reportButtonGlowBlurClock = PulseClock(14, 22);
        ReportRequestGlowLayer.ApplyAnimationClock(OpacityProperty, reportButtonGlowOpacityClock);
        ReportRequestGlowShadow.ApplyAnimationClock(DropShadowEffect.BlurRadiusProperty, reportButtonGlowBlurClock);
    }
    /// <summary>
    /// Returns the request area to its initial state: the button enabled, the frame hidden, the
    /// texts empty, nothing recorded and the dots stopped.
    /// </summary>
    private void ResetReportRequestView()
    {
        // A superseded closure must not re-enable a newly started generation.
        reportRequestGeneration++;
        // Cancels any request still in flight before dropping the token source, so its later
        // completion sees a cancelled token.
        reportRequestCancellation?.Cancel();
        reportRequestCancellation = null;
        reportRequestBusy = false;
        ReportRequestButton.IsEnabled = true;
        ReportRequestFrame.Visibility = Visibility.Collapsed;
        ReportRequestStatus.Text = "";
        ReportRequestExplanation.Text = "";
        reportRequestRecorded = false;
        RefreshReportRequestMotion();
    }
    /// <summary>
    /// Clears the dot animations and resets each dot to full opacity and zero offset. It then
    /// restarts the animations only while a request is busy and the results are on screen with
    /// animation allowed. Calling it when nothing changed is harmless.
    /// </summary>
    internal void RefreshReportRequestMotion()
    {
        if (RequestDot1 is null) { return; }
        bool animate = reportRequestBusy && !reportRequestClosed && IsVisible && WindowState != WindowState.Minimized && ResultSection.Visibility == Visibility.Visible && SystemParameters.ClientAreaAnimation;
        var dots = new[] { RequestDot1, RequestDot2, RequestDot3 };
        for (int i = 0; i < dots.Length; i++)
        {
            var dot = dots[i];
            // Each dot's RenderTransform must already be a TranslateTransform; any other transform
            // makes this cast throw.
            var transform = (TranslateTransform)dot.RenderTransform;
            dot.BeginAnimation(OpacityProperty, null);
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            dot.Opacity = animate ? .35 : 1;
            transform.Y = 0;
            if (animate)
            {
                var pulse = Loop(.3, 1, .6, true);
                // The start delays are staggered 0.2 s per dot (0, 0.2 and 0.4 s), which gives the
                // dots a rippling rather than synchronous motion.
                pulse.BeginTime = TimeSpan.FromSeconds(i * .2);
                dot.BeginAnimation(OpacityProperty, pulse);
                var bounce = Loop(0, -4, .6, true);
                bounce.BeginTime = TimeSpan.FromSeconds(i * .2);
                transform.BeginAnimation(TranslateTransform.YProperty, bounce);
            }
        }
    }
    /// <summary>
    /// Expects the phase "sending", "preparing", "ready" or "error". Any other value gets the
    /// neutral blue colours and, like "error", shows the given error text or nothing. The dots are
    /// shown only while sending or preparing.
    /// </summary>
    private void SetReportRequestView(string phase, string? error = null)
    {
        ReportRequestFrame.Visibility = Visibility.Visible;
        ReportRequestDots.Visibility = phase is "sending" or "preparing" ? Visibility.Visible : Visibility.Collapsed;
        ReportRequestFrame.Background = ColorBrush(phase == "ready" ? "#F0FAE7" : phase == "error" ? "#FFF5F6" : "#F4F9FF");
        ReportRequestFrame.BorderBrush = ColorBrush(phase == "ready" ? "#D4EDBD" : phase == "error" ? "#F2D1D8" : "#DCE8F5");
        // Red status text is used only for an error before the request was recorded. An error
        // after recording keeps the dark colour, because the status still reads as recorded.
        ReportRequestStatus.Foreground = ColorBrush(phase == "ready" ? "#285716" : phase == "error" && !reportRequestRecorded ? "#A62A44" : "#10265B");
        // Outside the sending phase, the headline depends on reportRequestRecorded rather than on
        // the phase. For example, "preparing" with recorded false says confirmation has not
        // arrived yet.
        ReportRequestStatus.Text = phase == "sending"
            ? T("Zahtjev se evidentira", "Zahtev se evidentira", "Recording your request")
            : reportRequestRecorded
                ? T("Zahtjev je evidentiran", "Zahtev je evidentiran", "Your request is recorded")
                : T("Potvrda zahtjeva još nije stigla", "Potvrda zahteva još nije stigla", "Your request has not been confirmed yet");
        ReportRequestExplanation.Text = phase == "preparing"
            ? T("Predračun se priprema…", "Predračun se priprema…", "Preparing your pro forma invoice…")
            : phase == "ready"
                    ? T("Preuzmite predračun za profesionalni izvještaj sa preporukama za nadogradnju računara, unapređenje mreže i sajber zaštite. Nakon evidentirane uplate ili dostavljenog dokaza o uplati, izvještaj dobijate na vaš email.", "Preuzmite predračun za profesionalni izveštaj sa preporukama za nadogradnju računara, unapređenje mreže i sajber zaštite. Nakon evidentirane uplate ili dostavljenog dokaza o uplati, izveštaj dobijate na vaš email.", "Download the pro forma invoice for a professional report with recommendations for computer upgrades, network improvements and cybersecurity. After payment is recorded or proof of payment is provided, the report will be sent to your email.")
                    : error ?? "";
        // An explanation that ends up empty, such as an "error" phase with a null error, collapses
        // so no blank line is left in the frame.
        ReportRequestExplanation.Visibility = string.IsNullOrEmpty(ReportRequestExplanation.Text) ? Visibility.Collapsed : Visibility.Visible;
        RefreshReportRequestMotion();
    }
}
}
