/*
 * Holds open handles on a directory and on every ancestor up to the root while staging reads from
 * it. It rejects the path if any of them is a reparse point. Handles are opened from the root down
 * and stay open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZennoRio.Security.Agent.Updater;

internal sealed class LockedDirectories : IDisposable
{
    private readonly List<SafeFileHandle> handles = [];

    public LockedDirectories(string path)
    {
        try
        {
            var ancestors = new Stack<string>();
            // GetDirectoryName returns null at the root, which ends the walk, and the stack then
            // yields the root first: C:\A\B gives C:\, then C:\A, then C:\A\B.
            for (var value = Path.GetFullPath(path); !string.IsNullOrEmpty(value); value = Path.GetDirectoryName(value))
                ancestors.Push(value);
            foreach (var value in ancestors)
            {
                // Opens the directory itself for reading, without following a reparse point, and
                // shares it only for reading, so it can't be renamed or deleted while held.
                var handle = CreateFile(value, 0x80000000, 1, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
                handles.Add(handle);
                // The handle is added before the check, so an invalid or rejected handle is still
                // released by the catch.
                if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info) || (info.Attributes & 0x00000400) != 0)
                    throw new IOException("STAGING_UNSAFE");
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }
    public void Dispose()
    {
        foreach (var handle in handles) handle.Dispose();
    }
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle,out Info info);
    private struct Info { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation,Access,Write; public uint Volume,High,Low,Links,IndexHigh,IndexLow; }
}
