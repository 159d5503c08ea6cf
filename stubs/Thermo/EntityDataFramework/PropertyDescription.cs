// Stand-in of the host SDK (not the host's code): description of an entity column.
using System;

namespace Thermo.Magellan.EntityDataFramework
{
    public partial class PropertyDescription
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string FormatString { get; set; }
        public string DataPurpose { get; set; }
        /// <summary>Unique id of the column (a GUID as text); a new one unless set.</summary>
        public string UniqueId { get; set; } = Guid.NewGuid().ToString();
    }
}
