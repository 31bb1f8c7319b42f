/*
 * Builds the desktop agent's cockpit dashboard as one vertical WPF StackPanel from a single status
 * snapshot, judged against the supplied `now` instead of the system clock. The sections are
 * stacked in order: the health header, four meter tiles, a two-column middle area (computer
 * configuration beside warnings and protection state), the network panel, the disk capacity panel
 * and a footer. Each section checks how old its source timestamp is before showing a value, and
 * stale data falls back to placeholder text. The two callbacks are wired to buttons that appear
 * only when a callback is passed. A local `arrange` function reflows the layout whenever the
 * panel's width changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ZennoRio.Security.UI;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Security.Agent.Desktop;

internal static class AgentCockpitView
{
    /// <summary>
    /// Returns a new element tree on every call. A null status is allowed and shows "no data"
    /// placeholders throughout. When `history` is omitted, the trend is built from the current
    /// meter sample alone.
    /// </summary>
    public static FrameworkElement Create(LocalAgentStatus? status, DateTimeOffset now, IReadOnlyList<EndpointMeters>? history = null, Action? openNetwork = null, Action? refresh = null)
    {
        // Top-level meters take precedence. Endpoint meters are used only when the status has none
        // of its own.
        var meters = status?.Meters ?? status?.Endpoint?.Meters;
        // A timestamp counts as current only if it exists, is not later than `now`, and is at most
        // `age` old. For example, with now at 12:00 and a 20-minute age, 11:45 passes, while 11:30
        // and 12:05 both fail.
        bool current(DateTimeOffset? at, TimeSpan age) => at is { } value && value <= now && now - value <= age;
        // The sparkline data keeps only samples from the last 20 minutes, capped at the newest
        // 120. If there is neither history nor a current meter sample, the trend is empty.
        var trend = (history ?? (meters is null ? [] : new[] { meters }))
            .Where(m => current(m.At, TimeSpan.FromMinutes(20)))
            .TakeLast(120)
            .ToArray();
        var body = new StackPanel();
        body.Children.Add(AgentVisuals.Health(status, now));

        var tiles = new UniformGrid { Columns = 4, Margin = new Thickness(0, 8, -12, 10), VerticalAlignment = VerticalAlignment.Top };
        // Each tile receives null instead of the reading when the latest sample is older than 20
        // minutes. The trend selector still plots whatever fresh history exists.
        tiles.Children.Add(CockpitElements.Meter("CPU", current(meters?.At, TimeSpan.FromMinutes(20)) ? meters?.Cpu : null, "%", 0, trend, m => m.Cpu));
        tiles.Children.Add(CockpitElements.Meter("RAM", current(meters?.At, TimeSpan.FromMinutes(20)) ? meters?.Ram : null, "%", 1, trend, m => m.Ram));
        tiles.Children.Add(CockpitElements.Meter("Disk " + meters?.Drive?.TrimEnd('\\'), current(meters?.At, TimeSpan.FromMinutes(20)) ? meters?.Disk : null, "%", 2, trend, m => m.Disk));
        // Temperature applies its own freshness rule. For history points, each sample is judged
        // against its own timestamp, so every past reading counts as fresh at the moment it was
        // taken.
        tiles.Children.Add(CockpitElements.Meter("Temperatura CPU", TemperatureFreshness.Value(meters, now), "°C", 3, trend, m => TemperatureFreshness.Value(m, m.At)));
        // Only tiles returned as Border get the tighter padding. Any other element type keeps its
        // default.
        foreach (var tile in tiles.Children.OfType<Border>())
            tile.Padding = new Thickness(17, 5, 17, 10);
        body.Children.Add(tiles);

        var middle = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var configContent = new Grid();
        configContent.Children.Add(CockpitElements.ConfigurationSummary(status?.Endpoint, now));

        // The summary is wrapped in a Grid before it goes into the panel, and it receives the
        // endpoint inventory together with `now` so it can apply its own age checks.
        var configPanel = CockpitElements.Panel("Konfiguracija računara", configContent);
        configPanel.MinHeight = 286;
        configPanel.Margin = new Thickness(0, 0, 20, 0);
        middle.Children.Add(configPanel);

        var attention = new StackPanel();
        // Adds one amber warning row (icon column plus title and detail) to the attention stack.
        // Every warning below is produced through this helper.
        void card(string title, string detail)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(AgentReferenceIcons.Warning(36));
            var text = new StackPanel();
            text.Children.Add(CockpitElements.Text(title, 16, true, "#AE7108"));
            text.Children.Add(CockpitElements.Text(detail, 13, false, "#7D8DA4"));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            attention.Children.Add(new Border { Child = row, Background = CockpitElements.Paint("#FFFAE9"), BorderBrush = CockpitElements.Paint("#F8ECC6"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8) });
        }
        // The restart warning requires the endpoint inventory to be within the inventory refresh
        // window, so an old report of a pending restart is not shown.
        if (status?.Endpoint?.PendingRestart == true && current(status.Endpoint.At, InventoryRefresh.FreshFor))
            card("Sistemsko ažuriranje čeka restart", "Windows je prijavio nezavršeno sistemsko ažuriranje.");
        // Nearly-full disk warnings depend on the same 20-minute meter freshness. When the meters
        // are stale, the loop runs over an empty array and no disk warning appears.
        foreach (var volume in current(meters?.At, TimeSpan.FromMinutes(20)) ? status?.Volumes ?? [] : [])
            if (volume.UsedPercent >= 90)
                card("Disk " + volume.Drive + " je skoro pun", $"Zauzeto {volume.UsedPercent:0.#}% · oslobodite prostor.");
        if (status?.OperationalState(now) == "DEGRADED")
            card("Neki podaci nisu dostupni", "Veza radi, ali deo nadzora trenutno nema potvrđene podatke.");
        // The incident count is shown only when the health data is under 20 minutes old and
        // reports at least one incident.
        if (current(status?.HealthAt, TimeSpan.FromMinutes(20)) && status?.Incidents > 0)
            card("Otvorena upozorenja u Cloud-u", status.Incidents + " · Detalji i status su u ZennoRio Cloud-u.");
        // This check runs before the protection rows are added. So when the placeholder text
        // appears, it sits above the antivirus and firewall rows.
        if (attention.Children.Count == 0)
            attention.Children.Add(CockpitElements.Text(status is null ? "Nema podataka" : "Nema novih upozorenja iz potvrđenih podataka", 12, false, "#64748B"));
        var warnings = CockpitElements.Panel("Bezbednost i stanje sistema", attention);
        Grid.SetColumn(warnings, 1);
        middle.Children.Add(warnings);
        body.Children.Add(middle);
        var configCard = configPanel;
        var warningCard = warnings;
        // Both middle panels share the same padding, and it is set after both have been created.
        warningCard.Padding = configCard.Padding = new Thickness(20, 10, 20, 4);

        var protectionProfile = new StackPanel();
        // Two fixed rows are built, antivirus first and then firewall. Each row pairs a display
        // name with its raw protection state.
        foreach (var (name, value) in new[] { ("Antivirus", status?.Protection?.Antivirus), ("Firewall", status?.Protection?.Firewall) })
        {
            // The raw state, or "UNKNOWN" when missing, is filtered through the protection
            // object's visibility rule against the health timestamp. Without a protection object,
            // the state stays "UNKNOWN".
            var state = status?.Protection?.Visible(value ?? "UNKNOWN", status.HealthAt, now) ?? "UNKNOWN";
            // Only "OK" counts as ready. Any other state, including "ATTENTION", uses the neutral
            // colors and the "not fully confirmed" text.
            var protectionReady = state == "OK";
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            row.Children.Add(AgentReferenceIcons.Protection(name == "Antivirus", protectionReady, 34));
            var text = new StackPanel();
            text.Children.Add(CockpitElements.Text(name, 15, true, protectionReady ? "#0C7342" : "#48678D"));
            // The antivirus product name is taken from the endpoint only while the inventory is
            // fresh. Otherwise a "name not confirmed" label replaces it. The firewall row always
            // shows the fixed Windows Firewall label.
            string product = name == "Antivirus"
                ? (current(status?.Endpoint?.At, InventoryRefresh.FreshFor) ? status.Endpoint.Antivirus ?? "Antivirus nije potvrđen" : "Naziv antivirusa nije potvrđen")
                : "Windows Firewall";
            text.Children.Add(CockpitElements.Text(product, 16, true, "#172640"));
            var protectionState = CockpitElements.Text(protectionReady ? name == "Antivirus" ? "Antivirus zaštita je aktivna." : "Zaštitni zid je uključen." : "Nema potpune potvrde zaštite.", 14, false, "#758DAE");
            protectionState.Margin = new Thickness(0, 4, 0, 0);
            text.Children.Add(protectionState);
            Grid.SetColumn(text, 1); row.Children.Add(text);
            var badge = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Known states map to their own badge labels. Any unrecognized value falls to "no
            // data".
            badge.Children.Add(CockpitElements.Text(state switch { "OK" => "●  Aktivan", "ATTENTION" => "Potrebna pažnja", "CRITICAL" => "Prioritetna provera", _ => "Nema podataka" }, 14, false, protectionReady ? "#138542" : "#7A8DA8"));
            // The real-time line appears only under the antivirus badge with fresh inventory. It
            // has three outcomes: on for true, off for false, and not confirmed for null.
            if (name == "Antivirus" && current(status?.Endpoint?.At, InventoryRefresh.FreshFor))
                badge.Children.Add(CockpitElements.Text(status?.Endpoint?.Realtime == true ? "Real-time zaštita" : status?.Endpoint?.Realtime == false ? "Real-time isključen" : "Real-time nije potvrđen", 13, false, "#758DAE"));
            Grid.SetColumn(badge, 2); row.Children.Add(badge);
            protectionProfile.Children.Add(new Border { Child = row, Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), BorderBrush = CockpitElements.Paint(protectionReady ? "#E0F3E5" : "#E2EAF5"), Background = CockpitElements.Paint(protectionReady ? "#F0FAF3" : "#F6F9FC"), Margin = new Thickness(0, 0, 0, 7) });
        }
        attention.Children.Add(protectionProfile);

        var network = status?.Network;
        // Local network access is allowed when the network section is enabled and LocalAllowed is
        // anything but an explicit false. A null LocalAllowed therefore counts as allowed.
        var localNetworkAllowed = network is { Enabled: true } && network.LocalAllowed != false;
        // The graph counts as visible only when local access is allowed, the last scan is at most
        // 45 minutes old, and at least one device is listed. A null device array compares as
        // false.
        bool graphVisible = localNetworkAllowed && current(status?.Network?.LastScan, TimeSpan.FromMinutes(45)) && status?.Devices?.Length > 0;
        var networkState = status?.NetworkCollectorState(now);
        var networkContent = new StackPanel();
        networkContent.Children.Add(AgentVisuals.Network(status, now));
        // The guidance text follows the collector state. "NOT_CONFIGURED" reads as off, and "PASS"
        // shows the observed count. "PARTIAL" shows the count only when the scan is still within
        // 45 minutes. Anything else reads as waiting for data.
        var networkGuidance = CockpitElements.Text(networkState == "NOT_CONFIGURED" ? "Isključen" : networkState == "PASS" ? "Opaženo " + status?.Network?.ObservedDevices : networkState == "PARTIAL" && current(status?.Network?.LastScan, TimeSpan.FromMinutes(45)) ? "Opaženo " + status?.Network?.ObservedDevices + " uređaja" : "Čeka podatke", 11, false, "#64748B");
        networkGuidance.Margin = new Thickness(0, 14, 0, 0);
        networkGuidance.Visibility = Visibility.Collapsed;
        networkContent.Children.Add(networkGuidance);
        Button? optionsButton = null;
        // The network options button exists only when a handler is supplied. Its look is
        // overridden below once it moves into the toolbar.
        if (openNetwork is not null)
        {
            var networkButton = new Button { Background = CockpitElements.Paint("#B2F239"), Foreground = CockpitElements.Paint("#172640"), Content = AgentReferenceIcons.NetworkControl(localNetworkAllowed), MinWidth = 0, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 12, 0, 0) };
            networkButton.Click += (_, _) => openNetwork();
            optionsButton = networkButton;
        }
        // The 44-unit top margin leaves room under the overlaid title when no graph is drawn.
        // `arrange` later recomputes this margin, including the bottom.
        networkContent.Margin = new Thickness(0, graphVisible ? 0 : 44, 0, 0);

        // Content, title and toolbar share one grid cell and overlap. They are told apart only by
        // their alignments.
        var networkPanelContent = new Grid();
        networkPanelContent.Children.Add(networkContent);
        // The title is excluded from hit testing, so clicks over it reach the network content
        // underneath.
        var networkTitle = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        networkTitle.Children.Add(CockpitElements.Icon(14, 29));
        var titleText = CockpitElements.Text("Mreža ovog računara", 18, true, "#172640");
        titleText.Margin = new Thickness(15, 0, 0, 0);
        titleText.VerticalAlignment = VerticalAlignment.Center;
        networkTitle.Children.Add(titleText);
        networkPanelContent.Children.Add(networkTitle);
        var networkTools = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        if (optionsButton is not null)
        {
            // Clearing the margin and background here replaces the styling from creation, because
            // the button now sits in the top-right toolbar.
            optionsButton.Margin = new Thickness(0);
            optionsButton.Background = Brushes.Transparent;
            optionsButton.Padding = new Thickness(12, 8, 12, 8);
            networkTools.Children.Add(optionsButton);
        }
        if (refresh is not null)
        {
            var refreshButton = new Button { Content = AgentReferenceIcons.RefreshContent(), Background = CockpitElements.Paint("#F6FBFF"), Foreground = CockpitElements.Paint("#006FFF"), BorderBrush = CockpitElements.Paint("#CFE3FB"), BorderThickness = new Thickness(1), MinWidth = 0, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(18, 0, 0, 0) };
            // Gives the icon-only refresh button an accessible name for UI Automation clients such
            // as screen readers.
            AutomationProperties.SetName(refreshButton, "Osveži");
            refreshButton.Click += (_, _) => refresh();
            networkTools.Children.Add(refreshButton);
        }
        networkPanelContent.Children.Add(networkTools);
        var networkPanel = new Border { Child = networkPanelContent, Padding = new Thickness(16), Background = CockpitElements.Paint("#FBFDFF"), BorderBrush = CockpitElements.Paint("#DCE5F2"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 0, 0) };
        body.Children.Add(networkPanel);

        var volumes = new UniformGrid { Columns = 2 };
        foreach (var volume in status?.Volumes ?? [])
        {
            // As with the tiles, disk usage is withheld when the meter sample is older than 20
            // minutes. Drive captions are still listed.
            var used = current(meters?.At, TimeSpan.FromMinutes(20)) ? volume.UsedPercent : null;
            var details = new StackPanel { Margin = new Thickness(15, 0, 15, 0) };
            var caption = new StackPanel { Orientation = Orientation.Horizontal };
            caption.Children.Add(CockpitElements.Text(volume.Drive.TrimEnd('\\'), 13, true, "#172640"));
            // Sizes are converted with 1024³ and rounded to whole gigabytes. For example, a 512
            // GiB capacity with 128 GiB free reads "(384 GB od 512 GB)". The bracket is omitted if
            // either byte count is missing.
            var capacity = CockpitElements.Text(used is null ? "Nema podataka" : $"{used:0.#}%" + (volume.CapacityBytes is { } cap && volume.FreeBytes is { } free ? $"  ({(cap - free) / 1024.0 / 1024 / 1024:0} GB od {cap / 1024.0 / 1024 / 1024:0} GB)" : ""), 13, false, "#607DA8");
            capacity.Margin = new Thickness(24, 0, 0, 0);
            caption.Children.Add(capacity);
            details.Children.Add(caption);
            var usage = new Grid();
            // The bar is drawn as two proportional columns, used and 100 − used. For example, 72.5
            // gives 72.5* against 27.5*. A null value gives 0* against 100*, which leaves the bar
            // empty.
            usage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(used ?? 0, GridUnitType.Star) });
            usage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - (used ?? 0), GridUnitType.Star) });
            // The fill turns orange from 90% up, matching the warning threshold above. A null
            // usage compares as false and stays blue.
            usage.Children.Add(new Border { Background = CockpitElements.Paint(used >= 90 ? "#F39A22" : "#1175FF"), CornerRadius = new CornerRadius(6) });
            details.Children.Add(new Border { Child = usage, Height = 12, Background = CockpitElements.Paint("#DDEBFA"), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 8, 0, 0), ClipToBounds = true });
            volumes.Children.Add(details);
        }
        if (volumes.Children.Count == 0)
            volumes.Children.Add(CockpitElements.Text("Diskovi još nisu očitani", 12, false, "#64748B"));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var storageTitle = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        storageTitle.Children.Add(CockpitElements.Icon(18, 29));
        var storageHeading = CockpitElements.Text("Diskovi i kapacitet", 17, true, "#172640");
        storageHeading.Margin = new Thickness(12, 0, 0, 0);
        storageTitle.Children.Add(storageHeading);
        grid.Children.Add(storageTitle);
        Grid.SetColumn(volumes, 1);
        volumes.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(volumes);
        var volumePanel = new Border { Child = grid, MinHeight = 92, Padding = new Thickness(17), CornerRadius = new CornerRadius(10), Background = CockpitElements.Paint("#FFFFFF"), BorderBrush = CockpitElements.Paint("#DCE5F2"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 12, 0, 0) };
        body.Children.Add(volumePanel);

        var footer = new Grid { Margin = new Thickness(0, 17, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The footer shows contact as confirmed only for "ONLINE". Inventory reads as read for
        // "PASS", partial for "PARTIAL", and waiting otherwise.
        var connectionState = status?.ConnectionState(now);
        var tasksState = status?.InventoryCollectorState(now);
        var connection = CockpitElements.Text((connectionState == "ONLINE" ? "Kontakt potvrđen" : "Čeka kontakt") + " · Inventar: " + (tasksState == "PASS" ? "Očitano" : tasksState == "PARTIAL" ? "Delimično" : "Čeka očitavanje"), 11, false, "#64748B");
        footer.Children.Add(connection);
        var openCount = CockpitElements.Text("Otvoreni incidenti: ", 11, false, "#64748B");
        footer.Visibility = Visibility.Collapsed;
        // The incident count uses the same 20-minute health freshness as the warning card, and
        // shows "unknown" when older.
        var openValue = CockpitElements.Text(current(status?.HealthAt, TimeSpan.FromMinutes(20)) ? status.Incidents.ToString() : "Nepoznato", 11, true, "#172640");
        var openFooter = new StackPanel { Orientation = Orientation.Horizontal };
        openFooter.Children.Add(openCount);
        openFooter.Children.Add(openValue);
        Grid.SetColumn(openFooter, 1);
        footer.Children.Add(openFooter);
        body.Children.Add(footer);

        // Recomputes the width-dependent layout. Below 720 the tiles drop to two columns. Below
        // 1100 the network toolbar moves to the bottom and content gains 50 units of bottom space,
        // or 68 with the options button. Below 850 the warnings panel drops under the
        // configuration panel. For example, at 800 all three changes apply.
        void arrange(double width)
        {
            tiles.Columns = width < 720 ? 2 : 4;
            bool narrowFooter = width < 1100;
            networkTools.VerticalAlignment = narrowFooter ? VerticalAlignment.Bottom : VerticalAlignment.Top;
            networkContent.Margin = new Thickness(0, graphVisible ? 0 : 44, 0, narrowFooter ? optionsButton is null ? 50 : 68 : 0);
            bool narrow = width < 850;
            // The loop runs over a single tuple. Row definitions are cleared first, so repeated
            // resizes do not pile up rows.
            foreach (var (grid, first, second) in new[] { (middle, (FrameworkElement)configCard, (FrameworkElement)warningCard) })
            {
                grid.RowDefinitions.Clear();
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // A zero-width second column together with row 1 stacks the warnings under the
                // configuration panel. The configuration margin set here replaces the earlier
                // 20-unit right margin.
                grid.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                Grid.SetColumn(second, narrow ? 0 : 1);
                Grid.SetRow(second, narrow ? 1 : 0);
                first.Margin = new Thickness(0, 0, narrow ? 0 : 16, narrow ? 16 : 0);
            }
        }
        body.SizeChanged += (_, e) => arrange(body.ActualWidth);
        // The initial call gives the wide layout before the first size event arrives. Exactly 1100
        // counts as wide, because every threshold uses "less than".
        arrange(1100);
        return body;
    }
}
