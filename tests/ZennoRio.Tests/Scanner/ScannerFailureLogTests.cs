/*
 * Checks that ScannerFailureLog.Code reduces an exception to a short log code. A
 * ScannerApiException keeps its own code, and other exceptions whose message is already an
 * upper-case code pass that message through. Free-text messages and unlisted types become
 * UNEXPECTED_ERROR.
 */
using System.ComponentModel;
using System.Net;
using ZennoRio.Security.Scanner;

namespace ZennoRio.Tests.Scanner;

public class ScannerFailureLogTests
{
    [Fact]
    public void Code()
    {
        (Exception Error, string Code)[] cases =
        [
            (new ScannerApiException("LOCATION_SIMILAR", "Cloud zahtjev nije prihvaćen.", HttpStatusCode.Conflict), "LOCATION_SIMILAR"),
            (new InvalidDataException("SCANNER_INSTALLATION_REQUIRED"), "SCANNER_INSTALLATION_REQUIRED"),
            (new InvalidOperationException("IDENTITY_HELPER_EXITED"), "IDENTITY_HELPER_EXITED"),
            (new InvalidDataException("Kod firme mora imati 8 cifara."), "UNEXPECTED_ERROR"),
            (new Win32Exception(1223), "WINDOWS_APPROVAL_CANCELLED"),
            (new Win32Exception(5), "UNEXPECTED_ERROR"),
            (new TaskCanceledException(), "CLOUD_TIMEOUT"),
            (new TimeoutException(), "CLOUD_TIMEOUT"),
            (new HttpRequestException("refused"), "CLOUD_UNREACHABLE"),
            (new NullReferenceException(), "UNEXPECTED_ERROR")
        ];
        Assert.All(cases, c => Assert.Equal(c.Code, ScannerFailureLog.Code(c.Error)));
    }
}
