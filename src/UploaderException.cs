/// <summary>
/// Wraps a lower-level failure in a message that Main prints before exiting with 1.
/// </summary>
public class UploaderException : System.Exception {
  public UploaderException(string message, System.Exception inner) : base(message, inner) {
  }
}
