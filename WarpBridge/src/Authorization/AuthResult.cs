/*
 * Holds the outcome of an authorization call: a success carrying the server's account details, or
 * a failure carrying an ErrorResponse, with an optional HTTP status either way. Message picks one
 * text to show from whichever part is present.
 */
using System;
using System.Net;

namespace WarpBridge.Authorization
{
    internal class AuthorizationResponse
    {
        public string? AuthMode { get; set; }
        public int UID { get; set; }
        public string? Email { get; set; }
        public string? Name { get; set; }
        public string? Company { get; set; }
        public string? LicenseNumber { get; set; }
        public string? NotificationMessage { get; set; }
    }

    internal class AuthResult
    {
        public AuthResult(bool success,
            HttpStatusCode? status,
            AuthorizationResponse authorization)
        {
            IsSuccess = success;
            StatusCode = status;
            Authorization = authorization;
        }

        /// <summary>
        /// Failure constructor: IsSuccess is forced to false and Authorization stays null, so
        /// Message can only come from Error or fall through to the empty string.
        /// </summary>
        public AuthResult(HttpStatusCode? status, ErrorResponse error)
        {
            IsSuccess = false;
            StatusCode = status;
            Error = error;
        }

        public bool IsSuccess { get; init; }

        public HttpStatusCode? StatusCode { get; init; }

        /// <summary>
        /// Neither constructor sets this; it is filled only through an object initializer.
        /// </summary>
        public Exception? Exception { get; init; }

        internal AuthorizationResponse? Authorization { get; init; }

        internal ErrorResponse? Error { get; init; }

        public string Message
        {
            get
            {
                // Error wins over the notification: a result holding both a non-empty error
                // message and a notification returns the error text.
                if (Error != null && !string.IsNullOrEmpty(Error.Message))
                {
                    return Error.Message;
                }
                if (Authorization != null && !string.IsNullOrEmpty(Authorization.NotificationMessage))
                {
                    return Authorization.NotificationMessage;
                }
                return "";
            }
        }
    }
}
