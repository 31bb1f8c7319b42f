/*
 * Tests ScannerProforma.Read, which turns a reply holding a document status, file name and base64
 * data into a PDF file. A status other than READY raises InvalidDataException with message
 * PROFORMA_INVALID, and so do data that is not base64, data that is not PDF content, and missing
 * data.
 */
using System.Text;
using System.Text.Json.Nodes;
using ZennoRio.Security.Scanner;

namespace ZennoRio.Tests.Scanner;

public class ScannerProformaTests
{
    static readonly string Pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n"));

    static JsonObject Reply(string status, string? data, string? name = "racun.pdf") => new() { ["documentStatus"] = status, ["fileName"] = name, ["pdfBase64"] = data };

    [Fact]
    public void NotAPdf()
    {
        foreach (var reply in new[] { Reply("PENDING", Pdf), Reply("READY", "not base64!"), Reply("READY", Convert.ToBase64String(Encoding.ASCII.GetBytes("<html>"))), Reply("READY", null) })
            Assert.Equal("PROFORMA_INVALID", Assert.Throws<InvalidDataException>(() => ScannerProforma.Read(reply)).Message);
    }

    /// <summary>
    /// The name is cut to its last path segment, so separators of either kind are dropped. A name
    /// without a .pdf ending in any case, one containing characters such as ';', or no name at all
    /// falls back to predracun.pdf.
    /// </summary>
    [Theory]
    [InlineData("../../Predračun 7.pdf", "Predračun 7.pdf")]
    [InlineData(@"C:\Users\Public\a-1_b.PDF", "a-1_b.PDF")]
    [InlineData("setup.exe", "predracun.pdf")]
    [InlineData("a;del.pdf", "predracun.pdf")]
    [InlineData(null, "predracun.pdf")]
    public void UnsafeNames(string? name, string expected) => Assert.Equal(expected, ScannerProforma.Read(Reply("READY", Pdf, name)).FileName);

    /// <summary>
    /// A 101-character name also falls back to the default.
    /// </summary>
    [Fact]
    public void LongName() => Assert.Equal("predracun.pdf", ScannerProforma.Read(Reply("READY", Pdf, new string('a', 97) + ".pdf")).FileName);
}
