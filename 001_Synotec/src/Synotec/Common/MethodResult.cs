namespace Synotec.Common;

/// <summary>
/// Callback that receives the outcome of an asynchronous call.
/// </summary>
public delegate void MethodResultCallback(MethodResult result);

public delegate void MethodResultCallback<T>(MethodResult<T> result);

/// <summary>
/// The outcome of a call: whether it failed and, if so, the message to show.
/// </summary>
public class MethodResult
{
    public bool Failed { get; set; }

    public ParamString Message { get; set; }

    public static MethodResult Pass()
    {
        return new MethodResult { Failed = false };
    }

    public static MethodResult Fail(string format, params string[] args)
    {
        return new MethodResult { Failed = true, Message = new ParamString(format, args) };
    }
}
