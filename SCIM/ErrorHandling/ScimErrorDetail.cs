/*
 * Builds the fixed English sentences used as the detail of error responses and log entries. Each
 * method only puts its argument into a template, so a null argument just leaves a gap; for
 * example, NotFound(null) gives "Resource  not found."
 */
namespace SCIM.ErrorHandling
{
    /// <summary>
    /// The "detail" texts of the connector's SCIM error responses and log entries.
    /// </summary>
    public static class ScimErrorDetail
    {
        public static string NotFound(string id) => $"Resource {id} not found.";

        public static string AttributeDisable(string id) => $"Resource {id} is disabled.";

        public static string AttributeRequired(string attribute) => $"Attribute '{attribute}' is required.";

        public static string AttributeImmutable(string attribute) => $"Attribute '{attribute}' is immutable and cannot be modified.";

        public static string AttributeUnique(string attribute) => $"Attribute '{attribute}' must be unique; the value is already in use.";

        /// <summary>
        /// With a null or empty name the generic request-object text is returned. Otherwise the
        /// name leads the sentence; for example, ObjectNotNull("userName") gives "userName cannot
        /// be null or empty."
        /// </summary>
        public static string ObjectNotNull(string objectName = "") => string.IsNullOrEmpty(objectName) ? "The request object cannot be null." : $"{objectName} cannot be null or empty.";

        public static string FilterNotInProperFormat(string filter) => $"The filter '{filter}' is not in a proper format.";

        public static string InvalidPath(string path) => $"The path '{path}' is invalid or malformed.";

        public static string NoTarget(string path) => $"The path '{path}' did not yield an attribute or attribute value that could be operated on.";

        /// <summary>
        /// The operation text is quoted exactly as received, casing included.
        /// </summary>
        public static string InvalidOperationType(string operationType) => $"The operation '{operationType}' is not supported; use add, replace or remove.";

        public static string InvalidRight(string right) => $"The right '{right}' is not valid and has no permission mapping; 'View' is used.";

        /// <summary>
        /// The limit is printed as passed; for example, BulkMaxOperation(10) ends with "maximum of
        /// 10 per bulk request."
        /// </summary>
        public static string BulkMaxOperation(int maxOperations) => $"The number of operations exceeds the maximum of {maxOperations} per bulk request.";

        /// <summary>
        /// From here on the methods take no argument and always return the same text.
        /// </summary>
        public static string BulkMaxPayloadSize() => "The size of the bulk request exceeds the maximum payload size.";

        public static string SCIMUnauthorized() => "The SCIM client is not authorized to access this resource.";

        public static string SSServiceUnAvailable() => "Secret Server service unavailable.";

        public static string SSUnKnownError() => "Secret Server returned an unknown error.";

        public static string SSUnKnownReportError() => "Secret Server returned an unknown error while running the report.";

        public static string SSCreateReportFail() => "The report could not be created in Secret Server.";

        public static string SqlError() => "Error while querying the Secret Server data.";
    }
}
