namespace ZennoRio.SecurityCheck.Core;

/// <summary>
/// Represents the application configuration for the security check scanner.
/// </summary>
/// <remarks>
/// <para>
/// This record is immutable (implemented as a <see langword="record"/>) and automatically provides
/// value-based equality semantics.
/// </para>
/// <para>
/// To create a modified copy of a configuration instance, use the
/// record's <see langword="with"/> expression, such as:
/// </para>
/// <code>
/// var configuration = new AppConfig
/// {
///     ApiBase = new Uri("https://api.example.com/"),
///     EnableSimulatedScanner = false,
/// };
/// var simulatedConfig = configuration with { EnableSimulatedScanner = true };
/// </code>
/// <para>
/// Instances of this record can be safely shared without copying, because they are immutable.
/// </para>
/// </remarks>
public sealed record AppConfig
{
    /// <summary>
    /// Immutable application version used by release binaries.
    /// </summary>
    public const string Version = "1.2.1";

    /// <summary>
    /// Gets the fixed production API endpoint.
    /// </summary>
    public const string ProductionUrl = "https://check.zennorio.example";

    /// <summary>
    /// Gets the base URI of the target API server to process.
    /// </summary>
    /// <remarks>
    /// This URI specifies the endpoint of the server where API requests will be sent.
    /// It represents the root location for all scanner-related operations.
    /// Ensure this value is properly configured before initiating any operations.
    /// </remarks>
    public Uri ApiBase { get; init; } = new(ProductionUrl);

    /// <summary>
    /// Gets a value indicating whether the simulated scanner is enabled.
    /// </summary>
    /// <remarks>
    /// Simulation is available only by explicitly compiling with
    /// <c>ZENNORIO_ENABLE_SIMULATION</c> and enabling it in a trusted configuration.
    /// </remarks>
    public bool EnableSimulatedScanner { get; init; }

    /// <summary>
    /// Gets a value indicating whether this build was compiled with simulation support.
    /// </summary>
#if ZENNORIO_ENABLE_SIMULATION
    public static bool SimulationCompiled => true;
#else
    public static bool SimulationCompiled => false;
#endif

    /// <summary>
    /// Creates the application configuration using the fixed production API endpoint with simulation disabled.
    /// </summary>
    public static AppConfig Load()
    {
        return new AppConfig
        {
            ApiBase = new Uri(ProductionUrl),
            EnableSimulatedScanner = false,
        };
    }

    /// <summary>
    /// Validates that a stored URL matches the configured API base URI.
    /// </summary>
    public bool AcceptsStoredUrl(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var parsedUrl)
            && parsedUrl == ApiBase;
    }
}
