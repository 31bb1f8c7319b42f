/*
 * Builds and drives the scan dashboard of the main window. StartScanDashboard resets the tracking
 * collections and creates one status row per module. UpdateScanModule then moves each row from
 * waiting to running to finished as progress updates arrive, and StopUnfinishedSteps marks
 * anything still running as not completed. The counter and percentage are derived from
 * finishedModules over scanRows. Updates only take effect after StartScanDashboard has built the
 * rows, because updates for modules without a row are dropped.
 */
using System;
using System.Threading;
using System.Net.Http.Json;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using ZennoRio.Security.Engine;
using ZennoRio.Security.Scanner;
using ZennoRio.SecurityCheck.Collectors.Providers;
using MediaBrushConverter = System.Windows.Media.BrushConverter;
using MediaBrush = System.Windows.Media.Brush;
using MediaColorConverter = System.Windows.Media.ColorConverter;

namespace ZennoRio.Security.Scanner;

public partial class MainWindow
{
    private readonly ScannerApi api;
    /// <summary>
    /// RefreshScanMotion treats a non-null value here as a scan being in progress, and pulses icons
    /// only while it is set.
    /// </summary>
    private CancellationTokenSource? active;
    private CancellationTokenSource? lookup;
    private bool associated, inherited;
    private IReadOnlyDictionary<string, string>? inheritedAnswers;
    private byte[]? proformaPdf;
    private string? proformaName, finalCode;
    private NetworkSelection? networkSelection;
    private bool questionnaireFinished;
    private JsonObject? displayedScore;
    private DispatcherTimer? scanClockTimer;
    private bool scanWorkActive;
    private JsonObject? displayedInventory;
    private bool resultWaiting, scanCompleted;
    private JsonObject? displayedNetworkConfiguration;
    private JsonArray? displayedNetworkObservations;
    private AnimationClock? reportButtonGlowOpacityClock;
    private AnimationClock? reportButtonGlowBlurClock;
    private bool reportRequestBusy, reportRequestRecorded, reportRequestClosed;
    private int reportRequestGeneration;
    private CancellationTokenSource? reportRequestCancellation;
    TextBlock? referenceFooterBrand;

    /// <summary>
    /// Every row's opacity animation is cleared first and restarted only for running modules.
    /// Repeated calls therefore never stack animations, and rows that stopped running return to
    /// full opacity.
    /// </summary>
    internal void RefreshScanMotion()
    {
        RefreshCockpitMotion();
        foreach (var item in scanRows)
        {
            var module = item.Key;
            var row = item.Value;
            row.Icon.BeginAnimation(OpacityProperty, null);
            // The pulse is also skipped while the window is hidden or minimized, or when the
            // system client-area animation setting is off.
            if (!runningModules.Contains(module) || active == null || !IsVisible
                || WindowState == WindowState.Minimized || !SystemParameters.ClientAreaAnimation)
            {
                continue;
            }
            // The icon fades from 0.45 to full opacity over 650 ms and back, so one pulse cycle
            // takes 1.3 s and repeats until cleared.
            row.Icon.BeginAnimation(OpacityProperty, new DoubleAnimation(
                .45, 1, TimeSpan.FromMilliseconds(650)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        }
    }

    /// <summary>
    /// Only modules still in runningModules are marked, in amber with "!". finishedModules is
    /// untouched, so the counter and percentage keep their values.
    /// </summary>
    internal void StopUnfinishedSteps()
    {
        StopScanMotion();
        foreach (var module in runningModules)
        {
            var row = scanRows[module];
            row.Icon.BeginAnimation(OpacityProperty, null);
            row.Badge.Background = ColorBrush("#FFF6E9");
            row.Icon.Text = "!";
            row.Icon.Foreground = ColorBrush("#A26B24");
            row.Status.Text = T("Nije završeno", "Nije završeno", "Not completed");
            row.Status.Foreground = row.Icon.Foreground;
        }

        // The set is cleared after the loop, because changing it during enumeration would throw.
        runningModules.Clear();
    }

    /// <summary>
    /// Parses a "#RRGGBB" string through the WPF ColorConverter, so a malformed string throws
    /// instead of returning a default brush.
    /// </summary>
    private static SolidColorBrush ColorBrush(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Unknown module codes fall back to the raw code as the row title.
    /// </summary>
    private string ModuleTitle(string module)
        => module switch
        {
            "INVENTORY" => T("Konfiguracija i zdravlje hardvera", "Konfiguracija i zdravlje hardvera", "Configuration and hardware health"),
            "UPLOAD" => T("Cloud prijem i ocjena", "Cloud prijem i ocena", "Cloud receipt and score"),
            "ENDPOINT" => T("Windows i uređaj", "Windows i uređaj", "Windows and device"),
            "WINDOWS_UPDATE" => T("Windows ažuriranja", "Windows ažuriranja", "Windows updates"),
            "ANTIVIRUS" => T("Antivirus i definicije", "Antivirus i definicije", "Antivirus and signatures"),
            "FIREWALL" => T("Zaštitni zid", "Zaštitni zid", "Firewall"),
            "ACCESS" => T("Pristup i nalozi", "Pristup i nalozi", "Access and accounts"),
            "OFFICE" => "Microsoft Office",
            "SOFTWARE" => T("Programi", "Programi", "Software"),
            "DATABASES" => T("Baze podataka", "Baze podataka", "Databases"),
            "BACKUP" => "Backup",
            "WIFI" => "Wi-Fi",
            "ENCRYPTION" => T("Šifrovanje diska", "Šifrovanje diska", "Disk encryption"),
            "NETWORK" => T("Lokalna mreža", "Lokalna mreža", "Local network"),
            _ => module,
        };

    internal void StartScanDashboard()
    {
        // The previous scan's completion state is reset before the dashboard is shown again.
        ResetCompletion();
        Status.Visibility = Visibility.Collapsed;
        UpdateSiteHeader();
        StartScanMotion();
        CheckSection.Tag = "SCANNING"; ShowSection(CheckSection); ScanLaunchControls.Visibility = Visibility.Collapsed; CompanyModeSelector.IsEnabled = false;
        moduleResults.Clear();
        questionnaireFinished = false;
        // All per-module tracking is cleared before rows are rebuilt, so timestamps or results
        // from a previous scan cannot leak into the new counter or durations.
        scanRows.Clear(); finishedModules.Clear(); runningModules.Clear(); moduleStarted.Clear(); referenceModuleFinished.Clear(); ScanSteps.Children.Clear(); ScanActivity.Children.Clear(); PresentInventory(null); PresentNetworkTopology(null, null);
        // The row order is the local modules without ENCRYPTION, then NETWORK only when a network
        // selection exists, then INVENTORY and UPLOAD last. Without a network selection this gives
        // two more rows than the non-ENCRYPTION local modules.
        var modules = SecurityEngineV3.LocalModules.Where(m => m != "ENCRYPTION")
            .Concat(networkSelection == null ? [] : new[] { "NETWORK" })
            .Concat(["INVENTORY", "UPLOAD"]);
        foreach (var module in modules)
        {
            var badge = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(8), Padding = new Thickness(5, 8, 5, 8), Margin = new Thickness(0, 0, 0, 4) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var icon = new TextBlock { Text = "○", FontSize = 19, Foreground = Brushes.SlateGray, VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock { Text = ModuleTitle(module), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            var status = new TextBlock { Text = T("Čeka", "Čeka", "Waiting"), Foreground = Brushes.SlateGray, MaxWidth = 145, TextWrapping = TextWrapping.Wrap, FontSize = 10, Margin = new Thickness(0, 3, 0, 0), VerticalAlignment = VerticalAlignment.Center };

            Grid.SetColumn(title, 1);
            Grid.SetColumn(status, 1); Grid.SetRow(status, 1);
            grid.Children.Add(icon); grid.Children.Add(title); grid.Children.Add(status);
            badge.Child = grid;
            ScanSteps.Children.Add(badge);
            // The row's controls are kept by module code so later updates can restyle this exact
            // badge.
            scanRows[module] = (badge, icon, status);
        }

        ScanDashboard.Visibility = Visibility.Visible;
        // The bar starts at zero, and UpdateScanCounter below recomputes it from the freshly
        // cleared sets.
        Progress.IsIndeterminate = false; Progress.Value = 0; ScanPercent.Text = "0%";
        ScanHeadline.Text = T("Analiziramo vaš računar", "Analiziramo vaš računar", "Analyzing your computer");
        UpdateScanCounter(); UpdatePhaseGroups(); RefreshCockpitMotion();
    }

    private void SetProgress(double value)
    {
        Progress.Value = value;
        // Math.Round uses banker's rounding by default, so 12.5 shows as "12%" while 37.5 shows as
        // "38%".
        ScanPercent.Text = $"{Math.Round(value):0}%";
        UpdateProgressRing(value);
    }

    private void UpdateScanCounter()
    {
        var total = scanRows.Count;
        ScanCounter.Text = T(
            $"{finishedModules.Count} od {total} provjera završeno",
            $"{finishedModules.Count} od {total} provera završeno",
            $"{finishedModules.Count} of {total} checks completed");
        // With 3 of 8 checks finished this gives 37.5, shown as 38%. An empty row set yields 0
        // instead of dividing by zero.
        SetProgress(total == 0
            ? 0
            : 100d * finishedModules.Count / total);
    }

    internal void UpdateScanModule(ScanModuleProgress update)
    {
        // Updates for modules that have no row in this scan are ignored.
        if (!scanRows.TryGetValue(update.Module, out var row))
        {
            return;
        }

        if (update.Phase == "STARTED")
        {
            // A replay can arrive after a completed module. Do not let it
            // revive the module.
            if (finishedModules.Contains(update.Module))
            {
                return;
            }
            // Add reports false for a module already running, so a repeated STARTED keeps the
            // first start timestamp and the measured duration is not shortened.
            if (runningModules.Add(update.Module))
            {
                moduleStarted[update.Module] = Stopwatch.GetTimestamp();
            }
            row.Badge.Background = ColorBrush("#E9F9D7"); row.Icon.Text = "●"; row.Icon.Foreground = ColorBrush("#4A8A17"); row.Status.Text = T("Provjeravam…", "Proveravam…", "Checking…"); row.Status.Foreground = ColorBrush("#4A8A17");
            RefreshScanMotion();
        }
        else
        {
            // Any phase other than STARTED is treated as a finish. A finish carrying the same
            // status as the stored one is dropped before touching counters, the activity list or
            // the phase groups.
            if (moduleResults.TryGetValue(update.Module, out var previous) && previous == update.Status)
            {
                return; // a replay of the current state
            }

            moduleResults[update.Module] = update.Status;
            runningModules.Remove(update.Module);
            finishedModules.Add(update.Module);
            // The finish time is recorded here even when no start was seen.
            referenceModuleFinished[update.Module] = Stopwatch.GetTimestamp();
            row.Icon.BeginAnimation(OpacityProperty, null);
            // Only COMPLETED gets the green check. Every other status, including unknown ones,
            // shares the amber "!" styling and differs only in text.
            var completed = update.Status == "COMPLETED";
            row.Badge.Background = ColorBrush(completed ? "#F4FAEB" : "#FFF6E9"); row.Icon.Text = completed ? "✓" : "!"; row.Icon.Foreground = ColorBrush(completed ? "#33834D" : "#AC691D");
            row.Status.Text = update.Status switch
            {
                "COMPLETED" => T("Završeno", "Završeno", "Completed"),
                "FAILED" => T("Provera nije uspjela", "Provera nije uspela", "Check failed"),
                "UNSUPPORTED" => T("Nije podržano", "Nije podržano", "Not supported"),
                "NOT_CONFIGURED" => T("Nije konfigurisano", "Nije konfigurisano", "Not configured"),
                "SKIPPED" => T("Nije provjeravano", "Nije proveravano", "Not checked"),
                _ => T("Djelimično / nepoznato", "Delimično / nepoznato", "Partial / unknown"),
            };
            // For example, a module started 4.26 s earlier gets " · 4.3s" appended. A finish with
            // no recorded start shows no duration.
            if (moduleStarted.TryGetValue(update.Module, out var started))
            {
                row.Status.Text += $" · {Stopwatch.GetElapsedTime(started).TotalSeconds:0.0}s";
            }
            row.Status.Foreground = row.Icon.Foreground;
            UpdateScanCounter();
            // The activity entry reuses the status text, so it carries the duration as well.
            AddScanActivity(update.Module, completed, row.Status.Text);
        }

        // Phase groups and cockpit motion are refreshed after both STARTED and finish updates, but
        // not after the early returns for replays or unknown modules.
        UpdatePhaseGroups();
        RefreshCockpitMotion();
    }
}
