/*
 * A List<T> that also carries paging metadata; Create counts an IQueryable and then fetches only
 * the requested page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meltelix.Core.Infrastructure
{
    public class PagedList<T> : List<T>
    {
        public PagedList()
        {
        }

        public PagedList(IEnumerable<T> collection) : base(collection)
        {
        }

        public PagedList(List<T> items, int count, int pageNumber, int pageSize)
        {
            CurrentPage = pageNumber;
            TotalCount = count;
            PageSize = pageSize;
            // Ceiling division: 25 items at page size 10 gives 3 pages.
            TotalPages = (int)Math.Ceiling(count / (double)pageSize);

            AddRange(items);
        }

        public int CurrentPage { get; set; }

        public int TotalPages { get; set; }

        public int TotalCount { get; set; }

        public int PageSize { get; set; }

        public bool HasNextPage => CurrentPage < TotalPages;

        public bool HasPreviousPage => CurrentPage > 1;

        public static PagedList<T> Create(IQueryable<T> source, int pageNumber, int pageSize)
        {
            var count = source.Count();
            // Pages are 1-based: page 3 of size 10 skips 20 items, and with 25 items that leaves 5
            // to take.
            var itemsToSkip = (pageNumber - 1) * pageSize;

            var itemsLeft = count - itemsToSkip;
            var takeElements = itemsLeft > pageSize ? pageSize : itemsLeft;

            // A page past the end, such as page 4 here, returns an empty list with full metadata
            // and skips the second query.
            if (takeElements <= 0) return new PagedList<T>(new List<T>(), count, pageNumber, pageSize);

            var items = source.Skip(itemsToSkip).Take(takeElements).ToList();
            return new PagedList<T>(items, count, pageNumber, pageSize);
        }
    }
}
