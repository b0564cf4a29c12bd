namespace Lorvivio.Connector.Pagination;

/// <summary>
/// Creates paginated clients over a given HttpClient or a named client of IHttpClientFactory.
/// </summary>
public interface IPaginatedClientFactory
{
    /// <summary>
    /// Creates a paginated client over the given HttpClient.
    /// </summary>
    PaginatedClient Create(HttpClient httpClient);

    /// <summary>
    /// Creates a paginated client over the named client of IHttpClientFactory.
    /// </summary>
    PaginatedClient Create(string name);
}
