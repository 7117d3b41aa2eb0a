/*
 * Carries one page of results; Items starts as an empty list.
 */
using System.Collections.Generic;

namespace ObdeNix.ALPR.Repository.Base
{
    public class PaginationData<T>
    {
        public List<T> Items { get; set; } = new List<T>();
    }
}
