using TELTATRO.Common.Logging;
using TELTATRO.Configuration.Client;
using TELTATRO.ServiceInfrastructure.Configuration;

namespace TELTATRO.ServiceInfrastructure.StartupExtensions.Common;

/// <summary>
/// Startup wiring for the opt-in central configuration plane.
/// Call after the normal configuration setup, before <c>builder.Build()</c>.
/// </summary>
public static class B3ConfigurationPlaneSetup
{
	/// <summary>
	/// Enables the central config plane when <c>B3Configuration:ConfigurationAPIBaseURL</c>
	/// is set. A client name/code alone is NOT enough — a client ID lets a consumer claim to be
	/// another service/role and read its config, so an unverified caller must never read it.
	/// When enabled, the plane is fail-closed: token-only auth, a single verifiable client
	/// identity ID, no bootstrap fallback; a miss throws (a misconfigured consumer does not boot).
	/// </summary>
	/// <param name="builder">Host application builder (its configuration gets the new layers).</param>
	/// <param name="errorLogger">Logger for wiring/runtime diagnostics.</param>
	public static void AddB3ConfigurationPlane(this WebApplicationBuilder builder, IErrorLogger errorLogger)
	{
		ArgumentNullException.ThrowIfNull(builder);
		ArgumentNullException.ThrowIfNull(errorLogger);

		IConfigurationSection planeSection = builder.Configuration.GetSection("B3Configuration");
		// Only an empty or whitespace value turns the plane off. Any other value commits to the
		// fail-closed path below.
		string? baseURL = planeSection["ConfigurationAPIBaseURL"];

		// Opt-in: absent => OFF (config remains appsettings + env vars only).
		if (string.IsNullOrWhiteSpace(baseURL))
		{
			errorLogger.AddToSystemLog(
				"B3Configuration:ConfigurationAPIBaseURL not set; central config plane disabled (running on appsettings only).",
				LogMetaData.None);
			return;
		}

		// TryParse sets the out value to false on failure, so a missing or unparseable flag reads
		// as false. TenantCode, AppVersion and SectionPrefix fall back when blank; EnvironmentName
		// and AppCode stay empty.
		bool allowInsecure = bool.TryParse(planeSection["AllowInsecureTransport"], out bool insecureFlag) & insecureFlag;

		// Fail-closed: a misconfigured (not missing) plane throws rather than logging and
		// silently reverting to local-only appsettings.
		B3ConfigurationOptions options = new()
		{
			ConfigurationAPIBaseURL = baseURL,
			EnvironmentName = planeSection["EnvironmentName"] ?? string.Empty,
			TenantCode = string.IsNullOrWhiteSpace(planeSection["TenantCode"])
				? "_platform"
				: planeSection["TenantCode"]!,
			AppCode = planeSection["AppCode"] ?? string.Empty,
			AppVersion = string.IsNullOrWhiteSpace(planeSection["AppVersion"])
				? "1.0"
				: planeSection["AppVersion"]!,
			SectionPrefix = string.IsNullOrWhiteSpace(planeSection["SectionPrefix"])
				? "B3Configuration"
				: planeSection["SectionPrefix"]!,
			SharedGroups = planeSection.GetSection("SharedGroups").Get<string[]>(),
			AllowInsecureTransport = allowInsecure
		};

		// A zero, negative or unparseable value leaves the options' default interval.
		if (int.TryParse(planeSection["PollIntervalSeconds"], out int pollSeconds) && pollSeconds > 0)
		{
			options.PollInterval = TimeSpan.FromSeconds(pollSeconds);
		}

		Uri baseUri = NormalizeBaseUri(baseURL);
		bool isHttps = string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

		// Identity is verified via a service token (bearer), which is only safe over TLS. Require
		// https unless the operator explicitly opts in (e.g. a same-node/loopback read API in tests).
		if (!isHttps && !allowInsecure)
		{
			throw new InvalidOperationException(
				$"B3Configuration:ConfigurationAPIBaseURL is '{baseUri.Scheme}://...' but B3Configuration:AllowInsecureTransport is not true. " +
				"Use https, or opt in for a trusted in-cluster/loopback URL.");
		}

		HttpClient httpClient = new()
		{
			BaseAddress = baseUri
		};

		HttpConfigurationFetcher plainFetcher = new(httpClient, options);
		// The last-known-good fetcher wraps the plain one. CacheFilePath is passed as read and is
		// null when the key is absent.
		LastKnownGoodConfigurationFetcher resilientFetcher = new(
			plainFetcher,
			planeSection["CacheFilePath"],
			errorLogger
		);

		// Added after the existing sources, so its keys override appsettings and environment
		// variables with the same key.
		builder.Configuration.AddB3Configuration(options, resilientFetcher);

		errorLogger.AddToSystemLog(
			$"Central config plane enabled: {options.AppCode}/{options.EnvironmentName} via {baseURL} " +
			$"(poll {options.PollInterval.TotalSeconds}s, sharedGroups [{string.Join(", ", options.SharedGroups ?? [])}]).",
			LogMetaData.None);
	}

	private static Uri NormalizeBaseUri(string baseURL)
	{
		string withTrailingSlash = baseURL.EndsWith('/') ? baseURL : baseURL + "/";
		return new Uri(withTrailingSlash);
	}
}
