// Stand-in of the host SDK (not the host's code): the host's step after a node has written peptide columns
// (custom data fields of target UniquePeptide): they become dynamic columns of the TargetPeptideSpectrumMatch table,
// by the field's name, with the values of each PSM's PeptideID (a text column reads "" where the node wrote nothing).
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;

namespace Thermo.Magellan.BL.Processing
{
    public partial class PeptideSpectrumMatchService
    {
        public void WritePeptideCustomDataColumns(IEntityDataService store, ProcessingNode node, CustomDataService customData)
        {
            var fields = customData.Fields.Where(f => f.Target == CustomDataTarget.UniquePeptide && f.WorkflowID == node.WorkflowID &&
                                                      f.ProcessingNodeNumber == node.ProcessingNodeNumber).ToList();
            var names = store.GetProperties<TargetPeptideSpectrumMatch>().Select(p => p.Name).ToList();
            foreach (var field in fields.Where(f => !names.Contains(f.Name)))
            {
                var description = new PropertyDescription { DisplayName = field.Name, FormatString = field.FormatString };
                store.RegisterProperty(node.ProcessingNodeNumber, field.DataType == CustomDataType.Double
                    ? PropertyAccessorFactory.CreateDynamicPropertyAccessor<TargetPeptideSpectrumMatch, double>(description, field.Name)
                    : PropertyAccessorFactory.CreateDynamicPropertyAccessor<TargetPeptideSpectrumMatch, string>(description, field.Name));
            }
            var items = store.CreateEntityItemReader().ReadAll<TargetPeptideSpectrumMatch>().ToList();
            foreach (var item in items)
                foreach (var field in fields)
                {
                    object value;
                    if (field.Values.TryGetValue(item.PeptideID, out value))
                        item.SetValue(field.Name, value);
                    else if (field.DataType == CustomDataType.String)
                        item.SetValue(field.Name, "");
                }
            store.UpdateItems(items);
        }
    }
}
