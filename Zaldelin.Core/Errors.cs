namespace Zaldelin.Core;

/// <summary>Zaldelin's API sent a reply that could not be read, or refused a credential.</summary>
public sealed class ZaldelinAuthException : Exception
{
    public ZaldelinAuthException(string code, Exception? inner = null) : base(code, inner) => Code = code;

    /// <summary>A short code for the log.</summary>
    public string Code { get; }
}

/// <summary>Zaldelin refused a sign-in, for example a transfer token that expired or was used.</summary>
public sealed class ZaldelinSignInException : Exception
{
    public ZaldelinSignInException(string userMessage, string logDetail) : base(logDetail)
    {
        UserMessage = userMessage;
        LogDetail = logDetail;
    }

    /// <summary>What the person is told.</summary>
    public string UserMessage { get; }

    /// <summary>What the log records: codes only.</summary>
    public string LogDetail { get; }
}

public static class ErrorCodes
{
    /// <summary>A short code for the log; never the exception's message text.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        ZaldelinAuthException a => "auth:" + a.Code,
        ZaldelinSignInException => "sign-in refused",
        HttpRequestException { StatusCode: { } status } => "http:" + (int)status,
        HttpRequestException h => "http:" + h.HttpRequestError,
        OperationCanceledException { InnerException: TimeoutException } => "timeout",
        _ => ex.GetType().Name,
    };
}
