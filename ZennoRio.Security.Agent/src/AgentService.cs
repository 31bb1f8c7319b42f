/*
 * Runs the agent as a Windows service. OnStart loads and checks the JSON state file and opens the
 * machine signer. Run then builds the transport and every collection schedule and awaits them
 * together with the local named-pipe listeners until the stop token fires. An agent can enroll in
 * two ways: by sending a 64-byte code to the pipe served by Listen, or by sending a company
 * association request to the pipe whose requests go to Associate, which AssociationPoll also
 * re-drives in the background. The state, signer and transport fields are shared by all loops.
 * Enrollment, state-file rewrites and the upload callbacks built here run under the single-slot
 * gate, except the health callback's combined-telemetry path, and heartbeat and signal ticks raise
 * priorityCycles so bulkier uploads hold back.
 */
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
namespace ZennoRio.Security.Agent;
using System.ServiceProcess;

[global::System.Reflection.Obfuscation(Exclude = true)]
internal sealed class AgentService : ServiceBase
{
    /// <summary>
    /// Cancelled by OnStop; Run passes its token to every loop, so cancelling it ends them all.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Single-slot lock shared by Associate, Listen, ConfigurationFor, the upload callbacks in Run
    /// and the updater; it keeps state, signer and the state file from changing while another
    /// caller reads or rewrites them.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// State file under the machine-wide application data folder; its directory also holds the
    /// association file, the schedule and every store file created in Run.
    /// </summary>
    private readonly string statePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ZennoRio", "SecurityAgent", "state.json");
    /// <summary>
    /// Captured once at construction and sent with each heartbeat as the agent's start time.
    /// </summary>
    private readonly DateTimeOffset started = DateTimeOffset.UtcNow;
    private Task? task;
    /// <summary>
    /// Count of heartbeat and signal ticks in progress, changed only with Interlocked, so
    /// overlapping ticks keep it above zero until the last one ends.
    /// </summary>
    private int priorityCycles;
    /// <summary>
    /// Replaceable key delegates; both key delegates default to MachineSigner.Open, so by default
    /// creating and opening a key call the same method.
    /// </summary>
    internal Func<string> GetAssociationKeyName { get; set; } = EnrollmentKeyProvisioning.ReadName;
    internal Func<string, IDeviceSigner> CreateAssociationKey { get; set; } = MachineSigner.Open;
    internal Func<string, IDeviceSigner> OpenAssociationKey { get; set; } = MachineSigner.Open;
    private bool priorityCycle => Volatile.Read(ref priorityCycles) > 0;
    /// <summary>
    /// Current enrollment state; it is replaced whole, and only after the new state has been
    /// written to disk.
    /// </summary>
    private LocalState? state;
    /// <summary>
    /// Signer for the enrolled key, or null before enrollment; when it is swapped under the gate,
    /// the previous one is disposed first.
    /// </summary>
    private IDeviceSigner? signer;
    /// <summary>
    /// Assigned by Run or by the internal constructor; Associate and Listen dereference it, so they
    /// rely on one of these having run.
    /// </summary>
    private AgentTransport? transport;
    /// <summary>
    /// Kept in the same directory as the state file.
    /// </summary>
    private string AssociationPath => Path.Combine(
        Path.GetDirectoryName(statePath)!, "company-association.json");

    /// <summary>
    /// Encrypts the pending record with DPAPI in CurrentUser scope, so only the service's own
    /// account can decrypt it. The write goes to a temporary file that then overwrites the target,
    /// so a reader sees either the old file or the complete new one.
    /// </summary>
    private async Task SaveAssociation(
        PendingCompanyAssociation pending,
        CancellationToken ct)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(
            pending, AgentTransport.Json);
        try
        {
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var temporary = AssociationPath + ".tmp";
            await File.WriteAllBytesAsync(temporary, protectedBytes, ct);
            File.Move(temporary, AssociationPath, true);
        }
        finally
        {
            // Zeroes the serialized plaintext even when encryption or the file write throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Drives company association over the pending file and the in-memory state. Callers pass a
    /// pipe request, a ReadOnly request to query status, or null from the background poll. If the
    /// agent is already enrolled, it returns ENROLLED with the stored receipt, first recovering the
    /// receipt from the cloud if it was never saved. If not, it creates a key and pending file on
    /// the first request, sends the request, saves the pending record when the cloud first accepts
    /// it or enrolls it, and on ENROLLED commits the new state and signer.
    /// </summary>
    internal async Task<CompanyAssociationResult> Associate(
        CompanyAssociationInput? input, CancellationToken ct)
    {
        // The whole method holds the gate, so the poll and a pipe request cannot create two keys
        // or write the files at the same time.
        await gate.WaitAsync(ct);
        try
        {
            PendingCompanyAssociation? pending = null;
            var poll = false;
            if (File.Exists(AssociationPath))
            {
                // An oversized file is refused before it is read into memory; the exception
                // reaches the caller.
                if (new FileInfo(AssociationPath).Length > 8192)
                    throw new InvalidDataException();
                var sealedBytes = await File.ReadAllBytesAsync(AssociationPath, ct);
                var unprotected = sealedBytes.Length > 0 && sealedBytes[0] == (byte)'{';
                var plain = unprotected ? sealedBytes
                    : System.Security.Cryptography.ProtectedData.Unprotect(
                        sealedBytes, null,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);
                try
                {
                    // A JSON null deserializes to null and is treated as corrupt data too.
                    pending = JsonSerializer.Deserialize<PendingCompanyAssociation>(
                        plain, AgentTransport.Json) ?? throw new InvalidDataException();
                }
                finally
                {
                    // Clears the decrypted JSON once the record is built, however deserialization
                    // ends.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
                }
                // The stored key name is later passed to the key opener, so it must be the agent
                // prefix followed by exactly 32 lowercase hex characters.
                if (!System.Text.RegularExpressions.Regex.IsMatch(
                    pending.KeyName, "^ZennoRio\\.Agent\\.[a-f0-9]{32}$"))
                    throw new InvalidDataException();
                // A new request whose company code, location or company details differ from a
                // request the cloud has already confirmed is refused. A differing unconfirmed
                // request is sent instead and replaces the saved input further down.
                if (state?.AgentId == null && input is { ReadOnly: false })
                {
                    if (input.CompanyCode != pending.Input.CompanyCode
                        || input.LocationName != pending.Input.LocationName
                        || input.Company != pending.Input.Company)
                    {
                        if (pending.RequestConfirmed)
                            return new CompanyAssociationResult(
                                "PENDING_ASSOCIATION_EXISTS");
                    }
                }
                // Pipe requests and unconfirmed saved requests leave poll false. Only a background
                // call for a request that was confirmed or operator-authorized is sent with poll
                // set.
                poll = input is null &&
                    (pending.RequestConfirmed || pending.OperatorAuthorized);
            }
            // When the agent is already enrolled, all that remains is reporting, plus recovering a
            // receipt that was never stored.
            if (state?.AgentId is not null)
            {
                var receipt = pending?.Receipt;
                // When a pending record exists without a receipt, the cloud is asked again in
                // polling mode with the saved key. The answer is kept only if it is ENROLLED for
                // this same AgentId, and it is then saved so later calls skip the request.
                if (receipt is null && pending is not null)
                {
                    using var existing = OpenAssociationKey(pending.KeyName);
                    var recovered = await transport!.Associate(
                        existing, pending.Input, true, ct);
                    if (recovered.Status == "ENROLLED"
                        && recovered.AgentId == state.AgentId)
                    {
                        receipt = recovered with
                        {
                            LocationName = pending.Input.LocationName
                        };
                        await SaveAssociation(pending with
                        {
                            Receipt = receipt,
                            RequestConfirmed = true
                        }, ct);
                    }
                }
                var contactedAt = transport?.Status.LastContact;
                // The heartbeat counts as confirmed only if the last contact was within the past
                // five minutes and not in the future. For example, contact 4 minutes ago gives
                // true, while 6 minutes ago or 1 minute ahead gives false.
                var confirmed = contactedAt is DateTimeOffset at &&
                    at <= DateTimeOffset.UtcNow &&
                    DateTimeOffset.UtcNow - at <= TimeSpan.FromMinutes(5);
                return new CompanyAssociationResult("ENROLLED", state.AgentId,
                    state.AgentMode, confirmed, receipt?.CompanyCode,
                    receipt?.CompanyName, receipt?.LocationName);
            }
            // While not enrolled, a status query never creates a key or sends anything.
            if (input?.ReadOnly == true)
                return new CompanyAssociationResult("PENDING");
            // On the first request, a fresh key and the pending record are written before any
            // network call, so a retry or the poll reuses this key. The setup code is removed
            // before saving; only a boolean recording whether one was supplied is kept.
            if (pending is null && input is not null)
            {
                var keyName = GetAssociationKeyName();
                using var key = CreateAssociationKey(keyName);
                pending = new PendingCompanyAssociation(keyName, input with
                {
                    SetupCode = null
                }, false, input.SetupCode is not null, null);
                await SaveAssociation(pending, ct);
            }
            // Reached only with a null input and no pending file, so there is nothing to send.
            if (pending is null)
                return new CompanyAssociationResult("PENDING");
            using var associationKey = OpenAssociationKey(pending.KeyName);
            // A pipe request sends its own input, including its setup code; the poll sends the
            // saved input, which has no setup code.
            var result = await transport!.Associate(
                associationKey, input ?? pending.Input, poll, ct);
            // Any other status, such as an error code, is returned as it is, without touching the
            // pending file or the state.
            if (result.Status is not ("ENROLLED" or "APPROVED" or "PENDING" or "REJECTED" or "EXPIRED"))
                return result;
            // The location reported is the one entered locally, and HeartbeatConfirmed starts
            // false until a heartbeat succeeds further down.
            if (result.Status is "ENROLLED")
                result = result with
                {
                    LocationName = (input ?? pending.Input).LocationName,
                    HeartbeatConfirmed = false
                };
            // The pending record is rewritten the first time the cloud answers with one of the
            // five accepted statuses, and again on enrollment to store the receipt. Later PENDING
            // or APPROVED answers to a confirmed request leave the file as it is.
            if (!pending.RequestConfirmed || result.Status is "ENROLLED")
            {
                pending = pending with
                {
                    RequestConfirmed = true,
                    Input = (input ?? pending.Input) with { SetupCode = null },
                    Receipt = result.Status == "ENROLLED" ? result : pending.Receipt
                };
                await SaveAssociation(pending, ct);
            }
            if (result.Status == "ENROLLED")
            {
                // The new state is written to a temporary file and moved over the original before
                // the in-memory state and signer change, so a crash leaves either the old or the
                // new state on disk.
                var next = state! with
                {
                    KeyName = pending.KeyName,
                    AgentId = result.AgentId,
                    AgentMode = result.AgentMode
                };
                var temp = statePath + ".tmp";
                await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(
                    next, AgentTransport.Json), ct);
                File.Move(temp, statePath, true);
                // The gate keeps the upload callbacks from using the signer while it is disposed
                // and replaced.
                signer?.Dispose();
                signer = OpenAssociationKey(pending.KeyName);
                state = next;
                try
                {
                    // HeartbeatConfirmed becomes true only if the heartbeat is accepted and the
                    // transport has recorded a contact time.
                    if (await transport.Heartbeat(
                        signer, result.AgentId!, result.AgentMode!, started, ct))
                    {
                        var contactedAt = transport.Status.LastContact;
                        if (contactedAt is DateTimeOffset)
                            result = result with
                            {
                                HeartbeatConfirmed = true
                            };
                    }
                }
                catch
                {
                    // The enrollment receipt and durable state are already
                    // recorded. A transient heartbeat failure must not hide a
                    // successful pairing or require the operator to repeat it.
                }
            }
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Background loop: while the agent is not enrolled and a pending association file exists, it
    /// calls Associate with a null input and a 30-second limit. It then sleeps 60 to 89 seconds (60
    /// plus Random.Next(30), which returns 0 to 29), so polls are spread out. Failures are
    /// swallowed and retried on the next round; only cancellation of the service token ends the
    /// loop.
    /// </summary>
    private async Task AssociationPoll(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (state?.AgentId is null && File.Exists(AssociationPath))
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    // The unenrolled check here is made without the gate; Associate checks
                    // everything again while holding it.
                    await Associate(null, timeout.Token);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { }
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(
                    60 + Random.Shared.Next(30)), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }

    // The ACL of the agent's local request pipes (association, initial assessment).
    internal static PipeSecurity AssociationPipeSecurity()
    {
        // Builds an explicit DACL with inheritance cut off and inherited rules discarded, and the
        // service account as owner. Administrators get read/write and the service account gets
        // full control. The Network SID deny takes precedence over the allow entries, so even an
        // administrator connecting over the network is refused.
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(WindowsIdentity.GetCurrent().User!);
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Serves one client at a time on the association pipe. It reads one CompanyAssociationInput,
    /// validates it, runs Associate and writes back one CompanyAssociationResult. Each round
    /// creates a new single-instance pipe with FirstPipeInstance, so creation fails if another
    /// process already holds a pipe of that name. Failures after the request is read become status
    /// codes in the reply. Failures while reading the request or writing the reply are swallowed,
    /// and the loop waits for the next client.
    /// </summary>
    private async Task AssociationListen(CancellationToken ct)
    {
        var security = AssociationPipeSecurity();
        while (!ct.IsCancellationRequested)
        {
            using var pipe = NamedPipeServerStreamAcl.Create(
                "ZennoRioSecurityAgent.Association", PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
                4096, 4096, security);
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 40-second limit covers reading the request and the whole Associate call,
                // including the cloud request.
                timeout.CancelAfter(TimeSpan.FromSeconds(40));
                var request = await ZennoRio.SecurityCheck.Collectors.CollectorPipe
                    .Read<CompanyAssociationInput>(pipe, timeout.Token);
                CompanyAssociationResult result;
                try
                {
                    // Because && binds tighter than ||, a non-read-only request needs an 8-digit
                    // company code only when no Company details are given, but always needs a
                    // location of 1 to 200 characters that is not blank. For example, code 1234567
                    // with Company null is rejected. Each validation failure throws
                    // InvalidDataException, which is answered as LOCAL_ERROR by the last catch.
                    if (!request.ReadOnly &&
                        (request.Company is null
                        && !System.Text.RegularExpressions.Regex.IsMatch(
                            request.CompanyCode, "^[0-9]{8}$") ||
                         string.IsNullOrWhiteSpace(request.LocationName) ||
                         request.LocationName.Length > 200))
                        throw new InvalidDataException();
                    if (!request.ReadOnly && request.Company is not null)
                    {
                        var company = request.Company;
                        // Company details must give country ME or RS and stay within the length
                        // limits; the contact email must also parse as a mail address, while the
                        // phone is only length-checked.
                        if (company.Country is not ("ME" or "RS") ||
                            string.IsNullOrWhiteSpace(company.CompanyName) ||
                            company.CompanyName.Length > 200 ||
                            string.IsNullOrWhiteSpace(company.TaxId) ||
                            company.TaxId.Length > 40 ||
                            string.IsNullOrWhiteSpace(company.City) ||
                            company.City.Length > 100 ||
                            string.IsNullOrWhiteSpace(company.ContactName) ||
                            company.ContactName.Length > 160 ||
                            company.ContactEmail.Length > 254 ||
                            !System.Net.Mail.MailAddress.TryCreate(
                                company.ContactEmail, out _) ||
                            company.ContactPhone.Length > 40)
                            throw new InvalidDataException();
                    }
                    // A setup code, when present, must be 32 lowercase hex characters. A selected
                    // plan must be a valid plan id and is accepted only together with a setup
                    // code.
                    if (!request.ReadOnly &&
                        (request.SetupCode is not null &&
                        !System.Text.RegularExpressions.Regex.IsMatch(
                            request.SetupCode, "^[a-f0-9]{32}$") ||
                         request.SelectedPlan is not null &&
                         !CompanyMonitoringPlan.ValidId(request.SelectedPlan) ||
                         request.SelectedPlan is not null && request.SetupCode is null))
                        throw new InvalidDataException();
                    result = await Associate(request, timeout.Token);
                }
                catch (FileNotFoundException)
                {
                    // Each exception type maps to a fixed status string, so the client gets a
                    // reply for any failure during validation or association.
                    result = new CompanyAssociationResult("IDENTITY_REQUIRED");
                }
                catch (UnauthorizedAccessException)
                {
                    result = new CompanyAssociationResult("IDENTITY_ACCESS_DENIED");
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // The HResult is appended as eight uppercase hex digits in two's complement;
                    // for example, -1 gives LOCAL_KEY_ERROR_FFFFFFFF.
                    result = new CompanyAssociationResult(
                        "LOCAL_KEY_ERROR_" + ex.HResult.ToString("X8"));
                }
                catch (HttpRequestException)
                {
                    result = new CompanyAssociationResult("CLOUD_UNAVAILABLE");
                }
                catch (OperationCanceledException)
                    when (!ct.IsCancellationRequested)
                {
                    // A cancellation not caused by the service stopping comes from the 40-second
                    // limit or a timed-out request, and it is reported like an unreachable cloud.
                    result = new CompanyAssociationResult("CLOUD_UNAVAILABLE");
                }
                catch
                {
                    result = new CompanyAssociationResult("LOCAL_ERROR");
                }
                // The reply gets its own 5-second limit because the request limit may already have
                // run out.
                using var reply = CancellationTokenSource.CreateLinkedTokenSource(ct);
                reply.CancelAfter(TimeSpan.FromSeconds(5));
                await ZennoRio.SecurityCheck.Collectors.CollectorPipe
                    .Write(pipe, result, reply.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { }
        }
    }

    /// <summary>
    /// With AutoLog off, ServiceBase does not write its own start and stop entries to the event
    /// log; the service records diagnostic events itself.
    /// </summary>
    public AgentService()
    {
        ServiceName = "ZennoRioSecurityAgent";
        CanStop = true;
        AutoLog = false;
    }

    /// <summary>
    /// Lets the path, state and transport be supplied directly, so Associate can run without
    /// OnStart or Run; statePath is readonly and can only be reassigned in a constructor.
    /// </summary>
    internal AgentService(string path, LocalState initial, AgentTransport transport) : this()
    {
        statePath = path;
        state = initial;
        this.transport = transport;
    }

    /// <summary>
    /// Loads and checks the state file before any work starts. Any failure disposes a signer it may
    /// have opened and throws a fixed message, so the service manager reports the start as failed.
    /// On success, Run is started on the thread pool so OnStart returns promptly.
    /// </summary>
    protected override void OnStart(string[] args)
    {
        try
        {
            state = JsonSerializer.Deserialize<LocalState>(
                File.ReadAllText(statePath), AgentTransport.Json) ?? throw new InvalidOperationException();
            // A state that is not configured (no agent, no key and the placeholder origin) gets
            // the built-in service origin; this change is kept in memory only, and the file is not
            // rewritten.
            if (state.AgentId is null && state.KeyName is null
                && state.ServerOrigin == "https://unconfigured.invalid")
            {
                state = state with
                {
                    ServerOrigin = "https://check.agent-cloud.example"
                };
            }
            // AgentId and KeyName must be both set or both null. The origin must be an absolute
            // HTTPS URL with only the root path and no user info, query or fragment, so an origin
            // with the path /api is rejected.
            if ((state.AgentId is null) != (state.KeyName is null) ||
                !Uri.TryCreate(state.ServerOrigin, UriKind.Absolute, out var origin) ||
                origin.Scheme != Uri.UriSchemeHttps || origin.AbsolutePath != "/" ||
                origin.UserInfo != "" || origin.Query != "" || origin.Fragment != "")
                throw new InvalidOperationException();
            // Opens the key with MachineSigner.Open directly rather than through the replaceable
            // delegates.
            if (state.KeyName is not null)
                signer = MachineSigner.Open(state.KeyName);
        }
        catch
        {
            signer?.Dispose();
            throw new InvalidOperationException("AGENT_START_CONFIGURATION_FAILED");
        }
        AgentDiagnosticEvents.Record("AgentService", "SERVICE", "STARTED");
        task = Task.Run(() => Run(stop.Token));
    }

    /// <summary>
    /// Cancels every loop and waits up to 10 seconds for Run. Wait wraps a faulted task in
    /// AggregateException, which is ignored so stopping still completes.
    /// </summary>
    protected override void OnStop()
    {
        stop.Cancel();
        try { task?.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { }
        AgentDiagnosticEvents.Record("AgentService", "SERVICE", "STOPPED");
    }

    /// <summary>
    /// Builds the transport and each schedule, then awaits every loop at once. The closures read
    /// state, signer and transport when they are called, not when they are built, so an enrollment
    /// made later through a pipe reaches every schedule without a restart. Cancellation on stop
    /// ends the method quietly, and the signer is disposed in every case.
    /// </summary>
    private async Task Run(CancellationToken ct)
    {
        try
        {
            // Guards against Run starting without OnStart having loaded the state.
            if (state is null) throw new InvalidOperationException();
            AgentCadence cadence;
            try { cadence = AgentCadence.Load(Path.GetDirectoryName(statePath)!); }
            catch (InvalidDataException)
            {
                cadence = new AgentCadence(60, 5, 60, 10, 10);
                // A damaged schedule file must never disable monitoring.
                // Record the fault and use only the built-in defaults.
                AgentDiagnosticEvents.Record("AgentService", "SERVICE", "SCHEDULE_INVALID");
            }
            using var http = AgentTransport.CreateHttpClient();
            // Assigns the shared field that Associate and Listen rely on.
            transport = new AgentTransport(http, new Uri(state.ServerOrigin));
            var liveMeters = new LiveMeterSampler();
            var telemetry = new TelemetryCycle(
                new TelemetryPacketStore(Path.Combine(
                    Path.GetDirectoryName(statePath)!, "telemetry-outbox.bin")),
                () => transport.HeartbeatPayload(state!.AgentMode, started),
                () => liveMeters.Summary.Drain(),
                async (id, packet, token) =>
                {
                    // The telemetry upload runs under the gate and is sent only while a signer
                    // exists and the current AgentId equals the id the packet was built for. An
                    // accepted upload may also persist a changed agent mode.
                    await gate.WaitAsync(token);
                    try
                    {
                        var accepted = signer is not null && state!.AgentId == id &&
                            await transport.Telemetry(signer, id, packet, token);
                        if (accepted) await RecordAcceptedPayload(token);
                        return accepted;
                    }
                    finally { gate.Release(); }
                });
            var lightCollector = new ZennoRio.SecurityCheck.Collectors.Inventory.IsolatedWindowsInventory();
            // Light telemetry yields null when the transport lacks support or the agent has no id
            // yet; on a collection failure it supplies an empty record marked COLLECTION_ERROR.
            var collector = new HealthCollector(new HealthProvider(
                    new ZennoRio.SecurityCheck.Collectors.Providers.WindowsProvider(true, false, false)),
                lightTelemetry: async token => transport.LightTelemetrySupported
                    && state.AgentId is { } lightId
                    ? await lightCollector.CollectLightAsync(
                        lightId, token, transport.PeriodicSensorsSupported)
                    : null,
                lightFailure: () => ZennoRio.SecurityCheck.Collectors.Inventory
                    .LightEndpointTelemetry.Empty(state.AgentId, "COLLECTION_ERROR"));
            var health = new DailyHealth(
                new HealthStateStore(Path.Combine(Path.GetDirectoryName(statePath)!, "health-state.json")),
                collector.Collect,
                async (id, payload, token) =>
                {
                    // When combined telemetry is supported, health goes through the telemetry
                    // cycle and this callback does not take the gate itself. Otherwise it is sent
                    // directly under the gate, with the same signer and id check.
                    if (transport.CombinedTelemetrySupported)
                        return await telemetry.SubmitHealth(id, payload, token);
                    await gate.WaitAsync(token);
                    try
                    {
                        return signer is not null && state!.AgentId == id &&
                            await transport.Health(signer, id, payload, token);
                    }
                    finally { gate.Release(); }
                },
                () => DateTimeOffset.UtcNow, Random.Shared.NextDouble,
                cadence.HealthMinutes);
            var watch = new CriticalWatch(new ZennoRio.SecurityCheck.Collectors.Providers.WindowsProvider(true, true, false));
            var signal = new CriticalTransitions(new SignalStore(
                Path.Combine(Path.GetDirectoryName(statePath)!, "signal-state.json")),
                watch.Collect,
                async (id, payload, token) =>
                {
                    // Signal uploads apply the same gate, signer and id checks as the other
                    // uploads.
                    await gate.WaitAsync(token);
                    try
                    {
                        return signer is not null && state!.AgentId == id &&
                            await transport.Signal(signer, id, payload, token);
                    }
                    finally { gate.Release(); }
                }, () => DateTimeOffset.UtcNow);
            var services = new ServiceAvailabilitySchedule(
                new AssessmentStore(
                    Path.Combine(Path.GetDirectoryName(statePath)!,
                        "network-services-state.bin")),
                (id, token) => lightCollector.CollectServicesAsync(
                    id, cadence.ServiceMinutes,
                    () => NetworkMonitoringPreference.Allowed(), AuthorizeIntegrationNetwork,
                    token),
                async (id, payload, token) =>
                {
                    while (priorityCycle) await Task.Delay(100, token);
                    // Waits for running priority ticks before taking the gate. The upload returns
                    // false when the payload's localAllowed flag no longer matches the current
                    // preference, for example when a payload collected while network monitoring
                    // was allowed is sent after the user turned it off. A missing flag compares
                    // unequal and is dropped too.
                    await gate.WaitAsync(token);
                    try
                    {
                        return signer is not null && state!.AgentId == id &&
                            payload["localAllowed"]?.GetValue<bool>() ==
                                NetworkMonitoringPreference.Allowed() &&
                            await transport.NetworkServices(signer, id, payload, token);
                    }
                    finally { gate.Release(); }
                },
                () => transport.ServiceAvailabilitySupported,
                () => NetworkMonitoringPreference.Allowed(),
                () => DateTimeOffset.UtcNow, Random.Shared.NextDouble,
                cadence.ServiceMinutes);
            // The deep collector reads the priority flag and the current agent id through
            // delegates, so it sees changes made after construction.
            var deepCollector = new SharedEngineAssessmentCollector(
                priority: () => priorityCycle,
                agentId: () => state?.AgentId,
                authorizeNetwork: AuthorizeIntegrationNetwork);
            var deep = new AssessmentSchedule(
                new AssessmentStore(
                    Path.Combine(Path.GetDirectoryName(statePath)!, "assessment-state.bin")),
                deepCollector.Collect,
                async (id, payload, token) => {
                    while (priorityCycle) await Task.Delay(100, token);
                    // Takes the gate, but if a priority tick has started meanwhile it releases the
                    // gate and retries 100 ms later. The upload therefore starts only at a moment
                    // when no heartbeat or signal tick is running.
                    while (true)
                    {
                        await gate.WaitAsync(token);
                        if (!priorityCycle) break;
                        gate.Release();
                        await Task.Delay(100, token);
                    }
                    try {
                        return signer is not null && state!.AgentId == id &&
                            await transport.Assessment(signer, id, payload, token);
                    } finally { gate.Release(); }
                }, () => DateTimeOffset.UtcNow, Random.Shared.NextDouble,
                cadence.InventoryMinutes,
                reportFailure: transport.RecordInventoryCollectionFailure,
                restore: deepCollector.Restore,
                warmStart: true);
            var networkCollector = new SiteCollector(
                () => ZennoRio.SecurityCheck.Collectors.Providers.NetworkMetadata.Adapters(),
                new ZennoRio.SecurityCheck.Collectors.Providers.NetworkTransport(),
                () => priorityCycle);
            var site = new SiteFleet(
                Path.Combine(Path.GetDirectoryName(statePath)!, "site-network-state.bin"),
                ConfigurationFor,
                networkCollector,
                async (id, payload, token) => {
                    while (true)
                    {
                        await gate.WaitAsync(token);
                        if (!priorityCycle) break;
                        gate.Release();
                        await Task.Delay(100, token);
                    }
                    try {
                        // Site snapshots, like egress binding below, are sent only by agents in
                        // SITE_NETWORK mode.
                        return signer is not null && state!.AgentId == id &&
                            state.AgentMode == "SITE_NETWORK" &&
                            await transport.SiteSnapshot(signer, id, payload, token);
                    } finally { gate.Release(); }
                }, () => DateTimeOffset.UtcNow, Random.Shared.NextDouble,
                cadence.NetworkMinutes);
            var egress = new EgressSchedule(
                new AssessmentStore(
                    Path.Combine(Path.GetDirectoryName(statePath)!,
                        "egress-binding-state.bin")),
                async (id, token) => {
                    while (true)
                    {
                        await gate.WaitAsync(token);
                        if (!priorityCycle) break;
                        gate.Release();
                        await Task.Delay(100, token);
                    }
                    try {
                        // Egress binding applies the same priority back-off, gate, signer, id and
                        // SITE_NETWORK checks as the site snapshot.
                        return signer is not null && state!.AgentId == id &&
                            state.AgentMode == "SITE_NETWORK" &&
                            await transport.EgressBinding(signer, id, token);
                    } finally { gate.Release(); }
                }, () => DateTimeOffset.UtcNow, Random.Shared.NextDouble);
            // The updater gets the signer and agent id through delegates and shares the gate, so
            // it sees the current enrollment.
            var signedUpdater = new AgentUpdater(
                Path.GetDirectoryName(statePath)!, () => signer,
                () => state?.AgentId, transport, gate);
            // Runs only when the agent is already enrolled at startup.
            if (signer is not null && state.AgentId is not null)
                AgentUpdater.RetireAdoptedProductOwners(
                    Path.GetDirectoryName(statePath)!);
            // All loops run concurrently on the stop token, and WhenAll completes only after every
            // one of them has returned.
            await Task.WhenAll(
                liveMeters.Run(ct),
                AssociationListen(ct),
                AssociationPoll(ct),
                PilotAssessmentPipe.Run(token =>
                {
                    // The pilot request starts an initial deep assessment only for an enrolled
                    // agent with a signer; otherwise it answers false.
                    var id = state!.AgentId;
                    return id is not null && signer is not null
                        ? deep.RequestInitial(id, token)
                        : Task.FromResult(false);
                }, ct),
                LocalAgentStatusPipe.Run(() => transport.Status with
                {
                    Collection = deepCollector.LastDiagnostics,
                    Network = site.Status with
                    {
                        LocalAllowed = NetworkMonitoringPreference.Allowed()
                    },
                    Operations = transport.DiagnosticSummary,
                    HealthFields = collector.LastDiagnostics,
                    Performance = collector.LastPerformance,
                    Services = services.Diagnostics,
                    Endpoint = deepCollector.LastPresentation,
                    Meters = LiveMeterSampler.Combine(liveMeters.Meters,
                        collector.LastMeters, DateTimeOffset.UtcNow,
                        (ZennoRio.SecurityCheck.Collectors.Inventory.EndpointMeters?)null,
                        deepCollector.LastPresentation?.Meters),
                    Volumes = liveMeters.Volumes.Length != 0 ? liveMeters.Volumes : collector.LastVolumes,
                    Devices = NetworkMonitoringPreference.Allowed()
                        ? site.Devices
                        : Array.Empty<ZennoRio.SecurityCheck.Collectors.Inventory.DisplayDevice>()
                }, ct),
                egress.Run(() => (state!.AgentId!, state.AgentMode!), ct),
                site.Run(() => (state!.AgentId!, state.AgentMode!), ct),
                signedUpdater.RunAsync(ct),
                deep.Run(() => state!.AgentId!, Task.Delay, ct),
                health.Run(() => state!.AgentId!, Task.Delay, ct),
                services.Run(() => state!.AgentId!, Task.Delay, ct),
                Listen(ct),
                HeartbeatSchedule.Run(async token =>
                {
                    // The counter stays raised for the whole tick so bulk uploads hold back, and
                    // the decrement in finally keeps it balanced even when a tick throws or is
                    // cancelled.
                    Interlocked.Increment(ref priorityCycles);
                    try
                    {
                        if (signer is null || state.AgentId is null) return false;
                        // Uses combined telemetry when the transport supports it. Otherwise it
                        // switches telemetry to its legacy fallback and sends a plain heartbeat
                        // under the gate. The interval comes from the cadence and the negotiated
                        // value.
                        if (transport.CombinedTelemetrySupported)
                            return await telemetry.Tick(state.AgentId, token);
                        telemetry.LegacyFallback();
                        return await SendAnnouncedHeartbeatFallback(token);
                    }
                    finally { Interlocked.Decrement(ref priorityCycles); }
                }, telemetry.Delay, Random.Shared.NextDouble, ct,
                cadence.HeartbeatSeconds, () => cadence.NegotiatedHeartbeatSeconds(
                    transport.CombinedTelemetrySupported)),
                HeartbeatSchedule.Run(async token =>
                {
                    // Signal ticks use a 60-second base interval, and a tick with no agent id
                    // still reports success.
                    Interlocked.Increment(ref priorityCycles);
                    try
                    {
                        var id = state!.AgentId;
                        if (id is not null)
                            await signal.Tick(id, token);
                        return true;
                    }
                    finally { Interlocked.Decrement(ref priorityCycles); }
                }, Task.Delay, Random.Shared.NextDouble, ct,
                60));
        }
        catch (OperationCanceledException)
            when (ct.IsCancellationRequested) { }
        catch
        { // Any unexpected fault must fail closed by service manager restart
          // rather than running without the authenticated lifecycle and state
          // channels.
            AgentDiagnosticEvents.Record("AgentService", "SERVICE", "SERVICE_FAILED");
            Environment.Exit(1);
        }
        finally
        {
            // Disposes whichever signer is current when Run ends, including one installed by a
            // later enrollment.
            signer?.Dispose();
        }
    }

    /// <summary>
    /// Enrollment pipe for a 64-byte code. Under the gate, the agent enrolls only if it has neither
    /// an AgentId nor a key name and every byte is a-f or 0-9. It then reads the provisioned key
    /// name, enrolls with that key, replaces the state file and installs the new signer. The client
    /// gets one byte back, 1 on success and 0 on any failure, and the code buffer is cleared in
    /// every case.
    /// </summary>
    private async Task Listen(CancellationToken ct)
    {
        // Same owner and allow rules as AssociationPipeSecurity, without the Network SID deny
        // entry.
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(WindowsIdentity.GetCurrent().User!);
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl, AccessControlType.Allow));

        while (!ct.IsCancellationRequested)
        {
            // Buffers of 256 bytes, since each message carries only the 64-byte code.
            using var pipe = NamedPipeServerStreamAcl.Create("ZennoRioSecurityAgent", PipeDirection.InOut,
                1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
                256, 256, security);
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(40));
                var code = new byte[64];
                // ReadExactlyAsync throws if the client sends fewer than 64 bytes, which ends this
                // connection without a reply.
                await pipe.ReadExactlyAsync(code, timeout.Token);
                var ok = false;
                // The wait is outside the try, so a timed-out wait skips the finally; this matters
                // because the gate was never acquired.
                await gate.WaitAsync(timeout.Token);
                try
                {
                    // Once either an id or a key name is set, this pipe never enrolls the agent
                    // again.
                    if (state?.AgentId is not null || state?.KeyName is not null)
                        throw new InvalidOperationException();
                    if (!code.All(b => (b >= (byte)'a' && b <= (byte)'f') ||
                        (b >= (byte)'0' && b <= (byte)'9')))
                        throw new InvalidOperationException();
                    var name = EnrollmentKeyProvisioning.ReadName();
                    using var fresh = MachineSigner.Open(name);
                    var result = await transport!.Enroll(fresh,
                        System.Text.Encoding.ASCII.GetString(code), timeout.Token);
                    var next = state! with { KeyName = name, AgentId = result.AgentId, AgentMode = result.AgentMode };
                    var temp = statePath + ".tmp";
                    await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(next, AgentTransport.Json), timeout.Token);
                    File.Move(temp, statePath, true);
                    signer?.Dispose();
                    signer = MachineSigner.Open(name);
                    state = next;
                    ok = true;
                    try
                    { // Best-effort immediate visibility.
                        await transport.Heartbeat(signer, result.AgentId!, result.AgentMode!,
                            started, timeout.Token);
                    }
                    catch { }
                }
                catch { }
                finally
                {
                    // Clears the code and releases the gate whether enrollment succeeded or not.
                    Array.Clear(code);
                    gate.Release();
                }
                // ok is set only after the state file and signer are committed, so a failed
                // heartbeat still reports success. The reply uses the 40-second token, so if that
                // time has run out the reply is skipped.
                await pipe.WriteAsync(new[] { (byte)(ok ? 1 : 0) }, timeout.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { }
        }
    }
    /// <summary>
    /// Returns the site configuration, fetched under the gate within 3 seconds, a limit that also
    /// covers waiting for the gate. An agent that is not enrolled or not in SITE_NETWORK mode, or
    /// whose id does not match, gets a disabled default without contacting the cloud. The cloud's
    /// Enabled flag is ANDed with the local network preference, so monitoring stays off when the
    /// user has not allowed it.
    /// </summary>
    private async Task<SiteConfiguration> ConfigurationFor(string id, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        await gate.WaitAsync(timeout.Token);
        try
        {
            var requested = signer is not null && state!.AgentId == id && state.AgentMode == "SITE_NETWORK"
                ? await transport!.SiteConfig(signer, id, timeout.Token)
                : new SiteConfiguration(false, null, "", null, 0);
            return requested with
            {
                Enabled = requested.Enabled && NetworkMonitoringPreference.Allowed()
            };
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns a network permit for an integration tool, or null when the agent has no id or the
    /// site configuration is disabled, which includes the case where local network monitoring is
    /// not allowed. The permit itself is built from the configuration, the current adapters, the
    /// preference and the current time.
    /// </summary>
    private async Task<ZennoRio.SecurityCheck.Collectors.Integrations.IntegrationNetworkPermit?>
        AuthorizeIntegrationNetwork(
            ZennoRio.SecurityCheck.Collectors.Integrations.IntegrationTool tool,
            CancellationToken token)
    {
        var id = state!.AgentId;
        if (id is null) return null;
        var configuration = await ConfigurationFor(id, token);
        if (!configuration.Enabled) return null;
        return IntegrationNetworkAuthorization.Permit(
            configuration, tool,
            ZennoRio.SecurityCheck.Collectors.Providers.NetworkMetadata.Adapters(),
            NetworkMonitoringPreference.Allowed(), DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Persists the agent mode the server last reported, but only when it is ENDPOINT or
    /// SITE_NETWORK and differs from the stored one. For example, stored ENDPOINT and reported
    /// SITE_NETWORK rewrites the state file, while a null or other mode is ignored. Both callers
    /// hold the gate, so this rewrite cannot overlap an enrollment.
    /// </summary>
    private async Task RecordAcceptedPayload(CancellationToken token)
    {
        if (transport!.Status.Mode is "ENDPOINT" or "SITE_NETWORK" &&
            transport.Status.Mode != state!.AgentMode)
        {
            var next = state with { AgentMode = transport.Status.Mode };
            var temp = statePath + ".tmp";
            await File.WriteAllTextAsync(temp,
                JsonSerializer.Serialize(next, AgentTransport.Json), token);
            File.Move(temp, statePath, true);
            state = next;
        }
    }

    /// <summary>
    /// Heartbeat path used when combined telemetry is unsupported. Under the gate, it returns false
    /// without sending when the agent is not enrolled; otherwise it sends a heartbeat with the
    /// current mode and, if accepted, updates the stored mode.
    /// </summary>
    private async Task<bool> SendAnnouncedHeartbeatFallback(CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            if (signer is null || state!.AgentId is null) return false;
            var accepted = await transport!.Heartbeat(signer, state.AgentId,
                state.AgentMode, started, token);
            if (accepted) await RecordAcceptedPayload(token);
            return accepted;
        }
        finally { gate.Release(); }
    }
}
