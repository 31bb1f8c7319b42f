/*
 * Item for a company computer list; its label and string form are the name alone when Id is null,
 * otherwise the name and the location.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using ZennoRio.SecurityCheck.Collectors;
using System.Text.Json.Nodes;
namespace ZennoRio.Security.Agent.Desktop;
internal sealed record CompanyComputerOption(string? Id,string Name,string Location){public string Label=>Id==null?Name:Name+" · "+Location;public override string ToString()=>Label;}
