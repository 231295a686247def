/*
 * Holds a status code and message; the string constructor sets only Message, leaving StatusCode
 * zero.
 */
namespace WarpBridge.Authorization
{
    class ErrorResponse
    {
        public ErrorResponse(string msg)
        {
            Message = msg;
        }
        public ErrorResponse()
        {
        }

        public int StatusCode { get; set; }
        public string? Message { get; set; }
    }
}
