// Stand-in of the host SDK (not the host's code): the entity store interface the nodes write their result
// tables into and read other nodes' tables from.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Thermo.Magellan.EntityDataFramework.ReportFile;

namespace Thermo.Magellan.EntityDataFramework
{
    public partial interface IEntityDataService
    {
        IReportFile ReportFile { get; }
        EntityItemReader CreateEntityItemReader();

        bool ContainsEntity<T>() where T : class;
        void RegisterEntity<T>(int processingNodeNumber) where T : class;
        void CreateIndex<T>() where T : class;
        EntityTable GetEntity<T>() where T : class;
        int NextId<T>() where T : class;

        IEnumerable<PropertyAccessor<T>> GetProperties<T>() where T : class;
        PropertyAccessor<T> GetProperty<T, TValue>(Expression<Func<T, TValue>> property) where T : class;
        void RegisterProperty<T>(int processingNodeId, PropertyAccessor<T> property) where T : class;
        void RegisterProperties<T>(int processingNodeId, params PropertyAccessor<T>[] properties) where T : class;

        void InsertItems<T>(IEnumerable<T> items) where T : class;
        void UpdateItems<T>(IEnumerable<T> items) where T : class;
        void UpdateItems<T>(EntityPropertyValues<T> values) where T : class;
        void UpdateItems(EntityPropertyValues values);
        void UpdateItems<T>(IEnumerable<PropertyAccessor<T>> properties, IEnumerable<Tuple<object[], object[]>> keysAndValues) where T : class;
        void RemoveItems<T>(IEnumerable<T> items) where T : class;

        void RegisterEntityConnection<T1, T2>(int processingNodeNumber) where T1 : class where T2 : class;
        void ConnectItems<T1, T2>(IEnumerable<EntityConnectionItemList<T1, T2>> connections) where T1 : class where T2 : class;
        /// <summary>Connects every T1 with the T3 items connected to its T2 items.</summary>
        void ConnectAllHierarchicalEntityItems<T1, T2, T3>(int processingNodeNumber) where T1 : class where T2 : class where T3 : class;
    }
}

namespace Thermo.Magellan.EntityDataFramework.ReportFile
{
    /// <summary>The result file of a workflow: its name, id and data distribution maps.</summary>
    public partial interface IReportFile
    {
        string FileName { get; }
        Guid ReportGuid { get; }
        IEnumerable<DataDistributionMap> DataDistributionMaps { get; }
        void AddDataDistributionMaps(params DataDistributionMap[] maps);
    }

    public partial class MemoryReportFile : IReportFile
    {
        readonly List<DataDistributionMap> _maps = new List<DataDistributionMap>();
        public MemoryReportFile(string fileName) { FileName = fileName; }
        public string FileName { get; set; }
        public Guid ReportGuid { get; set; } = Guid.NewGuid();
        public IEnumerable<DataDistributionMap> DataDistributionMaps { get { lock (_maps) return _maps.ToArray(); } }
        public void AddDataDistributionMaps(params DataDistributionMap[] maps) { lock (_maps) _maps.AddRange(maps); }
    }
}
