using System.Globalization;
using Humanizer;

namespace TELTATRO.ServiceInfrastructure.StartupExtensions.Common;
/// <summary>
/// Provides configuration setup methods for configuring host builders.
/// </summary>
public static class ApplicationConfigurationSetup {
    /// <summary>
    /// Returns an action that sets up configuration files for a service based on the provided service name folder.
    /// </summary>
    /// <param name="serviceNameFolder">The name of the folder containing the service's configuration files.</param>
    /// <returns>An action that sets up configuration files for the service.</returns>
    public static Action<HostBuilderContext, IConfigurationBuilder> SetupConfigurationFiles(string serviceNameFolder) {
        // --- Guard Clauses ---
        if (string.IsNullOrWhiteSpace(serviceNameFolder)) {
            // This guard runs when the action is built, not each time the host invokes it.
            throw new ArgumentException(
                "serviceNameFolder cannot be null or empty. Provide a valid folder name for the service configuration.",
                nameof(serviceNameFolder));
        }

        // WTF - Returning an action is always confusing to me, so I'm leaving this comment here to help future me.
        return (builderContext, config) => {
            ArgumentNullException.ThrowIfNull(builderContext);
            ArgumentNullException.ThrowIfNull(config);

            // Sets the process-wide default for threads that have not set their own culture. That
            // includes the BUILD_DATE parse below, which then reads en-US date formats.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");

            var hostingEnvironment = builderContext.HostingEnvironment;

            // --- Guard Clauses ---
            if (hostingEnvironment == null) {
                throw new InvalidOperationException(
                    "HostingEnvironment is null. Ensure the host builder is properly configured.");
            }

            if (string.IsNullOrWhiteSpace(hostingEnvironment.ContentRootPath)) {
                throw new InvalidOperationException(
                    "ContentRootPath is null or empty. Ensure the host builder has a valid content root.");
            }

            // Starts as the content root. In "test" this value is still stored and printed, even
            // though no json file is loaded from it.
            var basePath = hostingEnvironment.ContentRootPath;

            // Override base path if external configuration directory exists
            var externalConfigPath = $"/config/{serviceNameFolder}";
            // A mounted /config/<folder> directory, e.g. /config/orders, wins over the content
            // root.
            if (Directory.Exists(externalConfigPath)) {
                basePath = externalConfigPath;
            }

            // WTF - Load the appsettings.json file based on the environment. (Not for tests, they don't have or use this kind of json.)
            if (hostingEnvironment.EnvironmentName != "test") {
                // The "test" comparison above is exact and case-sensitive. Every other environment
                // must have both the base and the environment file, or startup throws before any
                // source is added.
                if (!Directory.Exists(basePath)) {
                    throw new InvalidOperationException(
                        $"Configuration base path '{basePath}' does not exist. Ensure the configuration directory is properly set up.");
                }

                var appsettingsPath = Path.Combine(basePath, "appsettings.json");

                if (!File.Exists(appsettingsPath)) {
                    throw new InvalidOperationException(
                        $"Required configuration file '{appsettingsPath}' was not found.");
                }

                var appsettingsEnvPath = Path.Combine(basePath, $"appsettings.{hostingEnvironment.EnvironmentName}.json");

                if (!File.Exists(appsettingsEnvPath)) {
                    throw new InvalidOperationException(
                        $"Required environment configuration file '{appsettingsEnvPath}' was not found. Ensure an appsettings file exists for the '{hostingEnvironment.EnvironmentName}' environment.");
                }

                // Later sources win, so the environment file overrides appsettings.json, and the
                // optional appsettings.user.json overrides both. The two required files reload on
                // change.
                config.SetBasePath(basePath);
                config.AddJsonFile("appsettings.json", false, true);
                config.AddJsonFile($"appsettings.{hostingEnvironment.EnvironmentName}.json", false, true);
                config.AddJsonFile("appsettings.user.json", optional: true);
            }

            // WTF - Log the base path and the configuration files being used.
            Console.WriteLine($"Using json config base path '{basePath}'");
            Console.WriteLine($"Using json config appsettings.json");
            Console.WriteLine($"Using json config appsettings.{hostingEnvironment.EnvironmentName}.json");

            // WTF - Store the base path in the configuration for later use if/when needed inside the app/service, should you need it.
            config.AddInMemoryCollection(new[] {
                new KeyValuePair<string, string?>("ConfigBasePath", basePath)
            });

            // WTF - Set the environment variable for the config base path, so it can be used elsewhere during the pipeline (duh).
            System.Environment.SetEnvironmentVariable("ConfigBasePath", basePath);

            // WTF - Ensure environment variables are added to the configuration. (And now, including our config base path file location)
            config.AddEnvironmentVariables();

            // Runs on every invocation of the action, after configuration sources are added.
            OutputToConsoleTheTimeSinceTheBuildWasMade();
        };
    }

    /// <summary>
    /// Wards off complacency by reminding us how old the software is.
    /// </summary>
    internal static void OutputToConsoleTheTimeSinceTheBuildWasMade() {
        // A missing BUILD_DATE becomes "UNKNOWN", which fails the parse and takes the else branch.
        string buildDateString = System.Environment.GetEnvironmentVariable("BUILD_DATE") ?? "UNKNOWN";

        Console.Write($"BUILD DATE: {buildDateString}");

        // Subtraction ignores DateTime.Kind, so the parsed value is treated as UTC. For example,
        // 10:00 parsed with UtcNow at 12:00 prints "2 hours ago".
        if (DateTime.TryParse(buildDateString, null, DateTimeStyles.AdjustToUniversal, out DateTime buildDate)) {
            TimeSpan age = DateTime.UtcNow - buildDate;
            Console.Write($" - that was {age.Humanize()} ago!");
        }
        else {
            Console.Write(" - when was that exactly??");
        }

        Console.WriteLine();
    }
}
