namespace Shared.Http
{
    public static class HttpResponseCode
    {
        /// <summary>
        /// True for the codes a server uses to reject the input itself: 400 and 422.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode == 400 || statusCode == 422;
        }
    }
}
