// Stand-in of the host SDK (not the host's code): the interfaces a processing node is seen through.
using System;
using System.Collections.Generic;
using Thermo.Magellan.BL.Processing;

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    /// <summary>A node as other nodes see it (the sender of events).</summary>
    public partial interface IProcessingNode
    {
        ProcessingNodeInfo ProcessingNodeInfo { get; }
        int ProcessingNodeNumber { get; }
        string DisplayName { get; }
    }

    /// <summary>Arguments of a "results are ready" event.</summary>
    public partial class ResultsArguments : EventArgs
    {
        public string[] DataTypes { get; }
        public ResultsArguments(params string[] dataTypes) { DataTypes = dataTypes ?? new string[0]; }
    }

    /// <summary>A node that offers data for dynamic selection parameters.</summary>
    public partial interface INodeDataProvider
    {
        IDataProvider GetDataProvider();
    }

    public partial interface IDataProvider
    {
        string[] DataDescriptors { get; }
        IEnumerable<object> GetData(string dataDescriptor);
        object GetByValueString(string dataDescriptor, string valueString);
        object GetByID(string dataDescriptor, int id);
        object GetByXml(string dataDescriptor, string xmlString);
    }
}
