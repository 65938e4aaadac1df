namespace Pelridex.Shared.Infrastructure.RepositoryServices;

/// <summary>
/// A published log entry: Message holds the entry as JSON.
/// </summary>
public class ExceptionNotificationMessage(string message)
{
    public string Message { get; } = message;
}

/// <summary>
/// A failure report: a caller code, the device's IP address, an error code and the detail.
/// </summary>
public class StandardCommandParameters(string code, string ip, string errorCode, string detail)
{
    public string Code { get; } = code;
    public string Ip { get; } = ip;
    public string ErrorCode { get; } = errorCode;
    public string Detail { get; } = detail;
}
