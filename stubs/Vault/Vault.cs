// Stand-in for the maker's unpublished TELTATRO.Vault packages. The OpenBao server does not run
// here: secrets are read by path from the JSON object in the file that SecretsFilePath names.

using System.Text.Json;
using TELTATRO.Common.Logging;

namespace TELTATRO.Vault
{
    public interface ISecretStore
    {
        Task<string?> ReadSecret(string path);
    }
}

namespace TELTATRO.Vault.Client
{
    public class OpenBaoSecretStoreConfig
    {
        public bool IsEnabled { get; set; }
        public string? AuthMethod { get; set; }
        public string? SecretsFilePath { get; set; }
    }

    public class OpenBaoSecretStore(OpenBaoSecretStoreConfig config, IErrorLogger errorLogger) : ISecretStore
    {
        /// <summary>
        /// A path the file does not hold gives null.
        /// </summary>
        public async Task<string?> ReadSecret(string path)
        {
            if (string.IsNullOrWhiteSpace(config.SecretsFilePath) || !File.Exists(config.SecretsFilePath))
            {
                errorLogger.AddWarningToErrorLog($"Secret store file '{config.SecretsFilePath}' was not found.");
                return null;
            }
            var secrets = JsonSerializer.Deserialize<Dictionary<string, string?>>(await File.ReadAllTextAsync(config.SecretsFilePath));
            return secrets?.GetValueOrDefault(path);
        }
    }
}
