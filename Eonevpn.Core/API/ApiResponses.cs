/*
 * Response envelopes: a single result sits under Data, and a list sits under Data with Pagination;
 * the list defaults are non-null, so missing fields give an empty list and zero counts.
 */
using System.Collections.Generic;

namespace Eonevpn.Core.API
{
    public class ApiResponse<T>
    {
        public T Data { get; set; }
    }

    public class ApiListResponse<T>
    {
        public List<T> Data { get; set; } = new List<T>();
        public Pagination Pagination { get; set; } = new Pagination();
    }

    public class Pagination
    {
        public int TotalElements { get; set; }
        public int TotalPages { get; set; }
    }
}
