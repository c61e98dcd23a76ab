/*
 * Defines the exceptions the library throws for API, HTTP, registry and hash failures. Only
 * ApiException and InvalidResponseHashException carry extra data; the others wrap a message, an
 * inner exception or nothing.
 */
using System;

namespace License.Library.Exceptions
{
    public class ApiException : Exception
    {
        public int Status { get; set; }

        /// <summary>
        /// The status is kept in Status and also prefixed to the message, so status 404 with "Not
        /// found" gives "[404] Not found".
        /// </summary>
        public ApiException(
            int status,
            string message
        ) : base($"[{status}] {message}")
        {
            Status = status;
        }
    }

    public class ApiHttpException : Exception
    {
        public ApiHttpException(
            string message,
            Exception innerException
        ) : base(message, innerException) { }

        public ApiHttpException(string message) : base(message) { }
    }

    public class RegistryException : Exception
    {
        public RegistryException(
            string message,
            Exception innerException
        ) : base(message, innerException) { }

        public RegistryException(string message) : base(message) { }
    }

    public class InvalidHashException : Exception;

    public class InvalidResponseHashException : Exception
    {
        public string ExpectedHash { get; set; }
        public string ReceivedHash { get; set; }

        /// <summary>
        /// Uses the parameterless base constructor, so both hashes are reachable only through the
        /// properties, not the message.
        /// </summary>
        public InvalidResponseHashException(
            string expected,
            string received
        )
        {
            ExpectedHash = expected;
            ReceivedHash = received;
        }
    }

    public class LicenseIpBlockedException : Exception;
    public class LicenseResponseInvalidException : Exception;
}
