// Stand-in of the host SDK (not the host's code): the publisher of a processing node.
using System;

namespace Thermo.Magellan.BL.Processing
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class PublisherInformationAttribute : Attribute
    {
        public string Publisher { get; set; }
    }
}
