namespace TELTATRO.ServiceInfrastructure.Tenancy;

/// <summary>
/// Values are explicit. None is 0, which is also the value of an unset field.
/// </summary>
public enum TenancyCacheStrategy
{
    /// <summary>Cache disabled. Every config request hits source.</summary>
    None = 0,

    FileSystem = 1,
}
