// Written for the build (the project's callers name these types but no source of them came with the code):
// reading delimited text files into objects whose properties carry [Column("header name")], on CsvHelper.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using CsvHelper;
using CsvHelper.Configuration;
using GARSANO.Tools.Csv.Attributes;

namespace GARSANO.Tools.Csv
{
    /// <summary>A column of a file: its header name and its index.</summary>
    public class Column : IEquatable<Column>
    {
        public Column(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; }
        public int Index { get; }

        public bool Equals(Column other) => other != null && other.Name == Name && other.Index == Index;
        public override bool Equals(object obj) => Equals(obj as Column);
        public override int GetHashCode() => (Name?.GetHashCode() ?? 0) * 31 + Index;
        public override string ToString() => Name;
    }

    public class Options
    {
        public bool HasHeader { get; set; } = true;
        public char Separator { get; set; } = ',';
        public bool UseQuotes { get; set; } = true;
    }

    public static class Serializer
    {
        /// <summary>
        /// Reads the rows of a file into T: a property with [Column(name)] takes the field under that header (values in the
        /// invariant culture; "NA" and empty give the type's default, NaN for doubles); a Dictionary&lt;Column, double&gt;
        /// property with [ColumnRange(prefix)] takes every column whose header starts with the prefix. Without a header,
        /// the columns are matched by their order.
        /// </summary>
        public static IEnumerable<T> Read<T>(string path, Options options) where T : new()
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = options.Separator.ToString(),
                HasHeaderRecord = options.HasHeader,
                Mode = options.UseQuotes ? CsvMode.RFC4180 : CsvMode.NoEscape,
                MissingFieldFound = null,
                BadDataFound = null,
                DetectColumnCountChanges = false,
            };
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var columns = properties.Select(p => new { p, a = p.GetCustomAttribute<ColumnAttribute>() }).Where(x => x.a != null).ToList();
            var ranges = properties.Select(p => new { p, a = p.GetCustomAttribute<ColumnRangeAttribute>() }).Where(x => x.a != null).ToList();

            using (var reader = new StreamReader(path))
            using (var csv = new CsvReader(reader, config))
            {
                string[] header = null;
                if (options.HasHeader)
                {
                    if (!csv.Read())
                        yield break;
                    csv.ReadHeader();
                    header = csv.HeaderRecord;
                }

                while (csv.Read())
                {
                    var item = new T();
                    for (var c = 0; c < columns.Count; c++)
                    {
                        var index = header == null ? c : Array.FindIndex(header, h => h == columns[c].a.Name);
                        if (index < 0 || !csv.TryGetField(index, out string text))
                            continue;
                        columns[c].p.SetValue(item, Convert(text, columns[c].p.PropertyType));
                    }

                    if (header != null)
                        foreach (var r in ranges)
                        {
                            var dict = new Dictionary<Column, double>();
                            for (var i = 0; i < header.Length; i++)
                                if (header[i].StartsWith(r.a.Prefix, StringComparison.OrdinalIgnoreCase) && csv.TryGetField(i, out string text))
                                    dict[new Column(header[i], i)] = (double)Convert(text, typeof(double));
                            r.p.SetValue(item, dict);
                        }

                    yield return item;
                }
            }
        }

        static object Convert(string text, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
                return text;
            if (string.IsNullOrWhiteSpace(text) || text == "NA")
                return target == typeof(double) ? double.NaN : (type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null);
            if (target == typeof(bool))
                return text == "1" || bool.Parse(text);
            if (target.IsEnum)
                return Enum.Parse(target, text, true);
            return System.Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }
    }
}

namespace GARSANO.Tools.Csv.Attributes
{
    /// <summary>The header name of the column a property is read from / written to.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>A dictionary property that takes all columns whose header starts with the prefix.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnRangeAttribute : Attribute
    {
        public ColumnRangeAttribute(string prefix) { Prefix = prefix; }
        public string Prefix { get; }
    }
}
