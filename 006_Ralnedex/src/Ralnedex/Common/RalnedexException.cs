using System;

namespace Ralnedex.Common
{
    /// <summary>
    /// The error the Ralnedex and Belvador libraries throw for bad input, such as a malformed manifest.
    /// </summary>
    public class RalnedexException : Exception
    {
        public RalnedexException()
        {
        }

        public RalnedexException(string message) : base(message)
        {
        }

        public RalnedexException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
