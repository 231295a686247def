namespace Turbolift.WarpClasses
{
  /// <summary>
  /// Result of authentication; Unknown is the zero default.
  /// </summary>
  public enum AuthStatus
  {
    Unknown,
    Success,
    Failure,
    InvalidCredentials,
    Unauthorized,
    Error
  }
}
