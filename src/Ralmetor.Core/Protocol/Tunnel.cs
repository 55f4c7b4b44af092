/*
 * Defines the two messages of the certificate renewal call (a request with one string field,
 * CsrPem, and a response with two, CertificatePem and CaPem) together with the gRPC method table
 * and client for the NodeTunnel service. Each message reads and writes the protobuf wire format
 * itself through IBufferMessage. Empty strings are skipped, and unrecognised fields are kept in an
 * UnknownFieldSet so they survive a parse-and-write round trip. NodeTunnel pairs each message type
 * with a marshaller built on TunnelGrpcSerialization and defines three Method descriptors.
 * NodeTunnelClient hands these to a CallInvoker for two duplex streams and one unary call.
 */
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Grpc.Core;

namespace Ralmetor.Core.Protocol;

[DebuggerDisplay("{ToString(),nq}")]
public sealed partial class RenewRequest : IMessage<RenewRequest>, IBufferMessage
{
    /// <summary>
    /// Holds fields read from the wire whose tags this type does not recognise; it stays null until
    /// the first one arrives and is written back out after the known field.
    /// </summary>
    private UnknownFieldSet? _unknownFields;

    public const int CsrPemFieldNumber = 1;

    /// <summary>
    /// The descriptor is looked up by position in the file descriptor's message list, so the index
    /// must stay in step with the order of messages there.
    /// </summary>
    public static MessageDescriptor Descriptor => TunnelReflection.Descriptor.MessageTypes[20];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    private string _csrPem = "";

    public string CsrPem
    {
        get => _csrPem;
        // Null is rejected with an exception; the empty string is the field's default and is
        // treated as unset when serialising.
        set => _csrPem = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public RenewRequest()
    {
    }

    public RenewRequest(RenewRequest other) : this()
    {
        _csrPem = other._csrPem;
        // The unknown fields are cloned so that the copy and the original do not share one mutable
        // set.
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public RenewRequest Clone() => new(this);

    public override bool Equals(object? other) => Equals(other as RenewRequest);

    public bool Equals(RenewRequest? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        if (CsrPem != other.CsrPem) return false;
        // Unknown fields take part in equality, so a message that carried unrecognised data is not
        // equal to a fresh one with the same CsrPem.
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        // The hash starts from 1 and XORs in only non-default parts, so every empty message hashes
        // to 1.
        var hash = 1;
        if (CsrPem.Length != 0) hash ^= CsrPem.GetHashCode();
        if (_unknownFields is not null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    /// <summary>
    /// WriteRawMessage calls back into InternalWriteTo below.
    /// </summary>
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (CsrPem.Length != 0)
        {
            // Tag 10 is field number 1 with wire type 2 (length-delimited), computed as (1 << 3) |
            // 2.
            output.WriteRawTag(10);
            output.WriteString(CsrPem);
        }
        if (_unknownFields is not null) _unknownFields.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;
        // The size is one tag byte plus the length prefix and the UTF-8 bytes; for "abc" that is 1
        // + 1 + 3 = 5. It must match InternalWriteTo exactly, because the gRPC serializer declares
        // the payload length from this value.
        if (CsrPem.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(CsrPem);
        if (_unknownFields is not null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(RenewRequest other)
    {
        if (other is null) return;
        // Only a non-empty source value overwrites, so merging a message whose CsrPem is empty
        // keeps the current value.
        if (other.CsrPem.Length != 0) CsrPem = other.CsrPem;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// This calls InternalMergeFrom, which adds to the existing state rather than clearing it
    /// first.
    /// </summary>
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at the end of the input, which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks an end-group tag; returning here lets an enclosing group parser
            // take over again.
            if ((tag & 7) == 4) return;
            // If field 1 appears more than once, the last occurrence wins; any other tag goes into
            // the unknown set instead of being dropped.
            if (tag == 10) CsrPem = input.ReadString();
            else _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        }
    }
}

[DebuggerDisplay("{ToString(),nq}")]
public sealed partial class RenewResponse : IMessage<RenewResponse>, IBufferMessage
{
    private UnknownFieldSet? _unknownFields;

    public const int CertificatePemFieldNumber = 1;
    public const int CaPemFieldNumber = 2;

    public static MessageDescriptor Descriptor => TunnelReflection.Descriptor.MessageTypes[21];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    private string _certificatePem = "";
    private string _caPem = "";

    public string CertificatePem
    {
        get => _certificatePem;
        set => _certificatePem = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string CaPem
    {
        get => _caPem;
        set => _caPem = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public RenewResponse()
    {
    }

    public RenewResponse(RenewResponse other) : this()
    {
        _certificatePem = other._certificatePem;
        _caPem = other._caPem;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public RenewResponse Clone() => new(this);

    public override bool Equals(object? other) => Equals(other as RenewResponse);

    public bool Equals(RenewResponse? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        // Both strings are compared ordinally, and the unknown fields must match as well.
        if (CertificatePem != other.CertificatePem) return false;
        if (CaPem != other.CaPem) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;
        if (CertificatePem.Length != 0) hash ^= CertificatePem.GetHashCode();
        if (CaPem.Length != 0) hash ^= CaPem.GetHashCode();
        if (_unknownFields is not null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (CertificatePem.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(CertificatePem);
        }
        if (CaPem.Length != 0)
        {
            // Tag 18 is field number 2, length-delimited, computed as (2 << 3) | 2.
            output.WriteRawTag(18);
            output.WriteString(CaPem);
        }
        // Unknown fields are always written after the known ones, wherever they appeared in the
        // input.
        if (_unknownFields is not null) _unknownFields.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;
        if (CertificatePem.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(CertificatePem);
        // An empty response sizes to 0 and writes no bytes at all.
        if (CaPem.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(CaPem);
        if (_unknownFields is not null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(RenewResponse other)
    {
        if (other is null) return;
        // Each field merges on its own: a source with only CaPem set updates CaPem and leaves
        // CertificatePem untouched.
        if (other.CertificatePem.Length != 0) CertificatePem = other.CertificatePem;
        if (other.CaPem.Length != 0) CaPem = other.CaPem;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 10:
                    CertificatePem = input.ReadString();
                    break;
                case 18:
                    CaPem = input.ReadString();
                    break;
                // Any other tag lands here, including field 1 or 2 sent with a different wire
                // type, such as tag 8.
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

public static class NodeTunnel
{
    /// <summary>
    /// This takes the first service declared in the reflection descriptor.
    /// </summary>
    public static ServiceDescriptor Descriptor => TunnelReflection.Descriptor.Services[0];

    /// <summary>
    /// Under gRPC's path rule, each method is addressed as "/" + this name + "/" + method name, for
    /// example "/ralmetor.node.v1.NodeTunnel/Control".
    /// </summary>
    static readonly string __ServiceName = "ralmetor.node.v1.NodeTunnel";

    /// <summary>
    /// Each marshaller pairs the shared serializer with its type's own Parser, so incoming bytes
    /// come back as the concrete message type.
    /// </summary>
    static readonly Marshaller<NodeMessage> __Marshaller_ralmetor_node_v1_NodeMessage =
        Marshallers.Create(TunnelGrpcSerialization.__Helper_SerializeMessage, context => TunnelGrpcSerialization.__Helper_DeserializeMessage(context, Ralmetor.Core.Protocol.NodeMessage.Parser));
    static readonly Marshaller<GatewayMessage> __Marshaller_ralmetor_node_v1_GatewayMessage =
        Marshallers.Create(TunnelGrpcSerialization.__Helper_SerializeMessage, context => TunnelGrpcSerialization.__Helper_DeserializeMessage(context, Ralmetor.Core.Protocol.GatewayMessage.Parser));
    static readonly Marshaller<Frame> __Marshaller_ralmetor_node_v1_Frame =
        Marshallers.Create(TunnelGrpcSerialization.__Helper_SerializeMessage, context => TunnelGrpcSerialization.__Helper_DeserializeMessage(context, Ralmetor.Core.Protocol.Frame.Parser));
    static readonly Marshaller<RenewRequest> __Marshaller_ralmetor_node_v1_RenewRequest =
        Marshallers.Create(TunnelGrpcSerialization.__Helper_SerializeMessage, context => TunnelGrpcSerialization.__Helper_DeserializeMessage(context, Ralmetor.Core.Protocol.RenewRequest.Parser));
    static readonly Marshaller<RenewResponse> __Marshaller_ralmetor_node_v1_RenewResponse =
        Marshallers.Create(TunnelGrpcSerialization.__Helper_SerializeMessage, context => TunnelGrpcSerialization.__Helper_DeserializeMessage(context, Ralmetor.Core.Protocol.RenewResponse.Parser));

    /// <summary>
    /// Control is a full-duplex stream: the client sends NodeMessage and receives GatewayMessage.
    /// </summary>
    static readonly Method<NodeMessage, GatewayMessage> __Method_Control = new(
        MethodType.DuplexStreaming,
        __ServiceName,
        "Control",
        __Marshaller_ralmetor_node_v1_NodeMessage,
        __Marshaller_ralmetor_node_v1_GatewayMessage);

    /// <summary>
    /// Connect streams Frame in both directions over a single call.
    /// </summary>
    static readonly Method<Frame, Frame> __Method_Connect = new(
        MethodType.DuplexStreaming,
        __ServiceName,
        "Connect",
        __Marshaller_ralmetor_node_v1_Frame,
        __Marshaller_ralmetor_node_v1_Frame);

    /// <summary>
    /// RenewCertificate takes one RenewRequest and returns one RenewResponse.
    /// </summary>
    static readonly Method<RenewRequest, RenewResponse> __Method_RenewCertificate = new(
        MethodType.Unary,
        __ServiceName,
        "RenewCertificate",
        __Marshaller_ralmetor_node_v1_RenewRequest,
        __Marshaller_ralmetor_node_v1_RenewResponse);

    /// <summary>
    /// Every call is passed to the CallInvoker held by ClientBase, so the channel or invoker it was
    /// built with decides transport, credentials and interceptors.
    /// </summary>
    public class NodeTunnelClient : ClientBase<NodeTunnelClient>
    {
        public NodeTunnelClient(ChannelBase channel) : base(channel)
        {
        }

        public NodeTunnelClient(CallInvoker callInvoker) : base(callInvoker)
        {
        }

        /// <summary>
        /// This constructor lets a subclass be created without a channel or invoker.
        /// </summary>
        protected NodeTunnelClient()
        {
        }

        protected NodeTunnelClient(ClientBaseConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Headers, deadline and token are packed into CallOptions; a null deadline sets no
        /// deadline.
        /// </summary>
        public virtual AsyncDuplexStreamingCall<NodeMessage, GatewayMessage> Control(Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
            => Control(new CallOptions(headers, deadline, cancellationToken));

        /// <summary>
        /// Returns at once. The caller writes to RequestStream, reads ResponseStream and should
        /// dispose the call. A null host leaves the target to the channel.
        /// </summary>
        public virtual AsyncDuplexStreamingCall<NodeMessage, GatewayMessage> Control(CallOptions options)
            => CallInvoker.AsyncDuplexStreamingCall(__Method_Control, null, options);

        public virtual AsyncDuplexStreamingCall<Frame, Frame> Connect(Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
            => Connect(new CallOptions(headers, deadline, cancellationToken));

        public virtual AsyncDuplexStreamingCall<Frame, Frame> Connect(CallOptions options)
            => CallInvoker.AsyncDuplexStreamingCall(__Method_Connect, null, options);

        public virtual RenewResponse RenewCertificate(RenewRequest request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
            => RenewCertificate(request, new CallOptions(headers, deadline, cancellationToken));

        /// <summary>
        /// Blocks the calling thread until the response arrives; a failed RPC surfaces as an
        /// RpcException.
        /// </summary>
        public virtual RenewResponse RenewCertificate(RenewRequest request, CallOptions options)
            => CallInvoker.BlockingUnaryCall(__Method_RenewCertificate, null, options, request);

        public virtual AsyncUnaryCall<RenewResponse> RenewCertificateAsync(RenewRequest request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
            => RenewCertificateAsync(request, new CallOptions(headers, deadline, cancellationToken));

        /// <summary>
        /// Does not block; awaiting the returned call yields the response, and headers and status
        /// can be read from it.
        /// </summary>
        public virtual AsyncUnaryCall<RenewResponse> RenewCertificateAsync(RenewRequest request, CallOptions options)
            => CallInvoker.AsyncUnaryCall(__Method_RenewCertificate, null, options, request);

        /// <summary>
        /// ClientBase calls this to build a copy of the client with changed configuration.
        /// </summary>
        protected override NodeTunnelClient NewInstance(ClientBaseConfiguration configuration)
            => new NodeTunnelClient(configuration);
    }

}
