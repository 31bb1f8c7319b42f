using System.Net.Mail;

namespace ZennoRio.Security.Scanner;

internal sealed record ScannerCompanyInput(bool Existing, string CompanyCode, string CompanyName, string TaxId, string City, string ContactName, string Email, string Location);

internal static class ScannerCompanyValidation
{
    /// <summary>
    /// The name of the first field that stops the company step, which is also the name of its input
    /// control, or null when the form can be sent. An existing company needs an 8-digit ASCII code;
    /// a new one needs name, tax id, city and contact, in that order, then one valid email address.
    /// Both need a location of 1 to 200 characters, trimmed, without control characters.
    /// </summary>
    internal static string? MissingOrInvalidField(ScannerCompanyInput input)
    {
        if (input.Existing)
        {
            if (input.CompanyCode.Length != 8 || !input.CompanyCode.All(char.IsAsciiDigit)) return nameof(input.CompanyCode);
        }
        else
        {
            foreach (var (field, value) in new[] { (nameof(input.CompanyName), input.CompanyName), (nameof(input.TaxId), input.TaxId), (nameof(input.City), input.City), (nameof(input.ContactName), input.ContactName) })
                if (string.IsNullOrWhiteSpace(value)) return field;
            var email = input.Email.Trim();
            if (!MailAddress.TryCreate(email, out var address) || address.Address != email) return nameof(input.Email);
        }
        var location = input.Location.Trim();
        return location.Length is >= 1 and <= 200 && !location.Any(char.IsControl) ? null : nameof(input.Location);
    }
}
