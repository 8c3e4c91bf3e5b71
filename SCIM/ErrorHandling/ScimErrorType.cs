/*
 * Provides a closed set of SCIM error kinds, each pairing the scimType code of an error response
 * with a default message. Callers pick one of the static instances, because the constructor is
 * private.
 */
namespace SCIM.ErrorHandling
{
    /// <summary>
    /// SCIM error types (the "scimType" of an error response, RFC 7644 table 9) with their default messages.
    /// </summary>
    public class ScimErrorType
    {
        /// <summary>
        /// Only the static properties below call this, so no other kinds can be created outside the
        /// class.
        /// </summary>
        private ScimErrorType(string type, string message)
        {
            Type = type;
            Message = message;
        }

        public string Type { get; }

        public string Message { get; }

        /// <summary>
        /// Each instance is created once, when the class is first used, and then shared, so
        /// instances can be compared by reference.
        /// </summary>
        public static ScimErrorType InvalidFilter { get; } = new ScimErrorType("invalidFilter", "The specified filter syntax was invalid or the specified attribute and filter comparison combination is not supported.");
        public static ScimErrorType Uniqueness { get; } = new ScimErrorType("uniqueness", "One or more of the attribute values are already in use or are reserved.");
        public static ScimErrorType Mutability { get; } = new ScimErrorType("mutability", "The attempted modification is not compatible with the target attribute's mutability or current state.");
        public static ScimErrorType InvalidSyntax { get; } = new ScimErrorType("invalidSyntax", "The request body message structure was invalid or did not conform to the request schema.");
        public static ScimErrorType InvalidPath { get; } = new ScimErrorType("invalidPath", "The \"path\" attribute was invalid or malformed.");
        public static ScimErrorType NoTarget { get; } = new ScimErrorType("noTarget", "The specified \"path\" did not yield an attribute or attribute value that could be operated on.");
        public static ScimErrorType InvalidValue { get; } = new ScimErrorType("invalidValue", "A required value was missing, or the value specified was not compatible with the operation or attribute type, or resource schema.");
        /// <summary>
        /// Shares the type "invalidValue" with InvalidValue and differs only in Message, so
        /// comparing by Type cannot tell the two apart.
        /// </summary>
        public static ScimErrorType UnSupportedValueAttribute { get; } = new ScimErrorType("invalidValue", "The value given for this attribute is not supported.");
    }
}
