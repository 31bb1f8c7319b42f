/*
 * Runs one security check from the window. It first checks consent, any pending upload, network
 * authorization and the questionnaire answers, then steps through association, questionnaire,
 * local collection, inventory, upload and result. The `phase` string records which step is
 * running, so a failure is logged against that step. Local modules other than NETWORK run through
 * the engine first; network discovery then runs on the same runner, only when an adapter was
 * authorized. The cancellation source `active` lives only for one run and is disposed in the
 * finally block.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ZennoRio.Security.Engine;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Inventory;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.Scanner;

public partial class MainWindow : Window
{
    /// <summary>
    /// As an async void handler it hands control back to the UI at its first await. The catch
    /// blocks below turn failures into status text instead of letting them escape.
    /// </summary>
    private async void Scan(object sender, RoutedEventArgs e)
    {
        if (Consent.IsChecked != true)
        {
            Status.Text = T(
                "Potvrdite ovlašćenje za provjeru.",
                "Potvrdite ovlašćenje za proveru.",
                "Confirm your authorization to run the check.");
            return;
        }
        // A new scan is refused while the api reports an upload that can be retried, and the retry
        // button is shown instead.
        if (api.CanRetryUpload)
        {
            Status.Text = T(
                "Prethodni rezultat čeka slanje. Prvo ponovite slanje.",
                "Prethodni rezultat čeka slanje. Prvo ponovite slanje.",
                "A previous result is awaiting upload. Retry that upload first.");
            RetryButton.Visibility = Visibility.Visible;
            return;
        }

        // Cleared on every run, so an adapter chosen in an earlier run is not reused when network
        // discovery is unchecked.
        networkSelection = null;
        if (NetworkSelected.IsChecked == true)
        {
            // Needs both the authorization box and a selected item whose Tag is a NetworkAdapter.
            // The pattern also binds `adapter` for the line below.
            if (NetworkAuthorized.IsChecked != true
                || NetworkAdapterChoice.SelectedItem is not ComboBoxItem { Tag: NetworkAdapter adapter })
            {
                Status.Text = T(
                    "Za mrežnu provjeru izaberite adapter i potvrdite ovlašćenje.",
                    "Za mrežnu proveru izaberite adapter i potvrdite ovlašćenje.",
                    "Select a network adapter and confirm authorization for network discovery.");
                return;
            }
            networkSelection = new NetworkSelection(adapter.Id, adapter.Address, adapter.PrefixLength, true);
        }

        // Visible questions are checked here only in new-company mode, and hidden questions are
        // ignored. The questionnaire phase checks the visible questions again whatever the mode.
        if (NewCompany.IsChecked == true
            && questions
                .Where(question => question.Box.Visibility == Visibility.Visible)
                .Any(question => question.Box.SelectedItem is null))
        {
            Status.Text = T(
                "Odgovorite na sva prikazana pitanja.",
                "Odgovorite na sva prikazana pitanja.",
                "Answer every displayed question.");
            return;
        }

        // When no earlier session can be resumed, per-run state is cleared: association, inherited
        // answers, the proforma and the final code. When resuming, that state is kept.
        if (!api.CanResume)
        {
            associated = false;
            inherited = false;
            inheritedAnswers = null;
            proformaPdf = null;
            proformaName = null;
            DownloadProformaButton.Visibility = Visibility.Collapsed;
            ReportRequestButton.IsEnabled = true;
            ResetReportRequestView();
            finalCode = null;
        }

        // The finally block does not re-enable ScanButton. Only the catch blocks do, and only when
        // no upload is waiting for a retry.
        ComputerAgeChoice.IsEnabled = false;
        ScanButton.IsEnabled = false;
        NewScanButton.IsEnabled = false;
        ResultSection.IsExpanded = false;
        CheckSection.IsExpanded = true;
        LanguagePanel.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        active = new CancellationTokenSource();
        StartScanDashboard();
        // The general catch passes this value to ScannerFailureLog, so each failure is recorded
        // with the step that was running.
        var phase = "ASSOCIATION";

        try
        {
            try
            {
                await AssociateForScan(active.Token);
                UpdateSiteHeader();
                phase = "QUESTIONNAIRE";

                var answers = new JsonArray();
                // When association marked the answers as inherited, nothing is sent. Both branches
                // still set `questionnaireFinished`.
                if (!inherited)
                {
                    foreach (var question in questions.Where(question => question.Box.Visibility == Visibility.Visible))
                    {
                        // Selections are read again after association. A missing one throws, and
                        // the general catch shows it under phase QUESTIONNAIRE. This applies even
                        // when new-company mode is off.
                        if (question.Box.SelectedItem is not ComboBoxItem selected)
                        {
                            throw new InvalidDataException(T(
                                "Odgovorite na sva prikazana pitanja.",
                                "Odgovorite na sva prikazana pitanja.",
                                "Answer every displayed question."));
                        }
                        answers.Add(new JsonObject
                        {
                            { "code", question.Code },
                            { "value", selected.Tag.ToString() }
                        });
                    }
                    await api.Questionnaire(answers, active.Token);
                    questionnaireFinished = true;
                    UpdatePhaseGroups();
                }
                if (inherited)
                {
                    questionnaireFinished = true;
                    UpdatePhaseGroups();
                }

                // Falls back to "UNKNOWN" when no item is selected or its Tag is null.
                api.SaveComputerAge(
                    (ComputerAgeChoice.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "UNKNOWN");
                // The network flag is true only when a NetworkSelection was built above.
                await api.Configure(Location.Text.Trim(), networkSelection is not null, active.Token);
                // If any local or network collection below throws, including on cancellation,
                // FailLocalScan runs and the exception is rethrown to the outer handlers.
                api.BeginLocalScan();
                phase = "LOCAL_COLLECTION";
                Status.Text = T(
                    "Provjera Windows sistema, zaštite, ažuriranja, backup-a i programa…",
                    "Provera Windows sistema, zaštite, ažuriranja, backup-a i programa…",
                    "Checking Windows, protection, updates, backup and software…");
                Progress.IsIndeterminate = false;

                EngineScanResult scan;
                try
                {
                    // The runner is kept in a local so it can run the NETWORK module after the
                    // engine finishes, because NETWORK is left out of the engine's module list.
                    var runner = new IsolatedCollectorRunner(null);
                    var engine = new SecurityEngineV3(runner, null);
                    scan = await engine.ScanLocalDetailedAsync(
                        SecurityEngineV3.LocalModules.Where(module => module != "NETWORK"),
                        null,
                        false,
                        new Progress<ScanModuleProgress>(UpdateScanModule),
                        active.Token);

                    // Each local module that has a result gets a FINISHED update carrying its
                    // collector status. Modules with no result get no update here.
                    foreach (var module in SecurityEngineV3.LocalModules)
                    {
                        if (scan.CollectorResults.TryGetValue(module, out var moduleResult))
                        {
                            UpdateScanModule(new ScanModuleProgress(module, "FINISHED", moduleResult.Status));
                        }
                    }

                    if (networkSelection is not null)
                    {
                        Status.Text = T(
                            "Otkrivanje uređaja na odobrenoj lokalnoj mreži…",
                            "Otkrivanje uređaja na odobrenoj lokalnoj mreži…",
                            "Discovering devices on the authorized local network…");
                        UpdateScanModule(new ScanModuleProgress("NETWORK", "STARTED", "RUNNING"));
                        // The selection is given to the runner only now. Only catalog keys whose
                        // module is NETWORK are passed in.
                        runner.NetworkSelection = networkSelection;
                        var networkKeys = CollectorCatalog.Entries
                            .Where(entry => entry.Module == "NETWORK")
                            .Select(entry => entry.Key)
                            .ToHashSet();
                        var network = await runner.RunAsync("NETWORK", false, networkKeys, active.Token);
                        UpdateScanModule(new ScanModuleProgress("NETWORK", "FINISHED", network.Status));
                        // The results are copied into a new dictionary and swapped in with a
                        // with-expression. The engine's own dictionary is left unchanged, and any
                        // NETWORK entry in the copy is overwritten.
                        var results = scan.CollectorResults.ToDictionary(pair => pair.Key, pair => pair.Value);
                        results["NETWORK"] = network;
                        scan = scan with { CollectorResults = results };
                    }
                }
                catch
                {
                    api.FailLocalScan();
                    throw;
                }

                Status.Text = T(
                    "Prikupljanje inventara ovog računara…",
                    "Prikupljanje inventara ovog računara…",
                    "Collecting this computer's inventory…");
                // Observations from all collectors are handed to the inventory collector in their
                // wire form (key, value, assessmentStatus, safeReason), which it reads.
                var observations = new JsonArray(scan.CollectorResults.Values
                    .SelectMany(result => result.Observations)
                    .Select(observation => (JsonNode)observation.ToWire())
                    .ToArray());
                UpdateScanModule(new ScanModuleProgress("INVENTORY", "STARTED", "RUNNING"));
                // The sensor read runs on the thread pool. The token only stops it from starting
                // if cancellation was already requested.
                await Task.Run(() => ScannerSensorRuntime.Read(true), active.Token);
                var inventory = await new IsolatedWindowsInventory(null, true).CollectAsync(
                    api.InventoryDeviceId,
                    observations,
                    active.Token,
                    null,
                    AuthorizeNetwork);
                // Backup data from the inventory is merged into the scan before it is presented,
                // persisted and uploaded, so all three see the merged result.
                scan = SecurityEngineV3.ApplyBackupInventory(scan, inventory);
                PresentCollectorDetails(scan.CollectorResults);
                // The result is persisted before the upload. If a later step fails, the general
                // catch checks HasDurableLocalResult to report a local result awaiting upload
                // instead of the raw error.
                api.PersistLocalResult(scan, inventory);
                PresentInventory(inventory);

                // Topology and devices are looked up by key. SingleOrDefault throws if a key
                // appears more than once, and a missing or wrongly typed value is passed on as
                // null.
                if (scan.CollectorResults.TryGetValue("NETWORK", out var networkResult))
                {
                    var devices = networkResult.Observations
                        .SingleOrDefault(observation => observation.Key == "network.devices")?.Value as JsonArray;
                    PresentNetworkTopology(
                        networkResult.Observations
                            .SingleOrDefault(observation => observation.Key == "network.topology")?.Value as JsonObject,
                        devices);
                }

                // The inventory counts as COMPLETED only when every section reports SUCCESS. A
                // missing sections array shows as PARTIAL.
                UpdateScanModule(new ScanModuleProgress(
                    "INVENTORY",
                    "FINISHED",
                    inventory["sections"] is JsonArray sections
                    && sections.OfType<JsonObject>().All(section => (string?)section["status"] == "SUCCESS")
                        ? "COMPLETED"
                        : "PARTIAL"));

                Status.Text = T(
                    "Bezbjedan prenos agregiranih rezultata…",
                    "Bezbedan prenos agregiranih rezultata…",
                    "Securely uploading the summarized results…");
                phase = "UPLOAD";
                UpdateScanModule(new ScanModuleProgress("UPLOAD", "STARTED", "RUNNING"));
                // An upload failure is logged under phase UPLOAD.
                await api.Upload(scan, active.Token);
                phase = "RESULT";
                // ShowResult is inside the same try block, so its errors are logged under phase
                // RESULT.
                await ShowResult(active.Token);
            }
            catch (OperationCanceledException) when (active?.IsCancellationRequested == true)
            {
                // Only cancellations made through this run's token reach this block. Any other
                // OperationCanceledException goes to the general catch.
                Status.Visibility = Visibility.Visible;
                Status.Text = T(
                    "Provjera je otkazana. Nepotvrđene stavke nijesu ocijenjene.",
                    "Provera je otkazana. Nepotvrđene stavke nisu ocenjene.",
                    "Check cancelled. Unverified items were not scored.");
                // If an upload is waiting for a retry, the retry button is shown and scanning
                // stays disabled. Otherwise scanning is enabled again.
                RetryButton.Visibility = api.CanRetryUpload ? Visibility.Visible : Visibility.Collapsed;
                ScanButton.IsEnabled = !api.CanRetryUpload;
            }
            catch (Exception exception)
            {
                Status.Visibility = Visibility.Visible;
                ScannerFailureLog.Write(phase, exception);
                Progress.IsIndeterminate = false;
                var code = api.SafeErrorCode;
                // With a durable local result and no SafeErrorCode, the status ends in "Code:
                // UPLOAD_UNAVAILABLE". Without a durable result, the text comes from
                // Safe(exception).
                if (api.HasDurableLocalResult)
                {
                    Status.Text = T(
                        "LOKALNA PROVJERA JE ZAVRŠENA. REZULTATI ČEKAJU SLANJE.\nKod: " + (code ?? "UPLOAD_UNAVAILABLE"),
                        "LOKALNA PROVERA JE ZAVRŠENA. REZULTATI ČEKAJU SLANJE.\nKod: " + (code ?? "UPLOAD_UNAVAILABLE"),
                        "LOCAL CHECK COMPLETED. RESULTS AWAIT UPLOAD.\nCode: " + (code ?? "UPLOAD_UNAVAILABLE"));
                }
                else
                {
                    Status.Text = Safe(exception);
                }
                RetryButton.Visibility = api.CanRetryUpload ? Visibility.Visible : Visibility.Collapsed;
                ScanButton.IsEnabled = !api.CanRetryUpload;
            }
        }
        finally
        {
            // This method never sets `resultWaiting`. While it is true, the section's Tag is kept
            // and the launch controls stay hidden.
            if (!resultWaiting)
            {
                CheckSection.Tag = null;
            }
            CompanyModeSelector.IsEnabled = true;
            ScanLaunchControls.Visibility = resultWaiting ? Visibility.Collapsed : Visibility.Visible;
            // The computer age choice stays locked once a durable local result exists.
            ComputerAgeChoice.IsEnabled = !api.HasDurableLocalResult;
            StopUnfinishedSteps();
            foreach (var row in scanRows.Values)
            {
                // Passing null to BeginAnimation removes any opacity animation still running on
                // each row's icon.
                row.Icon.BeginAnimation(UIElement.OpacityProperty, null);
            }
            CancelButton.Visibility = Visibility.Collapsed;
            // The language can be changed only when no session can be resumed.
            LanguagePanel.IsEnabled = !api.CanResume;
            // Runs after every outcome. The when filter on the cancellation catch reads `active`
            // through a null check.
            active?.Dispose();
            active = null;
        }
    }
}
