/// <summary>
/// Immutable result of an HTTP call. Success stores a body that is never null and no error; Failure
/// stores no body and an error text that falls back to a fixed message.
/// </summary>
public readonly struct NewsHttpResponse
{
    public bool Ok { get; }
    public long StatusCode { get; }
    public string Body { get; }
    public string Error { get; }

    public NewsHttpResponse(bool ok, long statusCode, string body, string error)
    {
        Ok = ok;
        StatusCode = statusCode;
        Body = body;
        Error = error;
    }

    public static NewsHttpResponse Success(long statusCode, string body)
    {
        return new NewsHttpResponse(true, statusCode, body ?? string.Empty, null);
    }

    public static NewsHttpResponse Failure(long statusCode, string error)
    {
        return new NewsHttpResponse(false, statusCode, null, error ?? "request failed");
    }
}
