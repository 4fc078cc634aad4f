namespace WX
{
  /// 
  /// This type contains information concerning an exception. Errors from
  /// exceptions thrown in event handlers are just too easy to overlook, so we
  /// need a way to report them.
  /// 
  public class ErrorEvent
  {
    private System.Exception _innerException;
    /// <summary>
    /// Starts false, and only SkipDefaultErrorHandler sets it; nothing here clears it once set.
    /// </summary>
    private bool _skipDefaultHandler = false;

    /// <summary>
    /// Internal, so only this assembly raises errors; a null exception is stored as given.
    /// </summary>
    internal ErrorEvent(System.Exception innerException)
    {
      _innerException = innerException;
    }

    public void SkipDefaultErrorHandler()
    {
      _skipDefaultHandler = true;
    }

    public bool ShallTheDefaultErrorHandlerBeSkipped
    {
      get { return _skipDefaultHandler; }
    }

    public System.Exception InnerException
    {
      get { return _innerException; }
    }
  }
}
