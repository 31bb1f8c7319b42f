/*
 * Keeps the failed access status and names it in the base message.
 */
namespace ZennoRio.SecurityCheck.Core.Hosting;

public sealed partial class HostingFault
{
    public HostingFault(AccessStatus status) : base("Hosting access failed: " + status + ".") => Status = status;
}
