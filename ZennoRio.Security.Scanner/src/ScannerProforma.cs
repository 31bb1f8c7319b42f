using System.IO;
using System.Text.Json.Nodes;

namespace ZennoRio.Security.Scanner;

internal sealed record ScannerProformaFile(byte[] Bytes, string FileName);

/// <summary>
/// Reads the pro forma invoice from a READY report-request reply. The reply's fields are
/// <c>documentStatus</c> ("READY"), <c>fileName</c> and <c>pdfBase64</c> (the PDF file, base64).
/// </summary>
internal static class ScannerProforma
{
    /// <summary>
    /// A reply that is not READY, or whose data is not base64 of a file starting "%PDF-", throws
    /// PROFORMA_INVALID. The file name is offered in the save dialog, so only its last path segment
    /// is kept, and only if it is at most 100 letters, digits, '-', '_', '.' or spaces ending ".pdf";
    /// otherwise "predracun.pdf".
    /// </summary>
    internal static ScannerProformaFile Read(JsonObject reply)
    {
        if (Text(reply["documentStatus"]) != "READY" || Text(reply["pdfBase64"]) is not { } base64) throw new InvalidDataException("PROFORMA_INVALID");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { throw new InvalidDataException("PROFORMA_INVALID"); }
        if (!bytes.AsSpan().StartsWith("%PDF-"u8)) throw new InvalidDataException("PROFORMA_INVALID");
        var name = Text(reply["fileName"])?.Split('/', '\\')[^1] ?? "";
        var safe = name.Length is > 0 and <= 100 && name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && name.All(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or ' ');
        return new(bytes, safe ? name : "predracun.pdf");
    }

    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : null;
}
