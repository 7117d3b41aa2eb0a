namespace ObdeNix.WebServer.Core.Controlllers
{
    /// <summary>
    /// The base of the server's page controllers. The handlers themselves are mapped to paths on
    /// FQHttpServer.
    /// </summary>
    public class BaseController
    {
    }
}
