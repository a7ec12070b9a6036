namespace RemoteAccessManager.Protocol.Exec; public sealed record ExecErrorPayload { public ExecErrorPayload() { Message = string.Empty; } public string Message { get; init; } }
