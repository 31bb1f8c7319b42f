/*
 * Drives the scanner window's presentation: labels, the scan clock and pulse animations,
 * company-form validation, the disk card grid, navigation between sections and the completion
 * overlay. Every label goes through T, which receives three variants of each string, the last
 * being English. StartScanMotion and StopScanMotion set scanWorkActive and then call
 * RefreshCockpitMotion. That method clears every running animation and restarts the pulses only
 * when a scan is active and the window can show them. The scanCompleted and resultWaiting flags
 * are set by RevealCompletedScan and cleared by ResetCompletion, and UpdateScanStateText reads
 * them to choose the status text.
 */
using System.Windows;
using System.Windows.Media;
using ZennoRio.Security.UI;
using SystemControls = System.Windows.Controls;
using SystemPrimitives = System.Windows.Controls.Primitives;

namespace ZennoRio.Security.Scanner;

public partial class MainWindow
{
    /// <summary>
    /// Relabels the navigation entries, then refreshes the reference navigation and the scan status
    /// so they take the current locale as well.
    /// </summary>
    private void ApplyPremiumLocale()
    {
        SetNavigationText(CompanyNav, T("Nova provjera", "Nova provera", "New check"));
        SetNavigationText(NetworkNav, T("Podešavanja mreže","Podešavanja mreže", "Network settings"));
        SetNavigationText(QuestionnaireNav, T("Pitanja", "Pitanja", "Questions"));
        SetNavigationText(CheckNav, T("Tok provjere", "Tok provere", "Check progress"));
        SetNavigationText(ResultNav, T("Rezultat", "Rezultat", "Results"));
        RefreshReferenceNavigation();
        UpdateScanStateText();
        ScanWarning.Text = T("Nemojte gasiti računar niti zatvarati Skener dok provjera traje.","Nemojte gasiti računar niti zatvarati Skener dok provera traje.", "Do not turn off the computer or close the Scanner while the check is running.");
        ScoreCaption.Text = T("Ocjena provjere vašeg računara je","Ocena provere vašeg računara je", "Your computer’s assessment score is:");
    }
    private void StartScanMotion()
    {
        // The flag is set before UpdateScanStateText so the status already reads as scanning in
        // progress.
        scanWorkActive = true; UpdateScanStateText();
        scanClock.Restart(); ScanElapsed.Text = "00:00";
        // The timer is created only once, at Background dispatcher priority with a one-second
        // interval, and later scans reuse it.
        scanClockTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        // Removing the handler before adding it keeps exactly one ScanClockTick subscription, even
        // when a scan is started repeatedly.
        scanClockTimer.Tick -= ScanClockTick;
        scanClockTimer.Tick += ScanClockTick;
        scanClockTimer.Start();
        RefreshCockpitMotion();
    }
    private void ScanClockTick(object? sender, EventArgs e)
    {
        // A tick that is still queued after StopScanMotion clears the flag leaves the clock text
        // unchanged.
        if (!scanWorkActive) return;
        var elapsed = scanClock.Elapsed;
        // Minutes come from TotalMinutes, so they are not capped at 59: 75 s shows "01:15" and
        // 3725 s shows "62:05".
        ScanElapsed.Text = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
        foreach (var phase in referencePhaseClocks)
            phase.Clock.Text = ReferencePhaseElapsed(phase.Modules);
    }
    private void StopScanMotion()
    {
        // After this, RefreshCockpitMotion sees the flag as false, removes the pulses and
        // collapses ProgressTip.
        scanWorkActive = false; scanClock.Stop(); scanClockTimer?.Stop();
        RefreshCockpitMotion();
    }
    /// <summary>
    /// Builds an endless animation capped at 30 frames per second. With reverse set, a 1.2 s
    /// duration runs from→to→from, so one full cycle takes 2.4 s.
    /// </summary>
    private static System.Windows.Media.Animation.DoubleAnimation Loop(double from, double to, double seconds, bool reverse = false)
    {
        var animation = new System.Windows.Media.Animation.DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds)) { AutoReverse = reverse, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
        System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(animation, 30);
        return animation;
    }
    private void RefreshCockpitMotion()
    {
        // Does nothing while ProgressHalo is null.
        if (ProgressHalo == null) return;
        RefreshResultMotion();
        RefreshGlowMotion();
        // Pulses run only during an active scan on a visible, non-minimized window, and only when
        // the system's client-area animation setting is on.
        bool allowed = scanWorkActive && IsVisible && WindowState != WindowState.Minimized && SystemParameters.ClientAreaAnimation;
        // Passing null removes any running animation, so each property falls back to its static
        // value whether or not the pulses are restarted below.
        ProgressTip.BeginAnimation(OpacityProperty, null);
        ProgressTipPulseScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        ProgressTipPulseScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        RefreshNetworkFlow(false);
        ProgressHalo.BeginAnimation(OpacityProperty, null); ProgressScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        ProgressScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null); OrbitRotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        ProgressTip.Visibility = scanWorkActive ? Visibility.Visible : Visibility.Collapsed;
        // The halo and the orbit stay collapsed in every state, and their animations were removed
        // just above.
        ProgressHalo.Visibility = Visibility.Collapsed; ProgressOrbit.Visibility = Visibility.Collapsed;
        bool networkActive = scanWorkActive && runningModules.Contains("NETWORK");
        // The label checks in this order: network module running, then network module finished,
        // then no network selection (not enabled), and otherwise queued.
        NetworkActivityLabel.Text = networkActive ? T("Otkrivanje uređaja u toku…","Otkrivanje uređaja u toku…", "Discovering devices…") : finishedModules.Contains("NETWORK") ? T("Otkrivanje uređaja završeno","Otkrivanje uređaja završeno", "Device discovery completed") : (networkSelection == null ? T("Mrežna provjera nije uključena","Mrežna provera nije uključena", "Network discovery is not enabled") : T("Mrežna provjera čeka svoj red","Mrežna provera čeka svoj red", "Network discovery is queued"));
        // Loading dots animate only when pulses are allowed and the check section is the visible
        // one.
        RefreshLoadingDotsMotion(allowed && CheckSection.Visibility == Visibility.Visible);
        if (!allowed) return;
        ProgressTip.BeginAnimation(OpacityProperty, Loop(0.85,1,1.2,true));
        // One animation object drives both ScaleX and ScaleY, so the tip grows uniformly from 1 to
        // 1.23 with sine easing.
        var tipPulse = Loop(1,1.23,1.2,true); tipPulse.EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        ProgressTipPulseScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, tipPulse);
        ProgressTipPulseScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, tipPulse);
        if (networkActive) RefreshNetworkFlow(true);
    }
    internal bool ValidateCompanyForm()
    {
        // MissingOrInvalidField returns the key of a failing field, or null when the input passes.
        // The message is hidden on success and shown on failure.
        var missing = ScannerCompanyValidation.MissingOrInvalidField(new ScannerCompanyInput(ExistingCompany.IsChecked == true, CompanyCode.Text, CompanyName.Text, TaxId.Text, City.Text, ContactName.Text, Email.Text, Location.Text)); CompanyValidation.Visibility = missing is null ? Visibility.Collapsed : Visibility.Visible;
        if (missing is null) { CompanyValidation.Text = ""; return true; }
        // Each known key gets its own message. Any other key gets the location message, which also
        // states the 200-character limit.
        CompanyValidation.Text = missing switch { "CompanyCode" => T("Kod firme mora imati 8 cifara.","Kod firme mora imati 8 cifara.", "The company code must contain 8 digits."), "CompanyName" => T("Unesite naziv firme.","Unesite naziv firme.", "Enter the company name."), "TaxId" => T("Unesite PIB / poreski broj.","Unesite PIB / poreski broj.", "Enter the tax number."), "City" => T("Unesite grad.","Unesite grad.", "Enter the city."), "ContactName" => T("Unesite kontakt osobu.","Unesite kontakt osobu.", "Enter the contact person."), "Email" => T("Unesite ispravan kontakt email.","Unesite ispravan kontakt email.", "Enter a valid contact email."), _ => T("Unesite lokaciju ovog računara (do 200 znakova).","Unesite lokaciju ovog računara (do 200 znakova).", "Enter this computer's location (up to 200 characters).") };
        (FindName(missing) as SystemControls.Control)?.Focus();
        return false;
    }
    private void CompanyViewportSizeChanged(object sender, SizeChangedEventArgs e) => ApplyCompanySidebarLayout();
    private void ApplyCompanySidebarLayout()
    {
        // Layout is adjusted only once both sidebar elements exist and the company section is
        // visible.
        if (SidebarArt == null || ReferenceSidebarBottom == null || CompanySection?.Visibility != Visibility.Visible) return;
        double height = (Content as FrameworkElement)?.ActualHeight ?? 0;
        // When the content has no measured height yet, the window's ActualHeight is used, and
        // Height is used if ActualHeight is also zero.
        if (height <= 0) height = ActualHeight > 0 ? ActualHeight : Height;
        // For example, a height of 850 counts as compact and gives art 215 high with a bottom
        // margin of 25. A height of 950 gives 275 and 100.
        bool compact = height < 900;
        SidebarArt.Height = compact ? 215 : 275;
        ReferenceSidebarBottom.Margin = new Thickness(-14,0,-14,compact ? 25 : 100);
    }
    /// <summary>
    /// English uses "drive" only for 1. Otherwise 11–14 take "diskova", and then the last digit
    /// decides: 1 takes "disk" and 2–4 take "diska". So 21 → disk, 3 → diska, 12 → diskova, 5 →
    /// diskova.
    /// </summary>
    private string DiskCountText(int count) => Locale == "ENG" ? $"{count} {(count == 1 ? "drive" : "drives")}" : $"{count} {(count % 100 is >= 11 and <= 14 ? "diskova" : count % 10 == 1 ? "disk" : count % 10 is >= 2 and <= 4 ? "diska" : "diskova")}";
    /// <summary>
    /// Builds a heading with a count badge above either an empty-state line or a wrapping grid of
    /// one card per disk, all under a top divider.
    /// </summary>
    private FrameworkElement AllDiskCards(IReadOnlyList<ScannerPhysicalDisk> disks)
    {
        var root = new System.Windows.Controls.StackPanel();
        var summary = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        summary.Children.Add(CockpitElements.Text(T("Pronađeni diskovi", "Pronađeni diskovi", "Detected drives"), 15, false, "#081D4E"));
        // The count badge appears only when at least one disk exists.
        if (disks.Count > 0) summary.Children.Add(new System.Windows.Controls.Border { Background = ColorBrush("#EAF3FF"), BorderBrush = ColorBrush("#D8E8FB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(13), Margin = new Thickness(9, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2), MinWidth = 25, Child = CockpitElements.Text(disks.Count.ToString(), 12, false, "#0876FF") });
        root.Children.Add(summary);
        if (disks.Count == 0)
        {
            root.Children.Add(CockpitElements.Text(T("Nema potvrđenih podataka o diskovima.", "Nema potvrđenih podataka o diskovima.", "No confirmed drive readings are available."), 14, false, "#6E83A5"));
        }
        else
        {
            var wrap = new System.Windows.Controls.WrapPanel();
            foreach (var disk in disks)
            {
                var tile = new System.Windows.Controls.Grid { MinHeight = 54 };
                // A fixed 49-pixel icon column, with the rest of the width going to the text
                // column.
                tile.ColumnDefinitions.Add(new() { Width = new GridLength(49) }); tile.ColumnDefinitions.Add(new());
                var diskIcon = HardwareIcon(2,34); diskIcon.HorizontalAlignment = HorizontalAlignment.Left; diskIcon.VerticalAlignment = VerticalAlignment.Center; tile.Children.Add(diskIcon);
                var details = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var headline = new System.Windows.Controls.Grid();
                headline.ColumnDefinitions.Add(new());
                headline.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                // A disk without a name shows a localized "model not available" text instead.
                var name = CockpitElements.Text(disk.Name ?? T("Model nije očitan", "Model nije očitan", "Model not available"), 15, false, "#081D4E");
                name.FontWeight = FontWeights.Medium;
                name.TextWrapping = TextWrapping.Wrap;
                headline.Children.Add(name);
                // System disks get a badge in the headline's auto-sized second column, beside the
                // wrapping name.
                if (disk.IsSystemDisk)
                {
                    var badge = new System.Windows.Controls.Border
                    {
                        Background = ColorBrush("#EAF3FF"),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(5, 2, 5, 2),
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Top,
                        Child = CockpitElements.Text(T("Sistemski", "Sistemski", "System"), 11, false, "#246BCE")
                    };
                    System.Windows.Controls.Grid.SetColumn(badge, 1);
                    headline.Children.Add(badge);
                }
                details.Children.Add(headline);
                // Missing type or capacity values each fall back to their own localized text, so
                // the specs line is never empty.
                var type = ScannerDiskPresentation.Type(disk) ?? T("Tip nije očitan", "Tip nije očitan", "Type not available");
                var capacity = ScannerDiskPresentation.Capacity(disk, Locale) ?? T("Kapacitet nije očitan", "Kapacitet nije očitan", "Capacity not available");
                var specs = CockpitElements.Text(type + " · " + capacity, 13, false, "#6E83A5");
                specs.TextWrapping = TextWrapping.Wrap;
                specs.Margin = new Thickness(0, 5, 0, 0);
                details.Children.Add(specs);
                System.Windows.Controls.Grid.SetColumn(details, 1); tile.Children.Add(details);
                // Cards start 360 wide. The SizeChanged handler below resizes them once the wrap
                // panel has a width.
                wrap.Children.Add(new System.Windows.Controls.Border { Width = 360, MinHeight = 84, Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 10, 10), BorderBrush = ColorBrush("#DFEAF8"), BorderThickness = new Thickness(1), Background = ColorBrush("#F8FBFF"), CornerRadius = new CornerRadius(8), Child = tile });
            }
            // Uses 3 columns from 1000 px, 2 from 650 px and 1 below that. Card width is (width −
            // (columns−1)·10)/columns, at least 1. For 800 px: 2 columns, (800−10)/2 = 395. Every
            // card that ends a row (index divisible by columns) gets a right margin of 0, so rows
            // fill the width exactly.
            wrap.SizeChanged += (_, e) => { var width = e.NewSize.Width; if (width <= 0) return; int columns = width >= 1000 ? 3 : width >= 650 ? 2 : 1; double cardWidth = Math.Max(1, (width - ((columns - 1) * 10)) / columns); int index = 0; foreach (var child in wrap.Children.OfType<System.Windows.Controls.Border>()) { child.Width = cardWidth; child.Margin = new Thickness(0, 0, ++index % columns == 0 ? 0 : 10, 10); } };
            root.Children.Add(wrap);
        }
        return new System.Windows.Controls.Border { Margin = new Thickness(0, 16, 0, 0), Padding = new Thickness(0, 15, 0, 0), BorderBrush = ColorBrush("#D9E5F6"), BorderThickness = new Thickness(0, 1, 0, 0), Child = root };
    }
    /// <summary>
    /// Status precedence is completed, then actively scanning, then not started. RingStatus and
    /// ScanPageTitle always show the same text.
    /// </summary>
    private void UpdateScanStateText()
    {
        string completed = T("Provjera završena", "Provera završena", "Check completed");
        string status = scanCompleted ? completed : scanWorkActive ? T("Skeniranje u toku", "Skeniranje u toku", "Scanning in progress") : T("Provjera nije pokrenuta", "Provera nije pokrenuta", "Check not started");
        RingStatus.Text = ScanPageTitle.Text = status;
        // The do-not-switch-off warning disappears once the scan has completed. ScanHeadline is
        // overwritten only at that point.
        ScanWarning.Visibility = scanCompleted ? Visibility.Collapsed : Visibility.Visible;
        if (scanCompleted)
            ScanHeadline.Text = completed;
    }
    /// <summary>
    /// True from RevealCompletedScan until ResetCompletion.
    /// </summary>
    internal bool IsResultWaiting => resultWaiting;

    private void ApplyExperienceLocale()
    {
        foreach (var button in new[] { CompanyNext, QuestionsNext, NetworkNext })
            button.Content = T("Sljedeći korak", "Sledeći korak", "Next step");
        NetworkInlineTitle.Text = T("Da li da provjerimo i lokalnu mrežu?", "Da li da proverimo i lokalnu mrežu?", "Should we check the local network too?");
        UpdateScanStateText(); CompletionTitle.Text = T("Provjera je završena", "Provera je završena", "Your check is complete");
        CompletionText.Text = T("Vaša ocjena i pregled računara su spremni.", "Vaša ocena i pregled računara su spremni.", "Your score and computer overview are ready.");
        CompletionSubtext.Text = T("Pogledajte rezultat i preporučeni naredni korak.", "Pogledajte rezultat i preporučeni naredni korak.", "View your results and the recommended next step.");
        ViewResultButton.Content = T("Pogledaj rezultat", "Pogledaj rezultat", "View results");
        ResultConfigTitle.Text = T("Konfiguracija skeniranog računara", "Konfiguracija skeniranog računara", "Scanned computer configuration");
        CompanyCodeCaption.Text = T("Kod vaše firme", "Kod vaše firme", "Your company code");
        OfferHeadline.Text = T("Detaljna procjena.\nKonkretan plan.\nBolji računar.", "Detaljna procena.\nKonkretan plan.\nBolji računar.", "Detailed assessment.\nPractical plan.\nA better computer.");
        OfferFootnote.Text = T("Predračun preuzimate odmah nakon zahtjeva.", "Predračun preuzimate odmah nakon zahteva.", "Download your pro forma invoice immediately after requesting the report.");
        // The benefit rows are cleared first, so applying the locale again rebuilds the rows
        // instead of appending duplicates.
        ReportBenefits.Children.Clear();
        Benefit(4, T("Sajber bezbjednost", "Sajber bezbednost", "Cybersecurity"), T("Šta poboljšati na računaru i u firmi", "Šta poboljšati na računaru i u firmi", "Improve protection of your computer and business"));
        Benefit(9, T("Održavanje", "Održavanje", "Maintenance"), T("Preporuke za stabilniji i pouzdaniji rad", "Preporuke za stabilniji i pouzdaniji rad", "Recommendations for stable, reliable operation"));
        Benefit(0, T("Nadogradnja", "Nadogradnja", "Upgrades"), T("Konkretni predlozi za brži računar", "Konkretni predlozi za brži računar", "Practical suggestions for a faster computer"));
        Benefit(22, T("Zaštita od ransomware napada", "Zaštita od ransomware napada", "Ransomware protection"), T("Preporuke da zaštitite podatke i kontinuitet poslovanja", "Preporuke da zaštitite podatke i kontinuitet poslovanja", "Recommendations to protect business data and continuity"));
        PdfMotif.Content = PdfIcon(); CompletionMark.Content = CockpitElements.StatusMark(true, false, false); CompletionMark.Width = CompletionMark.Height = 44;
    }
    /// <summary>
    /// Icon code 4 draws an inline outline path. Code 9 maps to hardware icon 20, code 0 to 21, and
    /// any other code (e.g. 22) is passed through unchanged.
    /// </summary>
    private void Benefit(int icon, string title, string copy)
    {
        var row = new System.Windows.Controls.Grid { Margin = new Thickness(0,0,0,9) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(95) }); row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        row.Children.Add(new System.Windows.Controls.Border { Width = 63, Height = 63, CornerRadius = new CornerRadius(12), Background = ColorBrush("#EFF6FF"), Child = icon == 4 ? Outline("M12,2 L22,6 20,15 Q17,21 12,23 Q7,21 4,15 L2,6 Z M7,11 L11,15 17,8", 37, "#0080FF") : HardwareIcon(icon == 9 ? 20 : icon == 0 ? 21 : icon, 37), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top });
        var text = new System.Windows.Controls.StackPanel(); text.Children.Add(CockpitElements.Text(title, 20, true, "#172640"));
        var copyText = CockpitElements.Text(copy, 16, false, "#53739B"); copyText.Margin = new Thickness(0,7,0,0); text.Children.Add(copyText);
        System.Windows.Controls.Grid.SetColumn(text, 1); row.Children.Add(text); ReportBenefits.Children.Add(row);
    }
    /// <summary>
    /// The clicked button's Tag names the target section. Buttons without a string Tag are ignored.
    /// </summary>
    internal async void NextStep(object sender, RoutedEventArgs e)
    {
        if (sender is not SystemControls.Button button || button.Tag is not string target) return;
        if (sender == CompanyNext)
        {
            // Validation runs before any network call, and a failure stops navigation.
            bool existing = ExistingCompany.IsChecked == true;
            if (!ValidateCompanyForm()) return;
            if (existing)
            {
                // The button stays disabled while association and question loading run, so it
                // cannot be clicked again meanwhile. On failure the error goes to Status and
                // navigation stops, and finally re-enables the button in every case.
                CompanyNext.IsEnabled = false;
                try { await AssociateForScan(CancellationToken.None); await LoadQuestions(); } catch (Exception ex) { Status.Text = Safe(ex); return; } finally { CompanyNext.IsEnabled = true; }
            }
            // Company Next always leads to the questionnaire, whatever its Tag says.
            target = "QuestionnaireSection";
        }
        // When network checking is selected, moving on from questions or network settings requires
        // the authorization box and an adapter item whose Tag is a NetworkAdapter. Otherwise an
        // information box is shown and the step stays put.
        if ((sender == QuestionsNext || sender == NetworkNext) && NetworkSelected.IsChecked == true && (NetworkAuthorized.IsChecked != true || NetworkAdapterChoice.SelectedItem is not SystemControls.ComboBoxItem { Tag: ZennoRio.SecurityCheck.Collectors.Providers.NetworkAdapter }))
        {
            System.Windows.MessageBox.Show(this, T("Izaberite mrežni adapter i potvrdite ovlašćenje za provjeru mreže.","Izaberite mrežni adapter i potvrdite ovlašćenje za proveru mreže.", "Select a network adapter and confirm authorization for network discovery."), "ZennoRio Skener", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Navigation happens only if the target name resolves to an Expander.
        if (FindName(target) is SystemControls.Expander next) ShowSection(next);
    }
    /// <summary>
    /// Only this one code gets replacement wording. Every other code keeps its source text.
    /// </summary>
    private string QuestionCopy(string code, string source) => code == "THIRD_PARTY_ACCESS_CONTROL" ? T("Da li je daljinski pristup zaposlenih i podrške preko programa za udaljeni pristup kontrolisan?","Da li je daljinski pristup zaposlenih i podrške preko programa za udaljeni pristup kontrolisan?", "Is remote access by employees and support through remote-access software controlled?") : source;
    /// <summary>
    /// Blank parts are skipped, so a name with no location shows just the name, with no separator.
    /// </summary>
    private void UpdateSiteHeader() => SiteHeader.Text = string.Join(" · ", new[] { CompanyName.Text, Location.Text }.Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>
    /// Clears both completion flags, removes the blur, restores input to the dashboard and hides
    /// the overlay. Results navigation stays disabled.
    /// </summary>
    private void ResetCompletion()
    {
        scanCompleted = false;
        resultWaiting = false;
        CompletionOverlay.Visibility = Visibility.Collapsed;
        ScanDashboard.Effect = null;
        ScanDashboard.IsHitTestVisible = true;
        ResultNav.IsEnabled = false;
        CompanyCodeCard.Visibility = Visibility.Collapsed;
    }
    internal void RevealCompletedScan()
    {
        // scanCompleted is set before StopScanMotion and UpdateScanStateText, so the status
        // switches to completed and the warning hides.
        scanCompleted = true;
        StopScanMotion();
        UpdateScanStateText();
        resultWaiting = true;
        ResultNav.IsEnabled = false;
        ScanLaunchControls.Visibility = Visibility.Collapsed;
        // The dashboard is blurred and stops taking input, leaving the overlay as the only
        // interactive layer. Results navigation remains disabled while resultWaiting is true.
        ScanDashboard.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 9, KernelType = System.Windows.Media.Effects.KernelType.Gaussian, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
        ScanDashboard.IsHitTestVisible = false;
        CompletionOverlay.Visibility = Visibility.Visible;
        ShowSection(CheckSection);
        WorkspaceScroll.ScrollToTop();
        // The overlay fades in over 450 ms only when system client-area animation is on. Otherwise
        // it appears at once.
        if (SystemParameters.ClientAreaAnimation)
            CompletionOverlay.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450)));
    }
}
