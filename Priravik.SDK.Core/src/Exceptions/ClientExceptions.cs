using Priravik.SDK.Core.Exceptions;

namespace Priravik.SDK.Core.Exceptions
{
    /// <summary>
    /// Structured CSA client error. Use <see cref="FromStatusCode"/> to map an HTTP status
    /// code to the most specific subclass.
    /// </summary>
    public class CsaException : Cy4Exception
    {
        /// <summary>
        /// The base class reports CSA_INTERNAL even for unmapped status codes such as 502, so
        /// callers who need the real status must read StatusCode.
        /// </summary>
        public override string Code => "CSA_INTERNAL";

        /// <summary>HTTP status code of the CSA response.</summary>
        public int StatusCode { get; }

        /// <summary>Server-supplied request trace id.</summary>
        public string? RequestId { get; }

        /// <summary>Raw response body, when available.</summary>
        public string? ResponseBody { get; }

        /// <summary>The CSA region that produced this error.</summary>
        public string? CsaRegion { get; init; }

        public CsaException(string? requestId, int statusCode, string? message)
            : base(message)
        {
            RequestId = requestId;
            StatusCode = statusCode;
        }

        /// <summary>
        /// Only this overload keeps the response body; FromStatusCode uses the other one, so mapped
        /// exceptions have a null ResponseBody.
        /// </summary>
        public CsaException(string? requestId, int statusCode, string? message, string responseBody)
            : base(message)
        {
            RequestId = requestId;
            StatusCode = statusCode;
            ResponseBody = responseBody;
        }

        /// <summary>
        /// Maps an HTTP status code to the most specific <see cref="CsaException"/> subclass available.
        /// </summary>
        public static CsaException FromStatusCode(
            string? requestId,
            int statusCode,
            string? message,
            int governanceDelay = 0)
        {
            // Each mapped code produces a subclass with a fixed status. Any status not listed
            // here, including other 4xx and 5xx codes, falls back to the base type.
            return statusCode switch
            {
                400 => new CsaBadRequestException(requestId, message),
                401 => new CsaAuthorizationException(requestId, message),
                403 => new CsaForbiddenException(requestId, message),
                404 => new CsaNotFoundException(requestId, message),
                408 => new CsaMutedException(requestId, message),
                409 => new CsaConflictException(requestId, message),
                429 => new CsaGovernanceException(requestId, message, governanceDelay),
                500 => new CsaInternalException(requestId, message),
                _ => new CsaException(requestId, statusCode, message)
            };
        }
    }

    /// <summary>Thrown when request validation fails (HTTP 400).</summary>
    public class CsaBadRequestException : CsaException
    {
        public override string Code => "CSA_BAD_REQUEST";

        public CsaBadRequestException(string? requestId, string? message)
            : base(requestId, 400, message)
        {
        }
    }

    /// <summary>Thrown when bearer token validation fails (HTTP 401).</summary>
    public class CsaAuthorizationException : CsaException
    {
        public override string Code => "CSA_UNAUTHORIZED";

        public CsaAuthorizationException(string? requestId, string? message)
            : base(requestId, 401, message)
        {
        }
    }

    /// <summary>Thrown when the authenticated client lacks permission for the operation (HTTP 403).</summary>
    public class CsaForbiddenException : CsaException
    {
        public override string Code => "CSA_FORBIDDEN";

        public CsaForbiddenException(string? requestId, string? message)
            : base(requestId, 403, message)
        {
        }
    }

    /// <summary>Thrown when the requested resource does not exist (HTTP 404).</summary>
    public class CsaNotFoundException : CsaException
    {
        public override string Code => "CSA_NOT_FOUND";

        public CsaNotFoundException(string? requestId, string? message)
            : base(requestId, 404, message)
        {
        }
    }

    /// <summary>Thrown when CSA reports the request as muted (HTTP 408).</summary>
    public class CsaMutedException : CsaException
    {
        public override string Code => "CSA_MUTED";

        public CsaMutedException(string? requestId, string? message)
            : base(requestId, 408, message)
        {
        }
    }

    /// <summary>Thrown when a conflict is detected (HTTP 409).</summary>
    public class CsaConflictException : CsaException
    {
        public override string Code => "CSA_CONFLICT";

        public CsaConflictException(string? requestId, string? message)
            : base(requestId, 409, message)
        {
        }
    }

    /// <summary>Thrown when CSA rate limits are exceeded (HTTP 429).</summary>
    public class CsaGovernanceException : CsaException
    {
        /// <summary>
        /// Callers can read GovernanceDelay to decide when to retry; a value of 0 means the service
        /// gave no delay.
        /// </summary>
        public override string Code => "CSA_GOVERNANCE";

        /// <summary>Delay before retrying; 0 if none was specified.</summary>
        public int GovernanceDelay { get; }

        /// <summary>
        /// The delay is stored as given, with no check on its range, so a negative value passes
        /// through unchanged.
        /// </summary>
        public CsaGovernanceException(string? requestId, string? message, int governanceDelay)
            : base(requestId, 429, message)
        {
            GovernanceDelay = governanceDelay;
        }
    }

    /// <summary>Thrown on unexpected CSA server errors (HTTP 500).</summary>
    public class CsaInternalException : CsaException
    {
        /// <summary>
        /// This matches the base class code, so Code alone cannot tell a real 500 from an unmapped
        /// status.
        /// </summary>
        public override string Code => "CSA_INTERNAL";

        public CsaInternalException(string? requestId, string? message)
            : base(requestId, 500, message)
        {
        }
    }
}
