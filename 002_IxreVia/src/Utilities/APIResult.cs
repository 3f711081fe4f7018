/*
 * Holds the outcome of an API call: a status string compared against the STATUS_ constants, a
 * message for display, and up to two untyped results. The chained constructors let callers fill
 * only the leading fields, leaving the rest null.
 */
namespace IxreVia.Utilities
{
    public class APIResult
    {
        public const string STATUS_OK = "OK";
        public const string STATUS_ERROR = "ERROR";
        public const string STATUS_NO_CONNECTION = "NO_CONNECTION";
        public const string STATUS_LICENCE_NOT_FOUND = "LICENCE_NOT_FOUND";
        public const string STATUS_TOO_MANY_INSTANCES = "TOO_MANY_INSTANCES";
        public const string STATUS_INSTANCE_NOT_REGISTERED = "INSTANCE_NOT_REGISTERED";

        public string Status;
        public string Message;
        public object Result;
        public object Result2;

        /// <summary>
        /// The parameterless form means success; every other constructor takes the status from its
        /// caller.
        /// </summary>
        public APIResult()
        {
            Status = STATUS_OK;
        }

        public APIResult(string status)
        {
            Status = status;
        }

        public APIResult(string status, string message)
            : this(status)
        {
            Message = message;
        }

        public APIResult(string status, string message, object result)
            : this(status, message)
        {
            Result = result;
        }

        public APIResult(string status, string message, object result, object result2)
            : this(status, message, result)
        {
            Result2 = result2;
        }
    }
}
