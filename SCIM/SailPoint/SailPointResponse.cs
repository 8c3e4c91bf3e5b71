namespace SCIM.SailPoint
{
    /// <summary>
    /// What the SailPoint pre-processing decided for a request: StatusCode 204 answers it with no content, another
    /// non-zero StatusCode answers it with Content; StatusCode 0 lets the action run with Content as its body.
    /// </summary>
    public class SailPointResponse
    {
        /// <summary>
        /// An HTTP status code such as 201 or 204, or 0 to let the action run.
        /// </summary>
        public int StatusCode { get; set; }

        public object Content { get; set; }
    }
}
