namespace FENREZA.Licensing.Agent.Controllers;

/// <summary>
/// Envelope of every JSON answer: the data or the error, and the HTTP status.
/// </summary>
public class ResultObject
{
    public object? Data { get; set; }

    public int HttpStatus { get; set; }

    public ErrorObject? Error { get; set; }
}

public class ErrorObject
{
    public string Message { get; set; } = string.Empty;

    public int Code { get; set; }
}
