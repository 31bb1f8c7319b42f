/*
 * Collects devices from a Windows shell folder and turns them into discovery replies. Read runs
 * ReadShell on a background STA thread and waits for it. ReadShell opens the folder through
 * late-bound COM calls, walks at most 64 items and adds one JSON row per readable item, holding a
 * filtered name, up to eight private IPv4 addresses, a printer-or-unknown type and the source tag.
 * Scoped takes such rows, re-checks names and addresses against a NetworkScope and builds reply
 * records. COM objects are released in finally blocks, so they are freed on both normal and failed
 * exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// Devices listed in the Windows network folder, read through the shell on an STA thread.
/// </summary>
public static class WindowsNetworkInventory
{
    public const string Source = "windows_network";

    /// <summary>
    /// A device name that is short, trimmed, not an address and free of sensitive words.
    /// </summary>
    public static bool SafeName(string? value)
    {
        return value is { Length: > 0 and <= 63 }
            && value == value.Trim()
            && !IPAddress.TryParse(value, out _)
            && Regex.IsMatch(value, @"^[\p{L}\p{N} ._()\-]+$")
            && !Regex.IsMatch(value, "password|secret|token|cookie|authorization|canary", RegexOptions.IgnoreCase);
    }

    private static void ReleaseCom(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            // This drops every runtime wrapper reference at once, so the object must not be
            // touched after this call.
            Marshal.FinalReleaseComObject(value);
        }
    }

    // A single string or up to sixteen strings of a list.
    private static string[] Strings(object? value)
    {
        // The string test has to come first, because a string is also IEnumerable. Its elements
        // are chars, not strings, so OfType would return nothing for it.
        return value is string text
            ? [text]
            : value is not IEnumerable items
                ? Array.Empty<string>()
                : items.Cast<object>().OfType<string>().Take(16).ToArray();
    }

    // Shell item property read through late binding; null when it is not available.
    private static object? Property(object? item, string key)
    {
        try
        {
            // Binder or COM failures, such as an item without this method, are all turned into
            // null.
            return ((dynamic)item!).ExtendedProperty(key);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the network folder rows.
    /// </summary>
    public static JsonArray Read()
    {
        JsonArray? result = null;
        Exception? error = null;

        // The lambda writes to the captured locals, and Join makes those writes visible before
        // they are read below.
        Thread thread = new(() =>
        {
            try
            {
                result = ReadShell();
            }
            catch (Exception e)
            {
                error = e;
            }
        })
        {
            IsBackground = true
        };

        // The apartment state must be set before Start, or the call throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        // Any failure inside the thread is reported under one fixed message. A null result becomes
        // an empty array.
        return error is not null
            ? throw new InvalidOperationException("WINDOWS_NETWORK_UNAVAILABLE")
            : result ?? [];
    }

    private static JsonArray ReadShell()
    {
        object? shell = null;
        object? folder = null;
        object? items = null;
        var rows = new JsonArray();

        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!);
            folder = ((dynamic)shell!).NameSpace("shell:::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}");

            // When the namespace cannot be opened, the caller gets an empty list rather than an
            // error.
            if (folder is null)
            {
                return rows;
            }

            items = ((dynamic)folder).Items();

            var Count = Math.Min((int)((dynamic)items!).Count, 64);

            for (var i = 0; i < Count; i++)
            {
                object? item = null;

                try
                {
                    item = ((dynamic)items).Item(i);

                    if (item is null)
                    {
                        continue;
                    }

                    // The friendly name is preferred over the item Name. A name that fails
                    // SafeName is nulled, but the row is still kept for its addresses.
                    var Name = Property(item, "System.Devices.FriendlyName") as string
                        ?? ((dynamic)item).Name as string;
                    if (!SafeName(Name))
                    {
                        Name = null;
                    }

                    // Only private IPv4 addresses are kept.
                    IEnumerable<string> Addresses = Strings(Property(item, "System.Devices.IpAddress"))
                        .Concat(Strings(Property(item, "System.Devices.Aep.DeviceAddress")))
                        .Where(text => IPAddress.TryParse(text, out var Ip)
                            && Ip.AddressFamily == AddressFamily.InterNetwork
                            && NetworkScope.Private(Ip))
                        .Distinct()
                        .Take(8);
                    // Only the first 16 category ids are checked, with an exact ordinal match.
                    var deviceType = Strings(Property(item, "System.Devices.CategoryIds")).Contains("PrintFax.Printer", StringComparer.Ordinal)
                        ? "PRINTER"
                        : "UNKNOWN";

                    rows.Add(new JsonObject
                    {
                        ["name"] = Name,
                        ["ips"] = new JsonArray(Addresses.Select(address => (JsonNode?)JsonValue.Create(address)).ToArray()),
                        ["deviceType"] = deviceType,
                        ["source"] = Source
                    });
                }
                catch
                {
                    // A failure on one item skips only that item, and the finally block still
                    // releases it.
                    continue;
                }
                finally
                {
                    ReleaseCom(item);
                }
            }

            return rows;
        }
        finally
        {
            // Release runs in the reverse order of creation, even after an early return or an
            // exception.
            ReleaseCom(items);
            ReleaseCom(folder);
            ReleaseCom(shell);
        }
    }

    /// <summary>
    /// Discovery replies for the rows whose addresses the scope allows; none for a routed scope.
    /// </summary>
    public static IReadOnlyList<DiscoveryReply> Scoped(JsonArray rows, NetworkScope scope)
    {
        // A routed scope never produces replies, whatever the rows contain.
        if (scope.IsRouted)
        {
            return [];
        }

        List<DiscoveryReply> result = [];

        foreach (var row in rows.OfType<JsonObject>().Take(64))
        {
            var name = row["name"]?.GetValue<string>();
            if (!SafeName(name))
            {
                name = null;
            }

            var ips = row["ips"] as JsonArray ?? new JsonArray();

            // Addresses are parsed and scope-checked again because the rows may not come from
            // Read. Each allowed address yields its own reply, so a device with two addresses
            // gives two replies.
            foreach (var ip in ips.Take(8))
            {
                if (IPAddress.TryParse(ip?.GetValue<string>(), out var parsed) && scope.Allows(parsed))
                {
                    result.Add(new DiscoveryReply(
                        parsed,
                        "WINDOWS_NETWORK",
                        row["deviceType"]?.GetValue<string>() == "PRINTER"
                            ? [new DeviceHint("PRINTER", "WINDOWS_NETWORK")]
                            : [],
                        null,
                        false,
                        name,
                        null));
                }
            }
        }

        // Up to 64 rows times 8 addresses can be produced, so duplicates are removed by
        // DiscoveryReply equality and the result is capped at 64.
        return [.. result.Distinct().Take(64)];
    }
}
