/*
 * Exception that PercolatorWrapper.Run throws when its process check fails. It offers the standard
 * constructors, including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace GARSANO.apQuant.Core.Percolator
{
    [Serializable]
    public class PercolatorException : Exception
    {
        public PercolatorException()
        {
        }

        public PercolatorException(string message) : base(message)
        {
        }

        public PercolatorException(string message, Exception inner) : base(message, inner)
        {
        }

        protected PercolatorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
