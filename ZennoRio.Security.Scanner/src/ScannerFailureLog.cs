using System.IO;
using System.Net.Http;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace ZennoRio.Security.Scanner;

/// <summary>
/// The code a failure is shown and logged under, and the local scanner-errors.log beside pilot.log.
/// </summary>
internal static class ScannerFailureLog
{
    /// <summary>
    /// A cloud rejection keeps its own code; a local InvalidData/InvalidOperation failure whose
    /// message is itself an UPPER_SNAKE code gives that code. A declined Windows approval (error
    /// 1223), a timeout and an unreachable cloud get fixed codes; anything else is UNEXPECTED_ERROR.
    /// </summary>
    internal static string Code(Exception ex) => ex switch
    {
        ScannerApiException api => api.Code,
        InvalidDataException or InvalidOperationException when Regex.IsMatch(ex.Message, "^[A-Z][A-Z0-9]*(_[A-Z0-9]+)*$") => ex.Message,
        Win32Exception { NativeErrorCode: 1223 } => "WINDOWS_APPROVAL_CANCELLED",
        TimeoutException or OperationCanceledException => "CLOUD_TIMEOUT",
        HttpRequestException => "CLOUD_UNREACHABLE",
        _ => "UNEXPECTED_ERROR"
    };

    /// <summary>
    /// Appends one line: time, phase, code, exception type, HTTP status, request id and the
    /// message, flattened to one line and cut at 300 characters. Rotated and guarded as pilot.log.
    /// </summary>
    internal static void Write(string phase, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(ScannerStateStore.DirectoryPath);
            var path = Path.Combine(ScannerStateStore.DirectoryPath, "scanner-errors.log");
            if (File.Exists(path) && new FileInfo(path).Length > 262_144) File.Move(path, path + ".old", true);
            var api = ex as ScannerApiException;
            var message = new string([.. ex.Message.Select(c => char.IsControl(c) ? ' ' : c).Take(300)]);
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} phase={ScannerPilotLog.Safe(phase)} code={ScannerPilotLog.Safe(Code(ex))} type={ScannerPilotLog.Safe(ex.GetType().Name)} status={(api?.Status is { } status ? ((int)status).ToString() : "-")} request={ScannerPilotLog.Safe(api?.RequestId)} message={message}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
