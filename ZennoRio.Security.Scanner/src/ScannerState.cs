/*
 * Keeps one scanner session between runs. ScannerState is serialized to JSON, encrypted with DPAPI
 * for the current Windows user, written to a temporary file and then moved over session.dpapi.
 * Load reverses these steps and returns null when the file is missing or cannot be read, decrypted
 * or parsed. ScannerPilotLog appends filtered one-line records to pilot.log in the same folder and
 * moves the file aside once it grows past 256 KiB.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZennoRio.Security.Scanner;

/// <summary>
/// The positional parameters are the JSON shape. The first seven are set on every session; the rest
/// default to null, false or 0.
/// </summary>
internal sealed record ScannerState(
    int StorageVersion,
    string CheckId,
    string PublicCheckId,
    string Token,
    string Language,
    string Stage,
    List<ScannerOutbox> Outbox,
    string? ResultReference = null,
    string? WebDomain = null,
    string? EmailDomain = null,
    string[]? SelectedModules = null,
    string? CompanyCode = null,
    string? Location = null,
    bool QuestionnaireRecorded = false,
    Dictionary<string, string>? QuestionnaireDraft = null,
    List<ScannerOutbox>? DurableUploadPlan = null,
    string? RecoveryStage = null,
    string? SafeErrorCode = null,
    int? SafeHttpStatus = null,
    string? SafeRequestId = null,
    string? PendingCompanyKey = null,
    string? PendingCompanyBodyHash = null,
    string? InventoryDeviceId = null,
    int InventoryExtensionsVersion = 0,
    bool NetworkNamesSupported = false,
    string? ComputerAge = null,
    bool ComputerProfileSupported = false,
    bool WindowsNetworkNamesSupported = false);

/// <summary>
/// Where the scanner keeps its one session between runs.
/// </summary>
internal interface IScannerStateStore
{
    ScannerState? Load();
    void Save(ScannerState state);
    void Clear();
}

internal sealed class ScannerStateStore : IScannerStateStore
{
    /// <summary>
    /// The session file and the pilot log share this folder under the user's local application
    /// data.
    /// </summary>
    internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZennoRio", "SecurityScanner");
    private static string StatePath => Path.Combine(DirectoryPath, "session.dpapi");
    /// <summary>
    /// Reads the session as Save writes it. A missing file, or one that cannot be read, decrypted
    /// or parsed, gives null; the decrypted JSON buffer is wiped either way.
    /// </summary>
    public ScannerState? Load()
    {
        if (!File.Exists(StatePath)) return null;
        byte[]? json = null;
        // Only the four listed exception types are turned into null. Any other exception reaches
        // the caller.
        try { json = UserProtection.Unprotect(File.ReadAllBytes(StatePath)); return JsonSerializer.Deserialize<ScannerState>(json); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return null; }
        finally { if (json is not null) CryptographicOperations.ZeroMemory(json); }
    }
    public void Save(ScannerState state)
    {
        Directory.CreateDirectory(DirectoryPath);
        // The plaintext JSON is zeroed right after encryption, even if Protect throws.
        var json = JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] encrypted;
        try { encrypted = UserProtection.Protect(json); }
        finally { CryptographicOperations.ZeroMemory(json); }
        // The ciphertext goes to a temporary file first and is flushed to disk. An interrupted
        // save then leaves the previous session.dpapi intact, and Clear removes the leftover .tmp.
        var temporaryPath = StatePath + ".tmp";
        using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(encrypted);
            stream.Flush(true);
        }
        File.Move(temporaryPath, StatePath, true);
    }
    public void Clear()
    {
        foreach (var path in new[] { StatePath, StatePath + ".tmp" })
            if (File.Exists(path)) File.Delete(path);
    }
}
internal static class ScannerPilotLog
{
    /// <summary>
    /// Keeps only ASCII letters, digits and the characters - . : _, then cuts the result to 96
    /// characters. Null becomes "-", so "a b/c" gives "abc".
    /// </summary>
    internal static string Safe(string? value) => new([.. (value ?? "-").Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_').Take(96)]);
    internal static void Write(string stage, string operation, string code, string? requestId = null)
    {
        try
        {
            Directory.CreateDirectory(ScannerStateStore.DirectoryPath);
            var path = Path.Combine(ScannerStateStore.DirectoryPath, "pilot.log");
            // Past 262,144 bytes the log becomes pilot.log.old and replaces any earlier one. At
            // most two log files exist.
            if (File.Exists(path) && new FileInfo(path).Length > 262_144) File.Move(path, path + ".old", true);
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} stage={Safe(stage)} operation={Safe(operation)} code={Safe(code)} request={Safe(requestId)}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
/// <summary>
/// DPAPI protection bound to the current Windows user, so only the user who ran the check can read
/// the saved session.
/// </summary>
internal static class UserProtection
{
    /// <summary>
    /// No extra entropy is passed, so Unprotect with the same user scope is enough to decrypt.
    /// </summary>
    internal static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    internal static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
