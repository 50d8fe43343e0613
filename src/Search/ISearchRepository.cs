/*
 * Async store of searchable objects keyed by a string id: the get method only needs a class with a
 * parameterless constructor, while add-or-update and delete need IObjectForSearch.
 */
namespace TELTATRO.ServiceInfrastructure.Search
{
    public interface ISearchRepository
    {
        Task<T?> GetSearchableObjectOrDefault<T>(string id) where T : class, new();
        Task AddOrUpdateSearchableObject<T>(T searchableObject) where T : class, IObjectForSearch;
        Task<long> DeleteSearchableObject<T>(string id) where T : class, IObjectForSearch;
    }
}
