/*
 * Creates data distribution maps on a report file, registers grid properties that display them,
 * and reads or writes one item's values by column name. MakeMap and MakeEnumMap attach optional
 * colour levels and add each map to the report file; CreateAreaLevels supplies logarithmic levels
 * for area maps. CreatePropertyForMap then registers an accessor tied to a map through its Id.
 * Values are located with FindBoxPosition, whose negative results mark a missing or ambiguous
 * column name. ReplaceInfinities separately patches infinite feature values of an OutputItem.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Percolator;
using GARSANO.apQuant.Utils;

using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;

using System.Drawing;

using GARSANO.Tools.Csv;
namespace GARSANO.apQuant.Quantifier {
    public static class PDUtils {
        public const string ScoreAppendix = " apQuant Scores";
        public const string AreaAppendix = " apQuant Areas";
        public const string IdAppendix = " apQuant IDs";
        public const string ConfAppendix = " apQuant Confs";
        /// <summary>
        /// Yields one value per box, in Boxes order, from the item's distribution value read
        /// through the accessor. Each box's position is looked up again by its name, so boxes that
        /// share a name resolve to -2.
        /// </summary>
        public static IEnumerable<V?> GetValues<T, V>(DataDistributionMap<V> map, PropertyAccessor<T> accessor, T item) where T : class where V : struct, IComparable {
            return map.Boxes.Select((b) => map.GetValue(accessor.GetValue(item), FindBoxPosition(map.Boxes, b.Name)));
        }
        /// <summary>
        /// A missing or duplicated name reaches the map as position -1 or -2 from FindBoxPosition.
        /// </summary>
        public static V? GetValue<T, V>(DataDistributionMap<V> map, PropertyAccessor<T> accessor, string name, T item) where T : class where V : struct, IComparable {
            return map.GetValue(accessor.GetValue(item), FindBoxPosition(map.Boxes, name));
        }
        /// <summary>
        /// Same lookup, fixed to integer maps so callers need not name the value type.
        /// </summary>
        public static int? GetValue<T>(DataDistributionMap<int> map, PropertyAccessor<T> accessor, string name, T item) where T : class {
            return map.GetValue(accessor.GetValue(item), FindBoxPosition(map.Boxes, name));
        }
        /// <summary>
        /// Returns the matching box's Position property rather than its array index. Uses ordinal
        /// string.Equals and throws on a null name. Example: boxes named A, B, A give -2 for "A"
        /// and B's Position for "B".
        /// </summary>
        public static int FindBoxPosition(DataDistributionBox[] boxes, string name) {
            var target = boxes.Where((box) => name.Equals(box.Name));
            if (!target.Any()) {
                return -1;
            }
            else if (target.Count() > 1) {
                return -2;
            }
            else
            {
                return target.First().Position;
            }
        }
        public static DataDistributionMap<T> MakeMap<T>(
            string displayName,
            IEnumerable<string> header,
            string semanticTerms,
            IReportFile reportFile,
            IEnumerable<DataDistributionLevel<double>> level = null
        ) where T : struct, IComparable {
            // The created map is cast to the generic type, so T has to match the type handed to
            // the helper.
            DataDistributionMap<T> map = (DataDistributionMap<T>)ProteomicsEntitiesHelper.CreateDataDistributionMap(
                displayName,
                typeof(T),
                header,
                semanticTerms,
                null);
            if (level != null)
                map.SetLevels(level, "area level");
            // The map is attached to the report file before it is returned.
            reportFile.AddDataDistributionMaps(map);
            return map;
        }

        public static DataDistributionMap<int> MakeEnumMap<T>(
            string displayName,
            IEnumerable<string> header,
            string semanticTerms,
            IReportFile reportFile) where T : struct {

            DataDistributionMap<int> map = (DataDistributionMap<int>)ProteomicsEntitiesHelper.CreateDataDistributionMap(
                displayName,
                typeof(T),
                header,
                semanticTerms,
                null);
            // Every enum type except MatchConfidence gets three fixed levels with values 3, 2 and
            // 1, labelled MS/MS, MBR and Unknown and described by the Id display names.
            // MatchConfidence maps keep the levels they were created with.
            if (typeof(T) != typeof(MatchConfidence))
                map.SetLevels(
                    new List<DataDistributionLevel<int>> {
                        new DataDistributionLevel<int>(3, "MS/MS", (Id.Msms).GetDisplayName(),
                        string.Empty, Color.Turquoise, 3),
                        new DataDistributionLevel<int>(2, "MBR", (Id.Mbr).GetDisplayName(),
                        string.Empty, Color.DarkKhaki, 2),
                        new DataDistributionLevel<int>(1, "Unknown", (Id.Unknown).GetDisplayName(),
                        string.Empty, Color.FromArgb(0, 64, 0), 1),
                    },
                    "level");
            reportFile.AddDataDistributionMaps(map);
            return map;
        }

        /// <summary>
        /// These display names become the level descriptions in MakeEnumMap.
        /// </summary>
        public enum Id {
            [DisplayName("Identified by no known method")]
            Unknown,
            [DisplayName("Identified by MBR")]
            Mbr,
            [DisplayName("Identified by MS/MS")]
            Msms
        }

        public static IEnumerable<DataDistributionLevel<double>> CreateAreaLevels(double minValue, double maxValue) {
            // geht von MinVal bis MaxVal
            List<DataDistributionLevel<double>> list = new List<DataDistributionLevel<double>>();
            Range<double> range = Range.Create(minValue, maxValue);
            // Example: min 50 and max 20000 give lowExp 1 and upExp 5. That is under six decades,
            // so the thresholds are 100, 150, 1000, 1500, 10000 and 15000, with 100000 appended
            // later.
            int lowExp = (range.LowerLimit > 0.0) ? Convert.ToInt32(Math.Floor(Math.Log10(range.LowerLimit))) : 0;
            int upExp = (range.UpperLimit > 0.0) ? Convert.ToInt32(Math.Floor(Math.Log10(range.UpperLimit))) + 1 : 0;

            List<double> exponents = new List<double>();
            // Ranges under six decades get an extra 1.5x point per power of ten; wider ranges get
            // only the powers.
            if (upExp - lowExp < 6) {
                // add second axis point
                for (int i = lowExp + 1; i < upExp; ++i) {
                    exponents.Add(Math.Pow(10, i));
                    exponents.Add(Math.Pow(10, i) * 1.5);
                }
            }
            else {
                for (int i = lowExp + 1; i < upExp; ++i) {
                    exponents.Add(Math.Pow(10, i));
                }
            }
            // sonderfall: alles 0 oder negativ
            if (exponents.Count == 0) {
                list.Add(new DataDistributionLevel<double>(1, "> 0", "> 0", String.Empty,
                    Color.FromArgb(255, 64, 0), Math.Pow(10, upExp)));
                return list;
            }

            // untere Grenze hinzufügen
            list.Add(new DataDistributionLevel<double>(1, "> 0", "> 0", String.Empty,
                Color.FromArgb(0, Color.AliceBlue), 1.0));
            // The closing power of ten caps the top level.
            exponents.Add(Math.Pow(10, upExp));

            // Only green varies: it falls linearly from 255 toward 64 across the levels, while red
            // stays 255 and blue 0. With seven thresholds, green steps down by 191/6 ≈ 31.8 per
            // level.
            int diffR = 0, diffG = 191, diffB = 0;
            double diffdR = (double)diffR / (exponents.Count - 1);
            double diffdG = (double)diffG / (exponents.Count - 1);
            double diffdB = (double)diffB / (exponents.Count - 1);
            for (int i = 0; i < exponents.Count; ++i) {
                // Each level is named after the previous threshold but bounded by its own. In the
                // example, level 3 reads "> 1.00e+002" and uses threshold 150.
                string name = (i != 0) ? "> " + exponents[i - 1].ToString("e2") : "> 0";
                byte r = Convert.ToByte(Math.Max(0xff, (0 - (i * diffdR))));
                byte g = Convert.ToByte(Math.Max(0x40, 0xff - (i * diffdG)));
                byte b = Convert.ToByte(Math.Max(0, 0 - (i * diffdB)));
                list.Add(new DataDistributionLevel<double>(i + 2, name, name, String.Empty,
                    Color.FromArgb(r, g, b), exponents[i]));
            }

            return list;
        }

        /// <summary>
        /// Builds a DataDistributionValue accessor whose name, description and data purpose default
        /// to the map's own. It configures grid and plot options and registers the accessor with
        /// the entity data service as the last step.
        /// </summary>
        public static PropertyAccessor<T> CreatePropertyForMap<T>(
            IEntityDataService eds, int processingNodeId,
            DataDistributionMap map, bool showProperty,
            Guid guid = default(Guid),
            string displayName = null, string description = null, string formatString = null,
            string gridCellControlGuid = null, PlotType plotType = PlotType.State,
            int width = -1, GridCellHAlign textAlign = GridCellHAlign.Default, int visiblePosition = 999999) where T : class {
            PropertyAccessor<T> p = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, DataDistributionValue>(
                new PropertyDescription {
                    DisplayName = displayName ?? map.Name,
                    Description = description ?? map.Description,
                    FormatString = formatString ?? string.Empty,
                    DataPurpose = map.SemanticTerms
                }, null);
            // An explicit grid cell control wins; otherwise the map's CustomDataType picks one of
            // three controls.
            if (gridCellControlGuid == null)
                switch (map.CustomDataType) {
                    case CustomDataType.SingleColorHeatMap:
                        gridCellControlGuid = "E1DBCC89-5060-4AD2-A957-411E42F891BB";
                        break;
                    case CustomDataType.PercentageBarChart:
                        gridCellControlGuid = "B4FF5180-00AE-42DC-8F5A-046B82CDAA19";
                        break;
                    default:
                        gridCellControlGuid = "304EB6C2-4F7F-41C5-B994-CABBDA1E4013";
                        break;
                }
            p.GridDisplayOptions = new GridDisplayOptions {
                DataVisibility = showProperty ? GridVisibility.Show : GridVisibility.Hide,
                GridCellControlGuid = gridCellControlGuid,
                TextHAlign = textAlign,
                VisiblePosition = visiblePosition,
                ColumnWidth = width
            };
            p.PlottingOptions = new PlottingOptions { PlotType = plotType };
            p.SpecialValueTypeName = "DataDistribution";
            p.SpecialValueTypeId = map.Id;
            // A positive width is per box, so the column width is recomputed for the whole map.
            if (width > 0)
                p.GridDisplayOptions.ColumnWidth = GetColumnWidthForDataDistributionMap(map, width);
            // The default Guid means no fixed unique id is set.
            if (!guid.Equals(default(Guid)))
                p.PropertyDescription.UniqueId = guid.ToString();
            eds.RegisterProperty(processingNodeId, p);
            return p;
        }

        /// <summary>
        /// Create accessors for underlying protobuf data which should appear in a child node
        /// These properties will show up in the table next to the child, but not in the child
        /// node grid itself
        /// </summary>
        public static PropertyAccessor<TTarget> CreateChildProperty<TTarget, TValue>(
            IEntityDataService eds, int processingNodeId, string name, bool hidden = false, string dataPurpose = null, string formatString = "0.00E+00") where TTarget : class {
            PropertyAccessor<TTarget> p = PropertyAccessorFactory.CreateDynamicPropertyAccessor<TTarget, TValue>(
                new PropertyDescription {
                    DisplayName = name,
                    Description = name,
                    DataPurpose = dataPurpose ?? ""
                },
                fieldName: null);
            p.GridDisplayOptions = new GridDisplayOptions {
                DataVisibility = (hidden ? GridVisibility.Hide : GridVisibility.Show),
                TextHAlign = GridCellHAlign.Default
            };
            // Doubles get the caller's number format, centred text and numeric plotting.
            // MatchConfidence gets centred text and state plotting. Other types keep the defaults.
            if (typeof(TValue) == typeof(double)) {
                p.PropertyDescription.FormatString = formatString;
                p.GridDisplayOptions.TextHAlign = GridCellHAlign.Center;
                p.PlottingOptions = new PlottingOptions { PlotType = PlotType.NumericValue };
            }
            else if (typeof(TValue) == typeof(MatchConfidence)) {
                p.GridDisplayOptions.TextHAlign = GridCellHAlign.Center;
                p.PlottingOptions = new PlottingOptions { PlotType = PlotType.State };
            }
            eds.RegisterProperty(processingNodeId, p);
            return p;
        }
        static int GetColumnWidthForDataDistributionMap(DataDistributionMap map, int singleBoxWidth = 60) {
            // Counts only groups that start after position 1, so the first group adds no gap.
            // Example: 4 boxes at 60 px with groups starting at positions 1 and 3 give 240 + 5 =
            // 245. The result is never below 60.
            int groups = map.Boxes.Count(b => b.Position > 1 && b.IsFirstInGroup);
            return Math.Max(map.Boxes.Length * singleBoxWidth + groups * 5, 60);
        }

        /// <summary>
        /// Changes the item's feature dictionary in place and returns the same object. Both
        /// positive and negative infinity become Item1 + Item2 * factor. For example, 2 + 0.5 * 3 =
        /// 3.5.
        /// </summary>
        public static OutputItem ReplaceInfinities(OutputItem input, Dictionary<Column, Tuple<double, double>> replacementValues, double factor = 1.0) {
            // Keys are copied to a list first so the dictionary can be written inside the loop. A
            // feature with no replacement entry makes the indexer throw KeyNotFoundException.
            foreach (var f in input.Features.Keys.ToList())
                if (double.IsInfinity(input.Features[f]))
                    input.Features[f] = replacementValues[f].Item1 + replacementValues[f].Item2 * factor;
            return input;
        }

        /// <summary>
        /// Extension that writes one value into the box named columnName for the given distribution
        /// value.
        /// </summary>
        public static void SetValue<T>(this DataDistributionMap<T> map, DataDistributionValue distributionValue, string columnName, T value) where T : struct, IComparable {
            int index = PDUtils.FindBoxPosition(map.Boxes, columnName);
            // The negative codes from FindBoxPosition fall through to the console message instead
            // of being written.
            if (index >= 0 && index <= map.Boxes.Length) {
                map.SetValue(distributionValue, index, value);
            }
            else {
                string message = "";
                if (index == -1) {
                    message = "Could not find column " + columnName + " in map " + map.Name;
                }
                else if (index == -2) {
                    message = "Multiple hits for column " + columnName + " in map " + map.Name;
                }
                Console.WriteLine(message);
            }

        }
    }
}
