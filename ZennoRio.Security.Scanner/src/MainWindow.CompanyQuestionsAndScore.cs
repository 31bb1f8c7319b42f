/*
 * Fills the company form from lookup or association JSON, builds the questionnaire cards from a
 * server definition, links this computer to a company before a scan, and renders the final score.
 * LoadQuestions fetches the definition and hands it to PresentQuestionDefinition, which records
 * each question in the shared questions list. After that, every answer change runs
 * RefreshAdaptive, which recomputes conditional visibility, the answered counter and the saved
 * draft. AssociateForScan sets the associated, inherited and finalCode fields. LoadQuestions later
 * reads inherited and ShowResult reads finalCode, so association has to complete first for both to
 * take effect.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text.Json.Nodes;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZennoRio.Security.Engine;
using ZennoRio.Security.UI;

namespace ZennoRio.Security.Scanner;

public partial class MainWindow
{
    /// <summary>
    /// Form fields are overwritten only when their key is present, and a key present with a null
    /// value clears the field to empty. A missing or null companyName keeps the current text. The
    /// count fields use ToString so that JSON numbers show as their text, while the other fields
    /// use GetValue&lt;string&gt;, which throws for a non-string value.
    /// </summary>
    void ApplyCompanyProfile(JsonObject found)
    {
        CompanyName.Text = found["companyName"]?.GetValue<string>() ?? CompanyName.Text;
        if (found.ContainsKey("taxId")) TaxId.Text = found["taxId"]?.GetValue<string>() ?? "";
        if (found.ContainsKey("city")) City.Text = found["city"]?.GetValue<string>() ?? "";
        if (found.ContainsKey("postalCode")) PostalCode.Text = found["postalCode"]?.GetValue<string>() ?? "";
        if (found.ContainsKey("contactName")) ContactName.Text = found["contactName"]?.GetValue<string>() ?? "";
        if (found.ContainsKey("contactEmail")) Email.Text = found["contactEmail"]?.GetValue<string>() ?? "";
        if (found.ContainsKey("contactPhone")) Phone.Text = found["contactPhone"]?.GetValue<string>() ?? "";
        if (found.ContainsKey("address")) Address.Text = found["address"]?.GetValue<string>() ?? "";
        if (found.ContainsKey("employeeCount")) EmployeeCount.Text = found["employeeCount"]?.ToString() ?? "";
        if (found.ContainsKey("estimatedDeviceCount")) EstimatedDeviceCount.Text = found["estimatedDeviceCount"]?.ToString() ?? "";
        var country = found["country"]?.GetValue<string>();
        // Only "RS" (index 1) and "ME" (index 0) change the selection; any other or missing
        // country leaves the current choice.
        if (country is "ME" or "RS") Country.SelectedIndex = country == "RS" ? 1 : 0;
    }

    /// <summary>
    /// Any failure, including a profile or locations shape error, is written to Status and
    /// swallowed, so AssociateForScan continues after a failed lookup.
    /// </summary>
    async Task LookupLocations(string? query)
    {
        try
        {
            var found = await api.Lookup(CompanyCode.Text, query, CancellationToken.None);
            ApplyCompanyProfile(found);
            knownLocations.Clear();
            // The payload must hold a "locations" array of strings. A missing array throws inside
            // the try and is reported through Status.
            knownLocations.AddRange(found["locations"]!.AsArray().Select(x => x!.GetValue<string>()));
            // The list opens only if there are locations, the company section is visible and focus
            // is inside the control, so a lookup started by code does not pop it open.
            Location.ItemsSource = knownLocations;
            Location.IsDropDownOpen = knownLocations.Count > 0
                && CompanySection.Visibility == Visibility.Visible && Location.IsKeyboardFocusWithin;
        }
        catch (Exception ex) { Status.Text = Safe(ex); }
    }
    async Task LoadQuestions()
    {
        // Current selections are captured by question code before the cards are rebuilt, so a
        // reload such as a language change keeps the user's answers.
        var previous = questions.Where(q => q.Box.SelectedItem is ComboBoxItem)
            .ToDictionary(q => q.Code, q => ((ComboBoxItem)q.Box.SelectedItem!).Tag!.ToString()!);
        ScanButton.IsEnabled = false;
        try
        {
            var language = Locale;
            var dto = await api.QuestionnaireDefinition(language, CancellationToken.None);
            // If the locale changed during the await, this response is stale and is dropped. The
            // Scan button stays disabled until a later call succeeds.
            if (language != Locale) return;
            // After association with a recorded questionnaire, the inherited answers replace
            // whatever was on screen.
            PresentQuestionDefinition(dto, inherited ? inheritedAnswers : previous);
            ApplyInheritedQuestions();
            RefreshAdaptive();
            ScanButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Status.Text = Safe(ex);
            // A failed load keeps scanning blocked, because the questions list may be empty or
            // incomplete.
            ScanButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// One card is built for each entry, in definition order. Each card is a Border tagged with the
    /// code, holding a heading and a row of label and combo box. The label's Tag points back to its
    /// card so RefreshAdaptive can hide the whole card.
    /// </summary>
    internal void PresentQuestionDefinition(
        JsonObject dto,
        IReadOnlyDictionary<string, string>? savedAnswers = null)
    {
        var answers = savedAnswers ?? new Dictionary<string, string>();
        questions.Clear();
        Questions.Children.Clear();
        const double labelWidth = 310;
        const double controlWidth = 300;
        const double answerBlockWidth = 700;
        // Each question must have code, text and options (each with code and label). A missing
        // required key throws.
        foreach (var node in dto["questions"]!.AsArray())
        {
            var q = node!.AsObject();
            var code = q["code"]!.GetValue<string>();
            var label = new TextBlock
            {
                Text = QuestionCopy(code, q["text"]!.GetValue<string>()), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12), FontSize = 14, FontWeight = FontWeights.Normal, MinHeight = 42
            };
            var box = new ComboBox { Tag = code };
            AutomationProperties.SetHelpText(box, T("Izaberite odgovor", "Izaberite odgovor", "Choose an answer"));
            var optionCodes = q["options"]!.AsArray().Select(x => x!["code"]!.GetValue<string>()).ToArray();
            foreach (var option in q["options"]!.AsArray())
                box.Items.Add(new ComboBoxItem { Content = option!["label"]!.GetValue<string>(), Tag = option["code"]!.GetValue<string>() });
            string? whenCode = null; string[] whenValues = [];
            // visibleWhen makes the question conditional. For example, {code:"A",
            // in:["YES","PARTLY"]} shows it only while question A's selected option code is one of
            // those.
            if (q["visibleWhen"] is JsonObject when)
            {
                whenCode = when["code"]!.GetValue<string>();
                whenValues = when["in"]!.AsArray().Select(x => x!.GetValue<string>()).ToArray();
            }
            var card = new Border
            {
                Background = ColorBrush("#FFFFFF"), BorderBrush = ColorBrush("#E0EAF7"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(18, 15, 18, 15), MinHeight = 70,
                Width = answerBlockWidth, Margin = new Thickness(0, 0, 0, 8)
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // These widths are starting values; ResizeQuestionCards recalculates them from the
            // actual panel width.
            label.MinHeight = 0; label.Width = labelWidth;
            box.Width = controlWidth;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(0, 0, 16, 0);
            row.Children.Add(label); row.Children.Add(box);
            box.VerticalAlignment = VerticalAlignment.Center;
            card.Tag = code; label.Tag = card;
            var cardContent = new StackPanel();
            cardContent.Children.Add(new Border { Child = ReferenceQuestionHeading(code) });
            // The row must stay the second child, because ResizeQuestionCards reads Children[1] as
            // the row.
            cardContent.Children.Add(row);
            card.Child = cardContent;
            Questions.Children.Add(card);
            questions.Add(new(code, label.Text, optionCodes, whenCode, whenValues, box, label));
        }
        // Restore the previous answers, falling back to the saved draft.
        foreach (var question in questions)
        {
            // A code missing from both sources is left unselected. A saved code that matches no
            // option makes FirstOrDefault return null, which clears the selection.
            if (!answers.TryGetValue(question.Code, out var savedAnswer)
                && !api.ResumeDraft.TryGetValue(question.Code, out savedAnswer))
                continue;
            question.Box.SelectedItem = question.Box.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(x => x.Tag?.ToString() == savedAnswer);
        }
        // Handlers are attached only after restoring, so restoring answers does not trigger one
        // refresh per question; a single refresh follows instead.
        foreach (var q in questions) q.Box.SelectionChanged += (_, _) => RefreshAdaptive();
        RefreshAdaptive(); ResizeQuestionCards();
    }


    void QuestionCardsSizeChanged(object sender, SizeChangedEventArgs e) => ResizeQuestionCards();
    /// <summary>
    /// A width under 1 means layout has not happened yet. Side-by-side layout needs more than 650.
    /// At 800: card 797, label min(310, 360) = 310, box min(300, 430) = 300. At 300: stacked, label
    /// 260, box min(300, 255) = 255.
    /// </summary>
    void ResizeQuestionCards()
    {
        var width = Questions.ActualWidth;
        if (width < 1) return;
        const double controlWidth = 300;
        foreach (var card in Questions.Children.OfType<Border>())
        {
            card.Width = Math.Max(180, width - 3);
            if (card.Child is not StackPanel rowsPanel) continue;
            if (rowsPanel.Children[1] is not StackPanel row) continue;
            var sideBySide = width > 650;
            row.Orientation = sideBySide ? Orientation.Horizontal : Orientation.Vertical;
            var label = row.Children.OfType<TextBlock>().FirstOrDefault();
            if (label is null) continue;
            label.Width = sideBySide ? Math.Min(310, width * .45) : Math.Max(180, width - 40);
            label.Margin = new Thickness(0, 0, sideBySide ? 16 : 0, sideBySide ? 0 : 8);

            foreach (var wrap in row.Children.OfType<WrapPanel>())
                wrap.MaxWidth = Math.Max(140, sideBySide ? width - label.Width - 60 : width - 45);
            // Only boxes with an explicit positive width are resized; an auto (NaN) width fails
            // the > 0 comparison.
            foreach (var box in row.Children.OfType<ComboBox>().Where(b => b.Width > 0))
                box.Width = Math.Max(140, Math.Min(controlWidth, sideBySide ? width - label.Width - 60 : width - 45));
        }
        if (ReferenceQuestionGrid is not null)
        {
            // Below 900, the third column and the 20-unit gap column shrink to zero and the second
            // child is collapsed.
            var compactContext = ReferenceQuestionGrid.ActualWidth < 900;
            ReferenceQuestionGrid.ColumnDefinitions[2].Width = compactContext ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            ReferenceQuestionGrid.ColumnDefinitions[1].Width = new GridLength(compactContext ? 0 : 20);
            ((FrameworkElement)ReferenceQuestionGrid.Children[1]).Visibility = compactContext ? Visibility.Collapsed : Visibility.Visible;
        }
    }
    /// <summary>
    /// Questions are evaluated in list order against the controlling question's current selection.
    /// Clearing a hidden box that had a selection raises SelectionChanged, which re-enters this
    /// method and so re-evaluates questions that depend on it.
    /// </summary>
    void RefreshAdaptive()
    {
        foreach (var question in questions)
        {
            // A visibleWhen code that names no loaded question makes First throw.
            bool Visible() => question.WhenCode is null
                || questions.First(x => x.Code == question.WhenCode).Box.SelectedItem is ComboBoxItem selected
                && question.WhenValues.Contains(selected.Tag?.ToString());
            var visible = Visible();
            question.Label.Visibility = question.Box.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (question.Label.Tag is Border card) card.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Hidden questions lose their answer, so stale answers are neither counted nor saved.
            if (!visible) question.Box.SelectedIndex = -1;
        }
        RefreshReferenceQuestionGroups();
        var visibleQuestions = questions.Where(q => q.Box.Visibility == Visibility.Visible).ToArray();
        // Only visible questions count. For example, with 10 questions, 2 hidden and 5 of the rest
        // answered, the counter reads 5 of 8.
        QuestionCount.Text = T($"Odgovoreno {visibleQuestions.Count(q => q.Box.SelectedItem is ComboBoxItem)} od {visibleQuestions.Length}", $"Odgovoreno {visibleQuestions.Count(q => q.Box.SelectedItem is ComboBoxItem)} od {visibleQuestions.Length}", $"Answered {visibleQuestions.Count(q => q.Box.SelectedItem is ComboBoxItem)} of {visibleQuestions.Length}");
        // save the answered visible questions to the draft
        api.SaveDraft(questions.Where(q => q.Box.Visibility == Visibility.Visible && q.Box.SelectedItem is ComboBoxItem)
            .ToDictionary(q => q.Code, q => ((ComboBoxItem)q.Box.SelectedItem!).Tag!.ToString()!));
    }
    /// <summary>
    /// Returns at once after a successful association. Checks run in order: form validation, a
    /// non-empty location, then, for an existing company, a code of exactly 8 ASCII digits.
    /// </summary>
    async Task AssociateForScan(CancellationToken ct)
    {
        if (associated) return;
        if (!ValidateCompanyForm()) throw new InvalidDataException(CompanyValidation.Text);
        var existing = ExistingCompany.IsChecked == true;
        var location = Location.Text.Trim();
        if (location.Length == 0)
            throw new InvalidDataException(T("Unesite lokaciju računara.", "Unesite lokaciju računara.", "Enter this computer's location."));
        if (existing && (CompanyCode.Text.Length != 8 || CompanyCode.Text.Any(c => !char.IsAsciiDigit(c))))
            throw new InvalidDataException(T("Kod firme mora imati 8 cifara.", "Kod firme mora imati 8 cifara.", "The company code must contain 8 digits."));

        Status.Text = T("Povezivanje firme i računara…", "Povezivanje firme i računara…", "Linking the company and computer…");
        // For an existing company, the profile and known locations are refreshed first, so the
        // new-location decision below compares against current data.
        if (existing) await LookupLocations(null);
        await api.Start(CountryCode, Locale, ct, reusePendingNewCompany: true);
        var association = await api.AssociationSummary(ct);
        // If the server already reports an association, it is recovered and restored instead of
        // creating or linking again.
        if (association["associated"]?.GetValue<bool>() == true)
        {
            api.RecoverAssociation(association);
            await RestoreAssociation(false);
            return;
        }
        if (association["companySubmitted"]?.GetValue<bool>() == true)
            ApplyCompanyProfile(association);
        if (!existing)
        {
            // A new company needs name, tax number, city, contact and email; phone, address,
            // postal code and counts are optional.
            if (new[] { CompanyName.Text, TaxId.Text, City.Text, ContactName.Text, Email.Text }.Any(string.IsNullOrWhiteSpace))
                throw new InvalidDataException(T("Unesite naziv, PIB, grad, kontakt osobu i email.", "Unesite naziv, PIB, grad, kontakt osobu i email.", "Enter the company name, tax number, city, contact person and email."));
            // The MailAddress constructor throws for a malformed address, and that error is turned
            // into a validation message.
            try { _ = new System.Net.Mail.MailAddress(Email.Text); }
            catch { throw new InvalidDataException(T("Kontakt email nije ispravan.", "Kontakt email nije ispravan.", "The contact email is invalid.")); }
            await api.NewCompany(CompanyName.Text, TaxId.Text, City.Text, ContactName.Text, Email.Text, Phone.Text, Address.Text, ct, PostalCode.Text,
                ParseOptionalCount(EmployeeCount.Text, T("Broj zaposlenih mora biti cijeli broj.", "Broj zaposlenih mora biti ceo broj.", "Employee count must be a whole number.")),
                ParseOptionalCount(EstimatedDeviceCount.Text, T("Broj uređaja mora biti cijeli broj.", "Broj uređaja mora biti ceo broj.", "Device count must be a whole number.")));
        }
        // The comparison is ordinal and case-sensitive, so "Office" versus a known "office" counts
        // as a new location to create.
        var locationCreate = !knownLocations.Any(x => x.Equals(location, StringComparison.Ordinal));
        JsonObject? response = null;

        // The local function stores into response so both attempts below share the same result
        // variable.
        async Task Connect(bool acceptSimilarLocation)
        {
            response = await api.AssociateScan(existing ? CompanyCode.Text : null, location, locationCreate, acceptSimilarLocation, ct);
        }

        Status.Text = T("Povezivanje računara…", "Povezivanje računara…", "Linking this computer…");
        try
        {
            await Connect(acceptSimilarLocation: false);
        }
        // the server reports a similar existing location: ask before creating a new one
        catch (ScannerApiException ex) when (ex.Code == "LOCATION_SIMILAR")
        {
            // Declining throws and stops the scan. Accepting retries once with the similar
            // location allowed.
            if (MessageBox.Show(T("Postoji slična lokacija. Želite li ipak kreirati novu?", "Postoji slična lokacija. Želite li ipak kreirati novu?", "A similar location exists. Create a new one anyway?"), T("Slična lokacija", "Slična lokacija", "Similar location"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                throw new InvalidOperationException(T("Izaberite postojeću lokaciju ili unesite drugi naziv.", "Izaberite postojeću lokaciju ili unesite drugi naziv.", "Choose an existing location or enter another name."));
            await Connect(acceptSimilarLocation: true);
        }
        // inherited decides whether LoadQuestions uses the inherited answers. finalCode is shown
        // and reused after the result.
        inherited = response!["questionnaireRecorded"]!.GetValue<bool>(); finalCode = response["companyCode"]!.GetValue<string>();
        associated = true;
        UpdateSiteHeader();
        // The summary is fetched again after linking, so the profile and inherited answers reflect
        // the completed association.
        var summary = await api.AssociationSummary(ct);
        ApplyCompanyProfile(summary);
        ReadInheritedAnswers(summary);
        ApplyInheritedQuestions();
    }

    async Task ShowResult(CancellationToken ct)
    {
        var result = await api.Result(ct);
        UpdateScanModule(new ScanModuleProgress("UPLOAD", "FINISHED", "COMPLETED"));
        // Progress is forced to a fixed 100 once the result has arrived.
        Progress.IsIndeterminate = false; Progress.Value = 100; SetProgress(100);
        ScanHeadline.Text = T("Provjera završena", "Provera završena", "Check completed");
        PresentScore(result);
        Counts.Text = T("Pregled vašeg računara je spreman. Detaljan izvještaj donosi konkretne preporuke za poboljšanje.","Pregled vašeg računara je spreman. Detaljan izveštaj donosi konkretne preporuke za poboljšanje.","Your computer overview is ready. The detailed report provides actionable recommendations.");
        RevealCompletedScan(); UpdateOfferText();
        // The final code becomes the existing-company code, so a following scan links to the same
        // company.
        if (finalCode is not null) { FinalCompanyCode.Text = finalCode; CompanyCodeCard.Visibility = Visibility.Collapsed; CompanyCode.Text = finalCode; ExistingCompany.IsChecked = true; }
        // Hiding the retry button here keeps it hidden after a scan that succeeded.
        RetryButton.Visibility = Visibility.Collapsed; // only a fully successful run offers the retry
        ScanButton.IsEnabled = true; NewScanButton.IsEnabled = true;
        Status.Text = T("Procjena je završena.", "Procena je završena.", "Assessment completed.");
    }
    /// <summary>
    /// A deep copy is stored because a JsonNode can have only one parent, and the caller keeps its
    /// own tree. The score is valid only when it reads as an int from 0 to 100. For example, 87
    /// shows "87 / 100", while 120 or a non-integer shows "— / 100" with a null risk.
    /// </summary>
    internal void PresentScore(JsonObject result)
    {
        displayedScore = (JsonObject)result.DeepClone();
        var valid = result["overallScore"] is JsonValue valueNode
            && valueNode.TryGetValue<int>(out var score)
            && score is >= 0 and <= 100;
        // With an invalid score, risk is null, so every risk-based colour below falls to the grey
        // default.
        var risk = valid ? result["riskLabel"]?.ToString() : null;
        Score.Text = valid ? $"{result["overallScore"]} / 100" : "— / 100";
        AcceptedScoreNumber.Text = valid ? result["overallScore"]!.ToString() : "—";
        Risk.Text = valid ? RiskLabel(risk) : T("OCJENA NIJE POTVRĐENA", "OCENA NIJE POTVRĐENA", "SCORE NOT CONFIRMED");
        var (color, background) = risk switch
        {
            "GOOD" => ("#176B50", "#EDF7F0"),
            "ATTENTION" => ("#96621A", "#FFF6E6"),
            "HIGH_RISK" => ("#EC1228", "#FFF1F4"),
            "CRITICAL" => ("#EC1228", "#FFF0F3"),
            _ => ("#52667C", "#F2F5F8")
        };
        // The inlines replace the plain Text so the "/ 100" suffix can have its own size and
        // colour.
        Score.Inlines.Clear();
        Score.Inlines.Add(new Run(valid ? result["overallScore"]!.ToString() : "—"));
        Score.Inlines.Add(new Run(" / 100") { FontSize = 16, Foreground = ColorBrush("#60758D") });
        // numericScore is null for an invalid score, and the ring receives that null.
        var numericScore = valid && double.TryParse(result["overallScore"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var scorePercent)
            ? scorePercent
            : (double?)null;
        var scoreProgressColor = risk switch
        {
            "ATTENTION" => "#FFA41C",
            "GOOD" => "#6BC52B",
            "HIGH_RISK" or "CRITICAL" => "#FF304D",
            _ => "#A3B3CA"
        };
        UpdateAcceptedScoreRing(numericScore, scoreProgressColor);
        Score.Foreground = ColorBrush(color);
        ResultTower.Content = TowerIcon(color);
        ResultWarning.Content = Outline("M12,2 L23,22 1,22 Z M12,8 L12,14 M12,17 L12,18", 60, color);
        // The "is ... or ..." pattern binds before &&, so this reads as valid and one of the three
        // warning labels.
        ResultWarning.Visibility = valid && risk is "ATTENTION" or "HIGH_RISK" or "CRITICAL" ? Visibility.Visible : Visibility.Collapsed;
        Risk.Foreground = ColorBrush(color);
        ReferenceRiskFrame.Background = ColorBrush(background);
        ReferenceRiskSymbol.Visibility = valid ? Visibility.Visible : Visibility.Collapsed;
        // GOOD shows the status mark. Any other label, including an unrecognised one, shows the
        // warning outline in that label's colour.
        ReferenceRiskSymbol.Content = risk == "GOOD"
            ? ZennoRio.Security.UI.CockpitElements.StatusMark(true) : Outline(
            "M12,2 L23,22 1,22 Z M12,8 L12,14 M12,17 L12,18", 25, color);
        ResultBox.Background = ColorBrush("#FFFFFF");
        ResultBox.BorderBrush = ColorBrush("#D0E3F6");
    }
}
