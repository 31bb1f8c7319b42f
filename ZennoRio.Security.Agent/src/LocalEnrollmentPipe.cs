/*
 * Opens the client end of a local named pipe through CreateFileW, retrying every 100 ms until the
 * server exists and has a free instance. It wraps the handle in a connected, asynchronous
 * NamedPipeClientStream.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZennoRio.Security.Agent;

[System.Reflection.Obfuscation(Exclude = true)]
internal static class LocalEnrollmentPipe
{
	private const uint ClientAccess = 0x00120083; // ReadData|WriteData|ReadAttributes|ReadControl|Synchronize
	private const uint OpenExisting = 3;
	private const uint FileFlagOverlapped = 0x40000000;
	private const uint SecuritySqosPresent = 0x00100000;
	private const uint SecurityIdentification = 0x00010000;

	[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern SafePipeHandle OpenPipe(string path, uint access, uint share,
		IntPtr security, uint disposition, uint flags, IntPtr template);

	internal static async Task<System.IO.Pipes.NamedPipeClientStream> Connect(string name, CancellationToken ct)
	{
		// Retry while the pipe does not exist yet or all instances are busy.
		while (true)
		{
			ct.ThrowIfCancellationRequested();
			// The identification impersonation level lets the server learn the caller's identity
			// without acting as it; share mode 0 asks for exclusive access.
			SafePipeHandle pipe = OpenPipe("\\\\.\\pipe\\" + name, ClientAccess, 0,
				IntPtr.Zero, OpenExisting, SecuritySqosPresent | SecurityIdentification | FileFlagOverlapped, IntPtr.Zero);
			if (!pipe.IsInvalid)
			{
				try
				{
					return new System.IO.Pipes.NamedPipeClientStream(
						System.IO.Pipes.PipeDirection.InOut, true, true, pipe);
				}
				catch
				{
					pipe.Dispose();
					throw;
				}
			}
			// The error is read before Dispose so that closing the handle cannot overwrite it; any
			// code other than 2 or 231 is thrown instead of retried.
			int error = Marshal.GetLastWin32Error();
			pipe.Dispose();
			if (error != 2 && error != 231) throw new System.ComponentModel.Win32Exception(error);
			await Task.Delay(100, ct);
		}
	}
}
