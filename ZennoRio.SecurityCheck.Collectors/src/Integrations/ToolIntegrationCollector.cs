/*
 * Reads each configured integration tool in turn through the injected runner, checks and
 * normalizes its JSON by provider, and gathers one outcome per tool into a versioned result
 * document. A failed read or bad data becomes a FAILED outcome and does not stop the loop;
 * cancellation is rethrown.
 */
using System.Text.Json.Nodes;
namespace ZennoRio.SecurityCheck.Collectors.Integrations;
public sealed class ToolIntegrationCollector
{
    private IReadOnlyIntegrationToolRunner toolRunner;
    public ToolIntegrationCollector(IReadOnlyIntegrationToolRunner runner) => toolRunner = runner;
    public async Task<JsonObject> Collect(IntegrationTool[] tools, string hostname, CancellationToken ct)
    {
        IntegrationConfiguration.Validate(tools);
        var results=new JsonArray();
        foreach(var tool in tools)
        {
            ct.ThrowIfCancellationRequested();
            var at=DateTimeOffset.UtcNow;
            // RESTIC_VERIFY is reported as UNSUPPORTED without calling the runner.
            if(tool.Provider=="RESTIC_VERIFY")
            {
                results.Add(IntegrationProjection.Outcome(tool,at,"UNSUPPORTED","PROVIDER_UNAVAILABLE",null));
                continue;
            }
            try
            {
                ToolReadResult result=await toolRunner.Read(tool,hostname,ct);
                if(result.ErrorCode is not null || result.Json is null)
                {
                    results.Add(IntegrationProjection.Outcome(tool,at,"FAILED",result.ErrorCode??"TOOL_FAILED",null));
                    continue;
                }
                // Output over 262144 bytes is rejected, and the catch below keeps RESPONSE_LIMIT
                // as the code.
                if(result.Json.Length>256*1024) throw new InvalidDataException("RESPONSE_LIMIT");
                // For these providers the outcome time is taken after the read completes, not
                // before it.
                if(tool.Provider is "NETBOX" or "ACRONIS_TASKS" or "MACRIUM_EXPORT" or "MESHCENTRAL" or "RESTIC_VERIFY" or "TCP_AVAILABILITY") at=DateTimeOffset.UtcNow;
                JsonNode? node=JsonNode.Parse(result.Json);
                // The exit_status that smartctl reports in its JSON must equal the process exit
                // code.
                if(tool.Provider=="SMARTCTL" && IntegrationProjection.Count(node?["smartctl"]?["exit_status"])!=result.ExitCode) throw new InvalidDataException("RESPONSE_INVALID");
                JsonObject normal=tool.Provider switch
                {
                    "TCP_AVAILABILITY"=>TcpAvailabilityInventory.Parse(node,tool,DateTimeOffset.UtcNow),
                    "MESHCENTRAL"=>MeshCentralInventory.Parse(node,tool,hostname,DateTimeOffset.UtcNow),
                    "MACRIUM_EXPORT"=>MacriumExportProjection.Parse(node,tool.MacriumSite,hostname,DateTimeOffset.UtcNow),
                    "ACRONIS_TASKS"=>AcronisActivityProjection.Parse(node,AcronisInventory.Scope(tool)!,hostname,DateTimeOffset.UtcNow),
                    "NETBOX"=>NetBoxInventory.Parse(node,tool,DateTimeOffset.UtcNow),
                    "VEEAM_VBR"=>VeeamVbrInventory.Parse(node,tool,DateTimeOffset.UtcNow),
                    "SMARTCTL"=>SmartctlInventory.Parse(node,tool.DiskNumber!.Value),
                    "NUT"=>NutInventory.Parse(node,tool),
                    "SNMP"=>SnmpInventory.Parse(node,tool),
                    "RESTIC_VERIFY" or "DUPLICATI" or "URBACKUP"=>node as JsonObject ?? throw new InvalidDataException("RESPONSE_INVALID"),
                    _=>SnapshotBackupInventory.Parse(tool.Provider,node,hostname,at)
                };
                string status=normal["status"]!.GetValue<string>();
                // For other providers a non-zero exit downgrades the status to PARTIAL, while
                // SMARTCTL keeps the status from its parsed data.
                if(tool.Provider!="SMARTCTL" && result.ExitCode!=0) status="PARTIAL";
                // For SMARTCTL only the low three bits count, so exit 4 flags TOOL_FAILED and exit
                // 8 does not, and a missing code also flags it. For other providers any non-zero
                // or null exit flags it.
                bool add=tool.Provider=="SMARTCTL"?result.ExitCode is null||(result.ExitCode.Value&7)!=0:result.ExitCode!=0;
                results.Add(IntegrationProjection.Outcome(tool,at,status,add?"TOOL_FAILED":null,normal));
            }
            catch(OperationCanceledException) { throw; }
            catch(InvalidDataException ex) { results.Add(IntegrationProjection.Outcome(tool,at,"FAILED",ex.Message is "DEVICE_IDENTITY_MISMATCH" or "RESPONSE_LIMIT"?ex.Message:"RESPONSE_INVALID",null)); }
            catch { results.Add(IntegrationProjection.Outcome(tool,at,"FAILED","RESPONSE_INVALID",null)); }
        }
        return new JsonObject{["schemaVersion"]=1,["collectedAt"]=DateTimeOffset.UtcNow.ToString("O"),["results"]=results};
    }
}
