namespace TELTATRO.ServiceInfrastructure.Security
{
    /// <summary>
    /// An API key that can be presented on static api key routes in addition to
    /// the legacy <see cref="IAPIKeyConfig.APIKey"/>.
    /// </summary>
    public class NamedAPIKey
    {
        /// <summary>
        /// Caller-supplied name for this key. Authorised requests have this name
        /// surfaced on the user principal via the <c>GetAPIKeyName</c> extension.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Entries with an empty Key or a blank Name are ignored by the handler.
        /// </summary>
        public string? Key { get; set; }
    }
}
