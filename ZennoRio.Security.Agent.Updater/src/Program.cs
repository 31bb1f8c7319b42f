/*
 * Runs the updater only as SYSTEM and with no arguments, one instance at a time through a global
 * mutex. It recovers any journaled transaction before preparing a new one. It exits with 0 on
 * success or when another instance holds the mutex, and with 1 otherwise.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ZennoRio.Security.Agent.UpdateCore;

namespace ZennoRio.Security.Agent.Updater;

internal static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 0 || !WindowsIdentity.GetCurrent().IsSystem)
            return 1;
        using var mutex = new Mutex(false, @"Global\ZennoRioSecurityAgentUpdater");
        // WaitOne(0) doesn't block, and returning here before the try means ReleaseMutex runs only
        // when this process owns the mutex.
        if (!mutex.WaitOne(0))
            return 0;
        try
        {
            var host = new Host();
            var transaction = new UpdateTransaction(host);
            transaction.Recover().GetAwaiter().GetResult();
            host.Prepare(transaction).GetAwaiter().GetResult();
            return 0;
        }
        catch
        {
            return 1;
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }
}
