/*
 * Serves a status snapshot to local clients over a named pipe, one client at a time. Each pass of
 * the loop creates a single-instance, write-only pipe with an explicit access list, waits for a
 * connection, turns the value from the read delegate into bytes and writes them within two
 * seconds. Any failure other than cancelling the outer token drops that client and starts a fresh
 * pipe, while cancelling it ends the loop.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
namespace ZennoRio.Security.Agent;
internal static class LocalStatusServer
{
    public static async Task Run(Func<LocalAgentStatus> read, CancellationToken ct)
    {
        var security=new PipeSecurity();
        var owner=WindowsIdentity.GetCurrent().User!;
        // Turns off inheritance and drops inherited rules, so only the rules added below apply.
        security.SetAccessRuleProtection(true,false);
        security.SetOwner(owner);
        // Network logons are denied outright, even when they also match one of the allow rules.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid,null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(owner,PipeAccessRights.FullControl,AccessControlType.Allow));
        // Local users and administrators may only read, and the owner keeps full control.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),
            PipeAccessRights.Read,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),
            PipeAccessRights.Read,
            AccessControlType.Allow));
        while(!ct.IsCancellationRequested)
        {
            // FirstPipeInstance makes creation fail if this name already exists, and the 8192-byte
            // out buffer matches the size limit below.
            using var pipe=NamedPipeServerStreamAcl.Create(
                "ZennoRioSecurityAgent.Status",
                PipeDirection.Out,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous|PipeOptions.FirstPipeInstance,
                0,
                8192,
                security);
            // An exception here, including the two-second write timeout, is swallowed and the loop
            // creates a new pipe.
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked token cancels after two seconds or when the outer token does, so a
                // client that never reads cannot hold the only instance.
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                byte[] data=LocalAgentStatus.UiBytes(read());
                if(data.Length>8192) throw new InvalidOperationException("STATUS_LIMIT");
        await pipe.WriteAsync(data,timeout.Token);
            }
            catch(OperationCanceledException) when(ct.IsCancellationRequested){break;}
            catch{continue;}
        }
    }
}
