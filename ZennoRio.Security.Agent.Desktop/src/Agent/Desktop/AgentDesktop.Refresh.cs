/*
 * Reads the service status once per call and pushes it into the tray icon and its menu, the
 * header, the connection line, the association panel, the cockpit and the protection and collector
 * lists. A polling flag keeps a second call out while one pass is still awaiting the read. Meter
 * readings build a rolling history of at most 120 strictly newer samples, and the cockpit view
 * receives that history. The cockpit is rebuilt only while the window is visible and only when the
 * serialized status or the current minute has changed.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ZennoRio.Security.Agent.Desktop;

internal sealed partial class AgentDesktop
{
    /// <summary>
    /// Čita status servisa jednom i osvežava tray ikonicu, zaglavlje, kontrolnu tablu i detalje nadzora.
    /// </summary>
    private async Task Refresh()
    {
        // Re-entry guard: while a pass awaits ReadStatus, later calls return at once; the finally
        // resets it even when a step throws.
        if (polling) return;
        polling = true;
        try
        {
            var s = await Program.ReadStatus();
            var now = DateTimeOffset.UtcNow;
            // Null when no status was read; Title then gives the no-data wording and the icon
            // below turns red.
            var state = s?.DisplayState(now);
            static string when(DateTimeOffset? at) => at?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "nema podataka";
            if (icon is not null)
            {
                // Green only for CONNECTED, yellow for the checking, connecting and delayed
                // states, red for everything else including ATTENTION and null.
                icon.Icon = state == "CONNECTED" ? green : state is "CHECKING" or "CONNECTING" or "DELAYED" ? yellow : red;
                icon.Text = "ZennoRio · " + AgentVisuals.Title(state);
                // Menu items 1 to 3 are addressed by index, so the menu must hold at least four
                // items in this order; item 0 is left untouched.
                var items = icon.ContextMenuStrip!.Items;
                items[1].Text = "Status · " + AgentVisuals.Title(state);
                items[2].Text = "Posljednji kontakt · " + when(s?.LastContact);
                items[3].Text = "Posljednja sigurnosna provera · " + when(s?.AssessmentAt);
            }
            if (s is not null)
                AgentHeaderPresentation.Apply(endpointHeader, s.Computer, (s.Client ?? "Računar nije povezan sa firmom") + (s.Location is { } location ? " · " + location : ""));
            connection.Text = s?.ConnectionState(now) switch { "ONLINE" => "● Povezano sa Cloud-om", "DELAYED" => "● Kontakt kasni", _ => "● Nije povezano" };
            connection.Visibility = Visibility.Visible;
            // The top-level Meters is preferred over the endpoint's. A reading is added only if it
            // is later than the last stored one, so re-reading an unchanged status adds no
            // duplicate point.
            if ((s?.Meters ?? s?.Endpoint?.Meters) is { } meters && (meterHistory.Count == 0 || meters.At > meterHistory[^1].At))
            {
                meterHistory.Add(meters);
                // Drops the oldest samples: at 121 entries, the first one is removed.
                if (meterHistory.Count > 120) meterHistory.RemoveRange(0, meterHistory.Count - 120);
            }
            var enrolled = s?.State == "ENROLLED";
            cockpit.Visibility = enrolled ? Visibility.Visible : Visibility.Collapsed;
            // The key joins the whole status with the current minute, so an unchanged status still
            // rebuilds once a minute. The same status read at 10:04 and at 10:05 gives two
            // different keys.
            var snapshot = JsonSerializer.Serialize(s) + now.ToString("yyyyMMddHHmm");
            // While the window is hidden the key is not stored, so the first visible pass rebuilds
            // the cockpit.
            if (window.IsVisible && snapshot != lastCockpitSnapshot)
            {
                lastCockpitSnapshot = snapshot;
                cockpit.Child = AgentCockpitView.Create(s, now, meterHistory, ShowCollectorDetail, ReloadCollectorDetail);
            }
            // The panel stays visible during enrollment even after the state reads ENROLLED.
            associationPanel.Visibility = enrolled && !enrolling ? Visibility.Collapsed : Visibility.Visible;
            // Awaited on every enrolled pass for as long as the delegate is non-null.
            if (enrolled && recoverCompanyCode is not null) await recoverCompanyCode();
            // Priority: enrollment in progress with elapsed whole seconds (12.7 s shows "12 s"),
            // then no service, then not enrolled, then the last contact.
            status.Text = enrolling ? enrollmentMessage + (enrollmentStarted is { } started ? $" ({(int)(now - started).TotalSeconds} s)" : "")
                : s is null ? "Agent servis nije dostupan. Pokrenite Dijagnostiku ili ponovo pokrenite računar."
                : !enrolled ? "Računar još nije povezan sa firmom."
                : "Posljednji kontakt sa Cloud-om: " + when(s.LastContact);

            networkStatus.Text = "NADZOR MREŽE · " + AgentStatusLabels.Text(s?.NetworkCollectorState(now));
            protections.Children.Clear();
            var protection = s?.Protection;
            foreach (var (name, value) in new[] { ("Antivirus", protection?.Antivirus), ("Firewall", protection?.Firewall), ("Šifrovanje diska", protection?.Encryption), ("Rezervna kopija", protection?.Backup), ("Windows ažuriranja", protection?.WindowsUpdate) })
            {
                // With no protection block, all five rows show "Nema podataka"; otherwise Visible
                // weighs each raw value against HealthAt and now.
                var visible = protection?.Visible(value ?? "UNKNOWN", s!.HealthAt, now) ?? "UNKNOWN";
                protections.Children.Add(new TextBlock { Text = name + " · " + visible switch { "OK" => "●  Aktivan", "ATTENTION" => "Potrebna pažnja", "CRITICAL" => "Prioritetna provera", _ => "Nema podataka" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            }
            collectorStatuses.Children.Clear();
            AddCollectorStatus("Inventar računara", s?.InventoryCollectorState(now) ?? "NOT_COLLECTED", s?.AssessmentAt is { } assessed ? "Posljednje očitavanje: " + when(assessed) : null);
            AddCollectorStatus("Lokalna mreža", s?.NetworkCollectorState(now) ?? "NOT_COLLECTED", s?.Network?.ObservedDevices is { } observed ? "Opaženo uređaja: " + observed : null);
            // PAUSED and NOT_CONFIGURED are shown as they are. Any other status counts only if At
            // is not in the future and is no older than the interval plus 5 minutes: with a
            // 15-minute interval, 21 minutes ago gives STALE.
            if (s?.Services is { } services)
                AddCollectorStatus("Mrežni servisi", services.Status is "PAUSED" or "NOT_CONFIGURED" || services.At <= now && now - services.At <= TimeSpan.FromMinutes(services.IntervalMinutes + 5) ? services.Status : "STALE",
                    $"Provera: {services.Configured} · nedostupno: {services.Unavailable}" + (services.ErrorCode is { } error ? " · " + error : ""));
            // The last API upload and the last failed operation each add a row only when present.
            foreach (var op in new[] { s?.Operations?.LastApiUploadResult, s?.Operations?.LastFailedOperation })
                if (op is not null)
                    AddCollectorStatus(AgentStatusLabels.Text(op.Operation), op.Result, op.At);
        }
        catch
        {
            // The timer keeps polling; one failed pass leaves the last view in place.
        }
        finally { polling = false; }
    }
}
