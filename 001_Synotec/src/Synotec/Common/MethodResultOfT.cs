namespace Synotec.Common;

/// <summary>
/// The outcome of a call reported through MethodResultCallback&lt;T&gt;.
/// </summary>
public class MethodResult<T> : MethodResult
{
}
