namespace Lorvivio.Connector.Pagination;

/// <summary>
/// Pagination pattern types.
/// </summary>
public enum PaginationStyle
{
    /// <summary>
    /// Page-based pagination: ?page=1, ?page=2, etc.
    /// </summary>
    PageBased,

    /// <summary>
    /// Offset-based pagination: ?offset=0, ?offset=20, etc.
    /// </summary>
    OffsetBased,

    /// <summary>
    /// Cursor-based pagination: ?cursor=abc123, etc.
    /// </summary>
    CursorBased,

    /// <summary>
    /// Link header pagination: follows Link headers in responses.
    /// </summary>
    LinkHeader,

    /// <summary>
    /// Continues until empty page is returned.
    /// </summary>
    EmptyPageTermination
}

/// <summary>
/// Configuration for pagination.
/// </summary>
public class PaginationOptions
{
    /// <summary>
    /// The pagination style to use.
    /// </summary>
    public PaginationStyle Style { get; set; } = PaginationStyle.PageBased;

    /// <summary>
    /// Parameter name for page number (default: "page").
    /// </summary>
    public string PageParameter { get; set; } = "page";

    /// <summary>
    /// Parameter name for page size (default: "per_page").
    /// </summary>
    public string PageSizeParameter { get; set; } = "per_page";

    /// <summary>
    /// Parameter name for offset (default: "offset").
    /// </summary>
    public string OffsetParameter { get; set; } = "offset";

    /// <summary>
    /// Default page size.
    /// </summary>
    public int DefaultPageSize { get; set; } = 20;

    /// <summary>
    /// Maximum number of pages to fetch (0 = unlimited).
    /// </summary>
    public int MaxPages { get; set; } = 100;

    /// <summary>
    /// Maximum total items to fetch (0 = unlimited).
    /// </summary>
    public int MaxItems { get; set; } = 0;

    /// <summary>
    /// JSON path to total count in response (optional).
    /// </summary>
    public string? TotalCountPath { get; set; }

    /// <summary>
    /// JSON path to next cursor/page token (optional).
    /// </summary>
    public string? NextCursorPath { get; set; }

    /// <summary>
    /// JSON path to indicate if more pages exist (optional).
    /// </summary>
    public string? HasMorePath { get; set; }

    /// <summary>
    /// JSON path to next URL (optional).
    /// </summary>
    public string? NextUrlPath { get; set; }

    /// <summary>
    /// JSON path to the array of items (optional, defaults to root).
    /// </summary>
    public string ItemsPath { get; set; } = "$";

    /// <summary>
    /// Starting page number (default: 1).
    /// </summary>
    public int StartPage { get; set; } = 1;

    /// <summary>
    /// Delay between requests in milliseconds (rate limiting).
    /// </summary>
    public TimeSpan DelayBetweenRequests { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// Whether to stop when empty array is returned.
    /// </summary>
    public bool StopOnEmptyPage { get; set; } = true;

    /// <summary>
    /// Creates a page-based pagination configuration.
    /// </summary>
    public static PaginationOptions PageBased(string pageParam = "page", string pageSizeParam = "per_page",
        int defaultPageSize = 20, int startPage = 1) => new()
    {
        Style = PaginationStyle.PageBased,
        PageParameter = pageParam,
        PageSizeParameter = pageSizeParam,
        DefaultPageSize = defaultPageSize,
        StartPage = startPage
    };

    /// <summary>
    /// Creates an offset-based pagination configuration.
    /// </summary>
    public static PaginationOptions OffsetBased(string offsetParam = "offset", string limitParam = "limit",
        int defaultLimit = 20) => new()
    {
        Style = PaginationStyle.OffsetBased,
        OffsetParameter = offsetParam,
        PageSizeParameter = limitParam,
        DefaultPageSize = defaultLimit,
        StartPage = 0
    };

    /// <summary>
    /// Creates a cursor-based pagination configuration.
    /// </summary>
    public static PaginationOptions CursorBased(string cursorParam = "cursor", string limitParam = "limit",
        string nextCursorPath = "$.next_cursor", string itemsPath = "$.data", int defaultLimit = 20) => new()
    {
        Style = PaginationStyle.CursorBased,
        PageParameter = cursorParam,
        PageSizeParameter = limitParam,
        NextCursorPath = nextCursorPath,
        ItemsPath = itemsPath,
        DefaultPageSize = defaultLimit
    };

    /// <summary>
    /// Creates a Link header pagination configuration (GitHub-style).
    /// </summary>
    public static PaginationOptions LinkHeader(string pageSizeParam = "per_page", int defaultPageSize = 30) => new()
    {
        Style = PaginationStyle.LinkHeader,
        PageSizeParameter = pageSizeParam,
        DefaultPageSize = defaultPageSize
    };

    /// <summary>
    /// Creates a next URL pagination configuration.
    /// </summary>
    public static PaginationOptions NextUrl(string nextUrlPath = "$.next", string itemsPath = "$.results",
        int defaultPageSize = 20) => new()
    {
        Style = PaginationStyle.CursorBased, // Uses next URL semantics
        NextUrlPath = nextUrlPath,
        ItemsPath = itemsPath,
        DefaultPageSize = defaultPageSize
    };
}
