/*
 * Declares records for display facts with an optional source, and for display devices by IP, name
 * and MAC.
 */
using System.Management;
using Microsoft.Win32;
using ZennoRio.SecurityCheck.Contracts;
using ZennoRio.SecurityCheck.Core;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public sealed record DisplayFact(string Label,string Value,string? Source);
public sealed record DisplayDevice(string Ip,string Name,string Mac);
