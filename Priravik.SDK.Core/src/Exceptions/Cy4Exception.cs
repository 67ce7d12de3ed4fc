namespace Priravik.SDK.Core.Exceptions
{
    /// <summary>
    /// Base of every SDK error; each subclass reports its canonical code through <see cref="Code"/>.
    /// </summary>
    public abstract class Cy4Exception : Exception
    {
        /// <summary>The canonical error code, one of <see cref="ErrorCodes"/>.</summary>
        public virtual string Code => ErrorCodes.Cy4InvalidArgument;

        protected Cy4Exception(string? message) : base(message)
        {
        }

        protected Cy4Exception(string? message, Exception? inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Thrown when a value cannot be encrypted or decrypted with the key it names.
    /// </summary>
    public class CryptoException : Cy4Exception
    {
        public override string Code => ErrorCodes.Cy4KeyNotFound;

        public CryptoException(string message) : base(message)
        {
        }

        public CryptoException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Thrown when the CSA service cannot be reached or its answer cannot be read.
    /// </summary>
    public class TransportException : Cy4Exception
    {
        public override string Code => ErrorCodes.Cy4Transport;

        /// <summary>The CSA region that the failing exchange went to, when known.</summary>
        public string? CsaRegion { get; init; }

        public TransportException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
