/*
 * A generic page of a GraphQL list result: TotalCount is the full server-side count, while Items
 * holds only the current page.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ScaAppClient.ServiceClients.BffClient
{
    public class QueryListResponseData<T>
    {
        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }

        [JsonProperty("items")]
        public IEnumerable<T> Items { get; set; }
    }
}
