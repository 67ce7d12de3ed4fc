using System;
using System.Collections.Generic;
using Priravik.SDK.Core.Exceptions;

namespace Priravik.SDK.Core.Exceptions
{
    /// <summary>
    /// Thrown when a bearer token has expired.
    /// </summary>
    public class TokenExpiredException : Cy4Exception
    {
        /// <summary>
        /// This literal is equal to ErrorCodes.Cy4TokenExpired and must stay in step with it.
        /// </summary>
        public override string Code => "PRIRAVIK_TOKEN_EXPIRED";

        public TokenExpiredException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when caller-supplied data fails validation. Defaults to
    /// <c>PRIRAVIK_INVALID_ARGUMENT</c> in <see cref="Priravik.SDK.Core.Exceptions.ErrorCodes"/>; a different
    /// <see cref="Code"/> may be supplied by the caller.
    /// </summary>
    public class ValidationException : Cy4Exception
    {
        /// <summary>
        /// The field is readonly and can only be set in a constructor; every constructor except the
        /// code overload keeps this default.
        /// </summary>
        private readonly string _code = ErrorCodes.Cy4InvalidArgument;

        public override string Code => _code;

        public ValidationException(string message) : base(message)
        {
        }

        public ValidationException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>Constructor that lets the caller override the canonical code.</summary>
        public ValidationException(string message, string code) : base(message)
        {
            // No check is made on the code, so a null or empty value passes through and is
            // returned by Code.
            _code = code;
        }
    }

    /// <summary>
    /// Thrown when key material cannot be used because the key has been retired.
    /// </summary>
    public class KeyRetiredException : Cy4Exception
    {
        public override string Code => ErrorCodes.Cy4KeyRetired;

        public KeyRetiredException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when a request or response fails in the wire protocol. Subclasses
    /// (<see cref="NonceMismatchException"/>, <see cref="DataHashMismatchException"/>,
    /// <see cref="SignatureMismatchException"/>, <see cref="StepMismatchException"/>) capture
    /// specific integrity failures.
    /// </summary>
    public class ProtocolException : Cy4Exception
    {
        /// <summary>
        /// The base protocol failure reports the general transport code; each subclass overrides it
        /// with a more specific code.
        /// </summary>
        public override string Code => ErrorCodes.Cy4Transport;

        public ProtocolException(string message) : base(message)
        {
        }
    }

    /// <summary>Protocol nonce mismatch between request and response.</summary>
    public class NonceMismatchException : ProtocolException
    {
        public override string Code => ErrorCodes.Cy4ProtocolNonceMismatch;

        public NonceMismatchException(string message) : base(message)
        {
        }
    }

    /// <summary>Protocol data hash mismatch.</summary>
    public class DataHashMismatchException : ProtocolException
    {
        public override string Code => ErrorCodes.Cy4ProtocolDataHashMismatch;

        public DataHashMismatchException(string message) : base(message)
        {
        }
    }

    /// <summary>Protocol signature mismatch.</summary>
    public class SignatureMismatchException : ProtocolException
    {
        public override string Code => ErrorCodes.Cy4ProtocolSignatureMismatch;

        public SignatureMismatchException(string message) : base(message)
        {
        }
    }

    /// <summary>Protocol step ordering mismatch.</summary>
    public class StepMismatchException : ProtocolException
    {
        public override string Code => ErrorCodes.Cy4ProtocolStepMismatch;

        public StepMismatchException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when the connected CSA cell reports a version that is older than
    /// a command requires.
    /// </summary>
    public class CsaVersionException : Cy4Exception
    {
        /// <summary>
        /// Callers receive this code, not the CsaVersion constant in ErrorCodes.
        /// </summary>
        public override string Code => ErrorCodes.Cy4CsaVersionTooOld;

        /// <summary>The command that was gated.</summary>
        public string Command { get; }

        /// <summary>The minimum cell version the command requires.</summary>
        public string Required { get; }

        /// <summary>The cell's reported version.</summary>
        public string Reported { get; }

        /// <summary>
        /// The message is built from all three values, so a null argument shows up as an empty
        /// piece of text.
        /// </summary>
        public CsaVersionException(string command, string required, string reported)
            : base($"{command} requires CSA {required}; this cell reports {reported}")
        {
            Command = command;
            Required = required;
            Reported = reported;
        }
    }

    /// <summary>
    /// Thrown when a key is shorter than allowed. Surfaces as
    /// <c>PRIRAVIK_KEY_TOO_SHORT</c> in the canonical error catalog.
    /// </summary>
    public class KeyTooShortException : ValidationException
    {
        /// <summary>
        /// This override replaces the validation default, so Code never returns the
        /// invalid-argument code for this type.
        /// </summary>
        public override string Code => ErrorCodes.Cy4KeyTooShort;

        public KeyTooShortException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Constants for SDK error codes.
    /// </summary>
    public static class ErrorCodes
    {
        // ── Validation ──
        public const string Cy4InvalidArgument = "PRIRAVIK_INVALID_ARGUMENT";
        public const string Cy4KeyTooShort = "PRIRAVIK_KEY_TOO_SHORT";
        public const string Cy4UnencodableText = "PRIRAVIK_UNENCODABLE_TEXT";

        // ── Key ──
        public const string Cy4KeyNotFound = "PRIRAVIK_KEY_NOT_FOUND";
        public const string Cy4KeyRetired = "PRIRAVIK_KEY_RETIRED";
        public const string Cy4InvalidHex = "PRIRAVIK_INVALID_HEX";
        public const string Cy4InvalidUuid = "PRIRAVIK_INVALID_UUID";

        // ── Auth ──
        public const string Cy4TokenExpired = "PRIRAVIK_TOKEN_EXPIRED";
        public const string Cy4CsaVersionTooOld = "PRIRAVIK_CSA_VERSION_TOO_OLD";
        public const string Cy4InvalidJwtFormat = "PRIRAVIK_INVALID_JWT_FORMAT";
        public const string Cy4JwtDecodeFailed = "PRIRAVIK_JWT_DECODE_FAILED";

        // ── Config ──
        public const string Cy4ConfigRead = "PRIRAVIK_CONFIG_READ";
        public const string Cy4ConfigWrite = "PRIRAVIK_CONFIG_WRITE";
        public const string Cy4LimitExceeded = "PRIRAVIK_LIMIT_EXCEEDED";
        public const string Cy4NotEnoughKeys = "PRIRAVIK_NOT_ENOUGH_KEYS";

        // ── Transport ──
        public const string Cy4Transport = "PRIRAVIK_TRANSPORT";
        public const string Cy4ProtocolNonceMismatch = "PRIRAVIK_PROTOCOL_NONCE_MISMATCH";
        public const string Cy4ProtocolDataHashMismatch = "PRIRAVIK_PROTOCOL_DATA_HASH_MISMATCH";
        public const string Cy4ProtocolStepMismatch = "PRIRAVIK_PROTOCOL_STEP_MISMATCH";
        public const string Cy4ProtocolSignatureMismatch = "PRIRAVIK_PROTOCOL_SIGNATURE_MISMATCH";

        // ── CSA server ──
        public const string CsaBadRequest = "CSA_BAD_REQUEST";
        public const string CsaUnauthorized = "CSA_UNAUTHORIZED";
        public const string CsaForbidden = "CSA_FORBIDDEN";
        public const string CsaNotFound = "CSA_NOT_FOUND";
        public const string CsaConflict = "CSA_CONFLICT";
        public const string CsaGovernance = "CSA_GOVERNANCE";
        public const string CsaMuted = "CSA_MUTED";
        public const string CsaInternal = "CSA_INTERNAL";
        public const string CsaVersion = "CSA_VERSION";

        /// <summary>
        /// Whether a code is in the maskable allowlist.
        /// </summary>
        public static bool IsMaskable(string code) => code != null && Maskable.Contains(code);

        /// <summary>
        /// IsMaskable checks codes against this set. Codes left out, such as those for
        /// authorization, token expiry, rate limits and protocol failures, are never reported as
        /// maskable. Matching is ordinal and case-sensitive.
        /// </summary>
        public static readonly IReadOnlySet<string> Maskable = new HashSet<string>
        {
            Cy4InvalidArgument,
            Cy4KeyTooShort,
            Cy4KeyNotFound,
            Cy4InvalidHex,
            Cy4InvalidUuid,
            CsaBadRequest,
            CsaForbidden,
            CsaNotFound,
            CsaConflict,
            CsaInternal
        };
    }
}
