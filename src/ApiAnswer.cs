namespace Pelrino.ADPF;

/// <summary>What a failed call told us: the HTTP status, the service's error code, and the message.</summary>
public sealed record ApiAnswer(int Status, int Code, string Message);
