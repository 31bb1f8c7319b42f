/*
 * Turns the service status into cockpit visuals: a short title for each display state, a health
 * card with a status mark and a detail line, and the local network device card. Both cards take
 * the caller's now, so their state and freshness checks match the rest of that refresh.
 */
using System.Windows;
using System.Windows.Controls;
using ZennoRio.Security.UI;

namespace ZennoRio.Security.Agent.Desktop;

/// <summary>Cockpit cards that read the service status: overall health and the local network.</summary>
internal static class AgentVisuals
{
    /// <summary>Short wording of <see cref="LocalAgentStatus.DisplayState"/>; null means no service data.</summary>
    internal static string Title(string? state) => state switch
    {
        "CONNECTED" => "Računar je povezan i zaštićen",
        "ATTENTION" => "Potrebna pažnja",
        "DELAYED" => "Kontakt sa Cloud-om kasni",
        "CONNECTING" => "Povezivanje sa Cloud-om…",
        "CHECKING" => "Provera stanja računara…",
        _ => "Nema podataka servisa"
    };

    /// <summary>
    /// A null status gives the no-data title and no detail line; the detail shows "nema" when no
    /// contact time is known.
    /// </summary>
    public static FrameworkElement Health(LocalAgentStatus? status, DateTimeOffset now)
    {
        var state = status?.DisplayState(now);
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        // The three flags are derived from the state alone; a null or unrecognised state sets all
        // three to false.
        row.Children.Add(CockpitElements.StatusMark(state is "CONNECTED" or "ATTENTION" or "DELAYED", state is "ATTENTION" or "DELAYED", state is "CHECKING" or "CONNECTING"));
        var text = new StackPanel();
        text.Children.Add(CockpitElements.Text(Title(state), 18, true));
        if (status is not null)
            text.Children.Add(CockpitElements.Text(status.Computer + (status.Client is { } client ? " · " + client : "") + " · Posljednji kontakt: " + (status.LastContact?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "nema"), 13, false, "#64748B"));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return new Border { Child = row, Background = CockpitElements.Paint("#FFFFFF"), BorderBrush = CockpitElements.Paint("#DCE5F2"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 8) };
    }

    public static FrameworkElement Network(LocalAgentStatus? status, DateTimeOffset now)
    {
        var network = status?.Network;
        // LocalAllowed left null counts as allowed; only an explicit false disables the card.
        var enabled = network is { Enabled: true } && network.LocalAllowed != false;
        // A scan counts as current only if it is not in the future and at most 45 minutes old; 46
        // minutes ago gives false.
        var current = network?.LastScan is { } scan && scan <= now && now - scan <= TimeSpan.FromMinutes(45);
        // A missing device list is passed as an empty collection.
        return CockpitElements.Devices(status?.Devices ?? [], enabled, current);
    }
}
