// Stand-in for the GraphQL.Client packages (GraphQL.Client, GraphQL.Client.Serializer.Newtonsoft), which the registry
// doesn't serve. Only what ScaAppClient's BffServiceClient calls: a query is POSTed to the endpoint as
// {"query": ..., "variables": ...} and the reply's "data" read back with Newtonsoft.Json.

using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GraphQL
{
    public class GraphQLRequest
    {
        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("variables")]
        public object Variables { get; set; }
    }

    public class GraphQLResponse<T>
    {
        /// <summary>
        /// Only "data" is mapped here. The package's response type also carries the reply's errors,
        /// which this stub drops, so a reply with errors and null data gives just a null Data.
        /// </summary>
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer
    {
        private static readonly JsonSerializerSettings Settings = new() { ContractResolver = new CamelCasePropertyNamesContractResolver() };

        public string SerializeToString(GraphQLRequest request) => JsonConvert.SerializeObject(request, Settings);

        public GraphQLResponse<T> DeserializeFromString<T>(string json) => JsonConvert.DeserializeObject<GraphQLResponse<T>>(json);
    }
}

namespace GraphQL.Client.Http
{
    using GraphQL.Client.Serializer.Newtonsoft;

    public class GraphQLHttpClientOptions
    {
        public Uri EndPoint { get; set; }
    }

    public class GraphQLHttpClient : IDisposable
    {
        private readonly GraphQLHttpClientOptions _options;
        private readonly NewtonsoftJsonSerializer _serializer;

        public GraphQLHttpClient(GraphQLHttpClientOptions options, NewtonsoftJsonSerializer serializer)
        {
            _options = options;
            _serializer = serializer;
        }

        public HttpClient HttpClient { get; } = new();

        public async Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            using var content = new StringContent(_serializer.SerializeToString(request), Encoding.UTF8, "application/json");
            using var response = await HttpClient.PostAsync(_options.EndPoint, content, cancellationToken);
            // A non-success status throws HttpRequestException here. The package throws its own
            // GraphQLHttpRequestException instead.
            response.EnsureSuccessStatusCode();
            return _serializer.DeserializeFromString<T>(await response.Content.ReadAsStringAsync(cancellationToken));
        }

        public void Dispose() => HttpClient.Dispose();
    }
}
