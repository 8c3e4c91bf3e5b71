using System.Net;

namespace SCIM.Helpers
{
    /// <summary>
    /// One entry of the log files written by LogManager (a JSON array per file).
    /// </summary>
    public class Log
    {
        public DateTime DateTime { get; set; }
        public string? User { get; set; }
        public string? Origin { get; set; }
        public string? Action { get; set; }
        public Uri? RequestURI { get; set; }
        public string? RequestMessage { get; set; }
        public HttpStatusCode ResponseStatus { get; set; }
        public string? Message { get; set; }
    }
}
