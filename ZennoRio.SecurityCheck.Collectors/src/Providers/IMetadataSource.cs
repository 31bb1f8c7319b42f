/*
 * Gives read access to installed products, Office configurations, licenses and policy values,
 * local services, listeners and SQL instances.
 */
namespace ZennoRio.SecurityCheck.Collectors.Providers;

public interface IMetadataSource
{
    IReadOnlyList<InstalledProduct> Installed();
    IReadOnlyList<OfficeConfiguration> OfficeConfigurations();
    IReadOnlyList<OfficeLicense> OfficeLicenses();
    /// <summary>
    /// The nullable return lets an implementation report that a policy value is absent.
    /// </summary>
    int? OfficePolicy(string application, string section, string value);
    IReadOnlyList<LocalService> Services();
    IReadOnlyList<LocalListener> Listeners();
    /// <summary>
    /// Each SQL instance is a tuple of version and edition strings.
    /// </summary>
    IReadOnlyList<(string version, string edition)> SqlInstances();
}
