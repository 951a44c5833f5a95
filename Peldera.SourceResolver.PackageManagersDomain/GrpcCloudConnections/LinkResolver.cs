#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace GrpcCloudConnections {

    public static class LinkResolver
    {
      /// <summary>
      /// Joined with the method name into the full path
      /// /link_resolver.v1.LinkResolver/ResolveLinkURL that the server routes on, so it must match
      /// the server's proto package and service.
      /// </summary>
      static readonly string __ServiceName = "link_resolver.v1.LinkResolver";

      /// <summary>
      /// Writes one message into the call's serialization context, taking the buffer path when the
      /// message type supports it.
      /// </summary>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
      {
        if (message is global::Google.Protobuf.IBufferMessage)
        {
          // The payload length is set first so the transport knows the size before the message is
          // written straight into its buffer writer; Complete() then finishes without an extra
          // copy.
          context.SetPayloadLength(message.CalculateSize());
          global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
          context.Complete();
          return;
        }
        // Messages without IBufferMessage support are copied into a byte array and handed over in
        // one step.
        context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
      }

      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      static class __Helper_MessageCache<T>
      {
        /// <summary>
        /// A static readonly field on a generic class is evaluated once per message type, so this
        /// reflection check runs only the first time each T is deserialized.
        /// </summary>
        public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
      }

      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
      {
        if (__Helper_MessageCache<T>.IsBufferMessage)
        {
          // Parses directly from the received sequence without copying it.
          return parser.ParseFrom(context.PayloadAsReadOnlySequence());
        }
        // The fallback path copies the payload into a new array before parsing.
        return parser.ParseFrom(context.PayloadAsNewBuffer());
      }

      /// <summary>
      /// Each marshaller pairs the shared serializer with a deserializer bound to that message
      /// type's Parser.
      /// </summary>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      static readonly grpc::Marshaller<global::GrpcCloudConnections.ResolveLinkURLRequest> __Marshaller_link_resolver_v1_ResolveLinkURLRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::GrpcCloudConnections.ResolveLinkURLRequest.Parser));
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      static readonly grpc::Marshaller<global::GrpcCloudConnections.ResolveLinkURLResponse> __Marshaller_link_resolver_v1_ResolveLinkURLResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::GrpcCloudConnections.ResolveLinkURLResponse.Parser));

      /// <summary>
      /// Unary means one request and one response; the blocking and async client methods both pass
      /// this same descriptor.
      /// </summary>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      static readonly grpc::Method<global::GrpcCloudConnections.ResolveLinkURLRequest, global::GrpcCloudConnections.ResolveLinkURLResponse> __Method_ResolveLinkURL = new grpc::Method<global::GrpcCloudConnections.ResolveLinkURLRequest, global::GrpcCloudConnections.ResolveLinkURLResponse>(
          grpc::MethodType.Unary,
          __ServiceName,
          "ResolveLinkURL",
          __Marshaller_link_resolver_v1_ResolveLinkURLRequest,
          __Marshaller_link_resolver_v1_ResolveLinkURLResponse);

      /// <summary>Service descriptor</summary>
      public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
      {
        // Takes the first service declared in the generated reflection descriptor for the proto
        // file.
        get { return global::GrpcCloudConnections.LinkResolverReflection.Descriptor.Services[0]; }
      }

      /// <summary>Client for LinkResolver</summary>
      public class LinkResolverClient : grpc::ClientBase<LinkResolverClient>
      {
        /// <summary>Creates a new client for LinkResolver</summary>
        /// <param name="channel">The channel to use to make remote calls.</param>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public LinkResolverClient(grpc::ChannelBase channel) : base(channel)
        {
        }
        /// <summary>Creates a new client for LinkResolver that uses a custom <c>CallInvoker</c>.</summary>
        /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public LinkResolverClient(grpc::CallInvoker callInvoker) : base(callInvoker)
        {
        }
        /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        protected LinkResolverClient() : base()
        {
        }
        /// <summary>Protected constructor to allow creation of configured clients.</summary>
        /// <param name="configuration">The client configuration.</param>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        protected LinkResolverClient(ClientBaseConfiguration configuration) : base(configuration)
        {
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::GrpcCloudConnections.ResolveLinkURLResponse ResolveLinkURL(global::GrpcCloudConnections.ResolveLinkURLRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
        {
          // Folds the loose headers, deadline and cancellation token into CallOptions; a null
          // deadline means no deadline is set.
          return ResolveLinkURL(request, new grpc::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::GrpcCloudConnections.ResolveLinkURLResponse ResolveLinkURL(global::GrpcCloudConnections.ResolveLinkURLRequest request, grpc::CallOptions options)
        {
          // The null argument is the host, which leaves the channel's default in place; the
          // calling thread blocks until the response arrives or an RpcException is thrown.
          return CallInvoker.BlockingUnaryCall(__Method_ResolveLinkURL, null, options, request);
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::GrpcCloudConnections.ResolveLinkURLResponse> ResolveLinkURLAsync(global::GrpcCloudConnections.ResolveLinkURLRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
        {
          return ResolveLinkURLAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::GrpcCloudConnections.ResolveLinkURLResponse> ResolveLinkURLAsync(global::GrpcCloudConnections.ResolveLinkURLRequest request, grpc::CallOptions options)
        {
          // Returns at once; the AsyncUnaryCall can be awaited for the response and also exposes
          // the headers, status and trailers.
          return CallInvoker.AsyncUnaryCall(__Method_ResolveLinkURL, null, options, request);
        }
        /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        protected override LinkResolverClient NewInstance(ClientBaseConfiguration configuration)
        {
          // ClientBase calls this when it derives a reconfigured client, such as through WithHost,
          // so the copy keeps this concrete client type.
          return new LinkResolverClient(configuration);
        }
      }

    }
}
#endregion
