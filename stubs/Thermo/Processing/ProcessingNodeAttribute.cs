// Stand-in of the host SDK (not the host's code): the class attributes that describe a processing node.
using System;

namespace Thermo.Magellan.BL.Processing
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class ProcessingNodeAttribute : Attribute
    {
        public ProcessingNodeAttribute(string guid) { Guid = guid; }
        public string Guid { get; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
        public bool Visible { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class ProcessingNodeAppearanceAttribute : Attribute
    {
        public string ImageSmallSource { get; set; }
        public string ImageLargeSource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class LegalInformationAttribute : Attribute
    {
        public string LegalNotice { get; set; }
    }

    /// <summary>An incoming or outgoing connection point: its name and the data type (an URI) it carries.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class ConnectionPointDataContractAttribute : Attribute
    {
        public ConnectionPointDataContractAttribute(string name, string dataType) { Name = name; DataType = dataType; }
        public string Name { get; }
        public string DataType { get; }
        public string[] DataTypeAttributes { get; set; } = new string[0];
    }
}
