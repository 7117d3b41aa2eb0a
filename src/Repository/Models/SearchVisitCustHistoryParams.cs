/*
 * Search bounds for Search; BETWEEN makes both of them inclusive.
 */
using System;

namespace ObdeNix.ALPR.Repository.Models
{
    public class SearchVisitCustHistoryParams
    {
        public DateTime FromTime { get; set; }
        public DateTime ToTime { get; set; }
    }
}
