/*
 * Supplies the static parsers for the two renewal messages and the serialize and deserialize
 * helpers shared by every marshaller in NodeTunnel. Messages that support buffer writing are
 * written straight into gRPC's output after their size is declared; others are first copied to a
 * byte array. Deserialization likewise parses either from the payload sequence directly or from a
 * copied buffer.
 */
using Google.Protobuf;
using Grpc.Core;

namespace Ralmetor.Core.Protocol;

public sealed partial class RenewRequest : IMessage<RenewRequest>
{
    /// <summary>
    /// Each type gets one parser, built once; its factory creates an empty message for the parse to
    /// fill.
    /// </summary>
    private static readonly MessageParser<RenewRequest> _parser = new(() => new RenewRequest());

    public static MessageParser<RenewRequest> Parser => _parser;
}

public sealed partial class RenewResponse : IMessage<RenewResponse>
{
    private static readonly MessageParser<RenewResponse> _parser = new(() => new RenewResponse());

    public static MessageParser<RenewResponse> Parser => _parser;
}

static class TunnelGrpcSerialization
{
    public static void __Helper_SerializeMessage(IMessage message, SerializationContext context)
    {
        if (message is IBufferMessage)
        {
            // The length is declared before any bytes are written, so CalculateSize must match
            // what WriteTo emits.
            context.SetPayloadLength(message.CalculateSize());
            message.WriteTo(context.GetBufferWriter());
            context.Complete();
            return;
        }

        // The fallback serialises to a separate array and hands it over in one step.
        context.Complete(message.ToByteArray());
    }

    public static T __Helper_DeserializeMessage<T>(DeserializationContext context, MessageParser<T> parser)
        where T : IMessage<T>
    {
        // The choice depends on the type, not the instance; both renewal messages implement
        // IBufferMessage and parse without copying the payload.
        if (typeof(IBufferMessage).IsAssignableFrom(typeof(T)))
            return parser.ParseFrom(context.PayloadAsReadOnlySequence());

        return parser.ParseFrom(context.PayloadAsNewBuffer());
    }
}
