/*
 * Dispatches the agent's command line. Exactly one of three flags runs diagnostics, enrollment or
 * an initial assessment request, no arguments runs the Windows service, and anything else throws.
 * Enrollment requires an administrator and reads a 64-character hex code from the console without
 * echo. It then ensures a device identity and an enrollment key exist, sends the code over a local
 * named pipe to the service account, and prints the one-byte result.
 */
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Security.Agent;

internal static class Program
{
    public static async Task Main(string[] args)
    {
        // Matches only when the flag is the sole argument; a flag with extra arguments falls
        // through to the unsupported-command error.
        if (args.SequenceEqual(["--diagnostics"]))
        {
            await ZennoRio.Security.Agent.Diagnostics.Run();
            return;
        }

        if (args.SequenceEqual(["--enroll"]))
        {
            await Enroll();
            return;
        }

        if (args.SequenceEqual(["--initial-assessment"]))
        {
            await ZennoRio.Security.Agent.PilotAssessmentPipe.Request();
            return;
        }

        if (args.Length != 0)
            throw new InvalidOperationException("Unsupported command");

        ServiceBase.Run(new ZennoRio.Security.Agent.AgentService());
    }

    private static async Task Enroll()
    {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            throw new InvalidOperationException("Administrator required");

        Console.Write("One-time enrollment code: ");
        var code = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter) break;
            // Backspace removes the last character but never goes below an empty code.
            if (key.Key == ConsoleKey.Backspace) { if (code.Length > 0) code.Length--; continue; }
            // Once 64 characters are held, every key except Enter and Backspace is ignored; keys
            // that are not hex digits are dropped silently.
            if (code.Length >= 64) continue;
            if (Uri.IsHexDigit(key.KeyChar)) code.Append(char.ToLowerInvariant(key.KeyChar));
        }
        Console.WriteLine();
        // Pressing Enter early leaves fewer than 64 characters, so the attempt ends without
        // contacting the service.
        if (code.Length != 64) { Console.WriteLine("Invalid code."); return; }
        using var device = CompanyDeviceIdentity.CreateOrLoad();
        ZennoRio.Security.Agent.EnrollmentKeyProvisioning.EnsureProvisioned();
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        // Identification level lets the pipe server learn the caller's identity without being able
        // to act as it.
        using var pipe = new NamedPipeClientStream(".", "ZennoRioSecurityAgent",
            PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await pipe.ConnectAsync(cancel.Token);
        var expected = (SecurityIdentifier)new NTAccount("NT SERVICE", "ZennoRioSecurityAgent")
            .Translate(typeof(SecurityIdentifier));
        // Sends nothing unless the pipe is owned by the service's virtual account, so the code
        // cannot go to a pipe created by another process.
        if (!expected.Equals(pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))
            throw new InvalidOperationException("Unexpected enrollment pipe owner");
        await pipe.WriteAsync(Encoding.ASCII.GetBytes(code.ToString()), cancel.Token);
        code.Clear();
        var result = new byte[1];
        await pipe.ReadExactlyAsync(result, cancel.Token);
        // A reply byte of 1 means success; any other value is reported as failure.
        Console.WriteLine(result[0] == 1
            ? "Enrollment completed."
            : "Enrollment failed. Request a new code; check Cloud devices before retrying.");
    }
}
