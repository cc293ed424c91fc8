// Stand-in for the common library's paged query result.
using System.Collections.Generic;

namespace Fenlalio.CommonLibrary.Entities
{
    /// <summary>
    /// One page of a query's rows; HasMoreEntities tells whether rows lie beyond it.
    /// </summary>
    public class PagedList<T> : List<T>
    {
        public PagedList(IEnumerable<T> items, bool hasMoreEntities = false) : base(items)
        {
            HasMoreEntities = hasMoreEntities;
        }

        public bool HasMoreEntities { get; }
    }
}
