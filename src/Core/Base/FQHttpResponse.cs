/*
 * Holds the status, content type and body bytes that FQHttpServer.Handle copies onto the listener
 * response. The setters are private, so the constructor fixes all three values, and
 * MethodNotAllowed builds a 405 with a UTF-8 text body.
 */
using System.Net;
using System.Text;

namespace ObdeNix.WebServer.Core.Base
{
    public class FQHttpResponse
    {
        public FQHttpResponse(HttpStatusCode statusCode, string contentType, byte[] body)
        {
            StatusCode = statusCode;
            ContentType = contentType;
            Body = body;
        }

        public HttpStatusCode StatusCode { get; private set; }
        public string ContentType { get; private set; }
        public byte[] Body { get; private set; }

        public static FQHttpResponse MethodNotAllowed()
        {
            return new FQHttpResponse(HttpStatusCode.MethodNotAllowed, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Method Not Allowed"));
        }
    }
}
