/*
 * Checks that ScannerCompanyValidation.MissingOrInvalidField returns null for an acceptable input
 * and otherwise the name of the first field it rejects. The first constructor argument selects
 * between two shapes of input: one identified by an eight-digit code and a location, and one
 * described by tax id, email and location.
 */
using ZennoRio.Security.Scanner;

namespace ZennoRio.Tests.Scanner;

public class ScannerCompanyValidationTests
{
    /// <summary>
    /// Builds the flag-false shape with an empty code, so each case varies only the tax id, email
    /// or location.
    /// </summary>
    static ScannerCompanyInput New(string email = "ana@acme.example", string location = "Sjedište", string taxId = "02345678") =>
        new(false, "", "ACME d.o.o.", taxId, "Podgorica", "Ana Anić", email, location);

    [Fact]
    public void FirstFailingField()
    {
        Assert.Null(ScannerCompanyValidation.MissingOrInvalidField(New()));
        // With the flag true, an eight-digit code and a location padded with spaces pass even
        // though every other text field is empty.
        Assert.Null(ScannerCompanyValidation.MissingOrInvalidField(new(true, "12345678", "", "", "", "", "", " Magacin ")));
        Assert.Equal("CompanyCode", ScannerCompanyValidation.MissingOrInvalidField(new(true, "1234567", "", "", "", "", "", "Magacin")));
        // The last character is a non-ASCII digit, so the code check does not accept every Unicode
        // digit.
        Assert.Equal("CompanyCode", ScannerCompanyValidation.MissingOrInvalidField(new(true, "1234567٨", "", "", "", "", "", "Magacin")));
        // Both tax id and email are bad here, and TaxId is reported, so tax id is checked before
        // email.
        Assert.Equal("TaxId", ScannerCompanyValidation.MissingOrInvalidField(New(taxId: " ", email: "")));
        Assert.Equal("Email", ScannerCompanyValidation.MissingOrInvalidField(New(email: "ana@acme.example, bob@acme.example")));
        Assert.Equal("Email", ScannerCompanyValidation.MissingOrInvalidField(New(email: "Ana <ana@acme.example>")));
        Assert.Equal("Location", ScannerCompanyValidation.MissingOrInvalidField(New(location: "  ")));
        // A 201-character location is rejected, and so is one containing a line break.
        Assert.Equal("Location", ScannerCompanyValidation.MissingOrInvalidField(New(location: new string('x', 201))));
        Assert.Equal("Location", ScannerCompanyValidation.MissingOrInvalidField(New(location: "Sprat\n2")));
    }
}
