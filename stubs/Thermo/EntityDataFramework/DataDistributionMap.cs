// Stand-in of the host SDK (not the host's code): data distribution maps. A map has named boxes (e.g. one per
// raw file or sample); a column of type DataDistributionValue holds one value per box for an item.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Thermo.Magellan.EntityDataFramework
{
    public abstract partial class DataDistributionMap
    {
        static int _nextId;

        protected DataDistributionMap()
        {
            Id = System.Threading.Interlocked.Increment(ref _nextId);
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SemanticTerms { get; set; }
        public CustomDataType CustomDataType { get; set; }
        public abstract Type ValueType { get; }

        /// <summary>The boxes in order; Position is 1-based.</summary>
        public DataDistributionBox[] Boxes { get; private set; } = new DataDistributionBox[0];

        public void SetBoxes(IEnumerable<DataDistributionBox> boxes)
        {
            Boxes = boxes.Select((b, i) => new DataDistributionBox(b.Id, b.Name, b.Label)
                { Position = i + 1, IsFirstInGroup = b.IsFirstInGroup }).ToArray();
        }

        /// <summary>A new empty value of this map (the value of one item).</summary>
        public DataDistributionValue CreateValue() => new DataDistributionValue(Id);
        public DataDistributionValue CreateValue(int itemId) => new DataDistributionValue(Id) { ItemId = itemId };
    }

    public partial class DataDistributionMap<T> : DataDistributionMap where T : struct
    {
        public DataDistributionMap() { }

        public DataDistributionMap(string name, string valueName, string valuesName, string description, string semanticTerms,
            T minimumValue, T maximumValue)
        {
            Name = name;
            ValueName = valueName;
            ValuesName = valuesName;
            Description = description;
            SemanticTerms = semanticTerms;
            MinimumValue = minimumValue;
            MaximumValue = maximumValue;
        }

        public string ValueName { get; set; }
        public string ValuesName { get; set; }
        public T MinimumValue { get; set; }
        public T MaximumValue { get; set; }
        public override Type ValueType => typeof(T);

        /// <summary>Colour levels (DataDistributionLevel of any value type; callers pass double levels to int maps too).</summary>
        public List<object> Levels { get; } = new List<object>();
        public string LevelsName { get; private set; }

        public void SetLevels<TLevel>(IEnumerable<DataDistributionLevel<TLevel>> levels, string name)
        {
            Levels.Clear();
            Levels.AddRange(levels.Cast<object>());
            LevelsName = name;
        }

        /// <summary>The value in the box at the 1-based position, or null when the item has none there.</summary>
        public T? GetValue(object distributionValue, int position)
        {
            if (distributionValue is DataDistributionValue v && v.Values.TryGetValue(position, out var o) && o != null)
                return o is T t ? t : (T)Convert.ChangeType(o, typeof(T));
            return null;
        }

        public void SetValue(DataDistributionValue distributionValue, int position, T value)
        {
            if (position < 1 || position > Boxes.Length)
                throw new ArgumentOutOfRangeException(nameof(position), $"map {Name} has {Boxes.Length} boxes");
            distributionValue.Values[position] = value;
        }

        public void SetValue(DataDistributionValue distributionValue, int position, T? value)
        {
            if (value.HasValue)
                SetValue(distributionValue, position, value.Value);
            else
                distributionValue.Values.Remove(position);
        }
    }

    public partial class DataDistributionBox
    {
        public DataDistributionBox(int id, string name, string label)
        {
            Id = id;
            Name = name;
            Label = label;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public int Position { get; set; }
        public bool IsFirstInGroup { get; set; }
    }

    public partial class DataDistributionLevel<T>
    {
        public DataDistributionLevel(int id, string name, string displayName, string description, Color color, T value)
        {
            Id = id;
            Name = name;
            DisplayName = displayName;
            Description = description;
            Color = color;
            Value = value;
        }

        public int Id { get; }
        public string Name { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public Color Color { get; }
        public T Value { get; }
    }

    /// <summary>The values of one item in a map, by 1-based box position.</summary>
    public partial class DataDistributionValue
    {
        public DataDistributionValue(int mapId) { MapId = mapId; }
        public int MapId { get; }
        public int ItemId { get; set; }
        public Dictionary<int, object> Values { get; } = new Dictionary<int, object>();
        public override string ToString() => string.Join("; ", Values.OrderBy(v => v.Key).Select(v => v.Key + ":" + v.Value));
    }
}
