/*
 * Builds, once per process, the protobuf reflection descriptor for the node tunnel protocol and
 * publishes it through a read-only static property. The static constructor decodes an embedded
 * serialized descriptor, then hands it to the protobuf runtime together with a table that binds
 * each generated message class to its parser, its C# property names and its oneof names. The
 * message classes in this namespace depend on this descriptor for reflection-based features such
 * as JSON formatting and field lookup by name. No caller has to trigger initialization: C# runs
 * the static constructor before the first access to any static member of the class.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Ralmetor.Core.Protocol {

/// <summary>Holder for reflection information generated from ralmetor/node/v1/tunnel.proto</summary>
public static class TunnelReflection {
  #region Descriptor
  /// <summary>File descriptor for ralmetor/node/v1/tunnel.proto</summary>
  public static pbr::FileDescriptor Descriptor {
    // Returns the value set by the static constructor. Because the runtime finishes that
    // constructor before this getter can execute, callers never see an unset field. If
    // construction failed, every access instead throws TypeInitializationException.
    get { return descriptor; }
  }
  /// <summary>
  /// Assigned exactly once, at the end of the static constructor, and never written again. Keeping
  /// the descriptor in a private field behind a get-only property stops other code from replacing
  /// the shared instance that all message types point to.
  /// </summary>
  private static pbr::FileDescriptor descriptor;

  /// <summary>
  /// Runs at most once per AppDomain, and the runtime serializes concurrent first accesses, so no
  /// explicit locking is needed. Any exception thrown here, whether from Base64 decoding or from
  /// descriptor validation, leaves the whole class permanently unusable for the rest of the
  /// process. Edit the embedded data only by regenerating it from the schema, never by hand.
  /// </summary>
  static TunnelReflection() {
    // The chunks are joined with no separators into one Base64 text, which is then decoded into
    // the serialized descriptor bytes. A damaged or truncated chunk throws FormatException here,
    // before any descriptor is built. The string is split into pieces only to keep the source
    // lines short, and the split points carry no meaning.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "Ch5wcm94aW5pdHkvbm9kZS92MS90dW5uZWwucHJvdG8SEXByb3hpbml0eS5u",
          "b2RlLnYxIsECCgtOb2RlTWVzc2FnZRIpCgVoZWxsbxgBIAEoCzIYLnByb3hp",
          "bml0eS5ub2RlLnYxLkhlbGxvSAASMQoJaGVhcnRiZWF0GAIgASgLMhwucHJv",
          "eGluaXR5Lm5vZGUudjEuSGVhcnRiZWF0SAASNAoLc2V0X3NoYXJpbmcYAyAB",
          "KAsyHS5wcm94aW5pdHkubm9kZS52MS5TZXRTaGFyaW5nSAASJwoEcG9uZxgE",
          "IAEoCzIXLnByb3hpbml0eS5ub2RlLnYxLlBvbmdIABI4Cg11cGRhdGVfbGlt",
          "aXRzGAUgASgLMh8ucHJveGluaXR5Lm5vZGUudjEuVXBkYXRlTGltaXRzSAAS",
          "NAoLb3Blbl9mYWlsZWQYBiABKAsyHS5wcm94aW5pdHkubm9kZS52MS5PcGVu",
          "RmFpbGVkSABCBQoDbXNnImkKBUhlbGxvEhYKDmNsaWVudF92ZXJzaW9uGAEg",
          "ASgJEhIKCm9zX3ZlcnNpb24YAiABKAkSHQoVbG9jYWxfc2hhcmluZ19lbmFi",
          "bGVkGAMgASgIEhUKDXVwZGF0ZV9zdGF0dXMYBCABKAkiiAEKCUhlYXJ0YmVh",
          "dBIaChJhY3RpdmVfY29ubmVjdGlvbnMYASABKAUSGAoQcnhfYnl0ZXNfcGVy",
          "X3NlYxgCIAEoAxIYChB0eF9ieXRlc19wZXJfc2VjGAMgASgDEhkKEXN5c3Rl",
          "bV9vdmVybG9hZGVkGAQgASgIEhAKCGNwdV9sb2FkGAUgASgBIi0KClNldFNo",
          "YXJpbmcSDwoHZW5hYmxlZBgBIAEoCBIOCgZyZWFzb24YAiABKAkiHwoEUG9u",
          "ZxIXCg9waW5nX3VuaXhfbmFub3MYASABKAMi4wEKBkxpbWl0cxIXCg9tYXhf",
          "dXBsb2FkX2ticHMYASABKAUSGQoRbWF4X2Rvd25sb2FkX2ticHMYAiABKAUS",
          "GwoTbW9udGhseV9saW1pdF9ieXRlcxgDIAEoAxIcChRtYXhfY29uY3VycmVu",
          "dF9jb25ucxgEIAEoBRIdChVtYXhfY29ubl9kdXJhdGlvbl9zZWMYBSABKAUS",
          "LQoIc2NoZWR1bGUYBiABKAsyGy5wcm94aW5pdHkubm9kZS52MS5TY2hlZHVs",
          "ZRIcChRwYXVzZV9vbl9zeXN0ZW1fbG9hZBgHIAEoCCJhCghTY2hlZHVsZRIP",
          "CgdlbmFibGVkGAEgASgIEhAKCHRpbWV6b25lGAIgASgJEjIKB3dpbmRvd3MY",
          "AyADKAsyIS5wcm94aW5pdHkubm9kZS52MS5TY2hlZHVsZVdpbmRvdyI+Cg5T",
          "Y2hlZHVsZVdpbmRvdxIQCgh3ZWVrZGF5cxgBIAMoBRINCgVzdGFydBgCIAEo",
          "CRILCgNlbmQYAyABKAkiOQoMVXBkYXRlTGltaXRzEikKBmxpbWl0cxgBIAEo",
          "CzIZLnByb3hpbml0eS5ub2RlLnYxLkxpbWl0cyIsCgpPcGVuRmFpbGVkEg8K",
          "B2Nvbm5faWQYASABKAkSDQoFZXJyb3IYAiABKAkitAIKDkdhdGV3YXlNZXNz",
          "YWdlEi0KB3dlbGNvbWUYASABKAsyGi5wcm94aW5pdHkubm9kZS52MS5XZWxj",
          "b21lSAASLgoEb3BlbhgCIAEoCzIeLnByb3hpbml0eS5ub2RlLnYxLk9wZW5S",
          "ZXF1ZXN0SAASJwoEcGluZxgDIAEoCzIXLnByb3hpbml0eS5ub2RlLnYxLlBp",
          "bmdIABIvCgVzdGF0ZRgEIAEoCzIeLnByb3hpbml0eS5ub2RlLnYxLlN0YXRl",
          "VXBkYXRlSAASLQoHcmV2b2tlZBgFIAEoCzIaLnByb3hpbml0eS5ub2RlLnYx",
          "LlJldm9rZWRIABIzCgVjbG9zZRgGIAEoCzIiLnByb3hpbml0eS5ub2RlLnYx",
          "LkNsb3NlQ29ubmVjdGlvbkgAQgUKA21zZyKiAQoHV2VsY29tZRIPCgdub2Rl",
          "X2lkGAEgASgJEhIKCmRpc3BsYXlfaWQYAiABKAkSEQoJcHVibGljX2lwGAMg",
          "ASgJEhQKDGNvdW50cnlfY29kZRgEIAEoCRIpCgZsaW1pdHMYBSABKAsyGS5w",
          "cm94aW5pdHkubm9kZS52MS5MaW1pdHMSHgoWaGVhcnRiZWF0X2ludGVydmFs",
          "X3NlYxgGIAEoAyJpCgtPcGVuUmVxdWVzdBIPCgdjb25uX2lkGAEgASgJEgwK",
          "BGhvc3QYAiABKAkSDAoEcG9ydBgDIAEoBRIYChBtYXhfZHVyYXRpb25fc2Vj",
          "GAQgASgFEhMKC3Nlc3Npb25fa2V5GAUgASgJIhoKBFBpbmcSEgoKdW5peF9u",
          "YW5vcxgBIAEoAyLoAQoLU3RhdGVVcGRhdGUSDQoFc3RhdGUYASABKAkSFwoP",
          "c2hhcmluZ19lbmFibGVkGAIgASgIEhcKD2FkbWluX3N1c3BlbmRlZBgDIAEo",
          "CBIOCgZyZWFzb24YBCABKAkSEQoJcHVibGljX2lwGAUgASgJEhQKDGNvdW50",
          "cnlfY29kZRgGIAEoCRIYChBtb250aF9ieXRlc191c2VkGAcgASgDEikKBmxp",
          "bWl0cxgIIAEoCzIZLnByb3hpbml0eS5ub2RlLnYxLkxpbWl0cxIaChJhY3Rp",
          "dmVfY29ubmVjdGlvbnMYCSABKAUiGQoHUmV2b2tlZBIOCgZyZWFzb24YASAB",
          "KAkiIgoPQ2xvc2VDb25uZWN0aW9uEg8KB2Nvbm5faWQYASABKAkieQoFRnJh",
          "bWUSLQoEb3BlbhgBIAEoCzIdLnByb3hpbml0eS5ub2RlLnYxLk9wZW5SZXN1",
          "bHRIABIOCgRkYXRhGAIgASgMSAASKQoFY2xvc2UYAyABKAsyGC5wcm94aW5p",
          "dHkubm9kZS52MS5DbG9zZUgAQgYKBGtpbmQiTQoKT3BlblJlc3VsdBIPCgdj",
          "b25uX2lkGAEgASgJEgoKAm9rGAIgASgIEg0KBWVycm9yGAMgASgJEhMKC3Jl",
          "bW90ZV9hZGRyGAQgASgJIhcKBUNsb3NlEg4KBnJlYXNvbhgBIAEoCSIfCgxS",
          "ZW5ld1JlcXVlc3QSDwoHY3NyX3BlbRgBIAEoCSI4Cg1SZW5ld1Jlc3BvbnNl",
          "EhcKD2NlcnRpZmljYXRlX3BlbRgBIAEoCRIOCgZjYV9wZW0YAiABKAky+AEK",
          "Ck5vZGVUdW5uZWwSUAoHQ29udHJvbBIeLnByb3hpbml0eS5ub2RlLnYxLk5v",
          "ZGVNZXNzYWdlGiEucHJveGluaXR5Lm5vZGUudjEuR2F0ZXdheU1lc3NhZ2Uo",
          "ATABEkEKB0Nvbm5lY3QSGC5wcm94aW5pdHkubm9kZS52MS5GcmFtZRoYLnBy",
          "b3hpbml0eS5ub2RlLnYxLkZyYW1lKAEwARJVChBSZW5ld0NlcnRpZmljYXRl",
          "Eh8ucHJveGluaXR5Lm5vZGUudjEuUmVuZXdSZXF1ZXN0GiAucHJveGluaXR5",
          "Lm5vZGUudjEuUmVuZXdSZXNwb25zZUJnWktnaXRodWIuY29tL3N0cmF0aTAx",
          "MDEvcHJveGluaXR5L3BhY2thZ2VzL2FwaS1jb250cmFjdHMvZ2VuL2dvL25v",
          "ZGV2MTtub2RldjGqAhdQcm94aW5pdHkuQ29yZS5Qcm90b2NvbGIGcHJvdG8z"));
    // The empty array declares that this descriptor imports no other proto files; otherwise their
    // descriptors would have to be passed here, already built. In the outer info object, the two
    // nulls mean the file declares no top-level enums and no extensions. Each inner entry pairs a
    // CLR type and its parser with the property names of its fields, listed in field order. The
    // runtime matches these entries to the descriptor's messages by position, so the list must
    // keep the declaration order of the serialized data: moving one entry would bind a class to
    // the wrong message and break reflection. The second array holds oneof names: NodeMessage and
    // GatewayMessage each have one called Msg, and Frame has one called Kind. The remaining
    // entries pass null because they have no oneofs. The trailing nulls on every entry state that
    // none of the 22 messages declares nested enums, extensions or nested message types.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { },
        new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.NodeMessage), global::Ralmetor.Core.Protocol.NodeMessage.Parser, new[]{ "Hello", "Heartbeat", "SetSharing", "Pong", "UpdateLimits", "OpenFailed" }, new[]{ "Msg" }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.Hello), global::Ralmetor.Core.Protocol.Hello.Parser, new[]{ "ClientVersion", "OsVersion", "LocalSharingEnabled", "UpdateStatus" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.Heartbeat), global::Ralmetor.Core.Protocol.Heartbeat.Parser, new[]{ "ActiveConnections", "RxBytesPerSec", "TxBytesPerSec", "SystemOverloaded", "CpuLoad" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.SetSharing), global::Ralmetor.Core.Protocol.SetSharing.Parser, new[]{ "Enabled", "Reason" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.Pong), global::Ralmetor.Core.Protocol.Pong.Parser, new[]{ "PingUnixNanos" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.Limits), global::Ralmetor.Core.Protocol.Limits.Parser, new[]{ "MaxUploadKbps", "MaxDownloadKbps", "MonthlyLimitBytes", "MaxConcurrentConns", "MaxConnDurationSec", "Schedule", "PauseOnSystemLoad" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.Schedule), global::Ralmetor.Core.Protocol.Schedule.Parser, new[]{ "Enabled", "Timezone", "Windows" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.ScheduleWindow), global::Ralmetor.Core.Protocol.ScheduleWindow.Parser, new[]{ "Weekdays", "Start", "End" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.UpdateLimits), global::Ralmetor.Core.Protocol.UpdateLimits.Parser, new[]{ "Limits" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.OpenFailed), global::Ralmetor.Core.Protocol.OpenFailed.Parser, new[]{ "ConnId", "Error" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.GatewayMessage), global::Ralmetor.Core.Protocol.GatewayMessage.Parser, new[]{ "Welcome", "Open", "Ping", "State", "Revoked", "Close" }, new[]{ "Msg" }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.Welcome), global::Ralmetor.Core.Protocol.Welcome.Parser, new[]{ "NodeId", "DisplayId", "PublicIp", "CountryCode", "Limits", "HeartbeatIntervalSec" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.OpenRequest), global::Ralmetor.Core.Protocol.OpenRequest.Parser, new[]{ "ConnId", "Host", "Port", "MaxDurationSec", "SessionKey" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.Ping), global::Ralmetor.Core.Protocol.Ping.Parser, new[]{ "UnixNanos" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.StateUpdate), global::Ralmetor.Core.Protocol.StateUpdate.Parser, new[]{ "State", "SharingEnabled", "AdminSuspended", "Reason", "PublicIp", "CountryCode", "MonthBytesUsed", "Limits", "ActiveConnections" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.Revoked), global::Ralmetor.Core.Protocol.Revoked.Parser, new[]{ "Reason" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.CloseConnection), global::Ralmetor.Core.Protocol.CloseConnection.Parser, new[]{ "ConnId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.Frame), global::Ralmetor.Core.Protocol.Frame.Parser, new[]{ "Open", "Data", "Close" }, new[]{ "Kind" }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.OpenResult), global::Ralmetor.Core.Protocol.OpenResult.Parser, new[]{ "ConnId", "Ok", "Error", "RemoteAddr" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.Close), global::Ralmetor.Core.Protocol.Close.Parser, new[]{ "Reason" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.RenewRequest), global::Ralmetor.Core.Protocol.RenewRequest.Parser, new[]{ "CsrPem" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Ralmetor.Core.Protocol.RenewResponse), global::Ralmetor.Core.Protocol.RenewResponse.Parser, new[]{ "CertificatePem", "CaPem" }, null, null, null, null)
        }));
  }
  #endregion
}

}
#endregion Designer generated code
