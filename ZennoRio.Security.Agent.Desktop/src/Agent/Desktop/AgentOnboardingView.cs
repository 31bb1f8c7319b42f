/*
 * Builds a WPF panel that links this computer to a company, either by creating a new company from
 * entered details or by looking up an existing one with an 8-digit code. The caller supplies
 * callbacks for status messages, the busy state, showing a company code and refreshing once an
 * attempt ends. Local variables captured by the closures (isNew, busy, lookupValid, suppress,
 * revision) tie together the mode buttons, the asynchronous code lookup and the save handler. On
 * load, a stored hint can prefill the code and switch to existing-company mode. Saving calls
 * Program.Associate and turns the returned status into a message.
 */
using System.Net.Mail; using System.Text.Json;
using System.Windows; using System.Windows.Controls; using System.Windows.Media;
using ZennoRio.SecurityCheck.Collectors;
namespace ZennoRio.Security.Agent.Desktop;
internal static class AgentOnboardingView
{
    internal static UIElement Create(Action<string> message, Func<Task> refresh, Action<bool> setBusy, Action<string> showCompanyCode)
    {
        var root = new StackPanel { MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 24) };
        root.Children.Add(new TextBlock { Text = "Povežite računar sa firmom", FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
        var lead = new TextBlock { Text = "Nova firma: unesite podatke. Postojeća firma: unesite njen kod.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        root.Children.Add(lead);
        var choice = new StackPanel { Orientation = Orientation.Horizontal };
        root.Children.Add(choice);
        var fresh = new Button { Content = "NOVA FIRMA", Margin = new Thickness(0, 0, 12, 16) };
        var existing = new Button { Content = "POSTOJEĆA FIRMA", Margin = new Thickness(0, 0, 0, 16) };
        choice.Children.Add(fresh); choice.Children.Add(existing);
        var newPanel = new Grid();
        newPanel.ColumnDefinitions.Add(new ColumnDefinition()); newPanel.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(newPanel);
        // Each Field call adds grid rows as needed and fills rows 0 to 2 across two columns. The
        // last argument becomes the box's MaxLength, for example 254 for the email and 40 for the
        // tax number.
        TextBox name = Field(newPanel, "Naziv firme *", 0, 0, 200), tax = Field(newPanel, "PIB / poreski broj *", 0, 1, 40),
            city = Field(newPanel, "Grad *", 1, 0, 100), contact = Field(newPanel, "Kontakt osoba *", 1, 1, 160),
            email = Field(newPanel, "Kontakt email *", 2, 0, 254), phone = Field(newPanel, "Telefon", 2, 1, 40);
        var country = new ComboBox { ItemsSource = new[] { "Crna Gora", "Srbija" }, SelectedIndex = 0, MinWidth = 300, HorizontalAlignment = HorizontalAlignment.Left };
        var countryBlock = new StackPanel();
        countryBlock.Children.Add(new TextBlock { Text = "Država", FontWeight = FontWeights.SemiBold });
        countryBlock.Children.Add(country);
        // Field only created rows 0 to 2, so row 3 is added here before the country selector is
        // placed in it; its column defaults to 0.
        newPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(countryBlock, 3); newPanel.Children.Add(countryBlock);
        var oldPanel = new StackPanel { Visibility = Visibility.Collapsed };
        root.Children.Add(oldPanel);
        oldPanel.Children.Add(new TextBlock { Text = "Kod firme — svih 8 cifara", FontWeight = FontWeights.SemiBold });
        var code = new TextBox { MaxLength = 8, Width = 300, HorizontalAlignment = HorizontalAlignment.Left, FontSize = 22, Margin = new Thickness(0, 5, 0, 8) };
        oldPanel.Children.Add(code);
        var found = new TextBlock { Text = "Unesite kod firme koji ste dobili pri prvom povezivanju.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        oldPanel.Children.Add(found);
        root.Children.Add(new TextBlock { Text = "Lokacija računara", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 5) });
        var location = new TextBox { Text = "Glavna lokacija", MaxLength = 200, MinWidth = 300, FontSize = 15 };
        root.Children.Add(location);
        root.Children.Add(new TextBlock { Text = "Računar: " + Environment.MachineName, Margin = new Thickness(0, 10, 0, 10) });
        var save = new Button { Content = "SAČUVAJ I POVEŽI", Background = new SolidColorBrush(Color.FromRgb(174, 239, 69)), Margin = new Thickness(0, 10, 0, 10), MinWidth = 250 };
        root.Children.Add(save);
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) };
        root.Children.Add(detail);
        // lookupValid is true only after the current code has been looked up successfully.
        // suppress stops TextChanged from starting a lookup while the code is set from code.
        // revision counts lookups so that late responses are dropped.
        bool lookupValid = false; bool suppress = false; int revision = 0;
        // Mode switches are ignored while an association is running. Save stays enabled in
        // new-company mode, but in existing-company mode only after a valid lookup. Each switch
        // clears the detail text.
        bool isNew = true, busy = false; void mode(bool value) { if (busy) return; isNew = value; newPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed; oldPanel.Visibility = value ? Visibility.Collapsed : Visibility.Visible; fresh.Background = value ? new SolidColorBrush(Color.FromRgb(174, 239, 69)) : Brushes.White; existing.Background = value ? Brushes.White : new SolidColorBrush(Color.FromRgb(174, 239, 69)); save.IsEnabled = value || lookupValid; detail.Text = ""; }
        fresh.Click += (_, _) => mode(true); existing.Click += (_, _) => mode(false); mode(true);
        async Task find()
        {
            // Each call raises revision. If lookup 1 is still waiting when typing starts lookup 2,
            // lookup 1 later sees current 1 against revision 2 and leaves the UI alone. Save stays
            // disabled in existing mode until a lookup succeeds.
            int current = ++revision; lookupValid = false; save.IsEnabled = isNew;
            string value = code.Text.Trim();
            // Only exactly eight ASCII digits reach the network. For "1234567" the message reports
            // 7 characters, and a code with letters is rejected with its length shown.
            if (value.Length != 8 || value.Any(c => !char.IsAsciiDigit(c))) { found.Text = value.Length == 0 ? "Unesite kod firme." : $"Kod firme ima 8 cifara. Uneto: {value.Length}."; return; }
            found.Text = "Tražim firmu…";
            try
            {
                var response = await Program.Lookup(value);
                // The result is discarded if a newer lookup started or the box text changed during
                // the await.
                if (current != revision || code.Text != value) return;
                found.Text = "Firma: " + response["companyName"]?.GetValue<string>();
                var first = response["computers"]?.AsArray().FirstOrDefault();
                var locations = response["locations"]?.AsArray();
                // The location is chosen in this order: the first listed computer's location, then
                // the first entry in locations, then the default "Glavna lokacija".
                location.Text = first?["location"]?.GetValue<string>() ?? (locations?.Count > 0 ? locations[0]!.GetValue<string>() : "Glavna lokacija");
                lookupValid = true; save.IsEnabled = true;
            }
            catch { if (current != revision) return; found.Text = "Firma nije pronađena. Proverite svih 8 cifara ili izaberite Nova firma."; save.IsEnabled = isNew; }
        }
        // Every edit to the code box starts a lookup, except while suppress is set.
        code.TextChanged += async (_, _) => { if (!suppress) await find(); };
        root.Loaded += async (_, _) =>
        {
            try
            {
                var hint = CompanyDeviceIdentity.LoadHint();
                // The hint is applied only when the user has not typed a code yet. suppress keeps
                // the assignment below from firing its own lookup, and find is then called once,
                // explicitly, after the switch to existing mode.
                if (hint != null && code.Text.Length == 0)
                {
                    showCompanyCode(hint.CompanyCode);
                    suppress = true;
                    code.Text = hint.CompanyCode;
                    suppress = false;
                    location.Text = hint.LocationName;
                    mode(false);
                    await find();
                }
            }
            catch { detail.Text = "Unesite novu firmu ili kod postojeće firme."; }
        };
        save.Click += async (_, _) =>
        {
            // The busy flag blocks a second submit while an association is still running.
            if (busy) return; AgentCompanyDetails? company = null;
            // New mode builds the company details from the form. Phone is optional, and country
            // index 1 maps to "RS" while any other index maps to "ME". In existing mode, a code
            // without a valid lookup is looked up again, and saving stops if that still fails.
            if (isNew)
            {
                company = new AgentCompanyDetails(name.Text.Trim(), tax.Text.Trim(), city.Text.Trim(), contact.Text.Trim(), email.Text.Trim(), phone.Text.Trim(), country.SelectedIndex == 1 ? "RS" : "ME");
                // The five starred fields must be non-blank, and the email must be accepted by
                // MailAddress.TryCreate.
                if (new[] { company.CompanyName, company.TaxId, company.City, company.ContactName, company.ContactEmail }.Any(string.IsNullOrWhiteSpace) || !MailAddress.TryCreate(company.ContactEmail, out _)) { detail.Text = "Popunite obavezna polja i unesite ispravnu email adresu."; return; }
            }
            else if (!lookupValid) { await find(); if (!lookupValid) return; }
            if (string.IsNullOrWhiteSpace(location.Text)) { detail.Text = "Unesite lokaciju računara."; return; }
            // The whole panel is disabled so inputs cannot change mid-request. The finally block
            // re-enables it, clears busy and refreshes whether or not the call succeeds.
            busy = true; setBusy(true); root.IsEnabled = false;
            detail.Text = isNew ? "Kreiram firmu i povezujem računar…" : "Povezujem računar sa firmom…";
            message(detail.Text);
            try
            {
                // The company details are null in existing mode. The trimmed code text is sent in
                // both modes.
                var result = await Program.Associate(new(code.Text.Trim(), location.Text.Trim(), true, true, null, null, company, false));
                // ENROLLED is split by whether a heartbeat was confirmed. Any unlisted status is
                // shown raw after a generic prefix.
                detail.Text = result.Status switch
                {
                    "ENROLLED" when result.HeartbeatConfirmed => "Računar je povezan. Nadzor je aktivan.",
                    "ENROLLED" => "Računar je upisan. Čekam prvi kontakt sa Cloud-om…",
                    "PENDING" => "Računar čeka potvrdu tehničara u Cloud-u.",
                    "COMPANY_ALREADY_EXISTS" => "Firma sa tim poreskim brojem već postoji. Izaberite Postojeća firma i unesite njen kod.",
                    "CLOUD_UNAVAILABLE" => "Cloud nije odgovorio. Podaci su sačuvani za bezbedan ponovni pokušaj.",
                    "PENDING_ASSOCIATION_EXISTS" => "Prethodno povezivanje ovog računara još je u toku. Ne pravimo duplikat firme.",
                    "ASSOCIATION_CONFLICT" => "Lokacija ili identitet računara već su povezani. Proverite podatke firme.",
                    _ => "Povezivanje nije potvrđeno: " + result.Status
                };
                // When the result carries a company code, it is appended to the detail, replaces
                // the lead text and is passed to the caller so it can be reused on other
                // computers.
                if (result.CompanyCode is { } generatedCode) { detail.Text += $"\nKod firme: {generatedCode} — sačuvajte ga za sledeće računare."; lead.Text = "Kod firme: " + generatedCode; showCompanyCode(generatedCode); }
                message(detail.Text);
                // Only ENROLLED relabels the button; the panel is still re-enabled afterwards.
                if (result.Status == "ENROLLED") save.Content = "POVEZANO";
            }
            catch (Exception ex) { detail.Text = Program.AssociationError(ex); message(detail.Text); }
            finally { busy = false; setBusy(false); root.IsEnabled = true; await refresh(); }
        };
        return root;
    }
    /// <summary>
    /// Adds auto-height rows until the requested row exists, then places a label and text box in
    /// that cell. A left-column cell gets a 16-unit right margin as a gutter. Returns the box so
    /// the caller can read its text.
    /// </summary>
    static TextBox Field(Grid grid, string label, int row, int column, int maximum = 200)
    {
        while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var panel = new StackPanel { Margin = new Thickness(0, 0, column == 0 ? 16 : 0, 12) };
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 5) });
        var box = new TextBox { MinWidth = 300, MaxLength = maximum, FontSize = 15 }; panel.Children.Add(box);
        Grid.SetRow(panel, row); Grid.SetColumn(panel, column); grid.Children.Add(panel); return box;
    }
}
