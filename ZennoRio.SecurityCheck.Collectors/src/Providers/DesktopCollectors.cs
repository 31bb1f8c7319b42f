/*
 * Builds lists of observation candidates that describe installed software, Office installations
 * and database engines, all from one metadata source given at construction. Software, Office and
 * Databases each take their own snapshot from that source, such as installed products, services,
 * Office configurations, licences, policy values, listeners and SQL instances. They classify the
 * snapshot through product registries and lifecycle rules, and turn each finding into a known
 * value or an unknown one with a reason code. The overloaded A helpers build candidates, turn a
 * failing probe into an unknown candidate, cap JSON arrays at 100 rows and render product matches
 * as rows. No state besides the source is shared, so the methods can run in any order.
 */
using System.Text.Json.Nodes;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Providers
{
    public sealed class DesktopCollectors
    {
        /// <summary>
        /// Read by every instance method and assigned only by the constructor.
        /// </summary>
        private IMetadataSource metadata;

        public DesktopCollectors(IMetadataSource source)
        {
            metadata = source;
        }

        private static ObservationCandidate A(string key, object value)
        {
            return ObservationCandidate.Known(key, value);
        }

        /// <summary>
        /// With no reason given, the unknown candidate carries PROVIDER_UNAVAILABLE.
        /// </summary>
        private static ObservationCandidate A(string key, SafeReason reason = SafeReason.PROVIDER_UNAVAILABLE)
        {
            return ObservationCandidate.Unknown(key, reason);
        }

        /// <summary>
        /// The probe body runs here, so an exception inside it becomes an unknown candidate under
        /// key, with the reason from WindowsCollector.Reason, and the rest of the list still
        /// builds. Arguments that callers evaluate before passing them in, rather than inside the
        /// lambda, are not covered.
        /// </summary>
        private static ObservationCandidate A(string key, System.Func<ObservationCandidate> probe)
        {
            try
            {
                return probe();
            }
            catch (System.Exception error)
            {
                return A(key, WindowsCollector.Reason(error));
            }
        }

        /// <summary>
        /// Materializes the rows and accepts up to 100, so exactly 100 passes and 101 throws. The
        /// exception is not caught here: inside a probe lambda it becomes an unknown candidate, but
        /// when called directly it leaves the calling public method.
        /// </summary>
        private static JsonArray A(System.Collections.Generic.IEnumerable<JsonObject> items)
        {
            var rows = items.ToArray();
            if (rows.Length > 100)
                throw new System.IO.InvalidDataException("Product bound.");
            return new JsonArray(rows.Select(x => (JsonNode)x).ToArray());
        }

        /// <summary>
        /// With detailed set, a missing version becomes "UNKNOWN" and the classification is added.
        /// Otherwise missing version and publisher fields are omitted.
        /// </summary>
        private static JsonObject A(ProductMatch product, bool detailed = false)
        {
            // The name is always written. Version and publisher are added only when present, apart
            // from the detailed "UNKNOWN" version.
            var row = new JsonObject { ["name"] = product.Name };
            if (product.Version != null)
                row["version"] = product.Version;
            else if (detailed)
                row["version"] = "UNKNOWN";
            if (product.Publisher != null)
                row["publisher"] = product.Publisher;
            if (detailed)
                row["classification"] = product.Classification;
            return row;
        }

        /// <summary>
        /// Installed products are read and matched once, and every entry filters the same matches
        /// by classification. Entries wrapped in a probe lambda isolate their failures. The VPN,
        /// backup, database and signature entries are evaluated while the list is built, so their
        /// exceptions, including the 100-row bound, propagate out of this method.
        /// </summary>
        public IReadOnlyList<ObservationCandidate> Software()
        {
            var installed = metadata.Installed();
            var products = ProductRegistry.MatchAll(installed);
            return new List<ObservationCandidate>
            {
                A("software.inventory", () => A("software.inventory", InstalledSoftwareInventory.Read(installed))),
                A("software.browser_support", () => SoftwareSupportPolicy.Observe("software.browser_support", products.Where(p => p.Classification == "BROWSER"), LifecycleSupport.Today)),
                A("software.risk_software_support", () => SoftwareSupportPolicy.Observe("software.risk_software_support", products.Where(p => p.Classification == "RISK_SOFTWARE"), LifecycleSupport.Today)),
                A("software.vpn_clients", A(products.Where(p => p.Classification == "VPN").Select(p => A(p)))),
                A("software.backup_products", BackupProviderRegistry.Inventory(installed)),
                A("software.database_products", A(products.Where(p => p.Classification == "DATABASE").Select(p => A(p)))),
                A("software.business_signatures", A(BusinessApplicationSignatureRegistry.Match(installed).Where(m => m.Item1.Confidence == "HIGH").DistinctBy(m => m.Item1.Code).Select(m => {
                    // Only HIGH-confidence matches are kept, and DistinctBy keeps the first match
                    // per signature code. Item2 is the matched version and is omitted when null.
                    var o = new JsonObject { ["signatureCode"] = m.Item1.Code, ["product"] = m.Item1.Product, ["signatureVersion"] = m.Item1.Version };
                    if (m.Item2 != null)
                        o["version"] = m.Item2;
                    return o;
                }))),
                A("software.remote_tools", () =>
                {
                    // Services are read inside the probe, so a failure here only makes
                    // software.remote_tools unknown.
                    var services = metadata.Services();
                    var o = products.Where(p => p.Classification == "REMOTE").Select(p => A(p)).ToList();
                    foreach (var service in services)
                    {
                        var remote = RegistryMetadataSource.RemoteForService(service.Name);
                        // Adds a service-derived tool only when no row already has that exact name
                        // (ordinal comparison). Several services that map to the same tool
                        // therefore add one row, and a tool already found among REMOTE products is
                        // not repeated.
                        if (remote != null && o.All(p => p["name"]!.GetValue<string>() != remote))
                            o.Add(new JsonObject { ["name"] = remote });
                    }
                    return A("software.remote_tools", A(o));
                })
            };
        }

        /// <summary>
        /// Returns UNKNOWN for null, for anything that is not an absolute URI, and for any host
        /// other than the expected CDN host. Otherwise it trims trailing slashes, takes the last
        /// path segment, lowercases it and looks it up in a fixed table. For example, a path ending
        /// "/pr/ABC/" yields "abc", which is not in the table, so the result is UNKNOWN.
        /// </summary>
        public static string OfficeChannel(string value)
        {
            if (value == null)
                return "UNKNOWN";
            System.Uri address;
            if (!System.Uri.TryCreate(value, System.UriKind.Absolute, out address) || !address.Host.Equals("officecdn.microsoft.com", System.StringComparison.OrdinalIgnoreCase))
                return "UNKNOWN";
            return address.AbsolutePath.TrimEnd('/').Split('/').Last().ToLowerInvariant() switch
            {
                "492350f6-3a01-4f97-b9c0-c7c6ddf67d60" => "Current",
                "55336b82-a18d-4dd6-b5f6-9e5095c314a6" => "Monthly Enterprise",
                "7ffbc6bf-bc32-4f92-8982-f9dd17fd3114" => "Semi-Annual Enterprise",
                "b8f9b850-328d-4355-9145-c59439a0c4cf" => "Semi-Annual Enterprise Preview",
                "64256afe-f5d9-4f86-8936-8840a6a4f5be" => "Current Preview",
                "5440fd1f-7ecb-4221-8110-145efaa6372f" => "Beta",
                _ => "UNKNOWN"
            };
        }

        /// <summary>
        /// A record, so the Distinct call in Office compares all seven fields by value.
        /// </summary>
        private sealed record OfficeProduct(string Edition, string Release, string Version, string Architecture, string UpdateChannel, bool Suite, bool Subscription);

        /// <summary>
        /// Maps a configured product ID to a record. The two subscription IDs win first. Otherwise
        /// the pattern needs an edition, an optional year and a Retail or Volume suffix.
        /// "Standard2019Volume" gives Standard, release 2019 and a suite. "VisioPro2021Retail"
        /// gives VisioPro, which is not a suite. "ProPlusRetail" has no year and becomes release
        /// 2016.
        /// </summary>
        private static OfficeProduct A(string a, OfficeConfiguration b)
        {
            var subscription = a is "O365ProPlusRetail" or "O365BusinessRetail";
            var classic = Regex.Match(a, @"^(ProPlus|Standard|Professional|HomeBusiness|HomeStudent|VisioPro|VisioStd|ProjectPro|ProjectStd)(2019|2021|2024)?(Retail|Volume)$", RegexOptions.CultureInvariant);
            var edition = subscription ? a == "O365ProPlusRetail" ? "Microsoft 365 Apps for enterprise" : "Microsoft 365 Apps for business" : classic.Success ? classic.Groups[1].Value : "Unrecognized Microsoft Office product";
            // An ID that matches no pattern gets release UNKNOWN. Later in Office, that withholds
            // every policy key.
            var release = subscription ? "Microsoft 365" : classic.Success ? classic.Groups[2].Success && classic.Groups[2].Length > 0 ? classic.Groups[2].Value : "2016" : "UNKNOWN";
            var suite = subscription || classic.Success && !a.StartsWith("Visio", System.StringComparison.Ordinal) && !a.StartsWith("Project", System.StringComparison.Ordinal);
            // Platform is compared case-insensitively: x86 and x64 map to X86 and X64, and null or
            // anything else maps to UNKNOWN.
            return new(edition, release, ProductRegistry.NormalizeVersion(b.Version) ?? "UNKNOWN", b.Platform?.ToLowerInvariant() switch
            {
                "x86" => "X86",
                "x64" => "X64",
                _ => "UNKNOWN"
            }, OfficeChannel(b.Channel), suite, subscription);
        }

        public IReadOnlyList<ObservationCandidate> Office()
        {
            var products = new List<OfficeProduct>();
            var resources = metadata.OfficeConfigurations();
            var installed = metadata.Installed();
            foreach (var source in resources)
            {
                // Products is comma-separated, with blanks and whitespace dropped. Zero IDs or
                // more than 32 throws, and nothing in this method catches it.
                var ids = source.Products.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
                if (ids.Length > 32 || ids.Length == 0)
                    throw new System.IO.InvalidDataException("Office product bound.");
                products.AddRange(ids.Select(id => A(id, source)));
            }
            // Installed entries from the matching normalized publisher add products that
            // configuration data may not list.
            foreach (var item in installed.Where(p => ProductRegistry.NormalizeName(p.Publisher) == "MICROSOFT CORPORATION"))
            {
                var match = Regex.Match(item.Name, @"^Microsoft (?:Office )?(Professional Plus|Standard|Professional|Home and Business|Home and Student|Visio Professional|Visio Standard|Project Professional|Project Standard) (2016|2019|2021|2024)(?: \((?:32|64)-bit\))?$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!match.Success)
                {
                    // A name outside the specific pattern counts only when there are no
                    // configuration sources and it still looks like a generic Office or 365 name.
                    // It then adds an unrecognized row whose UNKNOWN release later disables the
                    // policy keys.
                    if (resources.Count == 0 && Regex.IsMatch(item.Name, @"^Microsoft (?:365|Office(?: Professional Plus| Standard| Professional| Home and Business| Home and Student)?(?: 20\d{2})?)(?: - [a-z]{2}-[a-z]{2})?$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        products.Add(new("Unrecognized Microsoft Office product", "UNKNOWN", ProductRegistry.NormalizeVersion(item.Version) ?? "UNKNOWN", "UNKNOWN", "UNKNOWN", false, false));
                    continue;
                }
                // The regex group allows only nine phrases, so the default arm is reached only by
                // Project Standard.
                var edition = match.Groups[1].Value.ToUpperInvariant() switch
                {
                    "PROFESSIONAL PLUS" => "ProPlus",
                    "STANDARD" => "Standard",
                    "PROFESSIONAL" => "Professional",
                    "HOME AND BUSINESS" => "HomeBusiness",
                    "HOME AND STUDENT" => "HomeStudent",
                    "VISIO PROFESSIONAL" => "VisioPro",
                    "VISIO STANDARD" => "VisioStd",
                    "PROJECT PROFESSIONAL" => "ProjectPro",
                    _ => "ProjectStd"
                };
                // Skips an edition and release pair that is already listed. For example,
                // configured "ProPlus2019Volume" and an installed "Microsoft Office Professional
                // Plus 2019" both give ProPlus 2019, so only the configured row with its
                // architecture and channel is kept.
                if (!products.Any(o => o.Edition == edition && o.Release == match.Groups[2].Value))
                    products.Add(new(edition, match.Groups[2].Value, ProductRegistry.NormalizeVersion(item.Version) ?? "UNKNOWN", "UNKNOWN", "UNKNOWN", !edition.StartsWith("Visio") && !edition.StartsWith("Project"), false));
            }
            // Removes exact duplicates, such as the same ID appearing in two configurations with
            // identical values.
            products = products.Distinct().ToList();
            var candidates = new List<ObservationCandidate> { A("office.inventory", A(products.Select(p => new JsonObject
            {
                ["edition"] = p.Edition, ["release"] = p.Release, ["version"] = p.Version, ["architecture"] = p.Architecture, ["updateChannel"] = p.UpdateChannel
            }))) };
            if (products.Count == 0)
            {
                // Single requires exactly one Office entry in the catalog. Every other Office key
                // becomes NOT_APPLICABLE when no product was found.
                candidates.AddRange(ProbeCatalog.All.Single(p => p.Code == ProbeCode.Office).Keys.Where(k => k != "office.inventory").Select(k => A(k, SafeReason.NOT_APPLICABLE)));
                return candidates;
            }
            // A non-bool combined result becomes the NOT_SUPPORTED reason instead of a value.
            var supported = LifecycleSupport.All(products.Select(p => LifecycleSupport.Office(p.Release, p.Edition, p.Subscription, LifecycleSupport.Today)));
            candidates.Add(supported is bool value ? A("office.supported", value) : A("office.supported", SafeReason.NOT_SUPPORTED));

            var suites = products.Where(p => p.Suite).ToArray();
            // Activation is read only when exactly one suite product exists. Zero or several
            // suites make all three keys unavailable.
            if (suites.Length != 1)
            {
                candidates.AddRange(new[] { "office.activation.state", "office.activation.channel", "office.activation.grace_days" }.Select(k => A(k, SafeReason.PROVIDER_UNAVAILABLE)));
            }
            else if (suites[0].Subscription)
            {
                candidates.Add(A("office.activation.state", SafeReason.NOT_SUPPORTED));
                candidates.Add(A("office.activation.channel", "SUBSCRIPTION"));
                candidates.Add(A("office.activation.grace_days", SafeReason.NOT_SUPPORTED));
            }
            else
            {
                try
                {
                    // Keeps licences whose description excludes Visio and Project and names the
                    // suite edition. For release 2016 the description must contain "Office16" and
                    // none of 2019, 2021 or 2024. Otherwise it must contain the release year, so a
                    // ProPlus 2019 suite matches a description containing both "ProPlus" and
                    // "2019".
                    var licenses = metadata.OfficeLicenses().Where(l => l.Description != null && !l.Description.Contains("Visio", System.StringComparison.OrdinalIgnoreCase) && !l.Description.Contains("Project", System.StringComparison.OrdinalIgnoreCase) &&
                        l.Description.Contains(suites[0].Edition, System.StringComparison.OrdinalIgnoreCase) && (suites[0].Release == "2016"
                            ? l.Description.Contains("Office16", System.StringComparison.OrdinalIgnoreCase) && !new[] { "2019", "2021", "2024" }.Any(year => l.Description.Contains(year, System.StringComparison.Ordinal))
                            : l.Description.Contains(suites[0].Release, System.StringComparison.Ordinal))).ToArray();
                    var active = licenses.Where(l => l.State is > 0).ToArray();
                    // Prefers the single licence with a positive state. If there is not exactly
                    // one such licence, it falls back to the only matching licence, and otherwise
                    // nothing is selected.
                    var selected = active.Length == 1 ? active[0] : licenses.Length == 1 ? licenses[0] : null;
                    var state = Normalize.Activation(selected?.State);
                    candidates.Add(state == "UNKNOWN" ? A("office.activation.state", SafeReason.PROVIDER_UNAVAILABLE) : A("office.activation.state", state));
                    var channel = selected?.Description is string description
                        ? description.Contains("VOLUME", System.StringComparison.OrdinalIgnoreCase) ? "VOLUME" :
                          description.Contains("RETAIL", System.StringComparison.OrdinalIgnoreCase) ? "RETAIL" : "UNKNOWN"
                        : "UNKNOWN";
                    candidates.Add(channel == "UNKNOWN" ? A("office.activation.channel", SafeReason.PROVIDER_UNAVAILABLE) : A("office.activation.channel", channel));
                    // Grace minutes become days, so 4320 gives 3.0. A missing or zero grace value
                    // is NOT_SUPPORTED when a licence was selected and PROVIDER_UNAVAILABLE when
                    // none was.
                    candidates.Add(selected?.GraceMinutes is > 0 and var minutes ? A("office.activation.grace_days", minutes / 1440.0)
                        : A("office.activation.grace_days", selected == null ? SafeReason.PROVIDER_UNAVAILABLE : SafeReason.NOT_SUPPORTED));
                }
                catch (System.Exception exception)
                {
                    // Any failure while reading or filtering licences marks all three activation
                    // keys with the exception's reason.
                    candidates.AddRange(new[] { "office.activation.state", "office.activation.channel", "office.activation.grace_days" }.Select(k => A(k, WindowsCollector.Reason(exception))));
                }
            }

            // Policy keys need at least one suite and a known release on every product. Otherwise
            // all three are unavailable.
            if (suites.Length == 0 || products.Any(p => p.Release == "UNKNOWN"))
            {
                candidates.AddRange(new[] { "office.macro_policy", "office.protected_view", "office.security_policies" }.Select(k => A(k, SafeReason.PROVIDER_UNAVAILABLE)));
                return candidates;
            }
            candidates.Add(A("office.macro_policy", () =>
            {
                var sections = new[] { "word", "excel", "powerpoint" }.Select(a => metadata.OfficePolicy(a, "security", "vbawarnings")).ToArray();
                // Word, Excel and PowerPoint must each return a value, and all three must be
                // equal. For example, 4,4,4 gives BLOCKED, while 4,4,3 or any missing value gives
                // unavailable, as does a shared value outside 1, 3 and 4.
                if (!sections.All(v => v.HasValue) || sections.Distinct().Count() != 1)
                    return A("office.macro_policy", SafeReason.PROVIDER_UNAVAILABLE);
                return sections[0] switch
                {
                    4 => A("office.macro_policy", "BLOCKED"),
                    3 => A("office.macro_policy", "SIGNED_ONLY"),
                    1 => A("office.macro_policy", "ALLOWED"),
                    _ => A("office.macro_policy", SafeReason.PROVIDER_UNAVAILABLE)
                };
            }));
            // read(n) queries the protected-view section for setting n in all three applications.
            // It returns the shared value, or null when any is missing or they differ.
            System.Func<string, int?> read = n => ((System.Func<string, string, int?>)((section, value) =>
            {
                var values = new[] { "word", "excel", "powerpoint" }.Select(a => metadata.OfficePolicy(a, section, value)).ToArray();
                if (!values.All(v => v.HasValue) || values.Distinct().Count() != 1)
                    return null;
                return values[0];
            }))("security\\protectedview", n);
            candidates.Add(A("office.protected_view", () =>
            {
                var values = new[] { "disableinternetfilesinpv", "disableattachmentsinpv", "disableunsafelocationsinpv" }.Select(read).ToArray();
                // Three zeros report true. Otherwise every flag must be 0 or 1 with at least one 1
                // to report false. For example, 0,1,0 gives false, and 0,null,0 gives unavailable.
                if (values.All(n => n == 0))
                    return A("office.protected_view", true);
                if (!values.All(n => n is 0 or 1) || !values.Any(n => n == 1))
                    return A("office.protected_view", SafeReason.PROVIDER_UNAVAILABLE);
                return A("office.protected_view", false);
            }));
            candidates.Add(A("office.security_policies", () =>
            {
                var app = ((System.Func<string, string, int?>)((section, value) =>
                {
                    var values = new[] { "word", "excel", "powerpoint" }.Select(a => metadata.OfficePolicy(a, section, value)).ToArray();
                    return values.All(v => v.HasValue) && values.Distinct().Count() == 1 ? values[0] : null;
                }))("security", "blockcontentexecutionfrominternet");
                var trusted = ((System.Func<string, string, int?>)((section, value) =>
                {
                    var values = new[] { "word", "excel", "powerpoint" }.Select(a => metadata.OfficePolicy(a, section, value)).ToArray();
                    return values.All(v => v.HasValue) && values.Distinct().Count() == 1 ? values[0] : null;
                }))("security\\trusted locations", "alllocationsdisabled");
                // Both values must be exactly 0 or 1, and null fails the pattern. app=1 and
                // trusted=0 give blockInternet true and trustedLocationsAllDisabled false.
                if (app is not (0 or 1) || trusted is not (0 or 1))
                    return A("office.security_policies", SafeReason.PROVIDER_UNAVAILABLE);
                return A("office.security_policies", new { blockInternet = app == 1, trustedLocationsAllDisabled = trusted == 1 });
            }));
            return candidates;
        }

        /// <summary>
        /// Builds one row per database service, listener port, unserviced product or orphan SQL
        /// instance. It then derives a lifecycle status per distinct engine and version, and
        /// reports exposure as NOT_SUPPORTED.
        /// </summary>
        public IReadOnlyList<ObservationCandidate> Databases()
        {
            var installed = metadata.Installed();
            var products = ProductRegistry.MatchAll(installed).Where(p => p.Classification == "DATABASE").ToArray();
            var services = metadata.Services().Where(s => ProductRegistry.EngineForService(s.Name) != null).ToArray();
            IReadOnlyList<LocalListener>? listeners = null;
            // Listener and SQL instance failures are swallowed. Null listeners mean no port rows,
            // and instances stays empty.
            try { listeners = metadata.Listeners(); } catch { }
            IReadOnlyList<(string, string)> instances = System.Array.Empty<(string, string)>();
            try { instances = metadata.SqlInstances(); } catch { }
            var rows = new List<JsonObject>();
            // Exposure is LOCAL only when localOnly is true, and UNKNOWN otherwise. Version and
            // port are omitted when absent.
            void Add(string engine, string? version, string state, string startup, LocalListener? listener, bool localOnly)
            {
                var row = new JsonObject { ["engine"] = engine, ["serviceState"] = state, ["startup"] = startup, ["exposure"] = localOnly ? "LOCAL" : "UNKNOWN" };
                if (version != null) row["version"] = version;
                if (listener != null) row["port"] = listener.Port;
                rows.Add(row);
            }
            foreach (var service in services)
            {
                var engine = ProductRegistry.EngineForService(service.Name)!;
                // The version comes from DATABASE products with the same engine code, after
                // duplicate versions are removed.
                string? version = products.Where(p => p.Code == engine).Select(p => p.Version).Distinct().OnlyOrDefault();
                // With exactly one SQL instance and one MSSQL service, the instance's version
                // replaces the product version. An edition containing "Express" relabels the
                // engine SQL_EXPRESS.
                if (engine == "MSSQL" && instances.Count == 1 && services.Count(w => ProductRegistry.EngineForService(w.Name) == "MSSQL") == 1)
                {
                    version = instances[0].Item1;
                    if (instances[0].Item2.Contains("Express", System.StringComparison.OrdinalIgnoreCase))
                        engine = "SQL_EXPRESS";
                }
                // Listeners are attributed only to a running service with a non-zero PID that no
                // other service shares. Two services in one process therefore get no ports.
                var owned = service.State == "RUNNING" && service.Pid != 0 && services.Count(other => other.Pid == service.Pid) == 1
                    ? listeners?.Where(l => l.Pid == service.Pid).ToArray() : null;
                // Writes one row per distinct port. Exposure is LOCAL only if every listener of
                // that process is on loopback.
                if (owned is { Length: > 0 })
                    foreach (var listener in owned.DistinctBy(p => p.Port))
                        Add(engine, version, service.State, service.Startup, listener, owned.All(p => p.Loopback));
                else Add(engine, version, service.State, service.Startup, null, false);
            }
            // A product with no matching service still gets a row, with state NOT_INSTALLED.
            foreach (var product in products.Where(p => !services.Any(s => ProductRegistry.EngineForService(s.Name) == p.Code)))
                Add(product.Code, product.Version, "NOT_INSTALLED", "UNKNOWN", null, false);
            // SQL instances are listed on their own only when neither an MSSQL service nor an
            // MSSQL product was seen.
            if (instances.Count > 0 && !services.Any(s => ProductRegistry.EngineForService(s.Name) == "MSSQL") && !products.Any(p => p.Code == "MSSQL"))
                foreach (var instance in instances)
                    Add(instance.Item2.Contains("Express", System.StringComparison.OrdinalIgnoreCase) ? "SQL_EXPRESS" : "MSSQL", instance.Item1, "NOT_INSTALLED", "UNKNOWN", null, false);
            // Groups by engine and version text, so a missing version gives a key like "MSSQL:".
            // LifecycleSupport.Database's true, false or null maps to SUPPORTED, UNSUPPORTED or
            // UNKNOWN.
            var engines = rows.DistinctBy(o => (string?)o["engine"] + ":" + (string?)o["version"]).Select(o =>
            {
                var engine = (string)o["engine"]!;
                var version = (string?)o["version"];
                var supported = LifecycleSupport.Database(engine, version, LifecycleSupport.Today);
                return new JsonObject
                {
                    ["product"] = engine, ["version"] = version ?? "UNKNOWN", ["status"] = supported == true ? "SUPPORTED" : supported == false ? "UNSUPPORTED" : "UNKNOWN",
                    ["evidenceVersion"] = "vendor-lifecycle-2026-09-14"
                };
            }).ToArray();
            // No engines gives NOT_APPLICABLE. If every status is UNKNOWN the result is
            // NOT_SUPPORTED; otherwise the whole list is reported, including its UNKNOWN rows.
            var unsupported = engines.Length == 0 ? A("databases.unsupported_engines", SafeReason.NOT_APPLICABLE) : engines.Any(o => (string?)o["status"] != "UNKNOWN")
                ? A("databases.unsupported_engines", A(engines)) : A("databases.unsupported_engines", SafeReason.NOT_SUPPORTED);
            // Rows are deduplicated by their serialized JSON, so identical service rows collapse.
            // More than 100 distinct rows throws out of this method.
            return new[] { A("databases.engines", A(rows.DistinctBy(o => o.ToJsonString()))), unsupported, A("databases.exposure", SafeReason.NOT_SUPPORTED) };
        }
    }
}
