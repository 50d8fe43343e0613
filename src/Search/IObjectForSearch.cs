/*
 * Searchable objects expose a settable string ID, which the repository's add-or-update and delete
 * methods require.
 */
namespace TELTATRO.ServiceInfrastructure.Search
{
    public interface IObjectForSearch
    {
        string ID { get; set; }
    }
}
