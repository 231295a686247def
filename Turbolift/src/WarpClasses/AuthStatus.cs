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
    Error,
    NotAuthenticated,

    // Other spellings the bridge uses for the same results (same value, no new number).
    NotProcessed = Unknown,
    Authorized = Success,
    ValidationFailed = Failure,
    AuthenticationFailed = InvalidCredentials,
    AuthorizationFailed = Unauthorized
  }
}
