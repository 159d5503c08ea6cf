// Stand-in of the host SDK (not the host's code): the column holding the number of protein groups of a peptide group.
using System.Linq;
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.Magellan.Proteomics
{
    public static partial class ProteomicsEntitiesHelper
    {
        public static PropertyAccessor<T> GetProteinGroupCountProperty<T>(IEntityDataService entityDataService) where T : class
            => entityDataService.GetProperties<T>().First(p => p.Name == "ProteinGroupCount");
    }
}
