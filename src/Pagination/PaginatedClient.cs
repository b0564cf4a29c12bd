/*
 * Wraps an HttpClient so callers can get every item of a paginated endpoint as an
 * IAsyncEnumerable. Each convenience method builds a PaginationOptions for one paging style and
 * then calls the options overload. That overload hands the work to a PaginationService built over
 * the same HttpClient and JSON options. The factory creates clients either from a given HttpClient
 * or from a named client of IHttpClientFactory, and it never gives them ownership of that
 * HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;

namespace Lorvivio.Connector.Pagination
{
    /// <summary>
    /// A client that provides easy access to paginated data
    /// </summary>
    public class PaginatedClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly PaginationService _paginationService;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Decides whether Dispose also disposes the HttpClient. When false, the caller keeps
        /// control of the client's lifetime.
        /// </summary>
        private readonly bool _ownsHttpClient;

        public PaginatedClient(
            HttpClient httpClient,
            JsonSerializerOptions? jsonOptions = null,
            bool ownsHttpClient = false)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // Without caller options, each client builds its own options that match property names
            // case-insensitively and use camelCase naming.
            _jsonOptions = jsonOptions ?? new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            // The service shares this HttpClient and these options, so its requests and
            // deserialization go through them.
            _paginationService = new PaginationService(httpClient, _jsonOptions);
            _ownsHttpClient = ownsHttpClient;
        }

        /// <summary>
        /// Get all pages as an async enumerable
        /// </summary>
        public IAsyncEnumerable<T> GetAllAsync<T>(
            string url,
            int pageSize = 20,
            CancellationToken cancellationToken = default)
        {
            // The parameter names are fixed to page and per_page, with 1 as the last argument.
            // Callers who need other names must use the options overload.
            var options = PaginationOptions.PageBased("page", "per_page", pageSize, 1);
            return GetAllAsync<T>(url, options, cancellationToken);
        }

        /// <summary>
        /// Get all pages with custom pagination options
        /// </summary>
        public IAsyncEnumerable<T> GetAllAsync<T>(
            string url,
            PaginationOptions options,
            CancellationToken cancellationToken = default)
        {
            return _paginationService.GetAllPagesAsync<T>(url, options, cancellationToken);
        }

        /// <summary>
        /// Get all pages using GitHub-style Link header pagination
        /// </summary>
        public IAsyncEnumerable<T> GetAllWithLinkHeaderAsync<T>(
            string url,
            int pageSize = 30,
            CancellationToken cancellationToken = default)
        {
            // Only the page size and its per_page parameter are given here. The next-page location
            // comes from the Link header style itself.
            var options = PaginationOptions.LinkHeader("per_page", pageSize);
            return GetAllAsync<T>(url, options, cancellationToken);
        }

        /// <summary>
        /// Get all pages using cursor-based pagination
        /// </summary>
        public IAsyncEnumerable<T> GetAllWithCursorAsync<T>(
            string url,
            string cursorParam = "cursor",
            string nextCursorPath = "$.next_cursor",
            string itemsPath = "$.data",
            int pageSize = 20,
            CancellationToken cancellationToken = default)
        {
            // The cursor parameter, its JSON path and the items path can be changed; items and the
            // next cursor come from one body, such as {"data":[...],"next_cursor":"abc"}. The
            // page-size query parameter is always named limit.
            var options = PaginationOptions.CursorBased(cursorParam, "limit", nextCursorPath, itemsPath, pageSize);
            return GetAllAsync<T>(url, options, cancellationToken);
        }

        /// <summary>
        /// Get all pages using offset-based pagination
        /// </summary>
        public IAsyncEnumerable<T> GetAllWithOffsetAsync<T>(
            string url,
            int pageSize = 20,
            CancellationToken cancellationToken = default)
        {
            // Both parameter names are fixed to offset and limit, and pageSize is passed along
            // unchanged.
            var options = PaginationOptions.OffsetBased("offset", "limit", pageSize);
            return GetAllAsync<T>(url, options, cancellationToken);
        }

        /// <summary>
        /// Get all pages using next URL from response (HATEOAS)
        /// </summary>
        public IAsyncEnumerable<T> GetAllWithNextUrlAsync<T>(
            string url,
            string nextUrlPath = "$.next",
            string itemsPath = "$.results",
            int pageSize = 20,
            CancellationToken cancellationToken = default)
        {
            // Unlike the other helpers, this one also takes an items path, which defaults to
            // $.results, next to the next-link path $.next.
            var options = PaginationOptions.NextUrl(nextUrlPath, itemsPath, pageSize);
            return GetAllAsync<T>(url, options, cancellationToken);
        }

        public void Dispose()
        {
            // A client built with ownsHttpClient false leaves the HttpClient open, so calling
            // Dispose on it does nothing.
            if (_ownsHttpClient)
            {
                _httpClient.Dispose();
            }
        }
    }

    /// <summary>
    /// Factory for creating paginated clients
    /// </summary>
    public class PaginatedClientFactory : IPaginatedClientFactory
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly JsonSerializerOptions? _jsonOptions;

        public PaginatedClientFactory(
            IHttpClientFactory httpClientFactory,
            JsonSerializerOptions? jsonOptions = null)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _jsonOptions = jsonOptions;
        }

        public PaginatedClient Create(HttpClient httpClient)
        {
            // Both Create overloads leave out ownsHttpClient, so the clients they return never
            // dispose their HttpClient. A null _jsonOptions makes each client build its own
            // defaults.
            return new PaginatedClient(httpClient, _jsonOptions);
        }

        public PaginatedClient Create(string name)
        {
            // The name selects whatever configuration was registered for that named client with
            // IHttpClientFactory.
            var httpClient = _httpClientFactory.CreateClient(name);
            return new PaginatedClient(httpClient, _jsonOptions);
        }
    }
}
