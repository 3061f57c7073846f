/*
 * Paging helpers: Pager works out a page count from a record total and a page size, and PagedList
 * cuts one page out of an in-memory list and reports the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace API.Controllers.Base
{
    public class Pager
    {
        public int TotalRegistros { get; set; }
        public int PaginaActual { get; set; }
        public int TamañoPagina { get; set; }
        public int TotalPaginas { get; set; }

        public Pager(int totalRegistros, int pagina, int tamañoPagina = 12)
        {
            TotalRegistros = totalRegistros;
            TamañoPagina = tamañoPagina;
            // 25 records at 12 per page give Ceiling(2.08) = 3 pages.
            TotalPaginas = (int)Math.Ceiling(totalRegistros / (double)tamañoPagina);
            // Pages below 1 are raised to 1; there is no upper bound.
            PaginaActual = Math.Max(1, pagina);
        }
    }

    public class PagedList<T>
    {
        public List<T> Items { get; set; }
        public int Page { get; set; }
        public int Records { get; set; }
        public int TotalRegistros { get; set; }
        public int TotalPaginas { get; set; }

        /// <summary>
        /// Page 2 of size 10 skips 10 and takes items 11 to 20; a page past the end gives an empty
        /// Items, and page 0 or below skips nothing.
        /// </summary>
        public static PagedList<T> Of(List<T> all, int page, int size) => getList(all.Skip((page - 1) * size).Take(size), all, page, size);

        /// <summary>
        /// Records holds the requested page size, not the item count; a size of 0 or less gives
        /// TotalPaginas 0 instead of dividing by zero.
        /// </summary>
        public static PagedList<T> getList(IEnumerable<T> pageItems, IEnumerable<T> all, int page, int records)
        {
            var total = all.Count();
            return new PagedList<T>
            {
                Items = pageItems.ToList(),
                Page = page,
                Records = records,
                TotalRegistros = total,
                TotalPaginas = records > 0 ? (int)Math.Ceiling(total / (double)records) : 0
            };
        }
    }
}
