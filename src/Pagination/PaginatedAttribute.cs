/*
 * Marks a method as paginated and holds its paging settings, which ToOptions copies one-for-one
 * into a new PaginationOptions. Properties left unset keep their defaults: page-based style, page
 * and per_page parameters, 20 items per page, start page 1, at most 100 pages and items read from
 * the root path $.
 */
using System;

namespace Lorvivio.Connector.Pagination
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class PaginatedAttribute : Attribute
    {
        public PaginationStyle Style { get; set; } = PaginationStyle.PageBased;
        public string PageParameter { get; set; } = "page";
        public string PageSizeParameter { get; set; } = "per_page";
        public int DefaultPageSize { get; set; } = 20;
        public int MaxPages { get; set; } = 100;
        public string ItemsPath { get; set; } = "$";
        /// <summary>
        /// Stays null unless set, and ToOptions passes null through unchanged, as it also does for
        /// NextUrlPath.
        /// </summary>
        public string NextCursorPath { get; set; }
        public string NextUrlPath { get; set; }
        public int StartPage { get; set; } = 1;

        public PaginationOptions ToOptions()
        {
            return new PaginationOptions
            {
                Style = Style,
                PageParameter = PageParameter,
                PageSizeParameter = PageSizeParameter,
                DefaultPageSize = DefaultPageSize,
                MaxPages = MaxPages,
                ItemsPath = ItemsPath,
                NextCursorPath = NextCursorPath,
                NextUrlPath = NextUrlPath,
                StartPage = StartPage
            };
        }
    }
}
