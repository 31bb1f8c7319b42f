/*
 * Reports which of three cloud sync clients are installed or running in the current session, as a
 * single cloud_sync.products observation. The collector checks each Products entry against the
 * source's installed list and its process check. The Windows source reads these from the registry
 * and the process list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace ZennoRio.SecurityCheck.Collectors.Providers;
public sealed class CloudSyncCollector
{
    private readonly ICloudSyncSource _source;
    public CloudSyncCollector(ICloudSyncSource source)=>_source=source;
    public IReadOnlyList<ObservationCandidate> Read()
    {
        try
        {
            var installed=_source.Installed();
            var products=new JsonArray();
            foreach(var product in Products)
            {
                // The name must match exactly, while the publisher is normalized before it is
                // compared with the table's uppercase value.
                var present=installed.Any(p=>p.Name==product.Name&&ProductRegistry.NormalizeName(p.Publisher)==product.Publisher);
                var running=_source.Running(product.Process);
                // Products that are neither installed nor running are left out, and syncState is
                // always UNKNOWN here.
                if(running||present)products.Add(new JsonObject{["product"]=product.Code,["installed"]=present,["running"]=running,["syncState"]="UNKNOWN"});
            }
            // Finding no product gives PROVIDER_UNAVAILABLE rather than an empty known list. Any
            // exception is mapped to a reason by WindowsCollector.Reason.
            return products.Count!=0?[ObservationCandidate.Known("cloud_sync.products",products)]:[ObservationCandidate.Unknown("cloud_sync.products",SafeReason.PROVIDER_UNAVAILABLE)];
        }
        catch(Exception e){return[ObservationCandidate.Unknown("cloud_sync.products",WindowsCollector.Reason(e))];}
    }
    public static readonly (string Code,string Name,string Publisher,string Process)[] Products=
    [
        ("ONEDRIVE","Microsoft OneDrive","MICROSOFT CORPORATION","OneDrive"),
        ("GOOGLE_DRIVE","Google Drive","GOOGLE LLC","GoogleDriveFS"),
        ("DROPBOX","Dropbox","DROPBOX, INC.","Dropbox")
    ];
}
public sealed class CloudSyncWindowsSource : ICloudSyncSource
{
    public IReadOnlyList<InstalledProduct> Installed()=>new RegistryMetadataSource(false).Installed();
    public bool Running(string processName){
        // Only process names from the Products table are accepted.
        if(!CloudSyncCollector.Products.Select(p=>p.Process).Contains(processName))throw new ArgumentException("Process not allowed.");
        using var current=Process.GetCurrentProcess();
        var processes=Process.GetProcessesByName(processName);
        // More than 128 matches throws. Only processes in this process's session count, and every
        // returned Process is disposed.
        try{if(processes.Length>128)throw new InvalidDataException("Process bound.");return processes.Any(p=>p.SessionId==current.SessionId);}finally{foreach(var p in processes)p.Dispose();}
    }
}
