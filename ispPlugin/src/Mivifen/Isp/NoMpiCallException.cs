using System;

namespace Mivifen.Isp
{
    /// <summary>
    /// Thrown when the verifier's log holds no MPI call to look at.
    /// </summary>
    public class NoMpiCallException : Exception
    {
        /// <summary>
        /// Constructs the exception with its message.
        /// </summary>
        /// <param name="message">What is wrong.</param>
        public NoMpiCallException(string message)
            : base(message)
        {
        }
    }
}
