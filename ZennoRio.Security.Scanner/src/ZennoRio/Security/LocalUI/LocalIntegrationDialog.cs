/*
 * Builds and runs a modal WPF editor for the local list of integration sources, each held as an
 * IntegrationTool: file-based tools, HTTPS API services, a registry, NUT, SNMP and TCP network
 * devices, and a CSV export. Show loads the stored tools and the network adapters, then passes
 * them to Create with a persist callback that writes to the agent or the scanner store. Create
 * keeps a working list of tools as local state shared by its closures. Selecting a list entry
 * copies a tool into the form; Save builds a tool from the form, validates it with the rest and
 * persists; Remove persists the list without the selected entry. Several provider-change handlers
 * show, hide or enable form sections and rewrite the shared secret label, and the order in which
 * they are registered decides which label wins.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ZennoRio.SecurityCheck.Collectors.Integrations;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.LocalUI;

/// <summary>
/// Has no fields; each dialog's data lives in the closures that Create builds.
/// </summary>
public static class LocalIntegrationDialog
{
    /// <summary>
    /// The agent flag picks both the loader used here and the saver called by the persist callback.
    /// </summary>
    public static void Show(Window owner, bool agent)
    {
        IntegrationTool[] configured;
        try
        {
            // Loading happens before any window exists, so a failed read never reaches the editor.
            configured = agent
                ? LocalIntegrationInventory.LoadForAgent()
                : LocalIntegrationInventory.Load();
        }
        catch
        {
            // On any load failure a message is shown and no dialog is built, so a store that could
            // not be read is never overwritten with an empty list.
            MessageBox.Show(owner,
                "Konfiguracija nije bezbedno pročitana. Nije promenjena. Proverite lokalnu dijagnostiku i prava pristupa.",
                "ZennoRio · integracije");
            return;
        }
        NetworkAdapter[] adapters;
        // Failing to enumerate adapters is not fatal: the dialog opens with an empty adapter
        // choice, and network sources saved then get a null NetworkInterfaceId.
        try { adapters = NetworkMetadata.Adapters(); }
        catch { adapters = Array.Empty<NetworkAdapter>(); }

        // ShowDialog blocks until the window closes, but each save or removal inside goes through
        // the callback at once, not on close.
        Create(
            owner,
            configured,
            tools =>
            {
                // The callback always receives the whole inventory array, never a single changed
                // entry.
                if (agent)
                    LocalIntegrationInventory.SaveForAgent(tools);
                else
                    LocalIntegrationInventory.SaveForScanner(tools);
            },
            adapters).ShowDialog();
    }

    /// <summary>
    /// Builds the window without showing it. The persist callback receives the complete new array
    /// on each save or removal, and adapters defaults to an empty list when null.
    /// </summary>
    public static Window Create(
        Window owner,
        IntegrationTool[] configured,
        Action<IntegrationTool[]> persist,
        NetworkAdapter[]? adapters = null)
    {
        // Working copy of the inventory. Save and Remove assign a new list to this variable
        // instead of changing it in place, so a failed persist can put the previous list back.
        var tools = configured.ToList();
        var dialog = new Window
        {
            Owner = owner,
            Title = "ZennoRio · backup, SMART i mrežni izvori",
            Width = 680,
            Height = 760,
            MinWidth = 540,
            MinHeight = 500,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            Background = Brushes.WhiteSmoke
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        // A single StackPanel inside a ScrollViewer keeps every expanded section reachable when
        // the window is resized down to its 540x500 minimum.
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock
        {
            Text = "Lokalni izvori · backup, SMART i mrežni",
            FontSize = 23,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text =
                "Povežite postojeći restic, Kopia, smartctl, Duplicati, UrBackup, Veeam VBR 13, NetBox 4.4 registar, Acronis Task Manager v2 preko lokalnog gateway-a, Macrium SiteManager Computers CSV izvoz, NUT UPS server ili SNMP uređaj. ZennoRio koristi ograničeno očitavanje. Listing kopija nije potvrđen test oporavka. Lozinke ostaju zaštićene na ovom računaru. NUT koristi samo izabrani lokalni server, port 3493 i GET VAR; ne daje komande za gašenje ili promenu podešavanja. NUT server može biti NAS i nije sam po sebi UPS. SNMP koristi read-only očitavanje tačno odabranog uređaja na portu 161. Automatski LLDP/CDP profili čitaju samo jednu kolonu indeksa (GETNEXT) i do 4 reda suseda, sekvencijalno, najviše 8 sekundi. Ne prate susede, ne pretražuju IP adrese i nemaju SET komande. SNMPv3 authPriv koristi SHA-256 i AES-128 sa postojećim read-only korisnikom. Stariji v2c community režim je nešifrovan; nema automatskog prelaska između režima. Ne unosite lozinku administratora.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 16)
        });
        // Entries follow the order of tools, and SelectedIndex is used directly as an index into
        // tools, so refresh must rebuild the items whenever tools changes.
        var list = new ListBox { MinHeight = 70, MaxHeight = 140 };
        panel.Children.Add(list);
        // field and sectionField append a label and a box at call time, so the order of these
        // calls is the on-screen order.
        var id = field("Naziv integracije (jedinstveni ID)");
        id.MaxLength = 40;
        panel.Children.Add(new TextBlock { Text = "Alat", Margin = new Thickness(0, 12, 0, 4) });
        // Items are raw provider code strings; SelectedItem is compared with codes such as "SNMP"
        // throughout, and the first code starts selected.
        var provider = new ComboBox
        {
            ItemsSource = LocalIntegrationInventory.Providers,
            SelectedIndex = 0,
            Padding = new Thickness(8)
        };
        panel.Children.Add(provider);
        var labelTemplate = new FrameworkElementFactory(typeof(TextBlock));
        // The template runs each code through ProviderLabelConverter for display only;
        // SelectedItem stays the raw code.
        labelTemplate.SetBinding(TextBlock.TextProperty, new Binding { Converter = new ProviderLabelConverter() });
        provider.ItemTemplate = new DataTemplate { VisualTree = labelTemplate };
        var executable = field("Lokalni .exe fajl");
        var browse = new Button
        {
            Content = "Izaberi .exe",
            Padding = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 0)
        };
        panel.Children.Add(browse);
        // The picked path only fills the text box; the file is checked and fingerprinted only when
        // Save runs.
        browse.Click += (_, _) =>
        {
            var picker = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Lokalni alat (*.exe)|*.exe", CheckFileExists = true
            };
            // ShowDialog returns a nullable bool, so a cancelled picker (false or null) leaves the
            // box unchanged.
            if (picker.ShowDialog(dialog) == true) executable.Text = picker.FileName;
        };
        var repository = field("restic: lokalni/UNC repozitorijum");
        var configuration = field("Kopia: lokalni konfiguracioni fajl");
        // Text is parsed only on save and kept only for SMARTCTL; MaxLength 3 bounds it to three
        // characters such as "255".
        var disk = field("smartctl: broj fizičkog diska (0–255)");
        disk.MaxLength = 3;
        // The label is rewritten by updateSource, updateSnmpVersion, updateMeshVisibility and
        // updateMacriumVisibility to name whatever secret the chosen provider uses.
        var secretLabel = new TextBlock { Text = "Lozinka repozitorijuma (prazno čuva postojeću)", Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(secretLabel);
        // One password box serves every provider's secret. An empty box on save reuses the stored
        // secret under the matching rules in the Save handler.
        var password = new PasswordBox { Padding = new Thickness(8), MaxLength = 4096 };
        panel.Children.Add(password);
        // Section shared by NUT, SNMP and TCP_AVAILABILITY; its IP, adapter and approval inputs
        // feed NetworkAddress, NetworkInterfaceId and NetworkApproved.
        var nutPanel = new StackPanel { Tag = "NetworkConfiguration", Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(nutPanel);
        nutPanel.Children.Add(new TextBlock { Text = "IP odobrenog uređaja na lokalnoj mreži" });
        var nutIp = new TextBox { Padding = new Thickness(8), MaxLength = 15 };
        nutPanel.Children.Add(nutIp);
        var nutNameLabel = new TextBlock { Text = "NUT: tačan naziv UPS-a iz postojeće konfiguracije", Margin = new Thickness(0, 8, 0, 4) };
        nutPanel.Children.Add(nutNameLabel);
        var nutName = new TextBox { Padding = new Thickness(8), MaxLength = 40 };
        nutPanel.Children.Add(nutName);
        nutPanel.Children.Add(new TextBlock { Text = "Aktivan mrežni adapter", Margin = new Thickness(0, 8, 0, 4) });
        // Displays each adapter's Label, while SelectedValue is its Id, which is what Save stores
        // and what list selection sets back.
        var nutAdapter = new ComboBox
        {
            ItemsSource = adapters ?? Array.Empty<NetworkAdapter>(),
            DisplayMemberPath = nameof(NetworkAdapter.Label),
            SelectedValuePath = nameof(NetworkAdapter.Id),
            Padding = new Thickness(8)
        };
        nutPanel.Children.Add(nutAdapter);
        var servicePortLabel = new TextBlock
        {
            Text = "Dostupnost servisa: tačan TCP port (1–65535). Jedan pokušaj, najviše 2 sekunde; ne potvrđuje zdravlje aplikacije.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 4)
        };
        nutPanel.Children.Add(servicePortLabel);
        // MaxLength 5 fits ports up to 65535. On save it is parsed with NumberStyles.None and the
        // invariant culture, so "443" gives 443 while " 443" or "+443" gives null.
        var servicePort = new TextBox { Tag = "ServicePort", Padding = new Thickness(8), MaxLength = 5 };
        nutPanel.Children.Add(servicePort);
        // Nested inside nutPanel, so it shows only when the network section is visible and the
        // provider is SNMP.
        var snmpPanel = new StackPanel();
        nutPanel.Children.Add(snmpPanel);
        snmpPanel.Children.Add(new TextBlock { Text = "SNMP profil · ograničena read-only očitavanja", Margin = new Thickness(0, 8, 0, 4) });
        // Keys are the profile codes saved in SnmpProfile and values are display text;
        // SelectedValue yields the key. SYSTEM is saved as null and read back as SYSTEM.
        var snmpProfile = new ComboBox
        {
            Tag = "SnmpProfile",
            ItemsSource = new[]
            {
                new KeyValuePair<string, string>("SYSTEM", "Opšti identitet uređaja · 7 GET upita"),
                new KeyValuePair<string, string>("PRINTER_GENERAL", "Štampač · prijavljeni identitet / stanje · 7 GET upita"),
                new KeyValuePair<string, string>("PRINTER_SUPPLY", "Štampač · izabrani potrošni materijal · 7 GET upita"),
                new KeyValuePair<string, string>("LLDP_NEIGHBORS", "LLDP · automatski susedi podešenog uređaja · do 4 reda / 8s"),
                new KeyValuePair<string, string>("CDP_NEIGHBORS", "Cisco CDP · automatski susedi podešenog uređaja · do 4 reda / 8s"),
                new KeyValuePair<string, string>("LLDP_NEIGHBOR", "LLDP · izabrani infrastrukturalni sused i port"),
                new KeyValuePair<string, string>("CDP_NEIGHBOR", "Cisco CDP · izabrani infrastrukturalni sused i port"),
                new KeyValuePair<string, string>("UPS_RFC1628", "UPS baterija / napajanje · RFC 1628 · 10 GET upita"),
                new KeyValuePair<string, string>("SYNOLOGY_SYSTEM", "Synology sistem · model / temperatura / ventilatori · 13 GET upita"),
                new KeyValuePair<string, string>("SYNOLOGY_DISK", "Synology izabrani disk · model / temperatura / health · 7 GET upita"),
                new KeyValuePair<string, string>("QNAP_SYSTEM_EX", "QNAP sistem · strukturisane temperature / CPU / RAM"),
                new KeyValuePair<string, string>("QNAP_VOLUME", "QNAP izabrani volumen · kapacitet / slobodno / SSD cache"),
                new KeyValuePair<string, string>("FORTIGATE_SYSTEM", "FortiGate · firmware, opterećenje i disk"),
                new KeyValuePair<string, string>("SYNOLOGY_RAID", "Synology skladišni prostor · stanje / slobodno / kapacitet · 6 GET upita")
            },
            SelectedValuePath = nameof(KeyValuePair<string, string>.Key),
            DisplayMemberPath = nameof(KeyValuePair<string, string>.Value),
            SelectedIndex = 0,
            Padding = new Thickness(8)
        };
        snmpPanel.Children.Add(snmpProfile);
        var snmpIndexLabel = new TextBlock
        {
            Text = "Tačan postojeći SNMP row index: Synology 0–1023, QNAP volumen 1–1023. Bez automatskog pretraživanja",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 4)
        };
        snmpPanel.Children.Add(snmpIndexLabel);
        // MaxLength 4 matches the largest index in the label, 1023. The range is not checked here,
        // and non-digit text saves as null.
        var snmpIndex = new TextBox { Tag = "SnmpIndex", Padding = new Thickness(8), MaxLength = 4 };
        snmpPanel.Children.Add(snmpIndex);
        var snmpRowLabel = new TextBlock
        {
            Text = "Tačan postojeći row index: LLDP timeMark.localPort.remoteIndex; CDP ifIndex.deviceIndex; štampač hrDeviceIndex; potrošni materijal hrDeviceIndex.supplyIndex. Bez pogađanja ili traversala. Ne unosi se IP suseda.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 4)
        };
        snmpPanel.Children.Add(snmpRowLabel);
        // Free-form dotted row text of up to 32 characters, saved only for the four row-indexed
        // profiles.
        var snmpRow = new TextBox { Tag = "SnmpRow", Padding = new Thickness(8), MaxLength = 32 };
        snmpPanel.Children.Add(snmpRow);
        // Shows the row field only for the two single-neighbor and two printer profiles, and the
        // numeric index only for SYNOLOGY_DISK, SYNOLOGY_RAID and QNAP_VOLUME. Save keeps SnmpRow
        // and SnmpIndex for exactly these sets, so a hidden field is never saved.
        void updateSnmpInput()
        {
            bool indexed = snmpProfile.SelectedValue as string is "LLDP_NEIGHBOR" or "CDP_NEIGHBOR" or "PRINTER_GENERAL" or "PRINTER_SUPPLY";
            snmpRowLabel.Visibility = snmpRow.Visibility = indexed ? Visibility.Visible : Visibility.Collapsed;
            bool synologyIndex = snmpProfile.SelectedValue as string is "SYNOLOGY_DISK" or "SYNOLOGY_RAID" or "QNAP_VOLUME";
            snmpIndexLabel.Visibility = snmpIndex.Visibility = synologyIndex ? Visibility.Visible : Visibility.Collapsed;
        }
        snmpProfile.SelectionChanged += (_, _) => updateSnmpInput();
        // Runs once at build time, so the preselected SYSTEM profile starts with both fields
        // hidden.
        updateSnmpInput();
        snmpPanel.Children.Add(new TextBlock { Text = "SNMP zaštita veze", Margin = new Thickness(0, 8, 0, 4) });
        // Only V3_AUTH_PRIV is saved explicitly; V2C is stored as null and mapped back to V2C on
        // load and in the secret-reuse checks.
        var snmpVersion = new ComboBox
        {
            Tag = "SnmpVersion",
            ItemsSource = new[]
            {
                new KeyValuePair<string, string>("V2C", "SNMP v2c · postojeća read-only community šifra · nešifrovano"),
                new KeyValuePair<string, string>("V3_AUTH_PRIV", "SNMPv3 authPriv · AES-128 · šifrovano")
            },
            SelectedValuePath = nameof(KeyValuePair<string, string>.Key),
            DisplayMemberPath = nameof(KeyValuePair<string, string>.Value),
            SelectedIndex = 0,
            Padding = new Thickness(8)
        };
        snmpPanel.Children.Add(snmpVersion);
        // Holds the v3-only authentication choice, user and privacy secret; collapsed while V2C is
        // selected.
        var v3Panel = new StackPanel();
        snmpPanel.Children.Add(v3Panel);
        v3Panel.Children.Add(new TextBlock { Text = "Autentikacija: ista kao na uređaju; SHA-256 preporučen", Margin = new Thickness(0, 8, 0, 4) });
        var snmpAuthentication = new ComboBox
        {
            Tag = "SnmpAuthentication",
            ItemsSource = new[]
            {
                new KeyValuePair<string, string>("SHA256", "SHA-256 · preporučeno"),
                new KeyValuePair<string, string>("SHA1", "SHA-1 · samo kompatibilnost sa starijim uređajem")
            },
            SelectedValuePath = nameof(KeyValuePair<string, string>.Key),
            DisplayMemberPath = nameof(KeyValuePair<string, string>.Value),
            SelectedIndex = 0,
            Padding = new Thickness(8)
        };
        v3Panel.Children.Add(snmpAuthentication);
        v3Panel.Children.Add(new TextBlock { Text = "SNMPv3: postojeći read-only korisnik (do 32 znaka)", Margin = new Thickness(0, 8, 0, 4) });
        var snmpUser = new TextBox { Tag = "SnmpUser", Padding = new Thickness(8), MaxLength = 32 };
        v3Panel.Children.Add(snmpUser);
        v3Panel.Children.Add(new TextBlock { Text = "SNMPv3: privacy šifra za AES-128 (8–128 znakova; prazno čuva postojeću)", Margin = new Thickness(0, 8, 0, 4), TextWrapping = TextWrapping.Wrap });
        var privacyPassword = new PasswordBox { Tag = "SnmpPrivacyPassword", Padding = new Thickness(8), MaxLength = 128 };
        v3Panel.Children.Add(privacyPassword);
        // Toggles the v3 panel and, only while the provider is SNMP, switches the secret label
        // between the v3 authentication secret and the v2c community, because the shared password
        // box holds a different secret for each version.
        void updateSnmpVersion()
        {
            bool authPriv = snmpVersion.SelectedValue as string == "V3_AUTH_PRIV";
            v3Panel.Visibility = authPriv ? Visibility.Visible : Visibility.Collapsed;
            if (provider.SelectedItem as string == "SNMP")
                secretLabel.Text = authPriv
                    ? "SNMPv3: authentication šifra za SHA-256 (8–128 znakova; prazno čuva postojeću)"
                    : "SNMP v2c: postojeća read-only community šifra (prazno čuva postojeću)";
        }
        snmpVersion.SelectionChanged += (_, _) => updateSnmpVersion();
        // The initial call collapses the v3 panel for the preselected V2C. The label changes only
        // if SNMP is already the provider.
        updateSnmpVersion();
        // Saved as NetworkApproved only for the three network providers; any other provider saves
        // false whatever the box shows.
        var nutApproved = new CheckBox
        {
            Content = "Dozvoljavam read-only očitavanje ovog uređaja na poslovnoj mreži", Margin = new Thickness(0, 8, 0, 4)
        };
        nutPanel.Children.Add(nutApproved);
        // First of the provider handlers. It sets enablement, section visibility and a default
        // secret label; the MeshCentral and Macrium handlers overwrite that label because they are
        // registered after it and run later.
        void updateSource()
        {
            string selected = provider.SelectedItem as string ?? "";
            bool networkSource = selected is "NUT" or "SNMP" or "TCP_AVAILABILITY";
            // These five inputs stay enabled only for file-based providers, meaning any code that
            // is neither a network source nor one of the listed API or export providers.
            foreach (var control in new Control[] { executable, browse, repository, configuration, disk })
                control.IsEnabled = !networkSource && selected is not ("DUPLICATI" or "VEEAM_VBR" or "URBACKUP" or "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL" or "MACRIUM_EXPORT");
            // Disabled only for the three providers that save no secret; SNMP keeps the box for
            // its community or authentication secret.
            password.IsEnabled = selected is not ("NUT" or "TCP_AVAILABILITY" or "MACRIUM_EXPORT");
            // Default label. SNMP gets the v2c text, which updateSnmpVersion below replaces when
            // v3 is chosen; MESHCENTRAL gets the generic API text, which updateMeshVisibility
            // replaces.
            secretLabel.Text = selected is "DUPLICATI" or "URBACKUP" or "VEEAM_VBR" or "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL"
                ? (selected == "ACRONIS_TASKS" ? "Acronis: postojeći read-only token; prazno čuva postojeći samo za isti gateway i obuhvat"
                    : selected == "NETBOX" ? "NetBox 4.4: postojeći read-only v1 token (40 hex znakova; prazno čuva postojeći)"
                    : "Backup API: postojeći read-only token (VBR: Backup Viewer) / UrBackup session (prazno čuva postojeći)")
                : selected == "SNMP" ? "SNMP v2c: postojeća read-only community šifra (prazno čuva postojeću)"
                : "Lozinka repozitorijuma (prazno čuva postojeću)";
            snmpPanel.Visibility = selected == "SNMP" ? Visibility.Visible : Visibility.Collapsed;
            nutPanel.Visibility = networkSource ? Visibility.Visible : Visibility.Collapsed;
            // Within the network section, the port field shows only for TCP_AVAILABILITY and the
            // UPS name only for NUT.
            servicePort.Visibility = servicePortLabel.Visibility = selected == "TCP_AVAILABILITY" ? Visibility.Visible : Visibility.Collapsed;
            nutName.Visibility = nutNameLabel.Visibility = selected == "NUT" ? Visibility.Visible : Visibility.Collapsed;
            // Called after the label reset above, so switching to SNMP while V3_AUTH_PRIV is
            // already chosen shows the v3 label rather than the v2c one.
            updateSnmpVersion();
        }
        provider.SelectionChanged += (_, _) => updateSource();
        // Initial call lays out the form for the first provider before any user selection.
        updateSource();
        var duplicatiPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(duplicatiPanel);
        // Section for the HTTPS API providers. Its visibility is set once here and then kept in
        // step by its own handler, registered after updateSource.
        duplicatiPanel.Visibility = (provider.SelectedItem as string) is "DUPLICATI" or "URBACKUP" or "VEEAM_VBR" or "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL" ? Visibility.Visible : Visibility.Collapsed;
        provider.SelectionChanged += (_, _) => duplicatiPanel.Visibility =
            (provider.SelectedItem as string) is "DUPLICATI" or "URBACKUP" or "VEEAM_VBR" or "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL"
                ? Visibility.Visible : Visibility.Collapsed;
        // apiBase, backupId and certificatePin are added in this order, each as a label followed
        // by a box, which fixes the child indices used in updateRegistryVisibility.
        var apiBase = sectionField(duplicatiPanel, "API: HTTPS lokalni servis, npr. https://127.0.0.1:8200/", 100);
        var backupId = sectionField(duplicatiPanel, "Duplicati / UrBackup: numerički ID; Veeam VBR: UUID posla (36 znakova)", 36);
        var certificatePin = sectionField(duplicatiPanel, "API: SHA-256 sertifikata lokalnog servisa (64 heksadecimalna znaka)", 64);
        duplicatiPanel.Children.Add(new TextBlock
        {
            Text = "VBR 13: jedan GET poslednje sesije izabranog posla (1.3-rev2, Backup Viewer token). Ne potvrđuje obuhvat ovog računara. Duplicati: dva GET metadata/log; UrBackup POST status/lastacts sa sesijom u telu, nikad u URL-u. Bez prijave, pokretanja ili menjanja posla. Potreban je postojeći token ili read-only UrBackup sesija ograničena na ovog klijenta; ne unosite administratorsku lozinku. ZennoRio ne šalje konfiguraciju, putanje ni poruke iz loga. Završetak posla ne dokazuje uspeh ili provereno vraćanje.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 4)
        });
        var registryPanel = new StackPanel { Tag = "NetBoxConfiguration", Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(registryPanel);
        // MaxLength 10 fits any positive int. Save parses with int.TryParse, and text that does
        // not parse, or that overflows int, becomes null.
        var registryDevice = sectionField(registryPanel, "NetBox: tačan numerički ID uređaja", 10);
        var registryInterface = sectionField(registryPanel, "NetBox: tačan ID interfejsa koji pripada ovom računaru", 10);
        var registryTenant = sectionField(registryPanel, "NetBox: tačan ID zakupca / klijenta", 10);
        registryPanel.Children.Add(new TextBlock
        {
            Text = "NetBox 4.4: samo dva GET očitavanja izabranih zapisa preko lokalnog HTTPS servisa. Primarni MAC mora pripadati aktivnom adapteru ovog računara. Naziv, IP i lokacija iz registra nisu trenutno očitane činjenice. Ručni nazivi se ne menjaju. Nema enumeracije, upisa ili prijave.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 4)
        });
        // Shows the registry section only for NETBOX and hides the backup ID, which NETBOX,
        // ACRONIS_TASKS and MESHCENTRAL do not save.
        void updateRegistryVisibility()
        {
            string? selected = provider.SelectedItem as string;
            registryPanel.Visibility = selected == "NETBOX" ? Visibility.Visible : Visibility.Collapsed;
            backupId.IsEnabled = selected is not ("NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL");
            // Children[2] is backupId's label and Children[6] is the explanatory text, counting
            // two children per sectionField call from apiBase. Inserting anything earlier into
            // duplicatiPanel shifts these indices, and the wrong element would be hidden.
            backupId.Visibility = selected is "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL" ? Visibility.Collapsed : Visibility.Visible;
            ((TextBlock)duplicatiPanel.Children[2]).Visibility = backupId.Visibility;
            duplicatiPanel.Children[6].Visibility = backupId.Visibility;
        }
        provider.SelectionChanged += (_, _) => updateRegistryVisibility();
        updateRegistryVisibility();
        // Section for ACRONIS_TASKS only. All five of its fields also take part in the token-reuse
        // check in Save.
        var activityPanel = new StackPanel { Tag = "AcronisConfiguration", Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(activityPanel);
        // Each tag string equals the name of the IntegrationTool property that the box is saved
        // into.
        var activityTenant = sectionField(activityPanel, "Acronis: tačan ID zakupca", 64, "ActivityTenantId");
        var activityUuid = sectionField(activityPanel, "Acronis: UUID istog zakupca", 36, "ActivityTenantUuid");
        var activityResource = sectionField(activityPanel, "Acronis: tačan resource ID ovog računara", 64, "ActivityResourceId");
        var activityPolicy = sectionField(activityPanel, "Acronis: tačan ID backup politike", 64, "ActivityPolicyId");
        var activityType = sectionField(activityPanel, "Acronis: dokumentovan tip aktivnosti za ovu politiku", 96, "ActivityType");
        activityPanel.Children.Add(new TextBlock
        {
            Text = "Task Manager v2: jedan ograničen GET aktivnosti poslednjih sedam dana preko već podešenog lokalnog HTTPS gateway-a. Potrebni su postojeći read-only token, tačni ID-jevi i naziv resursa jednak hostname-u ovog računara. ZennoRio ne kreira gateway, ne prijavljuje se i ne pokreće poslove. Rezultat aktivnosti nije dokaz obuhvata kopije ili testa vraćanja.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 4)
        });
        // Expression-bodied, so it only sets visibility and does not touch the secret label.
        void updateActivityVisibility()
            => activityPanel.Visibility = provider.SelectedItem as string == "ACRONIS_TASKS" ? Visibility.Visible : Visibility.Collapsed;
        provider.SelectionChanged += (_, _) => updateActivityVisibility();
        updateActivityVisibility();
        var meshPanel = new StackPanel { Tag = "MeshCentralConfiguration", Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(meshPanel);
        // An empty domain is saved as an empty string, not null, and is compared as such when
        // deciding whether to reuse the stored token.
        var meshDomain = sectionField(meshPanel, "MeshCentral domen (prazno za podrazumevani)", 32, "MeshDomain");
        var meshGroup = sectionField(meshPanel, "MeshCentral: ceo tačan mesh/domain/ID grupe", 128, "MeshGroupId");
        var meshNode = sectionField(meshPanel, "MeshCentral: ceo tačan node/domain/ID ovog računara", 128, "MeshNodeId");
        var meshUser = sectionField(meshPanel, "MeshCentral: postojeći namenski nalog samo za čitanje", 64, "MeshUsername");
        meshPanel.Children.Add(new TextBlock { Text = "Jedna lokalna TLS/WebSocket veza i samo nodes upit za ovu grupu i ovaj računar. Postojeći read-only token i sertifikat su obavezni. rname mora odgovarati hostname-u ovog računara. MeshAgent veza je zasebna činjenica i ne potvrđuje zdravlje ZennoRio Agenta. Nema shell-a, desktop-a, komandi, novih agenata ili promena servisa.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) });
        // Registered after updateSource, so for MESHCENTRAL its label replaces the generic API
        // label set there.
        void updateMeshVisibility()
        {
            bool mesh = provider.SelectedItem as string == "MESHCENTRAL";
            meshPanel.Visibility = mesh ? Visibility.Visible : Visibility.Collapsed;
            if (mesh) secretLabel.Text = "MeshCentral: postojeći token namenskog naloga samo za čitanje";
        }
        provider.SelectionChanged += (_, _) => updateMeshVisibility();
        updateMeshVisibility();
        var macriumPanel = new StackPanel { Tag = "MacriumConfiguration", Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(macriumPanel);
        // This path shares IntegrationTool.ConfigurationFile with the KOPIA configuration path;
        // Save and list selection choose the box by provider.
        var macriumFile = sectionField(macriumPanel, "Macrium SiteManager: postojeći lokalni Computers CSV izvoz", 512, "MacriumFile");
        var macriumSite = sectionField(macriumPanel, "Macrium: tačan Site Name iz tog izvora", 128, "MacriumSite");
        macriumPanel.Children.Add(new TextBlock { Text = "Čita se samo ovaj izvoz i tačan par site/hostname ovog računara. Nema prijave, pokretanja backup-a, Task Scheduler komandi, čitanja privatnih HTML logova, license-key upload-a ili mrežnog share-a. Datumi bez eksplicitne ISO8601 vremenske zone ostaju nepoznati; izvoz stariji od48h je označen. Ovo je prijavljeno stanje izvoza, ne potvrda poslovnog obuhvata ili testa vraćanja.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) });
        void updateMacriumVisibility()
        {
            bool macrium = provider.SelectedItem as string == "MACRIUM_EXPORT";
            macriumPanel.Visibility = macrium ? Visibility.Visible : Visibility.Collapsed;
            // Besides the label, the password box is emptied, so a secret typed before switching
            // to MACRIUM_EXPORT is not left in the box; Save stores no password for this provider.
            if (macrium)
            {
                secretLabel.Text = "Macrium CSV izvor ne koristi lozinku ili token";
                password.Clear();
            }
        }
        provider.SelectionChanged += (_, _) => updateMacriumVisibility();
        updateMacriumVisibility();
        // Status line rewritten by list selection, Save and Remove; it is the only place where
        // failures are reported.
        var state = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
        panel.Children.Add(state);
        // Rebuilds the entries from tools. Replacing ItemsSource clears the selection, so the form
        // keeps whatever was last loaded or typed.
        void refresh()
        {
            // TCP_AVAILABILITY gets a readable label; every other provider code is shown raw after
            // the Id.
            list.ItemsSource = tools.Select(t =>
                $"{t.Id} · {(t.Provider == "TCP_AVAILABILITY" ? "TCP servis · dostupnost" : t.Provider)}")
                .ToArray();
        }
        list.SelectionChanged += (_, _) =>
        {
            // Guards the -1 index raised when refresh replaces the items, and any index past the
            // end.
            if (list.SelectedIndex < 0 || list.SelectedIndex >= tools.Count) return;
            // Copies every stored field into the form, including fields the chosen provider does
            // not use; Save ignores those by provider.
            var tool = tools[list.SelectedIndex];
            id.Text = tool.Id;
            // When this changes the provider, its SelectionChanged handlers run at once and re-lay
            // out the sections before the remaining fields are filled.
            provider.SelectedItem = tool.Provider;
            executable.Text = tool.Executable;
            repository.Text = tool.Repository ?? "";
            configuration.Text = tool.ConfigurationFile ?? "";
            // Disk uses current-culture formatting, while the port uses the invariant culture,
            // matching how Save parses it.
            disk.Text = tool.DiskNumber?.ToString() ?? "";
            servicePort.Text = tool.ServicePort?.ToString(CultureInfo.InvariantCulture) ?? "";
            nutIp.Text = tool.NetworkAddress ?? "";
            nutName.Text = tool.UpsName ?? "";
            // If the stored Id is not among the current adapters, nothing is selected, and a later
            // save stores a null adapter Id.
            nutAdapter.SelectedValue = tool.NetworkInterfaceId;
            nutApproved.IsChecked = tool.NetworkApproved;
            // Null values are read back as SYSTEM and V2C because Save stores those two defaults
            // as null.
            snmpProfile.SelectedValue = tool.SnmpProfile ?? "SYSTEM";
            snmpIndex.Text = tool.SnmpIndex?.ToString() ?? "";
            snmpRow.Text = tool.SnmpRow ?? "";
            snmpVersion.SelectedValue = tool.SnmpVersion ?? "V2C";
            snmpAuthentication.SelectedValue = tool.SnmpAuthentication ?? "SHA256";
            snmpUser.Text = tool.SnmpUser ?? "";
            // Stored secrets are never loaded into the form. Both secret boxes are cleared, so an
            // empty box at save time means the stored value should be reused.
            privacyPassword.Clear();
            apiBase.Text = tool.ApiBase ?? "";
            backupId.Text = tool.BackupId ?? "";
            certificatePin.Text = tool.CertificateSha256 ?? "";
            registryDevice.Text = tool.RegistryDeviceId?.ToString() ?? "";
            registryInterface.Text = tool.RegistryInterfaceId?.ToString() ?? "";
            registryTenant.Text = tool.RegistryTenantId?.ToString() ?? "";
            activityTenant.Text = tool.ActivityTenantId ?? "";
            activityUuid.Text = tool.ActivityTenantUuid ?? "";
            activityResource.Text = tool.ActivityResourceId ?? "";
            activityPolicy.Text = tool.ActivityPolicyId ?? "";
            activityType.Text = tool.ActivityType ?? "";
            meshDomain.Text = tool.MeshDomain ?? "";
            meshGroup.Text = tool.MeshGroupId ?? "";
            meshNode.Text = tool.MeshNodeId ?? "";
            meshUser.Text = tool.MeshUsername ?? "";
            // ConfigurationFile fills the Macrium box only for MACRIUM_EXPORT; for KOPIA it stays
            // in the configuration box filled above.
            macriumFile.Text = tool.Provider == "MACRIUM_EXPORT" ? tool.ConfigurationFile ?? "" : "";
            macriumSite.Text = tool.MacriumSite ?? "";
            password.Clear();
            // Status chosen by provider. File-based tools fall through to showing their stored
            // SHA-256; secrets are described but never shown.
            state.Text = tool.Provider == "TCP_AVAILABILITY"
                ? "Podešena je dostupnost jednog TCP porta; bez prijave, komandi ili pretrage portova. Potrebno je važeće Cloud odobrenje mreže."
                : tool.Provider == "MESHCENTRAL"
                ? "MeshCentral: podešen read-only upit jednog zapisa; token je lokalna tajna. To nije potvrda ZennoRio zdravlja."
                : tool.Provider == "MACRIUM_EXPORT"
                ? "Macrium: podešen lokalni read-only CSV izvoz; license keys i tuđi računari se ne prenose."
                : tool.Provider is "DUPLICATI" or "URBACKUP" or "VEEAM_VBR" or "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL"
                    ? (tool.Provider == "NETBOX"
                        ? "NetBox: izabrani zapis i lokalni MAC; naziv iz registra ostaje odvojen. Token je sačuvan lokalno i ne prikazuje se."
                        : "Backup API: lokalni HTTPS servis i izabrani posao/računar; token je sačuvan lokalno i ne prikazuje se.")
                : tool.Provider == "SNMP"
                ? "SNMP: fiksni GET upiti prema izabranom profilu; šifre su sačuvane lokalno i ne prikazuju se. Nema automatskog prelaska na slabiji režim."
                : tool.Provider == "NUT"
                ? "Samo podešeno očitavanje ovog UPS servera; bez automatskog otkrivanja ili komandi za gašenje."
                : "SHA-256 izabranog fajla: " + tool.Sha256;
        };
        var save = new Button { Content = "SAČUVAJ IZVOR", Padding = new Thickness(12) };
        panel.Children.Add(save);
        // Async so the executable fingerprint can be awaited without blocking the UI thread.
        save.Click += async (_, _) =>
        {
            // Disabled across the awaited fingerprint so a second click cannot start an
            // overlapping save; the finally block re-enables it on every path.
            save.IsEnabled = false;
            try
            {
            string selected = provider.SelectedItem as string ?? "";
            // Only file-based providers keep an executable. GetFullPath turns a relative entry
            // into an absolute path and throws on an empty one, which the catch below reports as a
            // failed save.
            string exe = selected is ("NUT" or "SNMP" or "TCP_AVAILABILITY"
                    or "DUPLICATI" or "VEEAM_VBR" or "URBACKUP" or "NETBOX"
                    or "ACRONIS_TASKS" or "MESHCENTRAL" or "MACRIUM_EXPORT")
                ? ""
                : Path.GetFullPath(executable.Text.Trim());
            // A file-based tool must name an existing file that IntegrationTool.LocalFile accepts;
            // otherwise the throw aborts the save before anything changes.
            if (selected is not ("TCP_AVAILABILITY" or "NUT" or "SNMP" or "DUPLICATI" or "VEEAM_VBR" or "URBACKUP"
                    or "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL" or "MACRIUM_EXPORT")
                && (!IntegrationTool.LocalFile(exe) || !File.Exists(exe))) throw new InvalidDataException();
            // Looks up by trimmed Id, the same key used to replace entries below. SingleOrDefault
            // throws if several entries share the Id, which also ends in the failure message.
            var existing = tools.SingleOrDefault(t => t.Id == id.Text.Trim());
            // An empty box reuses the stored secret only when the existing entry has the same
            // provider and, for ACRONIS_TASKS, MESHCENTRAL or SNMP, the same endpoint, certificate
            // and scope fields, or SNMP version, authentication and v3 user; otherwise Password
            // becomes null. For example, an SNMP entry stored as v2c (version null, read as V2C)
            // and re-saved as V3_AUTH_PRIV with a blank box keeps no secret.
            string providedPassword = password.Password;
            // Parsed with the current culture and default style; unparsable text gives null, and
            // the value is saved only for SMARTCTL.
            int? diskNumber = int.TryParse(disk.Text, out int disknum) ? disknum : null;
            // ConfigureAwait(true) resumes the rest of the handler on the UI thread, which it
            // needs because it reads and writes WPF controls.
            string sha = selected is ("NUT" or "SNMP" or "TCP_AVAILABILITY" or "DUPLICATI" or "VEEAM_VBR" or "URBACKUP" or "NETBOX" or "ACRONIS_TASKS"
                or "MESHCENTRAL" or "MACRIUM_EXPORT")
                ? "" : await IntegrationConfiguration.Fingerprint(exe).ConfigureAwait(true);
            // Each property is set only for the providers that use it and is null otherwise, so
            // fields left over from another provider are dropped. The privacy secret is reused
            // only from an existing SNMP entry that is already V3_AUTH_PRIV with the same
            // authentication and user.
            var tool = new IntegrationTool
            {
                Id = id.Text.Trim(), Provider = selected, Executable = exe, Sha256 = sha,
                Repository = selected is "RESTIC" or "RESTIC_VERIFY" ? repository.Text.Trim() : null,
                ConfigurationFile = selected == "KOPIA" ? configuration.Text.Trim()
                    : selected == "MACRIUM_EXPORT" ? macriumFile.Text.Trim() : null,
                MacriumSite = selected == "MACRIUM_EXPORT" ? macriumSite.Text.Trim() : null,
                Password = selected is "RESTIC" or "NETBOX" or "RESTIC_VERIFY" or "ACRONIS_TASKS"
                    or "KOPIA" or "SNMP" or "DUPLICATI" or "VEEAM_VBR" or "URBACKUP" or "MESHCENTRAL"
                    ? (providedPassword.Length > 0 ? providedPassword
                    : existing?.Provider == selected
                        && (selected != "ACRONIS_TASKS"
                            || (existing.ApiBase == apiBase.Text.Trim()
                                && existing.CertificateSha256 == certificatePin.Text.Trim()
                                && existing.ActivityTenantId == activityTenant.Text.Trim()
                                && existing.ActivityTenantUuid == activityUuid.Text.Trim()
                                && existing.ActivityResourceId == activityResource.Text.Trim()
                                && existing.ActivityPolicyId == activityPolicy.Text.Trim()
                                && existing.ActivityType == activityType.Text.Trim()))
                        && (selected != "MESHCENTRAL"
                            || (existing.ApiBase == apiBase.Text.Trim()
                                && existing.CertificateSha256 == certificatePin.Text.Trim()
                                && existing.MeshDomain == meshDomain.Text.Trim()
                                && existing.MeshGroupId == meshGroup.Text.Trim()
                                && existing.MeshNodeId == meshNode.Text.Trim()
                                && existing.MeshUsername == meshUser.Text.Trim()))
                        && (selected != "SNMP"
                            || ((existing.SnmpVersion ?? "V2C") == (snmpVersion.SelectedValue as string)
                                && (existing.SnmpAuthentication ?? "SHA256") == (snmpAuthentication.SelectedValue as string)
                                && existing.SnmpUser == (snmpVersion.SelectedValue as string == "V3_AUTH_PRIV" ? snmpUser.Text.Trim() : null)))
                        ? existing.Password
                        : null) : null,
                DiskNumber = selected == "SMARTCTL" ? diskNumber : null,
                ServicePort = selected == "TCP_AVAILABILITY"
                    && int.TryParse(servicePort.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int tcpPort)
                    ? tcpPort : null,
                NetworkAddress = selected is "NUT" or "SNMP" or "TCP_AVAILABILITY" ? nutIp.Text.Trim() : null,
                NetworkInterfaceId = selected is "NUT" or "SNMP" or "TCP_AVAILABILITY" ? nutAdapter.SelectedValue as string : null,
                UpsName = selected == "NUT" ? nutName.Text.Trim() : null,
                NetworkApproved = selected is "NUT" or "SNMP" or "TCP_AVAILABILITY" && nutApproved.IsChecked == true,
                SnmpProfile = selected == "SNMP" && snmpProfile.SelectedValue as string is ("PRINTER_GENERAL"
                    or "PRINTER_SUPPLY" or "LLDP_NEIGHBORS" or "CDP_NEIGHBORS"
                    or "LLDP_NEIGHBOR" or "CDP_NEIGHBOR"
                    or "UPS_RFC1628" or "SYNOLOGY_SYSTEM" or "SYNOLOGY_DISK" or "QNAP_SYSTEM_EX" or "QNAP_VOLUME"
                    or "FORTIGATE_SYSTEM" or "SYNOLOGY_RAID")
                    ? snmpProfile.SelectedValue as string : null,
                SnmpRow = selected == "SNMP" && snmpProfile.SelectedValue as string is ("LLDP_NEIGHBOR"
                    or "CDP_NEIGHBOR" or "PRINTER_GENERAL" or "PRINTER_SUPPLY")
                    ? snmpRow.Text.Trim() : null,
                SnmpIndex = selected == "SNMP" && snmpProfile.SelectedValue as string is ("SYNOLOGY_DISK"
                    or "SYNOLOGY_RAID" or "QNAP_VOLUME") && int.TryParse(snmpIndex.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int snmpIndexValue)
                    ? snmpIndexValue : null,
                SnmpVersion = selected == "SNMP" && snmpVersion.SelectedValue as string == "V3_AUTH_PRIV" ? "V3_AUTH_PRIV" : null,
                SnmpAuthentication = selected == "SNMP" && snmpVersion.SelectedValue as string == "V3_AUTH_PRIV"
                    ? snmpAuthentication.SelectedValue as string : null,
                SnmpUser = selected == "SNMP" && snmpVersion.SelectedValue as string == "V3_AUTH_PRIV" ? snmpUser.Text.Trim() : null,
                SnmpPrivacyPassword = selected == "SNMP" && snmpVersion.SelectedValue as string == "V3_AUTH_PRIV"
                    ? (privacyPassword.Password.Length > 0 ? privacyPassword.Password
                        : existing?.Provider == "SNMP" && existing.SnmpVersion == "V3_AUTH_PRIV"
                          && (existing.SnmpAuthentication ?? "SHA256") == (snmpAuthentication.SelectedValue as string)
                          && existing.SnmpUser == snmpUser.Text.Trim() ? existing.SnmpPrivacyPassword : null) : null,
                ApiBase = selected is "DUPLICATI" or "URBACKUP" or "VEEAM_VBR" or "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL" ? apiBase.Text.Trim() : null,
                BackupId = selected is "DUPLICATI" or "URBACKUP" or "VEEAM_VBR" ? backupId.Text.Trim() : null,
                CertificateSha256 = selected is "DUPLICATI" or "URBACKUP" or "VEEAM_VBR" or "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL" ? certificatePin.Text.Trim() : null,
                RegistryDeviceId = selected == "NETBOX" && int.TryParse(registryDevice.Text, out int deviceId) ? deviceId : null,
                RegistryInterfaceId = selected == "NETBOX" && int.TryParse(registryInterface.Text, out int interfaceId) ? interfaceId : null,
                RegistryTenantId = selected == "NETBOX" && int.TryParse(registryTenant.Text, out int tenantId) ? tenantId : null,
                ActivityTenantId = selected == "ACRONIS_TASKS" ? activityTenant.Text.Trim() : null,
                ActivityTenantUuid = selected == "ACRONIS_TASKS" ? activityUuid.Text.Trim() : null,
                ActivityResourceId = selected == "ACRONIS_TASKS" ? activityResource.Text.Trim() : null,
                ActivityPolicyId = selected == "ACRONIS_TASKS" ? activityPolicy.Text.Trim() : null,
                ActivityType = selected == "ACRONIS_TASKS" ? activityType.Text.Trim() : null,
                MeshDomain = selected == "MESHCENTRAL" ? meshDomain.Text.Trim() : null,
                MeshGroupId = selected == "MESHCENTRAL" ? meshGroup.Text.Trim() : null,
                MeshNodeId = selected == "MESHCENTRAL" ? meshNode.Text.Trim() : null,
                MeshUsername = selected == "MESHCENTRAL" ? meshUser.Text.Trim() : null
            };
            // The single tool is checked first, then the whole proposed set; a failure in either
            // step ends in the failure message before persist is called.
            if (!tool.Valid()) throw new InvalidDataException();
            // Removes any entry with the same Id and appends the new tool, so an edited entry
            // moves to the end of the list and the list order.
            var next = tools.Where(t => t.Id != tool.Id).Append(tool).ToArray();
            IntegrationConfiguration.Validate(next);
            // tools is swapped before persist so that the callback receives the new array.
            var previous = tools;
            tools = next.ToList();
            // If persist throws, the previous list comes back and the exception goes on to the
            // outer catch, so the in-memory inventory matches what was last stored.
            try { persist(tools.ToArray()); }
            catch { tools = previous; throw; }
            // Secrets are cleared only after a successful save; on failure they stay so the user
            // can retry.
            password.Clear(); privacyPassword.Clear(); refresh();
            // Reports that the configuration was stored, not that the source was read. File-based
            // tools show the new SHA-256.
            state.Text = "Sačuvano lokalno. " + (selected == "MESHCENTRAL"
                ? "Podešen je samo read-only upit jednog MeshCentral zapisa. " : selected == "MACRIUM_EXPORT"
                ? "Podešeno je samo očitavanje izabranog CSV izvoza. "
                : selected is "NUT" or "SNMP" or "TCP_AVAILABILITY" ? "Podešeno je samo očitavanje izabranog uređaja; potrebno je i važeće Cloud odobrenje mreže. "
                : selected is "DUPLICATI" or "URBACKUP" or "VEEAM_VBR" or "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL"
                    ? (selected == "NETBOX" ? "Podešeno je očitavanje izabranog registra; potrebno je poklapanje MAC-a ovog računara. " : "Podešeno je očitavanje izabranog lokalnog backup API izvora. ")
                    : $"SHA-256: {sha}. ") +
                "Očitavanje sledi u sledećem punom inventaru; ovo nije potvrda da je izvor uspešno očitan.";
            }
            catch
            {
                // Every failure, whether from path checks, fingerprinting, validation or
                // persistence, lands here with one generic message, and the form keeps its input
                // for correction.
                state.Text = "Izvor nije sačuvan. Proverite obavezna polja, API/sertifikat ili lokalni alat i prava pristupa. Postojeći izvori su sačuvani.";
            }
            finally { save.IsEnabled = true; }
        };
        var remove = new Button { Content = "UKLONI IZABRANI IZVOR", Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(remove);
        remove.Click += (_, _) =>
        {
            // Nothing is removed without a valid selection.
            if (list.SelectedIndex < 0 || list.SelectedIndex >= tools.Count) return;
            var previous = tools;
            // Removes by position, which lines up with tools because refresh builds the entries
            // from tools in order.
            tools = tools.Where((_, i) => i != list.SelectedIndex).ToList();
            try
            {
                // persist runs before the form is cleared, so on failure the catch restores tools
                // and the typed fields stay as they were.
                persist(tools.ToArray()); refresh();
                // OfType on panel.Children reaches only the boxes added directly to the main panel
                // (id, executable, repository, configuration, disk); the boxes nested in section
                // panels are cleared one by one on the next line.
                foreach (var text in panel.Children.OfType<TextBox>()) text.Clear();
                // Deselects the adapter and unchecks approval so that a following save does not
                // carry them over from the removed entry.
                nutIp.Clear(); nutName.Clear(); servicePort.Clear(); snmpIndex.Clear(); snmpUser.Clear(); privacyPassword.Clear(); apiBase.Clear(); backupId.Clear(); certificatePin.Clear(); registryDevice.Clear(); registryInterface.Clear(); registryTenant.Clear(); activityTenant.Clear(); activityUuid.Clear(); activityResource.Clear(); activityPolicy.Clear(); activityType.Clear(); meshDomain.Clear(); meshGroup.Clear(); meshNode.Clear(); meshUser.Clear(); macriumFile.Clear(); macriumSite.Clear(); nutAdapter.SelectedIndex = -1; nutApproved.IsChecked = false;
                password.Clear();
                // Removal affects only the stored configuration entry.
                state.Text = "Lokalna integracija uklonjena. Backup podaci i alat nisu promenjeni.";
            }
            catch { tools = previous; state.Text = "Integracija nije uklonjena. Proverite prava pristupa."; }
        };
        // Fills the list from the initial tools before the window is returned.
        refresh();
        // Empties both secret boxes when the window closes.
        dialog.Closed += (_, _) => { password.Clear(); privacyPassword.Clear(); };
        return dialog;

        // Adds a label and a 1,024-character box directly to the main panel in call order;
        // Remove's OfType sweep clears these boxes.
        TextBox field(string label)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 12, 0, 4) });
            var box = new TextBox { Padding = new Thickness(8), MaxLength = 1_024 };
            panel.Children.Add(box);
            return box;
        }

        // Like field, but targets a section panel with a caller-chosen length limit. The optional
        // tag is set only when given.
        TextBox sectionField(Panel section, string label, int maximum, string? tag = null)
        {
            section.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 4) });
            var box = new TextBox { Padding = new Thickness(8), MaxLength = maximum };
            if (tag is not null) box.Tag = tag;
            section.Children.Add(box);
            return box;
        }
    }

    /// <summary>
    /// Display-only converter for the provider template.
    /// </summary>
    private sealed class ProviderLabelConverter : IValueConverter
    {
        /// <summary>
        /// Only TCP_AVAILABILITY gets a readable label; every other code, or any non-string value,
        /// passes through unchanged.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is "TCP_AVAILABILITY" ? "TCP servis · dostupnost porta" : value;
        /// <summary>
        /// The template only displays labels, so converting back is unsupported and throws.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
