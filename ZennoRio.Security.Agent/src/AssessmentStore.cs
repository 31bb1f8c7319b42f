/*
 * Keeps the schedule state in one file as JSON encrypted through DPAPI. Load returns null when the
 * file is missing. Save writes a temporary file and then moves it over the real one.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZennoRio.Security.Agent;

/// <summary>Durable assessment state, DPAPI-protected on Windows.</summary>
public sealed class AssessmentStore(string path) : IAssessmentStore
{
    [StructLayout(LayoutKind.Sequential)]
    private struct dataBlob { public int Size; public nint Data; }
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptProtectData(ref dataBlob p, nint d, nint e, nint r, nint s, uint f, out dataBlob o);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref dataBlob p, nint d, nint e, nint r, nint s, uint f, out dataBlob o);
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint p);

    /// <summary>
    /// pack chooses encrypt or decrypt. The input goes through an unmanaged copy, and both native
    /// buffers are freed even on failure. The caller's array is zeroed so plaintext passed in does
    /// not linger.
    /// </summary>
    private static byte[] protect(byte[] b, bool pack)
    {
        var input = new dataBlob { Size = b.Length, Data = Marshal.AllocHGlobal(b.Length) };
        var output = new dataBlob();
        try
        {
            Marshal.Copy(b, 0, input.Data, b.Length);
            if (!(pack ? CryptProtectData(ref input, 0, 0, 0, 0, 1, out output)
                       : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output)))
                throw new IOException("Assessment state protection unavailable");
            var r = new byte[output.Size];
            Marshal.Copy(output.Data, r, 0, r.Length);
            return r;
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
            if (output.Data != 0) LocalFree(output.Data);
            Array.Clear(b);
        }
    }
    public async Task<AssessmentState?> Load(CancellationToken ct)
    {
        if (!File.Exists(path)) return null;
        var protectedBytes = await File.ReadAllBytesAsync(path, ct);
        // A decryption failure throws IOException rather than returning null.
        var b = protect(protectedBytes, false);
        try { return JsonSerializer.Deserialize<AssessmentState>(b, AgentTransport.Json); }
        finally { Array.Clear(b); }
    }
    public async Task Save(AssessmentState s, CancellationToken ct)
    {
        await File.WriteAllBytesAsync(path + ".tmp", protect(JsonSerializer.SerializeToUtf8Bytes(s,
            AgentTransport.Json), true), ct);
        // Replacing from the temp file means an interrupted write damages only the .tmp copy, not
        // the existing state.
        File.Move(path + ".tmp", path, true);
    }
}
