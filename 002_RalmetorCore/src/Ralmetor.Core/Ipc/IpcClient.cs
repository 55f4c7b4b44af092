using System.Text.Json;

namespace Ralmetor.Core.Ipc;

public sealed record IpcResponse(bool Ok, JsonElement? Data, string? Error);
