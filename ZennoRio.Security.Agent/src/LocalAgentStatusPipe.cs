/*
 * Serves the agent's status to local readers over an outbound named pipe. Run builds the access
 * rules once. For each client it then creates a single-instance server, writes the serialized
 * status from the read callback and disposes the pipe. Failures on one connection are swallowed,
 * and only cancellation of ct ends the loop quietly.
 */
using System.IO.Pipes;
using System.Security.Principal;

namespace ZennoRio.Security.Agent;

internal static class LocalAgentStatusPipe
{
    /// <summary>Owner is the service's own account with full control; Users and Administrators may only read; network access is denied. Outbound pipe; each write is cancelled after 2s.</summary>
    public static async Task Run(Func<ZennoRio.Security.Agent.LocalAgentStatus> read, CancellationToken ct)
	{
		const int limit = 8192;
		PipeSecurity security = new();
		// Owner is the account the service runs as, with an explicit, protected ACL.
		var serviceAccount = WindowsIdentity.GetCurrent().User!;
		// Protects the descriptor from inheritance and discards inherited rules, so only the four
		// rules added below apply.
		security.SetAccessRuleProtection(true, false);
		security.SetOwner(serviceAccount);
		security.AddAccessRule(new PipeAccessRule( new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
		security.AddAccessRule(new PipeAccessRule(serviceAccount, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
		security.AddAccessRule(new PipeAccessRule( new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.Read, System.Security.AccessControl.AccessControlType.Allow));
		security.AddAccessRule(new PipeAccessRule( new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.Read, System.Security.AccessControl.AccessControlType.Allow));
		// Pipe creation sits outside the try, so a failure there, such as another process already
		// owning the first instance, ends Run with that exception.
		while (!ct.IsCancellationRequested)
		{
			using NamedPipeServerStream server = NamedPipeServerStreamAcl.Create(
				"ZennoRioSecurityAgent.Status", PipeDirection.Out, 1, PipeTransmissionMode.Byte,
				PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, limit, security);
			try
			{
				await server.WaitForConnectionAsync(ct);
				using CancellationTokenSource write = CancellationTokenSource.CreateLinkedTokenSource(ct);
				write.CancelAfter(TimeSpan.FromSeconds(2));
				byte[] bytes = ZennoRio.Security.Agent.LocalAgentStatus.UiBytes(read());
				// An oversized payload is thrown and swallowed by the catch below, so that client
				// receives nothing and a new pipe is created.
				if (bytes.Length > limit) throw new InvalidOperationException("STATUS_LIMIT");
				await server.WriteAsync(bytes, write.Token);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
			catch { }
		}
	}
}
