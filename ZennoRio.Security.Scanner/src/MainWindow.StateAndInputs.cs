/*
 * Builds and refreshes the scan window's phase rows, activity feed, translated texts, section
 * navigation and company and network inputs, and holds the per-module scan state those displays
 * read. UpdatePhaseGroups reads finishedModules, runningModules and moduleResults by module name
 * to rebuild the phase rows, and records each row's clock in referencePhaseClocks. ApplyLocale
 * rewrites the visible strings through T, which picks the Montenegrin, Serbian or English variant
 * from the checked language button. It then re-renders the inventory, network and score views from
 * their stored copies. ShowSection shows only the opened one of four main expanders and highlights
 * the matching navigation button. The constructor wires the window's lifetime events and, when
 * connectOnLoad is set, loads the questions and prefills a stored company code after the window
 * loads.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using ZennoRio.Security.Engine;
using ZennoRio.Security.UI;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.Scanner;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Rebuilds all phase rows from scratch on each call. Clearing referencePhaseClocks together
    /// with the rows keeps it holding only the clocks of the rows now shown.
    /// </summary>
    private void UpdatePhaseGroups()
    {
        ScanPhaseGroups.Children.Clear();
        referencePhaseClocks.Clear();
        (string title, string[] modules)[] phases =
        [
            (T("Konfiguracija računara","Konfiguracija računara","Computer configuration"), ["ENDPOINT","INVENTORY"]),
            (T("Bezbjednost Windowsa","Bezbednost Windowsa","Windows security"), SecurityEngineV3.LocalModules.Where(m=>m!="ENDPOINT" && m!="ENCRYPTION").ToArray()),
            (T("Mreža i uređaji","Mreža i uređaji","Network and devices"), ["NETWORK"]),
            (T("Završna ocjena","Završna ocena","Final score"), ["QUESTIONNAIRE","UPLOAD"])
        ];
        // The Windows-security phase takes every local engine module except ENDPOINT and
        // ENCRYPTION, so ENDPOINT shows only under computer configuration and ENCRYPTION under no
        // phase.
        foreach (var phase in phases)
        {
            // Phases are recognised by their first module name. Only the network phase can read as
            // not enabled, and only while networkSelection is null.
            bool disabled = phase.modules[0]=="NETWORK" && networkSelection is null;
            // The final phase is done only when the questionnaire is finished and UPLOAD is in
            // finishedModules; QUESTIONNAIRE itself is not checked there. Any other phase needs
            // every one of its modules finished. For example, with ENDPOINT finished and INVENTORY
            // not, computer configuration is not done.
            bool done = phase.modules[0]=="QUESTIONNAIRE" ? questionnaireFinished && finishedModules.Contains("UPLOAD") : phase.modules.All(finishedModules.Contains);
            bool running = phase.modules.Any(runningModules.Contains);
            // A phase warns when any of its modules recorded a result other than COMPLETED.
            // Modules with no recorded result never cause a warning.
            bool warning = phase.modules.Any(m=>moduleResults.TryGetValue(m,out var r) && r!="COMPLETED");
            var row = new Grid { Margin = new Thickness(0,0,0,12) };
            row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(60)});
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var mark = CockpitElements.Text(done ? warning ? "!" : "✓" : running ? "◌" : "○",22,true,done?warning?"#AC691D":"#75BB1C":running?"#216AFF":"#A1AFC6");
            row.Children.Add(CockpitElements.StatusMark(done,false,running));
            var text = new StackPanel();
            text.Children.Add(CockpitElements.Text(phase.title,16,true,"#172640"));
            // The status text takes the first state that holds, in the order disabled, done,
            // running, waiting. Only the running state gets the blue colour.
            text.Children.Add(CockpitElements.Text(disabled?T("Nije uključen","Nije uključen","Not enabled"):done?T("Završeno","Završeno","Completed"):running?T("U toku","U toku","In progress"):T("Čeka se","Čeka se","Waiting"),14,false,running?"#216AFF":"#64748B"));
            Grid.SetColumn(text,1); row.Children.Add(text);
            // A third column, 65 wide, is added for the phase's right-aligned elapsed-time clock.
            row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(65)});
            var clock = CockpitElements.Text(ReferencePhaseElapsed(phase.modules),13,false,"#7890B2");
            clock.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(clock,2); row.Children.Add(clock);
            // Keeps the clock paired with the module list whose elapsed time it shows.
            referencePhaseClocks.Add((clock, phase.modules));
            // Each row is wrapped in a border that draws only a bottom divider line.
            ScanPhaseGroups.Children.Add(new Border{Child=row,Background=Brushes.Transparent,BorderBrush=ColorBrush("#E1ECF8"),BorderThickness=new Thickness(0,0,0,1),Padding=new Thickness(4,8,4,0)});
        }
    }

    /// <summary>
    /// Stores a deep copy, so later changes to the caller's JsonObject do not alter the stored
    /// inventory. ApplyLocale re-renders the hardware rows from this copy when the language
    /// changes. A null inventory leaves displayedInventory null.
    /// </summary>
    internal void PresentInventory(System.Text.Json.Nodes.JsonObject? inventory)
    {
        displayedInventory = inventory?.DeepClone().AsObject();
        ScanConfiguration.Content = HardwareRows(displayedInventory, false);
        RefreshResultHardware();
    }
    /// <summary>
    /// Adds a timestamped entry to the activity feed. A module that did not complete gets an amber
    /// title and the warning form of the status mark.
    /// </summary>
    private void AddScanActivity(string module, bool completed, string detail)
    {
        var text = new StackPanel();
        // The time shown is the local time when the entry is added, not when the module ran.
        text.Children.Add(CockpitElements.Text(DateTimeOffset.Now.ToString("HH:mm:ss"),11,false,"#64748B"));
        text.Children.Add(CockpitElements.Text(ModuleTitle(module),12,true,completed?"#172640":"#9C671A"));
        text.Children.Add(CockpitElements.Text(detail,11,false,"#64748B"));
        var row = new Grid { Margin = new Thickness(0,0,0,20) };
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(38)});
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new Border{Child=CockpitElements.StatusMark(true,!completed,false),BorderBrush=ColorBrush("#DCE5F2"),BorderThickness=new Thickness(0,0,1,0),Margin=new Thickness(0,0,10,0)});
        Grid.SetColumn(text,1); row.Children.Add(text);
        // The newest entry is inserted at the top, and the loop below trims the feed to five rows,
        // dropping the oldest ones from the bottom.
        ScanActivity.Children.Insert(0,row);
        while (ScanActivity.Children.Count > 5) ScanActivity.Children.RemoveAt(5);
        CockpitElements.Reveal(row);
    }
    /// <summary>
    /// At every size this forces a single-column layout: the activity column gets zero width, the
    /// activity card is collapsed, and the configuration card moves below the main card, spanning
    /// all three columns. Only the main grid's first column depends on the width: 749 gives 280 and
    /// 750 gives 410.
    /// </summary>
    private void ScanCockpitSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Returns early while these named cards are not yet assigned.
        if (ScanMainCard is null || ScanActivityCard is null) return;
        ScanCockpitGrid.ColumnDefinitions[1].Width = new GridLength(0);
        ScanActivityCard.Visibility = System.Windows.Visibility.Collapsed;
        ScanMainCard.Margin = new Thickness(0);
        ScanMainGrid.ColumnDefinitions[0].Width = new GridLength(e.NewSize.Width < 750 ? 280 : 410);
        ScanMainGrid.ColumnDefinitions[2].Width = new GridLength(0);
        Grid.SetRow(ScanConfigurationCard,1); Grid.SetColumn(ScanConfigurationCard,0); Grid.SetColumnSpan(ScanConfigurationCard,3);
        ScanConfigurationCard.Margin = new Thickness(0,0,0,0);
    }

    private readonly List<QuestionUi> questions = [];
    private readonly List<string> knownLocations = [];
    /// <summary>
    /// Keyed by module name; holds the badge, icon and status text of each module's row in the scan
    /// list.
    /// </summary>
    private readonly Dictionary<string, (Border Badge, TextBlock Icon, TextBlock Status)> scanRows = [];
    /// <summary>
    /// Module names that have finished. UpdatePhaseGroups reads this set and runningModules to mark
    /// phases done or running.
    /// </summary>
    private readonly HashSet<string> finishedModules = [];
    private readonly HashSet<string> runningModules = [];
    private readonly Dictionary<string, long> moduleStarted = [];
    /// <summary>
    /// Result string per module name. Any value other than COMPLETED puts a warning mark on the
    /// module's phase.
    /// </summary>
    private readonly Dictionary<string, string> moduleResults = [];
    private readonly Stopwatch scanClock = new();
    private readonly List<(Ellipse Dot, double TargetLeft)> networkFlowDots = [];
    private readonly Dictionary<string,long> referenceModuleFinished=[];
    /// <summary>
    /// Filled by UpdatePhaseGroups and cleared each time it rebuilds the rows.
    /// </summary>
    private readonly List<(TextBlock Clock,string[] Modules)> referencePhaseClocks=[];
    /// <summary>
    /// Creates its own ScannerApi and enables the load-time work. The internal overload takes a
    /// supplied api and can skip that work.
    /// </summary>
    public MainWindow() : this(new ScannerApi(), true) { }
    internal MainWindow(ScannerApi scannerApi, bool connectOnLoad)
    {
        // The api must be assigned before the steps below, because the computer-age preselection
        // reads api.ResumeComputerAge.
        api = scannerApi;
        InitializeComponent();
        AssignInputGlyphs();
        InitializeAcceptedAppearance();
        // Selects the age item whose Tag matches the stored value. With no match it falls back to
        // the third item, so the combo box must hold at least three items.
        ComputerAgeChoice.SelectedItem = ComputerAgeChoice.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag?.ToString() == api.ResumeComputerAge) ?? ComputerAgeChoice.Items[2];
        CompanySection.IsExpanded = true; QuestionnaireSection.IsExpanded = false; NetworkSection.IsExpanded = false; CheckSection.IsExpanded = false;
        // Translation runs before navigation, so headers and labels already carry text in the
        // current language when the first section is shown.
        ApplyLocale();
        ScannerBrand.Content = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/ZennoRio.Security.Scanner;component/Assets/ZennoRio.png")), Width=32, Height=32, Stretch=System.Windows.Media.Stretch.Uniform };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode((Image)ScannerBrand.Content, System.Windows.Media.BitmapScalingMode.HighQuality);
        DeviceHeader.Text = Environment.MachineName;
        RefreshReferenceNavigation();
        ShowSection(CompanySection);
        // Visibility and window-state changes refresh the scan animation, and size changes refresh
        // the brand animation.
        IsVisibleChanged += (_, _) => RefreshScanMotion();
        SizeChanged += (_, _) => RefreshBrandMotion();
        StateChanged += (_, _) => RefreshScanMotion();
        // After loading the questions, switches to existing-company mode only when the api cannot
        // resume but still holds a company code. A missing location becomes empty text.
        if (connectOnLoad) Loaded += async (_, _) =>
        {
            await LoadQuestions();
            if (!api.CanResume && api.ResumeCompanyCode is { } code)
            {
                ExistingCompany.IsChecked = true;
                CompanyCode.Text = code;
                Location.Text = api.ResumeLocation ?? "";
            }
        };
        Closing += OnClosing;
        // On close it marks the report request closed, cancels any pending request and stops the
        // scan animation. The api is disposed last, after the motion refreshes have run.
        Closed += (_, _) => { reportRequestClosed = true; reportRequestCancellation?.Cancel(); StopScanMotion(); RefreshReportRequestMotion(); api.Dispose(); };
    }

    /// <summary>
    /// The support country follows the language, not the Country selection: SRB gives RS, and MNE
    /// or ENG gives ME.
    /// </summary>
    private string SupportCountryCode => Locale == "SRB" ? "RS" : "ME";
    /// <summary>
    /// Falls back to ME when no item is selected or the selected item has no Tag.
    /// </summary>
    private string CountryCode => (Country.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ME";
    /// <summary>
    /// ENG wins when checked; otherwise SRB; with neither checked the locale is MNE.
    /// </summary>
    private string Locale => LanguageEng.IsChecked == true ? "ENG" : LanguageSrb.IsChecked == true ? "SRB" : "MNE";
    /// <summary>
    /// Any locale other than SRB or ENG gets the Montenegrin text.
    /// </summary>
    private string T(string mne, string srb, string eng) => Locale switch { "SRB" => srb, "ENG" => eng, _ => mne };
    /// <summary>
    /// The two-argument form reuses the Montenegrin text for English.
    /// </summary>
    private string T(string mne, string srb) => T(mne, srb, mne);

    /// <summary>
    /// Ignores changes before the window loads. Otherwise it re-translates everything, renames the
    /// two country items and reloads the questions.
    /// </summary>
    private async void LanguageChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        ApplyLocale();
        ((ComboBoxItem)Country.Items[0]).Content = T("Crna Gora","Crna Gora","Montenegro");
        ((ComboBoxItem)Country.Items[1]).Content = T("Srbija","Srbija","Serbia");
        // The status line is re-translated only while it still shows one of the two ready texts;
        // any other message stays as it is.
        if (Status.Text is "Spremno." or "Ready.") Status.Text = T("Spremno.", "Spremno.", "Ready.");
        await LoadQuestions();
    }

    /// <summary>
    /// Maps MNE to 0, SRB to 1 and ENG to 2.
    /// </summary>
    private int LanguageIndex => Locale == "SRB" ? 1 : Locale == "ENG" ? 2 : 0;

    /// <summary>
    /// Walks the logical tree recursively from root. The visited set makes each node processed once
    /// even if it is reached twice.
    /// </summary>
    private void ApplyTaggedLabels(DependencyObject root)
    {
        var visited = new HashSet<DependencyObject>();
        Apply(root);
        void Apply(DependencyObject? node)
        {
            if (node is null || !visited.Add(node)) return;
            // A Label with a string Tag gets its caption rebuilt from that tag with a colon and an
            // asterisk.
            if (node is Label label && label.Tag is string key) label.Content = $"{T($"{key}:","", $"{key}:")} *";
            // ComboBoxItem, TabItem and buttons are skipped because their Tag carries values such as
            // "UNDER_5", country codes or a target section's name, not help text.
            if (node is FrameworkElement { Tag: string help } element && element is not ComboBoxItem && element is not TabItem && element is not System.Windows.Controls.Primitives.ButtonBase)
            {
                // The old tooltip is cleared and a new one built, so repeated ApplyLocale calls
                // replace it instead of stacking. A tagged Label also passes this test, so it gets
                // a tooltip with its Tag text.
                element.ToolTip = null;
                var tooltip = new System.Windows.Controls.ToolTip();
                tooltip.Content = new TextBlock
                {
                    Text = help,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 310,
                    FontSize = 12.5,
                    Foreground = ColorBrush("#223658"),
                    LineHeight = 18
                };
                tooltip.Padding = new Thickness(14, 10, 14, 10);
                tooltip.BorderBrush = ColorBrush("#C9D8EC");
                tooltip.BorderThickness = new Thickness(1);
                tooltip.Background = ColorBrush("#FFFFFFFF");
                // A faint shadow cast straight down (Direction 270) under the tooltip.
                tooltip.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(0x31, 0x5F, 0x9B), Direction = 270, BlurRadius = 20, ShadowDepth = 8, Opacity = 0.07 };
                element.ToolTip = tooltip;
                element.Cursor = System.Windows.Input.Cursors.Help;
            }
            // Recurses into logical children; non-DependencyObject children such as plain strings
            // are skipped.
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) Apply(child);
        }
    }

    /// <summary>
    /// The partial-class locale steps run first and this method's own texts after them. The stored
    /// inventory, network and score are then re-rendered, so generated content also switches
    /// language. ApplyStrictReferenceLocale runs last, so no step in this method overwrites what it
    /// sets.
    /// </summary>
    internal void ApplyLocale()
    {
        ApplyPremiumLocale();
        ApplyExperienceLocale();
        ApplyBrandLocale();
        ApplyAcceptedLocale();
        // Captions follow each item's Tag; any Tag other than UNDER_5 or FIVE_PLUS gets the "do
        // not know" text.
        foreach (var item in ComputerAgeChoice.Items.Cast<ComboBoxItem>())
            item.Content = item.Tag?.ToString() switch { "UNDER_5" => T("Manje od 5 godina", "Manje od 5 godina", "Under 5 years"), "FIVE_PLUS" => T("5 ili više godina", "5 ili više godina", "5 or more years"), _ => T("Ne znam", "Ne znam", "I do not know") };
        Title = T("ZennoRio Security Scanner — procjena", "ZennoRio Security Scanner — procena", "ZennoRio Security Scanner — assessment");
        FreeInfo.Text = T("Besplatno preuzimanje, skeniranje i ocjena","Besplatno preuzimanje, skeniranje i ocena","Free download, scan and score");
        ScanContext.Text = T("Procenat prati završene korake. Ocjena zaštite se prikazuje nakon provjere.","Procenat prati završene korake. Ocena zaštite se prikazuje nakon provere.","Progress shows completed steps. The protection score appears after the check.");
        HeaderSubtitle.Text = T("Procjena firme i ovog računara", "Procena firme i ovog računara", "Company and computer assessment");
        CompanySection.Header = T("Započnimo provjeru.", "Započnimo proveru.", "Let’s start your check.");
        QuestionnaireSection.Header = T("Još nekoliko važnih odgovora.", "Još nekoliko važnih odgovora.", "A few important answers.");
        NetworkSection.Header = T("LOKALNA MREŽA", "LOKALNA MREŽA", "LOCAL NETWORK");
        CheckSection.Header = T("POKRENI PROVJERU", "POKRENI PROVERU", "START CHECK");
        ResultSection.Header = T("REZULTAT", "REZULTAT", "RESULT");
        QuestionnaireHint.Text = T("Vaši odgovori dopunjuju provjeru i pomažu da preporuke budu korisne.", "Vaši odgovori dopunjuju proveru i pomažu da preporuke budu korisne.", "Your answers complete the assessment and help make the recommendations useful.");
        NetworkSelected.Content = T("Uključi provjeru mreže", "Uključi proveru mreže", "Enable network check");
        Consent.Content = T("Potvrđujem da sam ovlašćen/a za read-only provjeru ovog računara.", "Potvrđujem da sam ovlašćen/a za read-only proveru ovog računara.", "I am authorized to run a read-only check on this computer.");
        ScanButton.Content = T("POKRENI PROVJERU","POKRENI PROVERU","START CHECK");
        NewScanButton.Content = T("PONOVI PROVJERU OVOG RAČUNARA","PONOVI PROVERU OVOG RAČUNARA","CHECK THIS COMPUTER AGAIN");
        CancelButton.Content = T("OTKAŽI PROVJERU","OTKAŽI PROVERU","CANCEL CHECK");
        RetryButton.Content = T("POKUŠAJ PONOVO","POKUŠAJ PONOVO","RETRY UPLOAD");
        IntegrationsButton.Content = T("DODATNI IZVORI PODATAKA","DODATNI IZVORI PODATAKA","ADDITIONAL DATA SOURCES");
        CompanyCodeHelp.Text = T("Ovaj kod koristite za skeniranje drugih računara iste firme. Svaki računar dobija svoj rezultat i pojedinačni izvještaj.","Ovaj kod koristite za skeniranje drugih računara iste firme. Svaki računar dobija svoj rezultat i pojedinačni izveštaj.","Use this code to scan other computers at your company. Each computer has its own result and individual report.");
        // Tagged labels and tooltips are rebuilt after the fixed texts above are set.
        ApplyTaggedLabels(this);
        UpdateOfferText();
        RefreshResultHardware();
        ScanConfiguration.Content = HardwareRows(displayedInventory, false);
        // The network topology is redrawn only when a stored configuration or an active network
        // selection exists.
        if (displayedNetworkConfiguration is not null || networkSelection is not null)
            PresentNetworkTopology(displayedNetworkConfiguration, displayedNetworkObservations);
        // The score is re-rendered only if one has already been shown.
        if (displayedScore is not null) PresentScore(displayedScore);
        ApplyStrictReferenceLocale();
    }

    private void CountryChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes before load are ignored.
        if (IsLoaded) UpdateOfferText();
    }

    /// <summary>
    /// Refreshes the sales texts. The contact line is chosen by SupportCountryCode, which follows
    /// the language rather than the Country combo box.
    /// </summary>
    private void UpdateOfferText()
    {
        bool serbia = SupportCountryCode == "RS";
        SalesTitle.Text = T("Od ocjene do konkretnog plana.", "Od ocene do konkretnog plana.", "From your score to a practical plan.");
        SalesText.Text = T("Dobijate detaljan izvještaj za upravo ovaj skenirani računar, sa jasnim redoslijedom narednih koraka.", "Dobijate detaljan izveštaj za upravo ovaj skenirani računar, sa jasnim redosledom narednih koraka.", "A detailed report for this scanned computer, with a clear sequence of next steps.");
        SalesContact.Text = T("Razgovarajte sa nama","Razgovarajte sa nama","Talk to us") + ": " + (serbia ? "069 555 0100 · info@support-rs.example" : "067 555 0101 · info@support-me.example");
        ReportRequestButton.Content = T("ZATRAŽI IZVJEŠTAJ · 95 €", "ZATRAŽI IZVEŠTAJ · 95 €", "REQUEST REPORT · 95 €");
        UpdateTeamCtaText();
        RefreshGlowMotion();
        UpdateFooter();
    }

    /// <summary>
    /// The network section is never a page of its own: a request for it opens the questionnaire.
    /// Below, the network expander is kept visible and expanded whatever page is chosen.
    /// </summary>
    private void ShowSection(Expander opened)
    {
        if (opened == NetworkSection) opened = QuestionnaireSection;
        CompanyModeSelector.Visibility = CompanyModeBar.Visibility = opened == CompanySection ? Visibility.Visible : Visibility.Collapsed;
        Location.IsDropDownOpen = false;
        SiteHeader.Visibility = Visibility.Collapsed;
        // The sales card shows only on the result page once ResultNav is enabled. The company-code
        // card also needs finalCode to be set.
        SalesCard.Visibility = opened == ResultSection && ResultNav.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        CompanyCodeCard.Visibility = opened == ResultSection && ResultNav.IsEnabled && finalCode is not null ? Visibility.Visible : Visibility.Collapsed;
        foreach (var section in new[] { CompanySection, QuestionnaireSection, CheckSection, ResultSection })
        {
            section.Visibility = section == opened ? Visibility.Visible : Visibility.Collapsed;
            section.IsExpanded = section == opened;
        }
        NetworkSection.Visibility = Visibility.Visible;
        NetworkSection.IsExpanded = true;
        foreach (var button in new[] { CompanyNav, QuestionnaireNav, CheckNav, ResultNav })
        {
            // The active button is the one whose Tag equals the opened expander's Name. It gets a
            // 4-wide left bar, medium weight and blue colours; the others get a transparent
            // background.
            bool active = button.Tag?.ToString() == opened.Name;
            button.BorderBrush = ColorBrush("#216AFF");
            button.BorderThickness = new Thickness(active ? 4 : 0, 0, 0, 0);
            button.FontWeight = active ? System.Windows.FontWeights.Medium : System.Windows.FontWeights.Normal;
            button.Background = ColorBrush(active ? "#E8F2FF" : "#00FFFFFF");
            button.Foreground = ColorBrush(active ? "#216AFF" : "#425777");
        }
        HeaderPromise.Visibility = Visibility.Collapsed;
        RefreshReferenceNavigation();
        // Each page switch scrolls the workspace back to the top.
        WorkspaceScroll.ScrollToTop();
        RefreshResultMotion();
    }

    private void NavigateSection(object sender, RoutedEventArgs e)
    {
        // The button's Tag names the target expander, found through FindName. The result page
        // stays closed until ResultNav is enabled.
        if (sender is Button { Tag: string name } && FindName(name) is Expander target && (target != ResultSection || ResultNav.IsEnabled)) ShowSection(target);
    }

    private void SectionExpanded(object sender, RoutedEventArgs e)
    {
        // Expanding a section by its header goes through ShowSection, which collapses the other
        // sections.
        if (IsLoaded && sender is Expander opened) ShowSection(opened);
    }

    /// <summary>
    /// In existing-company mode the new-company fields are disabled and the company-code entry is
    /// enabled and shown; new-company mode does the reverse.
    /// </summary>
    private void ModeChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        bool existing = ExistingCompany.IsChecked == true;
        foreach (var input in new Control[] { CompanyName, TaxId, City, PostalCode, ContactName, Email, Phone, Address, EmployeeCount, EstimatedDeviceCount, Country })
            input.IsEnabled = !existing;
        CompanyCode.IsEnabled = existing;
        CodeEntry.Visibility = existing ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Unchecking clears the adapter list, the authorization and networkSelection. Checking lists
    /// the adapters on a thread-pool thread and auto-selects the only one when exactly one exists.
    /// Any exception shows a generic message.
    /// </summary>
    private async void NetworkChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        NetworkOptions.Visibility = NetworkSelected.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (NetworkSelected.IsChecked != true)
        {
            NetworkAdapterChoice.Items.Clear();
            NetworkAuthorized.IsChecked = false;
            networkSelection = null;
            return;
        }
        try
        {
            Status.Text = T("Učitavanje mrežnih adaptera…", "Učitavanje mrežnih adaptera…", "Loading network adapters…");
            var adapters = await Task.Run(ZennoRio.SecurityCheck.Collectors.Providers.NetworkMetadata.Adapters);
            NetworkAdapterChoice.Items.Clear();
            // Each item's Tag holds the adapter object, and its caption shows label, address and
            // prefix length.
            foreach (var adapter in adapters) NetworkAdapterChoice.Items.Add(new ComboBoxItem { Content = $"{adapter.Label} · {adapter.Address}/{adapter.PrefixLength}", Tag = adapter });
            if (adapters.Length == 1) NetworkAdapterChoice.SelectedIndex = 0;
            Status.Text = adapters.Length == 0 ? T("Nije pronađen podržan fizički Ethernet/Wi-Fi adapter.", "Nije pronađen podržan fizički Ethernet/Wi-Fi adapter.", "No supported physical Ethernet/Wi-Fi adapter was found.") : T("Izaberite poslovnu mrežu za read-only provjeru.", "Izaberite poslovnu mrežu za read-only proveru.", "Select the business network for read-only discovery.");
        }
        catch { Status.Text = T("Mrežni adapter nije moguće pouzdano utvrditi.", "Mrežni adapter nije moguće pouzdano utvrditi.", "The network adapter could not be identified reliably."); }
    }

    private async void CompanyCodeChanged(object sender, TextChangedEventArgs e)
    {
        // A lookup runs only in existing-company mode, once the code is exactly 8 characters long,
        // and passes null rather than typed text.
        if (!IsLoaded || ExistingCompany.IsChecked != true || CompanyCode.Text.Length != 8) return;
        await LookupLocations(null);
    }

    /// <summary>
    /// Debounces typing: each key cancels the pending wait and starts a new 350 ms one. For
    /// example, keys at 0 and 200 ms cancel the first wait, and one lookup runs at about 550 ms. A
    /// cancellation during the lookup is also absorbed.
    /// </summary>
    private async void LocationInputChanged(object sender, KeyEventArgs e)
    {
        if (ExistingCompany.IsChecked != true || CompanyCode.Text.Length != 8) return;
        lookup?.Cancel(); lookup = new CancellationTokenSource();
        try
        {
            await Task.Delay(350, lookup.Token);
            await LookupLocations(Location.Text);
        }
        catch (OperationCanceledException) { }
    }
}
