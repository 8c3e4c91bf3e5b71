/*
 * Error body from Secret Server. ModelState is left untyped, so its shape is never checked when
 * read.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerErrorResponse
    {
        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("modelState")]
        public object ModelState { get; set; }
    }
}
