/*
 * Dispatches each integration read either to a provider-specific inventory reader or to Run, which
 * starts a local executable with a fixed argument list. Before starting it, Run checks the
 * executable's existence, reparse-point attribute, size and SHA-256 against the configured tool.
 * The child gets a minimal environment, with repository credentials passed as environment
 * variables. Its output streams are read with byte limits under a 15-second deadline, and each
 * failure is mapped to an error code in ToolReadResult. The process variable is shared by the
 * KillOnFailure local function and the finally block; both kill the child's process tree if it is
 * still running.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

/// <summary>
/// Runs only the exact reviewed read-only handlers. No string command or write operation is available.
/// </summary>
public sealed class ReadOnlyIntegrationToolRunner : IReadOnlyIntegrationToolRunner
{
    private readonly IntegrationNetworkPermit? networkPermit;

    /// <summary>Creates a runner with process-scoped external read permits.</summary>
    public ReadOnlyIntegrationToolRunner(IntegrationNetworkPermit? networkPermit = null)
        => this.networkPermit = networkPermit;

    /// <summary>Exact supported invocations.</summary>
    public static string[] Arguments(IntegrationTool tool, string hostname)
    {
        // The hostname must start with a letter or digit and be at most 200 characters, so
        // "srv-01.lan" passes while "-x" or an empty string throws CONFIG_INVALID.
        if (!tool.Valid() || !Regex.IsMatch(hostname, "^[a-zA-Z0-9][a-zA-Z0-9_.-]{0,199}$"))
            throw new InvalidDataException("CONFIG_INVALID");
        // A provider not listed here throws CONFIG_INVALID, which Run's catch block returns as
        // that code.
        return tool.Provider switch
        {
            "RESTIC" => ["--json", "--no-cache", "--no-lock", "snapshots", "--host", hostname, "--latest", "8"],
            // The opaque snapshot is bound to the exact security host.
            "RESTIC_VERIFY" => ["--json", "--no-cache", "--no-lock", "snapshots", "--host", hostname, tool.VerificationSnapshotId!],
            "KOPIA" => ["--config-file", tool.ConfigurationFile!, "--no-progress", "snapshot", "list", "--all", "--json", "--json-verbose", "--incomplete", "--max-results=8"],
            // SMART sampling is a current explicit health read. The standby guard prevents spinning up an
            // idle disk. Never pass overrides or refresh/clear options.
            "SMARTCTL" => ["--json", "--nocheck=standby,2", "--all", "/dev/pd" + tool.DiskNumber],
            _ => throw new InvalidDataException("CONFIG_INVALID")
        };
    }

    /// <inheritdoc />
    public async Task<ToolReadResult> Read(IntegrationTool tool, string hostname, CancellationToken ct)
    {
        // The public Read never runs a verification sample; only ReadResticRecovery reaches Run
        // with recoverySample set.
        if (tool.Provider == "RESTIC_VERIFY")
            return new ToolReadResult(null, null, "PROVIDER_UNAVAILABLE");
        if (tool.Provider == "MESHCENTRAL") return await MeshCentralInventory.Read(tool, hostname, ct);
        if (tool.Provider == "MACRIUM_EXPORT") return await MacriumExportInventory.Read(tool, hostname, ct);
        if (tool.Provider == "ACRONIS_TASKS") return await AcronisInventory.Read(tool, hostname, ct);
        if (tool.Provider == "NETBOX") return await NetBoxInventory.Read(tool, ct);
        if (tool.Provider == "VEEAM_VBR") return await VeeamVbrInventory.Read(tool, ct);
        if (tool.Provider == "DUPLICATI") return await DuplicatiInventory.Read(tool, ct);
        if (tool.Provider == "URBACKUP") return await UrBackupInventory.Read(tool, ct);
        if (tool.Provider == "TCP_AVAILABILITY") return await TcpAvailabilityInventory.Read(tool, ct, networkPermit);
        if (tool.Provider == "NUT") return await NutInventory.Read(tool, ct, networkPermit);
        if (tool.Provider == "SNMP") return await SnmpInventory.Read(tool, ct, networkPermit);
        // RESTIC, KOPIA, SMARTCTL and any unrecognised provider fall through to Run, where
        // Arguments rejects the unrecognised ones.
        return await Run(tool, hostname, ct, false);
    }

    internal Task<ToolReadResult> ReadTool(IntegrationTool tool, string hostname, CancellationToken ct)
        => Run(tool, hostname, ct, false);

    internal Task<ToolReadResult> ReadResticRecovery(IntegrationTool tool, string hostname, CancellationToken ct)
        => Run(tool, hostname, ct, true);

    private async Task<ToolReadResult> Run(IntegrationTool tool, string hostname, CancellationToken ct, bool recoverySample)
    {
        // The linked source fires on either the caller's token or the 15-second deadline; the
        // catch at 212 tells them apart.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        // The process is declared outside the try so KillOnFailure and the finally block can reach
        // it; it stays null on every early return.
        Process? process = null;

        // A failing stream read stops the child process so that waiting for its exit cannot stall.
        async Task KillOnFailure(Task task)
        {
            try { await task; }
            catch
            {
                // Kill(true) ends the whole process tree, and errors from it are swallowed so the
                // original stream failure is rethrown.
                try { if (!process!.HasExited) process.Kill(true); } catch { }
                throw;
            }
        }

        try
        {
            if (tool.Provider == "RESTIC_VERIFY" && !recoverySample)
                return new ToolReadResult(null, null, "PROVIDER_UNAVAILABLE");
            // Arguments still runs for a recovery sample, because it validates the tool and
            // hostname even though the list is replaced below.
            var arguments = Arguments(tool, hostname);
            if (recoverySample)
            {
                if (tool.Provider != "RESTIC_VERIFY") throw new InvalidDataException("CONFIG_INVALID");
                arguments = ["--no-cache", "--no-lock", "dump", tool.VerificationSnapshotId!, tool.VerificationFile!];
            }
            if (!File.Exists(tool.Executable))
                return new ToolReadResult(null, null, "TOOL_UNAVAILABLE");
            // A path that is a reparse point, such as a symbolic link, is reported as
            // TOOL_IDENTITY_MISMATCH without being opened.
            if ((File.GetAttributes(tool.Executable) & FileAttributes.ReparsePoint) != 0)
                return new ToolReadResult(null, null, "TOOL_IDENTITY_MISMATCH");
            using var executableLock = new ReviewedFileLock(tool.Executable);
            // For KOPIA the configuration file stays locked and open with read-only sharing until
            // the method returns, so writers are refused while the child runs.
            using var configurationLock = tool.Provider == "KOPIA" ? new ReviewedFileLock(tool.ConfigurationFile!) : null;
            using var configuration = tool.Provider == "KOPIA"
                ? new FileStream(tool.ConfigurationFile!, FileMode.Open, FileAccess.Read, FileShare.Read) : null;
            // Any InvalidDataException or UnauthorizedAccessException thrown here is translated by
            // the catch blocks below.
            LocalIntegrationInventory.ValidateServicePaths(tool, false);
            await using var reviewed = new FileStream(tool.Executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files over 134217728 bytes (128 MiB) are not hashed. Convert.ToHexString yields
            // uppercase, so the comparison ignores case. Because hashing uses the deadline token,
            // a slow read becomes TIMEOUT.
            if (reviewed.Length > 134217728 ||
                !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(reviewed, deadline.Token)),
                    tool.Sha256, StringComparison.OrdinalIgnoreCase))
                return new ToolReadResult(null, null, "TOOL_IDENTITY_MISMATCH");
            var startInfo = new ProcessStartInfo(tool.Executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(tool.Executable)!,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
                // Redirecting stdin to a closed pipe shuts the interactive credential prompt path.
            };
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            // After clearing, the child inherits only those listed variables that exist in this
            // process; absent ones are skipped.
            startInfo.Environment.Clear();
            foreach (var name in new[] { "SystemRoot", "WINDIR", "TEMP", "TMP", "USERPROFILE", "LOCALAPPDATA", "APPDATA" })
                if (Environment.GetEnvironmentVariable(name) is { } value) startInfo.Environment[name] = value;
            if (tool.Provider is "RESTIC" or "RESTIC_VERIFY")
            {
                // The repository and password are scoped to the reviewed child process and never exposed as output.
                startInfo.Environment["RESTIC_REPOSITORY"] = tool.Repository!;
                startInfo.Environment["RESTIC_PASSWORD"] = tool.Password!;
            }
            if (tool.Provider == "KOPIA" && tool.Password is not null)
                startInfo.Environment["KOPIA_PASSWORD"] = tool.Password;
            // A null result from Process.Start becomes an IOException, which the final catch
            // reports as TOOL_FAILED.
            process = Process.Start(startInfo) ?? throw new IOException();
            // Always close the command input handle; otherwise redirected stdin waits until its long timeout.
            process.StandardInput.Close();
            // Regular output is retained up to a bound; a recovery sample is only digested and never enters memory.
            Task<byte[]> stdoutTask = recoverySample
                ? ResticRecoveryInventory.Digest(process.StandardOutput.BaseStream,
                    tool.VerificationSizeBytes!.Value, tool.VerificationSha256!, deadline.Token)
                : Read(process.StandardOutput.BaseStream, 256 * 1024, true, deadline.Token);
            // Standard error is counted but discarded, and output beyond 64 KiB raises
            // RESPONSE_LIMIT.
            Task<byte[]> stderrTask = Read(process.StandardError.BaseStream, 64 * 1024, false, deadline.Token);
            // Without KillOnFailure, a failed stream read would leave WaitForExitAsync waiting
            // until the deadline expired.
            await Task.WhenAll(
                KillOnFailure(stdoutTask),
                KillOnFailure(stderrTask),
                process.WaitForExitAsync(deadline.Token));
            // The exit code is returned as is, for the caller to interpret.
            return new ToolReadResult(process.ExitCode, await stdoutTask, null);
        }
        catch (OperationCanceledException)
        {
            // A cancellation by the caller propagates; only the internal deadline is reported as
            // TIMEOUT.
            ct.ThrowIfCancellationRequested();
            return new ToolReadResult(null, null, "TIMEOUT");
        }
        catch (InvalidDataException e)
        {
            // An InvalidDataException carrying any other message, including RESPONSE_LIMIT from
            // Read, is reported as RESPONSE_LIMIT.
            return new ToolReadResult(null, null, e.Message is "TOOL_IDENTITY_MISMATCH" or "CONFIG_INVALID"
                ? e.Message : "RESPONSE_LIMIT");
        }
        catch (UnauthorizedAccessException e)
        {
            return new ToolReadResult(null, null, e.Message == "TOOL_PERMISSION_UNSAFE"
                ? "TOOL_PERMISSION_UNSAFE" : "PERMISSION_REQUIRED");
        }
        catch { return new ToolReadResult(null, null, "TOOL_FAILED"); }
        finally
        {
            if (process is not null)
            {
                // This covers normal exit, exceptions and timeouts alike; after a clean exit,
                // HasExited is true and only Dispose runs.
                try { if (!process.HasExited) process.Kill(true); } catch { }
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads the stream until end of stream in 4096-byte chunks and checks the running total
    /// against the limit after each chunk.
    /// </summary>
    private static async Task<byte[]> Read(Stream stream, int limit, bool retain, CancellationToken ct)
    {
        using MemoryStream? retained = retain ? new MemoryStream() : null;
        byte[] buffer = new byte[4096];
        int total = 0;
        while (true)
        {
            int read = await stream.ReadAsync(buffer, ct);
            // When retain is false, the bytes are only counted, so an empty array is returned.
            if (read == 0) return retain ? retained!.ToArray() : [];
            total = checked(total + read);
            // With a limit of 262144, 64 full reads reach exactly the limit and pass, but one more
            // byte throws.
            if (total > limit) throw new InvalidDataException("RESPONSE_LIMIT");
            if (retain) retained!.Write(buffer, 0, read);
        }
    }
}
