/*
 * Builds the main window's whole control tree in code: a header with language toggles, a sidebar
 * of navigation buttons, a scrolling column of expandable sections (company form, questionnaire
 * with network choice, scan cockpit with completion overlay, result and offer, team contact,
 * company code) and a footer. Event and size handlers are attached as each control is created. The
 * five sections and the checked text fields are registered by name at the end, so lookups by name
 * resolve to them. Helpers below localize tagged controls, parse bounded counts, read JSON facts
 * and run a looping drop-shadow glow.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZennoRio.Security.Engine;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Integrations;
namespace ZennoRio.Security.Scanner;
public partial class MainWindow : Window {
    /// <summary>
    /// These fields are assigned once in InitializeComponent and are then read by the window's
    /// handlers and layout callbacks.
    /// </summary>
    internal Border ReferenceScannerHeader, CompanyFormPanel, CompanyModeBar, CompanyPromo, ReferenceQuestionPromo, ScanDashboard, ScanMainCard, ScanConfigurationCard, ScanActivityCard, CompletionOverlay, ResultBox, ReferenceRiskFrame, ResultConfigurationCard, SalesCard, ReportRequestGlowLayer, ReportRequestFrame, TeamCtaCard, TeamCtaContact, CompanyCodeCard, ReferenceScannerFooter;
    internal StackPanel LanguagePanel, ReferenceSidebarBottom, ReferenceWorkStack, CodeEntry, ScanLaunchControls, ScanPhaseGroups, ScanLoadingDots, ScanActivity, ReportBenefits, OfferActions, ReportRequestDots;
    internal RadioButton LanguageMne, LanguageSrb, LanguageEng, NewCompany, ExistingCompany;
    internal ContentControl ReferenceHeaderDeviceIcon, ScannerBrand, SidebarFlow, CompanyFlow, ReferenceCompanyBenefitIcon1, ReferenceCompanyBenefitIcon2, ProgressChart, ScanConfiguration, ScanNetworkDevices, CompletionMark, ReferenceRiskSymbol, ReferenceResultDeviceIcon, ResultTower, ResultWarning, ReferenceConfigurationIcon, ResultConfiguration, PdfMotif, ReferenceResultPhoneIcon, TeamCtaPhoneIcon;
    internal TextBlock DeviceHeader, SiteHeader, HeaderSubtitle, SidebarPromise, HeaderPromise, FreeInfo, CompanyIntro, CompanyValidation, LocationHint, CompanyPromoTitle, CompanyPromoCopy, CompanyBenefit1, CompanyBenefitCopy1, CompanyBenefit2, CompanyBenefitCopy2, CompanyRansomwareTitle, CompanyRansomwareCopy, QuestionnaireHint, QuestionCount, NetworkInlineTitle, NetworkIntro, ScanPageTitle, ScanWarning, ScanHeadline, ScanCounter, ScanPercent, RingStatus, ScanElapsed, ScanContext, NetworkActivityLabel, CompletionTitle, CompletionText, CompletionSubtext, Status, AcceptedCompletedTitle, AcceptedCompletedCopy, ScoreCaption, Score, AcceptedScoreNumber, Risk, Counts, ReferenceTowerPromise, ResultConfigTitle, SalesTitle, SalesText, OfferHeadline, AcceptedPriceLabel, PriceAmount, AcceptedPriceVatNote, OfferFootnote, ReportRequestStatus, ReportRequestExplanation, SalesContact, TeamCtaEyebrow, TeamCtaTitle, TeamCtaBody, TeamCtaRansomwareChip, TeamCtaMaintenanceChip, TeamCtaContactTitle, TeamCtaPhone, TeamCtaEmail, CompanyCodeCaption, FinalCompanyCode, CompanyCodeHelp, FooterCaption, FooterSupport, FooterLegal;
    internal ColumnDefinition ReferenceSidebarColumn;
    internal Grid SidebarArt, CompanyComposition, CompanyModeSelector, ReferenceQuestionGrid, NetworkOptions, ScanStage, ScanCockpitGrid, ScanMainGrid, ProgressOrbit, ResultHeroGrid, SalesGrid, PdfStage, ReportRequestGlowHost, TeamCtaGrid;
    internal Ellipse ArtGlow, ProgressHalo, ProgressTip, RequestDot1, RequestDot2, RequestDot3;
    internal Button CompanyNav, NetworkNav, QuestionnaireNav, CheckNav, ResultNav, CompanyNext, NetworkNext, QuestionsNext, ScanButton, RetryButton, IntegrationsButton, CancelButton, ViewResultButton, ReportRequestButton, DownloadProformaButton, NewScanButton;
    internal Image HeaderArtwork;
    internal ScrollViewer WorkspaceScroll;
    internal Expander CompanySection, ReferenceCompanyDetails, QuestionnaireSection, NetworkSection, CheckSection, ResultSection;
    internal TextBox CompanyCode, CompanyName, TaxId, City, ContactName, Email, Phone, PostalCode, Address, EmployeeCount, EstimatedDeviceCount;
    internal ComboBox Location, Country, NetworkAdapterChoice, ComputerAgeChoice;
    internal WrapPanel Questions;
    internal CheckBox NetworkSelected, NetworkAuthorized, Consent;
    internal Viewbox ScanRingView;
    internal Canvas AcceptedRingSegments, ReferenceGaugeArtwork;
    internal ScaleTransform ProgressScale, ProgressTipPulseScale, OfferScale;
    internal System.Windows.Shapes.Path ProgressArc, ResultScoreArc;
    internal TranslateTransform ProgressTipPosition, PdfFloat;
    internal RotateTransform OrbitRotation;
    internal ProgressBar Progress;
    internal UniformGrid ScanSteps;
    internal DropShadowEffect ReportRequestGlowShadow;

    /// <summary>
    /// Builds the tree bottom-up with local helpers. Row gives each item its own equal star column.
    /// Split calls Row, adds a third column and moves the side item to it, so for Split(a, b) a
    /// sits in column 0, column 1 stays empty and b sits in column 2. Rows adds two rows but places
    /// no children, so every child stays in row 0 until a size handler moves it. Names are set and
    /// registered only after every element exists.
    /// </summary>
    void InitializeComponent() {
        static StackPanel Stack(params UIElement[] items) { StackPanel panel = new(); foreach (UIElement item in items) panel.Children.Add(item); return panel; }
        static Grid Layer(params UIElement[] items) { Grid grid = new(); foreach (UIElement item in items) grid.Children.Add(item); return grid; }
        static Grid Row(params UIElement[] items) {
            Grid grid = new();
            for (int i = 0; i < items.Length; i++) {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(items[i], i);
                grid.Children.Add(items[i]);
            }
            return grid;
        }
        // A main column and a side column with a spacer column between them.
        static Grid Split(UIElement main, UIElement side) { Grid grid = Row(main, side); grid.ColumnDefinitions.Add(new ColumnDefinition()); Grid.SetColumn(side, 2); return grid; }
        static Grid Rows(Grid grid) { grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition()); return grid; }
        static Ellipse Dot() => new() { Width = 7, Height = 7, Margin = new Thickness(2, 0, 2, 0), Fill = ColorBrush("#216AFF"), RenderTransform = new TranslateTransform() };

        LanguageMne = new() { Content = "MNE", IsChecked = true }; LanguageMne.Checked += LanguageChanged;
        LanguageSrb = new() { Content = "SRB" }; LanguageSrb.Checked += LanguageChanged;
        LanguageEng = new() { Content = "ENG" }; LanguageEng.Checked += LanguageChanged;
        LanguagePanel = Stack(LanguageMne, LanguageSrb, LanguageEng);
        LanguagePanel.Orientation = Orientation.Horizontal;
        ReferenceHeaderDeviceIcon = new(); DeviceHeader = new(); SiteHeader = new(); ScannerBrand = new(); HeaderSubtitle = new();
        ReferenceScannerHeader = new() { Child = Stack(LanguagePanel, ReferenceHeaderDeviceIcon, DeviceHeader, SiteHeader, ScannerBrand, HeaderSubtitle) };

        ReferenceSidebarColumn = new();
        SidebarFlow = new(); ArtGlow = new();
        SidebarArt = Layer(SidebarFlow, ArtGlow);
        SidebarPromise = new();
        ReferenceSidebarBottom = Stack(SidebarArt, SidebarPromise);
        CompanyNav = new() { Tag = "CompanySection" }; CompanyNav.Click += NavigateSection;
        NetworkNav = new() { Tag = "NetworkSection" }; NetworkNav.Click += NavigateSection;
        QuestionnaireNav = new() { Tag = "QuestionnaireSection" }; QuestionnaireNav.Click += NavigateSection;
        CheckNav = new() { Tag = "CheckSection" }; CheckNav.Click += NavigateSection;
        ResultNav = new() { Tag = "ResultSection", IsEnabled = false }; ResultNav.Click += NavigateSection;
        HeaderArtwork = new(); HeaderPromise = new();
        DockPanel sidebar = new();
        DockPanel.SetDock(ReferenceSidebarBottom, Dock.Bottom);
        sidebar.Children.Add(ReferenceSidebarBottom);
        sidebar.Children.Add(Stack(CompanyNav, NetworkNav, QuestionnaireNav, CheckNav, ResultNav, HeaderArtwork, HeaderPromise));

        FreeInfo = new();
        CompanyIntro = new();
        NewCompany = new() { Content = "Nova firma", IsChecked = true }; NewCompany.Checked += ModeChanged;
        ExistingCompany = new() { Content = "Postojeća firma" }; ExistingCompany.Checked += ModeChanged;
        CompanyModeSelector = Row(NewCompany, ExistingCompany);
        CompanyModeBar = new() { Child = CompanyModeSelector };
        CompanyCode = new(); CompanyCode.TextChanged += CompanyCodeChanged;
        CodeEntry = Stack(CompanyCode); CodeEntry.Visibility = Visibility.Collapsed;
        CompanyName = new(); TaxId = new(); City = new(); ContactName = new(); Email = new(); Phone = new();
        Location = new() { IsEditable = true }; Location.KeyUp += LocationInputChanged;
        CompanyNext = new() { Tag = "QuestionnaireSection" }; CompanyNext.Click += NextStep;
        CompanyValidation = new();
        LocationHint = new();
        Country = new(); Country.Items.Add(new ComboBoxItem { Tag = "ME", Content = "Crna Gora" }); Country.Items.Add(new ComboBoxItem { Tag = "RS", Content = "Srbija" }); Country.SelectedIndex = 0; Country.SelectionChanged += CountryChanged;
        PostalCode = new(); Address = new(); EmployeeCount = new(); EstimatedDeviceCount = new();
        ReferenceCompanyDetails = new() { Content = Stack(LocationHint, Country, PostalCode, Address, EmployeeCount, EstimatedDeviceCount) };
        CompanyFormPanel = new() { Child = Stack(CompanyIntro, CompanyModeBar, CodeEntry, CompanyName, TaxId, City, ContactName, Email, Phone, Location, CompanyNext, CompanyValidation, ReferenceCompanyDetails) };
        CompanyPromoTitle = new(); CompanyPromoCopy = new(); CompanyFlow = new();
        ReferenceCompanyBenefitIcon1 = new(); CompanyBenefit1 = new(); CompanyBenefitCopy1 = new();
        ReferenceCompanyBenefitIcon2 = new(); CompanyBenefit2 = new(); CompanyBenefitCopy2 = new();
        CompanyRansomwareTitle = new(); CompanyRansomwareCopy = new();
        CompanyPromo = new() { Child = Stack(CompanyPromoTitle, CompanyPromoCopy, CompanyFlow, ReferenceCompanyBenefitIcon1, CompanyBenefit1, CompanyBenefitCopy1, ReferenceCompanyBenefitIcon2, CompanyBenefit2, CompanyBenefitCopy2, CompanyRansomwareTitle, CompanyRansomwareCopy) };
        CompanyComposition = Split(CompanyFormPanel, CompanyPromo);
        CompanyComposition.SizeChanged += CompanyCompositionSizeChanged;
        CompanySection = new() { Content = CompanyComposition };
        CompanySection.Expanded += SectionExpanded;

        QuestionnaireHint = new(); QuestionCount = new();
        Questions = new(); Questions.SizeChanged += QuestionCardsSizeChanged;
        NetworkInlineTitle = new(); NetworkIntro = new();
        NetworkSelected = new();
        NetworkSelected.Checked += NetworkChanged;
        NetworkSelected.Unchecked += NetworkChanged;
        NetworkAdapterChoice = new(); NetworkAuthorized = new();
        NetworkOptions = Row(NetworkAdapterChoice, NetworkAuthorized); NetworkOptions.Visibility = Visibility.Collapsed;
        NetworkNext = new() { Tag = "CheckSection" }; NetworkNext.Click += NextStep;
        NetworkSection = new() { Content = Stack(NetworkInlineTitle, NetworkIntro, NetworkSelected, NetworkOptions, NetworkNext) };
        QuestionsNext = new() { Tag = "CheckSection" }; QuestionsNext.Click += NextStep;
        ReferenceQuestionPromo = new();
        ReferenceQuestionGrid = Split(Stack(QuestionnaireHint, QuestionCount, Questions, NetworkSection, QuestionsNext), ReferenceQuestionPromo);
        ReferenceQuestionGrid.SizeChanged += ReferenceQuestionSizeChanged;
        QuestionnaireSection = new() { Content = ReferenceQuestionGrid };
        QuestionnaireSection.Expanded += SectionExpanded;

        ComputerAgeChoice = new(); Consent = new();
        foreach (string age in new[] { "UNDER_5", "FIVE_PLUS", "UNKNOWN" }) ComputerAgeChoice.Items.Add(new ComboBoxItem { Tag = age });
        ScanButton = new(); ScanButton.Click += Scan;
        RetryButton = new() { Visibility = Visibility.Collapsed }; RetryButton.Click += Retry;
        IntegrationsButton = new(); IntegrationsButton.Click += (_, _) => ZennoRio.Security.LocalUI.LocalIntegrationDialog.Show(this, false);
        ScanLaunchControls = Stack(ComputerAgeChoice, Consent, ScanButton, RetryButton, IntegrationsButton);
        ScanPageTitle = new(); ScanWarning = new();
        ScanHeadline = new(); ScanCounter = new();
        // UpdatePhaseGroups refills the phase list, so the headline and counter stand beside it.
        ScanPhaseGroups = new();
        AcceptedRingSegments = new() { Width = 300, Height = 300 };
        ProgressScale = new();
        ProgressHalo = new() { RenderTransform = ProgressScale };
        ProgressArc = new();
        ProgressTipPulseScale = new(); ProgressTipPosition = new();
        ProgressTip = new() { Width = 14, Height = 14, Fill = ColorBrush("#0064FF"), RenderTransform = new TransformGroup { Children = { ProgressTipPulseScale, ProgressTipPosition } } };
        ReferenceGaugeArtwork = new() { Width = 300, Height = 300 };
        ReferenceGaugeArtwork.Children.Add(ProgressHalo);
        ReferenceGaugeArtwork.Children.Add(ProgressArc);
        ReferenceGaugeArtwork.Children.Add(ProgressTip);
        ProgressChart = new();
        OrbitRotation = new();
        ProgressOrbit = new() { RenderTransform = OrbitRotation };
        ScanPercent = new(); RingStatus = new();
        ScanLoadingDots = Stack(Dot(), Dot(), Dot()); ScanLoadingDots.Orientation = Orientation.Horizontal;
        ScanRingView = new() { Child = Layer(AcceptedRingSegments, ReferenceGaugeArtwork, ProgressChart, ProgressOrbit, Stack(ScanPercent, RingStatus, ScanLoadingDots)) };
        ScanElapsed = new(); Progress = new(); ScanContext = new();
        CancelButton = new() { Visibility = Visibility.Collapsed }; CancelButton.Click += Cancel;
        ScanMainGrid = Row(Stack(ScanHeadline, ScanCounter, ScanPhaseGroups), Stack(ScanRingView, ScanElapsed, Progress, ScanContext, CancelButton)); ScanMainGrid.ColumnDefinitions.Add(new ColumnDefinition());
        ScanMainCard = new() { Child = ScanMainGrid };
        ScanConfiguration = new();
        ScanNetworkDevices = new(); NetworkActivityLabel = new();
        // The activity feed keeps only its newest rows, so the network view sits in the configuration card.
        ScanConfigurationCard = new() { Child = Stack(ScanConfiguration, ScanNetworkDevices, NetworkActivityLabel) };
        ScanActivity = new();
        ScanActivityCard = new() { Child = ScanActivity };
        ScanCockpitGrid = Rows(Row(ScanMainCard, ScanConfigurationCard, ScanActivityCard));
        ScanCockpitGrid.SizeChanged += ScanCockpitSizeChanged;
        ScanSteps = new();
        ScanDashboard = new() { Child = Stack(ScanPageTitle, ScanWarning, ScanCockpitGrid, ScanSteps) };
        CompletionMark = new(); CompletionTitle = new(); CompletionText = new();
        ViewResultButton = new(); ViewResultButton.Click += ViewResult;
        CompletionSubtext = new();
        CompletionOverlay = new() { Child = Stack(CompletionMark, CompletionTitle, CompletionText, ViewResultButton, CompletionSubtext), Visibility = Visibility.Collapsed };
        ScanStage = Layer(ScanDashboard, CompletionOverlay);
        Status = new();
        CheckSection = new() { Content = Stack(ScanLaunchControls, ScanStage, Status) };
        CheckSection.Expanded += SectionExpanded;

        AcceptedCompletedTitle = new(); AcceptedCompletedCopy = new();
        ScoreCaption = new(); ResultScoreArc = new(); Score = new(); AcceptedScoreNumber = new();
        ResultBox = new() { Child = Stack(ScoreCaption, Layer(ResultScoreArc, Score, AcceptedScoreNumber)) };
        ReferenceRiskSymbol = new(); Risk = new();
        ReferenceRiskFrame = new() { Child = Stack(ReferenceRiskSymbol, Risk) };
        ReferenceResultDeviceIcon = new(); Counts = new(); ResultTower = new(); ResultWarning = new(); ReferenceTowerPromise = new();
        ReferenceConfigurationIcon = new(); ResultConfigTitle = new(); ResultConfiguration = new();
        ResultConfigurationCard = new() { Child = Stack(ReferenceConfigurationIcon, ResultConfigTitle, ResultConfiguration) };

        SalesTitle = new(); SalesText = new();
        ReportBenefits = new();
        PdfFloat = new();
        PdfMotif = new() { RenderTransform = PdfFloat };
        PdfStage = Layer(PdfMotif);
        OfferHeadline = new(); AcceptedPriceLabel = new(); PriceAmount = new(); AcceptedPriceVatNote = new();
        ReportRequestGlowShadow = new();
        ReportRequestGlowLayer = new() { Effect = ReportRequestGlowShadow };
        OfferScale = new();
        ReportRequestButton = new() { RenderTransform = OfferScale };
        ReportRequestButton.Click += RequestReport;
        ReportRequestButton.IsEnabledChanged += ReportRequestEnabledChanged;
        ReportRequestGlowHost = Layer(ReportRequestGlowLayer, ReportRequestButton);
        OfferFootnote = new();
        ReportRequestStatus = new();
        RequestDot1 = Dot(); RequestDot2 = Dot(); RequestDot3 = Dot();
        ReportRequestDots = Stack(RequestDot1, RequestDot2, RequestDot3);
        ReportRequestDots.Orientation = Orientation.Horizontal;
        ReportRequestExplanation = new();
        ReportRequestFrame = new() { Child = Stack(ReportRequestStatus, ReportRequestDots, ReportRequestExplanation), Visibility = Visibility.Collapsed };
        DownloadProformaButton = new() { Visibility = Visibility.Collapsed }; DownloadProformaButton.Click += DownloadProforma;
        ReferenceResultPhoneIcon = new(); SalesContact = new();
        OfferActions = Stack(OfferHeadline, AcceptedPriceLabel, PriceAmount, AcceptedPriceVatNote, ReportRequestGlowHost, OfferFootnote, ReportRequestFrame, DownloadProformaButton, ReferenceResultPhoneIcon, SalesContact);
        SalesGrid = Rows(Row(ReportBenefits, PdfStage, OfferActions));
        SalesGrid.SizeChanged += SalesSizeChanged;
        SalesCard = new() { Child = Stack(SalesTitle, SalesText, SalesGrid) };
        // The sales and configuration cards are placed in the hero grid by ResultSizeChanged.
        ResultHeroGrid = Row(Row(Stack(ResultBox, ReferenceRiskFrame, ReferenceResultDeviceIcon, Counts), Stack(ResultTower, ResultWarning, ReferenceTowerPromise)), SalesCard);
        ResultHeroGrid.Children.Add(ResultConfigurationCard);
        ResultHeroGrid.SizeChanged += ResultSizeChanged;

        TeamCtaEyebrow = new(); TeamCtaTitle = new(); TeamCtaBody = new(); TeamCtaRansomwareChip = new(); TeamCtaMaintenanceChip = new();
        TeamCtaPhoneIcon = new(); TeamCtaContactTitle = new(); TeamCtaPhone = new(); TeamCtaEmail = new();
        TeamCtaContact = new() { Child = Stack(TeamCtaPhoneIcon, TeamCtaContactTitle, TeamCtaPhone, TeamCtaEmail) };
        TeamCtaGrid = Rows(Split(Stack(TeamCtaEyebrow, TeamCtaTitle, TeamCtaBody, TeamCtaRansomwareChip, TeamCtaMaintenanceChip), TeamCtaContact));
        TeamCtaCard = new() { Child = TeamCtaGrid };
        TeamCtaCard.SizeChanged += TeamCtaSizeChanged;

        CompanyCodeCaption = new(); FinalCompanyCode = new(); CompanyCodeHelp = new();
        NewScanButton = new(); NewScanButton.Click += Scan;
        CompanyCodeCard = new() { Child = Stack(CompanyCodeCaption, FinalCompanyCode, CompanyCodeHelp, NewScanButton) };
        ResultSection = new() { Content = Stack(AcceptedCompletedTitle, AcceptedCompletedCopy, ResultHeroGrid, TeamCtaCard, CompanyCodeCard) };
        ResultSection.Expanded += SectionExpanded;

        ReferenceWorkStack = Stack(FreeInfo, CompanySection, QuestionnaireSection, CheckSection, ResultSection);
        WorkspaceScroll = new() { Content = ReferenceWorkStack };

        FooterCaption = new(); FooterSupport = new(); FooterLegal = new();
        ReferenceScannerFooter = new() { Child = Layer(FooterCaption, FooterSupport, FooterLegal) };

        Grid body = new();
        body.ColumnDefinitions.Add(ReferenceSidebarColumn);
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.Children.Add(sidebar);
        Grid.SetColumn(WorkspaceScroll, 1);
        body.Children.Add(WorkspaceScroll);

        Grid root = new();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(ReferenceScannerHeader);
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Grid.SetRow(ReferenceScannerFooter, 2);
        root.Children.Add(ReferenceScannerFooter);
        root.SizeChanged += CompanyViewportSizeChanged;
        Content = root;

        // FindName resolves the navigation tags and the validation's field names in this scope.
        NameScope.SetNameScope(this, new NameScope());
        foreach ((string name, FrameworkElement element) in new (string, FrameworkElement)[] {
            (nameof(CompanySection), CompanySection), (nameof(QuestionnaireSection), QuestionnaireSection), (nameof(NetworkSection), NetworkSection), (nameof(CheckSection), CheckSection), (nameof(ResultSection), ResultSection),
            (nameof(CompanyCode), CompanyCode), (nameof(CompanyName), CompanyName), (nameof(TaxId), TaxId), (nameof(City), City), (nameof(ContactName), ContactName), (nameof(Email), Email), (nameof(Location), Location) }) {
            element.Name = name;
            RegisterName(name, element);
        }
    }

    /// <summary>
    /// The same node can be reached through both the logical and the visual tree, and the visited
    /// set stops it from being processed or recursed into twice.
    /// </summary>
    void ApplyLocalization(DependencyObject node, HashSet<DependencyObject> visited) {
        if (!visited.Add(node)) {
            return;
        }
        // A tag has the form "loc:" followed by three texts split by '|'. LanguageIndex picks one
        // of them, so "loc:a|b|c" with index 2 gives "c".
        if (node is FrameworkElement element && element.Tag is string tag && tag.StartsWith("loc:", StringComparison.Ordinal)) {
            // StringSplitOptions.None keeps empty parts, so "loc:a||c" still yields three texts
            // and the middle one is empty.
            string[] texts = tag[4..].Split('|', StringSplitOptions.None);
            // A tag with any count of texts other than three is skipped and leaves the control's
            // text unchanged.
            if (texts.Length == 3) {
                string text = texts[LanguageIndex];
                if (element is TextBlock textBlock) {
                    textBlock.Text = text;
                } else if (element is ContentControl contentControl) {
                    contentControl.Content = text;
                }
            }
        }
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) {
            ApplyLocalization(child, visited);
        }
        // VisualTreeHelper accepts only visual nodes, so content elements reached through the
        // logical tree are not walked here.
        if (node is System.Windows.Media.Visual) {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) {
                ApplyLocalization(VisualTreeHelper.GetChild(node, i), visited);
            }
        }
    }
    /// <summary>
    /// Blank or whitespace input means the count was left out and yields null. Otherwise the
    /// trimmed text must be an integer from 0 to 100000 inclusive: " 25 " gives 25, while "-1" or
    /// "abc" throws with the label as the message so the caller can name the field.
    /// </summary>
    internal static int? ParseOptionalCount(string value, string label) {
        if (string.IsNullOrWhiteSpace(value)) {
            return null;
        }
        if (!int.TryParse(value.Trim(), out int count) || count < 0 || count > 100000) {
            throw new InvalidDataException(label);
        }
        return count;
    }
    /// <summary>
    /// Passes the window's current networkSelection, so the permit covers whatever network choice
    /// is stored when the tool asks.
    /// </summary>
    Task<IntegrationNetworkPermit> AuthorizeNetwork(IntegrationTool tool, CancellationToken token) {
        return api.AuthorizeIntegrationNetwork(tool, networkSelection, token);
    }
    /// <summary>
    /// Only the network navigation button takes the new text; calls for any other button change
    /// nothing.
    /// </summary>
    void SetNavigationText(Button button, string value) {
        if (button == NetworkNav) {
            button.Content = value;
        }
    }
    static bool? ReadBooleanFact(string key, IEnumerable<ObservationCandidate> facts) {
        // Takes the first fact with a matching key. A missing fact, a non-value node or a value
        // that is not a boolean all yield null.
        JsonValue fact = facts.FirstOrDefault(x => x.Key == key)?.Value as JsonValue;
        return fact is not null && fact.TryGetValue(out bool value) ? value : null;
    }
    internal static void ApplyGlow(FrameworkElement target, string color, bool animate, double maxOpacity = .85, double minOpacity = .28, double minBlur = 15, double maxBlur = 31, double duration = 1.2) {
        // An existing drop shadow is reused and any other effect is replaced by a new one with
        // zero depth.
        DropShadowEffect effect = target.Effect as DropShadowEffect ?? new() { ShadowDepth = 0 };
        target.Effect = effect;
        // Clearing both animations first lets the plain values set below take effect instead of
        // being hidden by an earlier animation.
        effect.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        effect.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
        effect.Color = (Color)ColorConverter.ConvertFromString(color);
        effect.Opacity = .26;
        effect.BlurRadius = 15;
        // Without animation the glow stays at opacity .26 and blur 15; otherwise both properties
        // loop between the given bounds over the given duration.
        if (!animate) return;
        effect.BeginAnimation(DropShadowEffect.OpacityProperty, Loop(minOpacity, maxOpacity, duration, true));
        effect.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Loop(minBlur, maxBlur, duration, true));
    }
    /// <summary>
    /// Returns the value only when the key holds a string that is not blank. A null row, a missing
    /// key, a non-string value or a blank string yields null, and the text is returned untrimmed.
    /// </summary>
    internal static string ReadText(JsonObject row, string key) => (row?[key] as JsonValue)?.TryGetValue(out string value)==true&&!string.IsNullOrWhiteSpace(value) ? value : null;
}
