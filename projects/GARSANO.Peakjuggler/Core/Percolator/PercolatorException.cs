/*
 * Exception type for Percolator failures, such as the start check in PercolatorWrapper.Run; it
 * adds only the standard constructors, including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace GARSANO.Peakjuggler.Core.Percolator
{
    [Serializable]
    public class PercolatorException : Exception
    {
        public PercolatorException() { }
        public PercolatorException(string message) : base(message) { }
        public PercolatorException(string message, Exception inner) : base(message, inner) { }
        protected PercolatorException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
