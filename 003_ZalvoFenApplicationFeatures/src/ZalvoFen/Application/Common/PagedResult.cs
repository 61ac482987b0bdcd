/*
 * Holds one page of items with the total count and the page number and size used to fetch it.
 */
using System.Collections.Generic;

namespace ZalvoFen.Application.Common;

public class PagedResult<T>
{
    /// <summary>
    /// Starts as an empty list, so a result made with the parameterless constructor never has null
    /// Items.
    /// </summary>
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }

    public PagedResult() { }

    public PagedResult(List<T> items, int totalCount, int pageNumber, int pageSize)
    {
        Items = items;
        TotalCount = totalCount;
        PageNumber = pageNumber;
        PageSize = pageSize;
    }
}
