// Stand-in of the host SDK (not the host's code): the exception a node throws when processing fails.
using System;

namespace Thermo.Magellan.Exceptions
{
    public partial class MagellanProcessingException : Exception
    {
        public MagellanProcessingException(string message) : base(message) { }
    }
}
