/*
 * Requests an HTTP endpoint one page at a time and lazily yields the deserialized items.
 * GetAllPagesAsync drives the loop: BuildPageUrl forms each request from the page index, cursor or
 * captured next URL; ExtractItems reads the item array through NavigateToPath; DetermineHasMore
 * decides whether to continue; then the cursor, body next URL or Link header next URL for the
 * following request is captured. Loop state (page index, items yielded, cursor, next URL) lives
 * inside one enumeration, so the HttpClient and JSON options are the only state shared across
 * calls. A failed page request or a page whose items cannot be read ends the enumeration with that
 * error. The other JSON helpers parse the body afresh and turn failures into null results.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorvivio.Connector.Pagination;

/// <summary>
/// Service for handling paginated API responses.
/// </summary>
public class PaginationService
{
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _jsonOptions;

    public PaginationService(HttpClient httpClient, JsonSerializerOptions? jsonOptions = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Null JSON options fall back to case-insensitive camelCase settings, used for every item
        // deserialized from a page.
        _jsonOptions = jsonOptions ?? new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// Gets an async enumerable that lazily fetches all pages from a paginated endpoint.
    /// </summary>
    /// <typeparam name="T">The type of items to return.</typeparam>
    /// <param name="baseUrl">The base URL for the first page request.</param>
    /// <param name="options">Pagination options.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>An async enumerable of items across all pages.</returns>
    public async IAsyncEnumerable<T> GetAllPagesAsync<T>(
        string baseUrl,
        PaginationOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // pageCount is the zero-based index of the page being fetched and grows only after a page
        // reports more; itemsFetched counts items already handed to the consumer.
        int pageCount = 0;
        int itemsFetched = 0;
        string? cursor = null;
        string? nextUrl = null;

        // Cancellation seen here ends the stream quietly, while a token cancelled during a request
        // or delay surfaces as an OperationCanceledException from that call.
        while (!cancellationToken.IsCancellationRequested)
        {
            // Check limits
            if (options.MaxPages > 0 && pageCount >= options.MaxPages)
                break;
            // Catches an item limit met exactly at a page boundary, e.g. MaxItems 40 with 20-item
            // pages stops here before a third request.
            if (options.MaxItems > 0 && itemsFetched >= options.MaxItems)
                break;

            // Build URL for current page
            string pageUrl = BuildPageUrl(baseUrl, options, pageCount, cursor, nextUrl);

            // Override with next URL if available
            if (!string.IsNullOrEmpty(nextUrl) && Uri.IsWellFormedUriString(nextUrl, UriKind.Absolute))
            {
                pageUrl = nextUrl;
            }

            // Fetch current page; the response is disposed when this pass of the loop ends
            HttpResponseMessage? response = null;
            try
            {
                response = await _httpClient.GetAsync(pageUrl, cancellationToken);
                // A non-success status throws HttpRequestException, which, like a network failure,
                // reaches the caller, so a cut-short result is not taken for the whole.
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException)
            {
                response?.Dispose();
                throw;
            }
            using var pageResponse = response;

            string content = await response.Content.ReadAsStringAsync(cancellationToken);

            // Extract items from response
            List<T>? items = ExtractItems<T>(content, options);

            // ExtractItems returns an empty list rather than null for non-array items, so with
            // StopOnEmptyPage off an empty page still reaches the has-more checks.
            if (items == null || items.Count == 0)
            {
                if (options.StopOnEmptyPage && items?.Count == 0)
                    break;
            }

            // Yield items
            bool reachedItemLimit = false;
            if (items != null)
            {
                foreach (var item in items)
                {
                    // Checked before each yield so the stream never exceeds MaxItems: with
                    // MaxItems 50 and 20-item pages, the third page yields 10 items and stops at
                    // the eleventh.
                    if (options.MaxItems > 0 && itemsFetched >= options.MaxItems)
                    {
                        reachedItemLimit = true;
                        break;
                    }

                    yield return item;
                    // Incremented only when the consumer asks for the next item, so the tally
                    // reflects items actually taken.
                    itemsFetched++;
                }
            }

            if (reachedItemLimit)
                break;

            // Check if we should continue
            bool hasMore = DetermineHasMore(content, response, options, items!.Count, pageCount);
            // The has-more test runs with the page index before it is incremented, which the
            // total-count arithmetic in DetermineHasMore depends on.
            if (!hasMore)
                break;

            pageCount++;

            // Extract next cursor if cursor-based
            if (options.Style == PaginationStyle.CursorBased)
            {
                // Cursor paging needs a cursor for the next request; without one paging stops,
                // unless NextUrlPath is set, as in the NextUrl preset, which uses the cursor
                // style.
                cursor = ExtractNextCursor(content, options);
                if (string.IsNullOrEmpty(cursor) && string.IsNullOrEmpty(options.NextUrlPath))
                    break;
            }

            // Extract next URL if using next url pattern
            if (!string.IsNullOrEmpty(options.NextUrlPath))
            {
                // Applies to any style with NextUrlPath; once captured, this URL replaces the
                // built URL for every later request.
                nextUrl = ExtractJsonPath(content, options.NextUrlPath);
                if (string.IsNullOrEmpty(nextUrl))
                    break;
            }

            // Extract Link header next URL
            if (options.Style == PaginationStyle.LinkHeader)
            {
                // The Link header URL overrides any next URL from the body and likewise ends
                // paging when absent.
                nextUrl = ExtractLinkHeaderNext(response);
                if (string.IsNullOrEmpty(nextUrl))
                    break;
            }

            // Rate limiting delay
            if (options.DelayBetweenRequests > TimeSpan.Zero)
            {
                // Runs only between a page and the next request, never after the last page.
                await Task.Delay(options.DelayBetweenRequests, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Appends the paging query to baseUrl, using '&amp;' when baseUrl already has a query. With
    /// page size 20: page-based with StartPage 1 and pageCount 2 gives page=3&amp;per_page=20; the
    /// OffsetBased preset with pageCount 3 gives offset=60&amp;limit=20.
    /// </summary>
    private string BuildPageUrl(string baseUrl, PaginationOptions options, int pageCount, string? cursor, string? nextUrl)
    {
        // If we have a next URL, use it
        if (!string.IsNullOrEmpty(nextUrl))
            return nextUrl;

        string url = baseUrl;

        // Add query separator
        char separator = baseUrl.Contains('?') ? '&' : '?';

        switch (options.Style)
        {
            case PaginationStyle.PageBased:
            case PaginationStyle.EmptyPageTermination:
                int page = options.StartPage + pageCount;
                url = $"{baseUrl}{separator}{options.PageParameter}={page}&{options.PageSizeParameter}={options.DefaultPageSize}";
                break;

            case PaginationStyle.OffsetBased:
                int offset = pageCount * options.DefaultPageSize;
                url = $"{baseUrl}{separator}{options.OffsetParameter}={offset}&{options.PageSizeParameter}={options.DefaultPageSize}";
                break;

            // The first cursor request sends only the size; later ones add the escaped cursor
            // under PageParameter, and without a cursor the bare baseUrl is returned.
            case PaginationStyle.CursorBased:
                if (pageCount == 0)
                {
                    url = $"{baseUrl}{separator}{options.PageSizeParameter}={options.DefaultPageSize}";
                }
                else if (!string.IsNullOrEmpty(cursor))
                {
                    url = $"{baseUrl}{separator}{options.PageParameter}={Uri.EscapeDataString(cursor)}&{options.PageSizeParameter}={options.DefaultPageSize}";
                }
                break;

            // After the first request the loop carries a next URL, which returns early above, so
            // only page zero is built here.
            case PaginationStyle.LinkHeader:
                // First request is the base URL, subsequent ones use Link header
                if (pageCount == 0)
                {
                    url = $"{baseUrl}{separator}{options.PageSizeParameter}={options.DefaultPageSize}";
                }
                break;
        }

        return url;
    }

    /// <summary>
    /// Each array element is deserialized on its own; elements that deserialize to null are
    /// dropped, and a parse or deserialization failure is thrown to the caller.
    /// </summary>
    private List<T>? ExtractItems<T>(string content, PaginationOptions options)
    {
        try
        {
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;

            // Navigate to items path
            var itemsElement = NavigateToPath(root, options.ItemsPath);

            if (itemsElement.ValueKind == JsonValueKind.Array)
            {
                var items = new List<T>();
                foreach (var element in itemsElement.EnumerateArray())
                {
                    var item = JsonSerializer.Deserialize<T>(element.GetRawText(), _jsonOptions);
                    if (item != null)
                        items.Add(item);
                }
                return items;
            }

            return new List<T>();
        }
        catch
        {
            // A page that cannot be read is an error for the caller, not an empty page
            throw;
        }
    }

    /// <summary>
    /// Sources are tried in a fixed order and the first usable one decides: the has-more flag (only
    /// if it parses as a boolean), total count, Link header, next cursor, next URL, then page
    /// fullness, or for EmptyPageTermination whether the page holds any items.
    /// </summary>
    private bool DetermineHasMore(string content, HttpResponseMessage response, PaginationOptions options, int itemsInPage, int pageCount)
    {
        // Check explicit "has more" path
        if (!string.IsNullOrEmpty(options.HasMorePath))
        {
            var hasMoreValue = ExtractJsonPath(content, options.HasMorePath);
            if (bool.TryParse(hasMoreValue, out var hasMore))
                return hasMore;
        }

        // Check total count
        if (!string.IsNullOrEmpty(options.TotalCountPath))
        {
            var totalCountValue = ExtractJsonPath(content, options.TotalCountPath);
            if (int.TryParse(totalCountValue, out var totalCount))
            {
                // Assumes every earlier page was full: a total of 45 with size 20 on page index 2
                // holding 5 items gives 40+5=45, not below 45, so paging stops.
                int itemsSoFar = (pageCount * options.DefaultPageSize) + itemsInPage;
                return itemsSoFar < totalCount;
            }
        }

        // Link header check
        if (options.Style == PaginationStyle.LinkHeader)
        {
            var nextUrl = ExtractLinkHeaderNext(response);
            return !string.IsNullOrEmpty(nextUrl);
        }

        // Cursor-based check
        if (options.Style == PaginationStyle.CursorBased && !string.IsNullOrEmpty(options.NextCursorPath))
        {
            var cursor = ExtractJsonPath(content, options.NextCursorPath);
            return !string.IsNullOrEmpty(cursor);
        }

        // Next URL check
        if (!string.IsNullOrEmpty(options.NextUrlPath))
        {
            var nextUrl = ExtractJsonPath(content, options.NextUrlPath);
            return !string.IsNullOrEmpty(nextUrl);
        }

        // Empty-page termination goes on until a page holds no items; otherwise a full page
        // suggests there might be more
        return options.Style == PaginationStyle.EmptyPageTermination
            ? itemsInPage > 0
            : itemsInPage >= options.DefaultPageSize;
    }

    private string? ExtractNextCursor(string content, PaginationOptions options)
    {
        if (string.IsNullOrEmpty(options.NextCursorPath))
            return null;

        return ExtractJsonPath(content, options.NextCursorPath);
    }

    /// <summary>
    /// Parses the body again on each call; strings come back unquoted, numbers and other values as
    /// raw JSON text, and JSON null or any failure, such as a missing path, as null.
    /// </summary>
    private string? ExtractJsonPath(string content, string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(content);
            var element = NavigateToPath(doc.RootElement, path);

            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => null,
                _ => element.GetRawText()
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Follows dot-separated property names after leading '$' or '.' characters, with name[index]
    /// for array items, e.g. '$.data.items[0].id'. A missing property returns a default element,
    /// which callers treat as no value; an out-of-range index throws and is caught by callers.
    /// </summary>
    private JsonElement NavigateToPath(JsonElement root, string path)
    {
        if (path == "$" || string.IsNullOrEmpty(path))
            return root;

        var parts = path.TrimStart('$', '.').Split('.');
        var current = root;

        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part))
                continue;

            // Handle array indexing: items[0]
            var arrayMatch = Regex.Match(part, @"^(\w+)\[(\d+)\]$");
            if (arrayMatch.Success)
            {
                var propName = arrayMatch.Groups[1].Value;
                var index = int.Parse(arrayMatch.Groups[2].Value);

                if (current.TryGetProperty(propName, out var arrayProp) && arrayProp.ValueKind == JsonValueKind.Array)
                {
                    current = arrayProp[index];
                }
                else
                {
                    return default;
                }
            }
            else if (current.TryGetProperty(part, out var prop))
            {
                current = prop;
            }
            else
            {
                return default;
            }
        }

        return current;
    }

    /// <summary>
    /// Joins all Link header values, splits on commas, and reads each entry's first segment as the
    /// angle-bracketed URL and its second as the relation; the first entry marked next wins and
    /// later parameters are ignored.
    /// </summary>
    private string? ExtractLinkHeaderNext(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Link", out var linkHeaders))
            return null;

        var links = string.Join(", ", linkHeaders).Split(',');
        foreach (var link in links)
        {
            var parts = link.Split(';');
            if (parts.Length >= 2)
            {
                var url = parts[0].Trim().Trim('<', '>');
                var rel = parts[1].Trim();

                if (rel.Contains("rel=\"next\"") || rel.Contains("rel=next"))
                {
                    return url;
                }
            }
        }

        return null;
    }
}
