using System;
using System.Net;

namespace Shared.Http.Exceptions
{
    /// <summary>
    /// An HTTP response with an error status; Body holds the response text.
    /// </summary>
    public class HttpException : Exception
    {
        public HttpException(int statusCode, string body)
            : base(Enum.IsDefined(typeof(HttpStatusCode), statusCode)
                ? ((HttpStatusCode)statusCode).ToString()
                : "HTTP error " + statusCode)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }

        public string Body { get; }
    }
}
