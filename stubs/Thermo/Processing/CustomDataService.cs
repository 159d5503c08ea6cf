// Stand-in of the host SDK (not the host's code): extra columns ("custom data fields") nodes write for PSMs etc.
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.Magellan.BL.Data
{
    public enum CustomDataTarget { PeptideSpectrumMatch, DecoyPeptideSpectrumMatch, FilterGroup, UniquePeptide }
    public enum CustomDataAccessMode { Editable, ReadWrite }
    public enum DataVisibility { Visible, Invisible, InternalUse, User }
    public enum GroupVisibility { Invisible, NoGroups, All, AllowFiltering }

    /// <summary>A custom data column and its values by item ID.</summary>
    public partial class CustomDataField
    {
        public int WorkflowID { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public int ProcessingNodeNumber { get; set; }
        public CustomDataTarget Target { get; set; }
        public CustomDataType DataType { get; set; }
        public string FormatString { get; set; }
        public DataVisibility Visibility { get; set; }
        public Dictionary<int, object> Values { get; } = new Dictionary<int, object>();
    }

    public partial class CustomDataService
    {
        public List<CustomDataField> Fields { get; } = new List<CustomDataField>();

        public CustomDataField GetOrCreateCustomDataField(int workflowId, Guid guid, string name, int processingNodeNumber, int sourceNodeNumber,
            CustomDataTarget target, CustomDataType dataType, CustomDataAccessMode accessMode, DataVisibility visibility,
            GroupVisibility groupVisibility, string semanticTerms = null, PlotType plotType = PlotType.None, string description = null,
            string formatString = null, string unit = null, double sortOrder = 0)
        {
            lock (Fields)
            {
                var f = Fields.FirstOrDefault(x => x.Guid == guid && x.WorkflowID == workflowId);
                if (f == null)
                    Fields.Add(f = new CustomDataField
                    {
                        WorkflowID = workflowId, Guid = guid, Name = name, ProcessingNodeNumber = processingNodeNumber, Target = target,
                        DataType = dataType, FormatString = formatString, Visibility = visibility,
                    });
                return f;
            }
        }

        private static void Write<T>(CustomDataField field, IDictionary<int, T> values)
        {
            lock (field.Values)
                foreach (var kv in values)
                    field.Values[kv.Key] = kv.Value;
        }

        public void WriteInt32(CustomDataField field, IDictionary<int, int> values) => Write(field, values);
        public void WriteDouble(CustomDataField field, IDictionary<int, double> values) => Write(field, values);
        public void WriteString(CustomDataField field, IDictionary<int, string> values) => Write(field, values);
        public void WriteString(CustomDataField field, int id, string value) { lock (field.Values) field.Values[id] = value; }

        public IDictionary<int, string> ReadString(CustomDataField field) =>
            field.Values.Where(kv => kv.Value is string).ToDictionary(kv => kv.Key, kv => (string)kv.Value);
    }
}
