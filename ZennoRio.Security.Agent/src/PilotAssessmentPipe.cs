/*
 * Serves and requests a one-byte named-pipe exchange for an early first assessment. Run creates a
 * single-instance pipe with the association ACL, waits for a client, reads one byte, calls the
 * request delegate under a 40-second linked timeout and answers 1 or 0, then loops with a new
 * pipe. Request connects within 45 seconds, checks that the pipe's owner is the agent service
 * account, sends 1 and prints the answer.
 */
using System.IO.Pipes;
using System.Security.Principal;

namespace ZennoRio.Security.Agent;

/// <summary>
/// Local request for the first inventory ahead of its schedule (--initial-assessment). Same ACL as
/// the association pipe; one byte in, one byte (1 accepted, 0 refused) out.
/// </summary>
internal static class PilotAssessmentPipe
{
    public const string PipeName = "ZennoRioSecurityAgent.Assessment";

    public static async Task Run(Func<CancellationToken, Task<bool>> request, CancellationToken ct)
    {
        var security = AgentService.AssociationPipeSecurity();
        while (!ct.IsCancellationRequested)
        {
            // One server instance; FirstPipeInstance fails creation when the name already exists.
            // The 16-byte buffers suffice for single-byte messages.
            using var pipe = NamedPipeServerStreamAcl.Create(
                PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 16, 16, security);
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 40 seconds cover the read, the request and the reply, so a client that
                // connects but never writes is dropped.
                timeout.CancelAfter(TimeSpan.FromSeconds(40));
                var input = new byte[1];
                await pipe.ReadExactlyAsync(input, timeout.Token);
                var ok = false;
                // A failing request answers 0 and keeps the loop running; only service shutdown
                // propagates and ends it through the outer catch.
                try { ok = await request(timeout.Token); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { }
                await pipe.WriteAsync(new[] { (byte)(ok ? 1 : 0) }, timeout.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { }
        }
    }

    public static async Task Request()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        using var pipe = new NamedPipeClientStream(".", PipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await pipe.ConnectAsync(cancel.Token);
        var expected = (SecurityIdentifier)new NTAccount("NT SERVICE", "ZennoRioSecurityAgent")
            .Translate(typeof(SecurityIdentifier));
        // The owner is checked before anything is written, so nothing is sent to a pipe owned by
        // another account.
        if (!expected.Equals(pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))
            throw new InvalidOperationException("Unexpected assessment pipe owner");
        await pipe.WriteAsync(new byte[] { 1 }, cancel.Token);
        var result = new byte[1];
        await pipe.ReadExactlyAsync(result, cancel.Token);
        // Any byte other than 1 is reported as not requested.
        Console.WriteLine(result[0] == 1
            ? "Initial assessment requested."
            : "Initial assessment not requested: the agent is not enrolled or has already assessed.");
    }
}
