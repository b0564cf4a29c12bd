using Refit;

namespace Lorvivio.Connector.Clients;

/// <summary>
/// A REST CRUD client for one entity collection, relative to the HttpClient's base address. Its
/// implementation is the checked-in Refit output in src/Refit/Implementation/Generated.cs; get an
/// instance with RestService.For&lt;IRefitClient&lt;TEntity, TKey&gt;&gt;(httpClient).
/// </summary>
public interface IRefitClient<TEntity, TKey>
    where TEntity : class
{
    /// <summary>
    /// GET of the collection.
    /// </summary>
    [Get("")]
    Task<IEnumerable<TEntity>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// GET of one entity; a missing one surfaces as Refit's ApiException with status 404.
    /// </summary>
    [Get("/{id}")]
    Task<TEntity> GetByIdAsync(TKey id, CancellationToken cancellationToken = default);

    /// <summary>
    /// POST of the entity to the collection; returns the entity the server created.
    /// </summary>
    [Post("")]
    Task<TEntity> CreateAsync([Body] TEntity entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// PUT of the entity to its id; returns the entity the server stored.
    /// </summary>
    [Put("/{id}")]
    Task<TEntity> UpdateAsync(TKey id, [Body] TEntity entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// DELETE of one entity.
    /// </summary>
    [Delete("/{id}")]
    Task DeleteAsync(TKey id, CancellationToken cancellationToken = default);
}
