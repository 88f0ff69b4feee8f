namespace Synotec.Common;

/// <summary>
/// Callback that receives the outcome of an asynchronous call.
/// </summary>
public delegate void MethodResultCallback(MethodResult result);

public delegate void MethodResultCallback<T>(MethodResult<T> result);
