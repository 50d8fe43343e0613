using System.Collections.Generic;

using TELTATRO.Common.Logging;
using TELTATRO.Vault;
using TELTATRO.Vault.Client;

using Microsoft.Extensions.Configuration;

namespace TELTATRO.ServiceInfrastructure.StartupExtensions.Common;

/// <summary>
/// Startup wiring to resolve secret references before the app builds.
/// Call between the normal configuration setup and <c>builder.Build()</c> so resolved secrets
/// are bound by <c>AddB3SecurityServices</c> and the DB-key-provider validation.
/// </summary>
public static class B3SecretsSetup
{
	/// <summary>
	/// Resolves $secretRef config values in place before the host builds. No-op if the app
	/// has no Vault config (Vault:IsEnabled=false). Fail-closed: a referenced secret that
	/// cannot be resolved aborts startup.
	/// </summary>
	/// <param name="builder">Host application builder (its configuration is mutated in place).</param>
	/// <param name="errorLogger">Logger for wiring diagnostics.</param>
	public static async Task AddB3Secrets(this WebApplicationBuilder builder, IErrorLogger errorLogger)
	{
		ArgumentNullException.ThrowIfNull(builder);
		ArgumentNullException.ThrowIfNull(errorLogger);

		// Vault:IsEnabled=false means no secret store is available, so resolution would be
		// GUARANTEED to fail. Skip it and run on the appsettings/config-plane values.
		// Vault-enabled apps are unaffected.
		if (string.Equals(builder.Configuration["Vault:IsEnabled"], "false", StringComparison.OrdinalIgnoreCase))
		{
			// Only the literal "false", in any case, skips. An absent key or any other value
			// continues to the section check.
			errorLogger.AddToSystemLog(
				"AddB3Secrets: Vault:IsEnabled=false; $secretRef resolution skipped (running on appsettings/config-plane values only).",
				LogMetaData.None);
			return;
		}

		// Nothing to do for apps without a Vault section (console harnesses). Vault IS
		// legitimately omitted, so this stays a skip (warning = flagged, app continues running).
		if (!builder.Configuration.GetSection("Vault").Exists())
		{
			errorLogger.AddWarningToErrorLog(
				"AddB3Secrets: no Vault section in configuration; $secretRef resolution skipped (running on non-secret config only).",
				LogMetaData.None);
			return;
		}

		// Default the auth method to AppRole when none is configured.
		if (string.IsNullOrWhiteSpace(builder.Configuration["Vault:AuthMethod"]))
		{
			// Added as the newest source, so it wins, but only when AuthMethod is empty or
			// whitespace, so a configured value is kept.
			builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
			{
				["Vault:AuthMethod"] = "AppRole"
			});
		}

		ISecretStore secretStore = new OpenBaoSecretStore(
			builder.Configuration.GetSection("Vault").Get<OpenBaoSecretStoreConfig>()!,
			errorLogger
		);

		Dictionary<string, string?> resolved = await ResolveAll(
			builder.Configuration,
			secretStore,
			errorLogger
		);

		if (resolved.Count > 0)
		{
			// Overrides become the last source, so the resolved value replaces the base key. For
			// example, "Db:Password:$secretRef" = "kv/db" yields "Db:Password" = the secret. The
			// marker keys stay in configuration.
			builder.Configuration.AddInMemoryCollection(resolved);
		}
	}

	/// <summary>
	/// Resolves every <c>$secretRef</c> key in <paramref name="configuration"/> via
	/// <paramref name="secretStore"/>, returning overrides keyed at the base key.
	/// Fail-closed: any unresolvable reference throws.
	/// </summary>
	/// <param name="configuration">Current application configuration.</param>
	/// <param name="secretStore">Vault client.</param>
	/// <param name="errorLogger">Logger for resolution diagnostics.</param>
	/// <returns>Override pairs keyed at the base (value-holding) key.</returns>
	internal static async Task<Dictionary<string, string?>> ResolveAll(
		IConfiguration configuration,
		ISecretStore secretStore,
		IErrorLogger errorLogger
	)
	{
		// Case-insensitive like configuration keys. Two markers whose base keys differ only in
		// case collapse, and the last one read wins.
		Dictionary<string, string?> overrides = new(StringComparer.OrdinalIgnoreCase);

		foreach ((string configurationKey, string secretPath) in FindSecretReferences(configuration))
		{
			// Secrets are read one at a time. The first missing one throws, and nothing read
			// before it is applied, since overrides are added only after this returns.
			string? value = await secretStore.ReadSecret(secretPath);

			// An empty secret counts as missing.
			if (string.IsNullOrEmpty(value))
			{
				throw new InvalidOperationException(
					$"AddB3Secrets: required secret '{secretPath}' (referenced by config key '{configurationKey}') " +
					"was not found in the vault. Startup aborted (fail-closed)."
				);
			}

			overrides[configurationKey] = value;
			errorLogger.AddToSystemLog(
				$"Resolved $secretRef for config key '{configurationKey}' from vault path '{secretPath}'.",
				LogMetaData.None
			);
		}

		return overrides;
	}

	/// <summary>
	/// Enumerates config keys ending with <c>$secretRef</c> whose value is a non-empty
	/// vault path, returning (baseKey, vaultPath) pairs. The baseKey is the key with
	/// the <c>$secretRef</c> suffix stripped.
	/// </summary>
	/// <param name="configuration">Application configuration to scan.</param>
	/// <returns>(configurationKey, secretPath) pairs for each marker key with a non-empty value.</returns>
	internal static IEnumerable<(string configurationKey, string secretPath)> FindSecretReferences(
		IConfiguration configuration
	)
	{
		// The delimiter is part of the suffix, so only a child key named $secretRef matches:
		// "Db:Password:$secretRef", not "Db:Password$secretRef".
		string suffix = ConfigurationPath.KeyDelimiter + "$secretRef";

		foreach (KeyValuePair<string, string?> kvp in configuration.AsEnumerable())
		{
			// Marker keys with empty values are skipped, not treated as failures.
			if (string.IsNullOrEmpty(kvp.Value))
			{
				continue;
			}

			if (!kvp.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			// Strips the suffix: "Db:Password:$secretRef" becomes "Db:Password".
			yield return (kvp.Key[..^suffix.Length], kvp.Value);
		}
	}
}
