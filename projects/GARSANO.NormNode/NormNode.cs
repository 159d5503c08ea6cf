/*
 * Rescales each protein's apQuant areas so that experiment boxes become comparable, and stores the
 * result as a new per-protein distribution column. When the parent node finishes, normalise finds
 * the source area property and its map, then builds a matching output map and property. It
 * collects raw areas keyed by protein ID and box ID, passes them to sumNormalise or
 * medIntensNormalise according to the selected method, and writes the results back in one update.
 * Both methods take a per-box reference from master proteins only, then scale every area by the
 * median reference divided by its box's reference.
 */
#region namespaces
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;
using MathNet.Numerics.Statistics;

#endregion namespaces

namespace GARSANO.NormNode
{
    // These attributes register the node for consensus report processing. They declare quantified
    // PSM, peptide group, protein and protein group data on both connection points, although
    // normalise only reads and writes protein properties.
    [ProcessingNodeAppearance(ImageSmallSource = "garsano_16.png", ImageLargeSource = "garsano_32.png")]
    [PublisherInformation(Publisher = "Nordlab")]
    [ProcessingNode(
        "8C58C920-16A8-430F-B882-8AA9031CBAE3",
        DisplayName = "Nordlab-Normalisation",
        Description = "Calculates quan ratios for PSMs, peptides and proteins according to the specified settings in the quan method.",
        Category = "Quantification",
        MainVersion = 2,
        MinorVersion = 1,
        WorkflowType = "Consensus"
        )]
    [ConnectionPointDataContract(
        "IncomingQuantifications",
        "http://thermo.magellan.com/owl/DataTypes/Psms",
        DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract(
        "IncomingQuantifications",
        "http://thermo.magellan.com/owl/DataTypes/PeptideGroups",
        DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract(
        "IncomingQuantifications",
        "http://thermo.magellan.com/owl/DataTypes/Proteins",
        DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract(
        "IncomingQuantifications",
        "http://thermo.magellan.com/owl/DataTypes/ProteinGroups",
        DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract(
        "OutgoingQuantifications",
        "http://thermo.magellan.com/owl/DataTypes/Psms",
        DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract(
        "OutgoingQuantifications",
        "http://thermo.magellan.com/owl/DataTypes/PeptideGroups",
        DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract(
        "OutgoingQuantifications",
        "http://thermo.magellan.com/owl/DataTypes/Proteins",
        DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract(
        "OutgoingQuantifications",
        "http://thermo.magellan.com/owl/DataTypes/ProteinGroups",
        DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.ReportProcessing)]
    public class NormNode : ReportProcessingNode
    {
        #region parameters

        //selection of method

        [StringSelectionParameter(
            SelectionValues = new[] { "sum", "median intensity" },
            DisplayName = "Normalisation Method",
            DefaultValue = "sum",
            Category = "1. Normalisation",
            Position = 1)]
        public SimpleSelectionParameter<String> NormMethod;

        #endregion parameters

        // The host calls this after the parent's results are available, and it is the only caller
        // of normalise here.
        public override void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs)
        {
            SendAndLogMessage("Starting normalisation", true);

            try
            {
                normalise();
            }
            catch (Exception ex)
            {
                // Any exception from normalise is reported here instead of stopping the workflow.
                // Examples are a missing "apQuant Areas" property, or a box with no master protein
                // in sum mode.
                SendAndLogErrorMessage("Normalisation failed\n" + ex.Message + "\n" + ex.StackTrace, true);
            }

            SendAndLogMessage("Normalisation finished", true);
            // Finished is fired with no result names on both the success and failure paths, so
            // downstream nodes proceed even when no normalised values were written.
            FireProcessingFinishedEvent(new ResultsArguments(new string[0]));
        }

        // does the normalisation
        private void normalise()
        {
            // retrieve report property for area values
            var pap = this.EntityDataService.GetProperties<TargetProtein>()
                .First(q => q.Options.PropertyDescription.DisplayName.StartsWith("apQuant Areas"));

            // retrieve associated distribution map
            int colId = pap.SpecialValueTypeId;

            // The source property's SpecialValueTypeId holds the Id of its distribution map, which
            // is the same link CreatePropertyforMap sets for the output. The as-cast yields null
            // if that map does not hold double values.
            var areaMap = this.EntityDataService.ReportFile.DataDistributionMaps.First(q => q.Id.Equals(colId)) as DataDistributionMap<double>;

            // get experiment names from existing data distribution map
            List<String> experiments = (from box in areaMap.Boxes select box.Name).ToList();

            // create a structure to save the normalized areas in
            DataDistributionMap<double> savingMap = new DataDistributionMap<double>(
                "Normalised Protein Area",
                "Area",
                "Areas",
                "Normalised protein area",
                string.Empty,
                0,
                1e12);

            // New boxes reuse the source box names and get Ids 1, 2, 3 in source order. Values are
            // later written by the source boxes' Position, so both maps are expected to list boxes
            // in the same positions.
            List<DataDistributionBox> boxes = new List<DataDistributionBox>();
            int count = 0;
            foreach (string exp in experiments)
            {
                boxes.Add(new DataDistributionBox(++count, exp, exp));
            }
            savingMap.SetBoxes(boxes);
            // For 1e4 to 1e10 this gives a transparent level plus seven coloured levels with
            // thresholds 1e5 through 1e11.
            var areaLevels = CreateAreaLevels(1e4, 1e10);
            savingMap.SetLevels(areaLevels, "id level");
            this.EntityDataService.ReportFile.AddDataDistributionMaps(savingMap);
            // The width of 80 is positive, so CreatePropertyforMap turns it into 80 per box plus
            // group borders. The property is linked to savingMap through its Id.
            var customProp = CreatePropertyforMap<TargetProtein>(savingMap, true, 1000, "Normalised Area (" + NormMethod.Value + ")", NormMethod.Value + "normalised Protein Area", "0.00e0", null, PlotType.Bar, 80, GridCellHAlign.Left);
            this.EntityDataService.RegisterProperty<TargetProtein>(this.ProcessingNodeID, customProp);

            // all the raw areas
            // areas are stored in a double-indexed data structure, 
            // indexed by protein id and experiment box id
            Dictionary<Tuple<object, int>, double> rawAreas = new Dictionary<Tuple<object, int>, double>();

            // Both passes over the proteins key entries by the first element of GetIDs(), so that
            // element must identify a protein uniquely.
            var prots = this.EntityDataService.CreateEntityItemReader().ReadAll<TargetProtein>();
            foreach (TargetProtein prot in prots)
            {
                savingMap.CreateValue();
                foreach (DataDistributionBox box in areaMap.Boxes)
                {
                    var qv = pap.GetValue(prot) as DataDistributionValue;
                    // Each area is read by the box's Position within the protein's stored value,
                    // but it is keyed by the box Id, which is the key both normalising methods
                    // group on.
                    rawAreas[new Tuple<object, int>(prot.GetIDs().First(), box.Id)] = areaMap.GetValue(qv, box.Position).Value;
                }
            }

            //Calculate the sums of the areas for each experiment
            var normalisedAreas = new Dictionary<Tuple<object, int>, double>();
            // Only the two values offered by NormMethod reach a normalising branch. Any other
            // string leaves the raw areas unchanged.
            switch (NormMethod.Value)
            {
                case "median intensity":
                    normalisedAreas = medIntensNormalise(rawAreas);
                    break;
                case "sum":
                    normalisedAreas = sumNormalise(rawAreas);
                    break;
                default:
                    normalisedAreas = rawAreas;
                    break;
            }

            List<Tuple<object[], object[]>> updatePairs = new List<Tuple<object[], object[]>>();
            foreach (TargetProtein qp in prots)
            {
                // A fresh value is filled per protein, box by box. Both methods return an entry
                // for every raw key, so the lookup below finds each one.
                var dv = savingMap.CreateValue();
                foreach (var box in areaMap.Boxes)
                {
                    //update the properties
                    savingMap.SetValue(dv, box.Position, normalisedAreas[Tuple.Create<object, int>(qp.GetIDs().First(), box.Id)]);
                }
                updatePairs.Add(new Tuple<object[], object[]>(new[] { qp.GetIDs().First() }, new object[] { dv }));
            }
            // All proteins are written in one call after every value is computed, so a failure
            // earlier in normalise writes no values at all.
            this.EntityDataService.UpdateItems(new[] { customProp }, updatePairs);
        }

        /// <summary>
        /// Normalisation by median protein intensity
        /// Uses all master proteins to determine the median protein intensity. 
        /// </summary>
        /// <param name="rawAreas"></param>
        private Dictionary<Tuple<object, int>, double> medIntensNormalise(Dictionary<Tuple<object, int>, double> rawAreas)
        {

            // determine overall median intensity
            Dictionary<int, double> medianScores = new Dictionary<int, double>();

            var eir = this.EntityDataService.CreateEntityItemReader();
            // Groups only supply the distinct box Ids. Each median filters the whole of rawAreas
            // to that box and reads the protein from the entity reader once per candidate entry.
            foreach (var group in rawAreas.GroupBy(q => q.Key.Item2).ToList())
            {
                // Only positive areas of master proteins count. The q.Value > 0 test also drops
                // NaN, since comparisons with NaN are false. Excluded areas are still rescaled
                // below.
                medianScores[group.Key] = Statistics.Median(rawAreas.Where(q => q.Key.Item2 == group.Key && 
                                                                                        q.Value > 0 &&
                                                                                        eir.Read<TargetProtein>(new object[] { q.Key.Item1 }).IsMasterProtein == MasterProteinAssessment.IsMasterProtein)
                                                                            .Select(q => q.Value));
            }
            // The target is the median of the per-box medians, so boxes are pulled toward the
            // middle box.
            double averageMedian = Statistics.Median(medianScores.Values);

            // calculte individual normalisation factors and apply
            Dictionary<Tuple<object, int>, double> normalisedAreas = new Dictionary<Tuple<object, int>, double>();

            foreach (var rawArea in rawAreas)
            {
                // Example: box medians 2e6, 3e6 and 4e6 give a target of 3e6. An area of 8e6 in
                // the 4e6 box has a factor of 2 and becomes 6e6.
                double factor = rawArea.Value / medianScores[rawArea.Key.Item2];
                normalisedAreas[rawArea.Key] = averageMedian * factor;
            }
            return normalisedAreas;
        }

        /// <summary>
        /// sum normalisation: equalizes total intensities of all samples
        /// </summary>
        /// <param name="rawAreas"></param>
        /// <returns></returns>
        private Dictionary<Tuple<object, int>, double> sumNormalise(Dictionary<Tuple<object, int>, double> rawAreas)
        {
            // get sums for every experiment
            Dictionary<int, double> sums = new Dictionary<int, double>();
            var eir = this.EntityDataService.CreateEntityItemReader();
            foreach (var area in rawAreas)
            {
                // Only master proteins contribute to a box's sum, and the protein is read back for
                // every raw entry.
                if (eir.Read<TargetProtein>(new object[] { area.Key.Item1 }).IsMasterProtein == MasterProteinAssessment.IsMasterProtein)
                {
                    // A box gets a key only once it has a master-protein entry. Without one, the
                    // lookup in the scaling loop below throws KeyNotFoundException.
                    if (!sums.ContainsKey(area.Key.Item2))
                    {
                        sums[area.Key.Item2] = 0;
                    }
                    // NaN areas are skipped so that one missing value does not make the whole sum
                    // NaN. They stay NaN after scaling.
                    if (!double.IsNaN(area.Value))
                    {
                        sums[area.Key.Item2] += area.Value;
                    }
                }
            }

            // determine median of sums
            double average = Statistics.Median(sums.Values);

            // calculte individual normalisation factors and apply
            Dictionary<Tuple<object, int>, double> normalisedAreas = new Dictionary<Tuple<object, int>, double>();

            foreach (var area in rawAreas)
            {
                // Example: sums of 1e9, 2e9 and 4e9 give a median of 2e9. An area of 5e7 in the
                // 4e9 box becomes 2e9 × 5e7 / 4e9 = 2.5e7. A zero sum yields infinite or NaN
                // results.
                double factor = area.Value / sums[area.Key.Item2];
                normalisedAreas[area.Key] = average * factor;
            }
            return normalisedAreas;
        }

        // Builds a double-valued property on T that uses the name as both display name and
        // description. It can be hidden, uses scientific notation with bar plots, and is
        // registered under ProcessingNodeNumber.
        private PropertyAccessor<T> CreateChildProperty<T>(string file, bool hidden = false) where T : class
        {
            var propertyAccessor = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, double>(new PropertyDescription { DisplayName = file, Description = file, FormatString = "0.000E+00" });
            propertyAccessor.GridDisplayOptions = new GridDisplayOptions()
            {
                DataVisibility = hidden ? GridVisibility.Hidden : GridVisibility.Visible,
                TextHAlign = GridCellHAlign.Right,
            };
            propertyAccessor.PlottingOptions = new PlottingOptions() { PlotType = PlotType.Bar };
            this.EntityDataService.RegisterProperty<T>(this.ProcessingNodeNumber, propertyAccessor);
            return propertyAccessor;
        }

        private PropertyAccessor<T> CreateCheckedChildProperty<T>(string file) where T : class
        {
            // This matches CreateChildProperty, except that the property is always visible and has
            // no format string.
            var propertyAccessor = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, double>(new PropertyDescription { DisplayName = file, Description = file });
            propertyAccessor.GridDisplayOptions = new GridDisplayOptions()
            {
                DataVisibility = GridVisibility.Visible,
                TextHAlign = GridCellHAlign.Right,
            };
            propertyAccessor.PlottingOptions = new PlottingOptions() { PlotType = PlotType.Bar };
            this.EntityDataService.RegisterProperty<T>(this.ProcessingNodeNumber, propertyAccessor);
            return propertyAccessor;
        }

        /// <summary>
        /// Calculates the width of a column on base of the number of boxes and groups of that map.
        /// </summary>
        /// <param name="map">DataDistributionMap</param>
        /// <param name="singleBoxWidth">Single box width.</param>
        /// <returns></returns>
        internal static int GetColumnWidthForDataDistributionMap(DataDistributionMap map, int singleBoxWidth = 60)
        {
            // Group borders are counted for boxes that start a group, excluding position 1.
            int countOfGroupBorders = map.Boxes.Count(b => b.Position > 1 && b.IsFirstInGroup);
            // Each border adds 5, and the result never drops below 60. For example, six boxes of
            // width 80 in two groups give 6 × 80 + 5 = 485.
            return Math.Max(map.Boxes.Length * singleBoxWidth + countOfGroupBorders * 5, 60);
        }

        /// <summary>
        /// Creates a sequence of area levels, starting with the decade of the given from value,
        /// and ending with a value at least as high as the to value.
        /// </summary>
        /// <param name="minValue">The from value.</param>
        /// <param name="maxValue">The to value.</param>
        /// <returns></returns>
        internal static IEnumerable<DataDistributionLevel<double>> CreateAreaLevels(double minValue, double maxValue)
        {
            var levels = new List<DataDistributionLevel<double>>();

            var range = Range.Create(minValue, maxValue);

            // Magnitudes are decade exponents: 1e4 to 1e10 gives a start of 4 and an end of 11. A
            // non-positive lower bound starts at 0. A non-positive upper bound makes Log10 return
            // negative infinity or NaN, which Convert.ToInt32 rejects with OverflowException.
            int startMagnitude = range.LowerLimit <= 0 ? 0 : Convert.ToInt32(Math.Floor(Math.Log10(range.LowerLimit)));
            int endMagnitude = Convert.ToInt32(Math.Floor(Math.Log10(range.UpperLimit))) + 1;

            var stepList = new List<double>();

            // Under six decades, each decade adds 1 × and 1.5 × its power of ten, so 1e3 to 1e5
            // (start 3, end 6) gives 1e4, 1.5e4, 1e5 and 1.5e5. Seven decades take the other
            // branch, giving 1e5 through 1e10.
            if (endMagnitude - startMagnitude < 6)
            {
                // Add in-between steps (e.g. 1.5e3 for e3 to e4)
                for (int ma = startMagnitude + 1; ma < endMagnitude; ma++)
                {
                    stepList.Add(Math.Pow(10, ma));
                    stepList.Add(Math.Pow(10, ma) * 1.5);
                }
            }
            else
            {
                // Too many decades, so just use the full log ranges
                for (int ma = startMagnitude + 1; ma < endMagnitude; ma++)
                {
                    stepList.Add(Math.Pow(10, ma));
                }
            }

            // The list is empty when end is at most one above start, for example 2e3 to 5e3 (start
            // 3, end 4). In that case a single orange level up to 10^end is returned.
            if (stepList.Count == 0)
            {
                // Only one step so simple
                levels.Add(new DataDistributionLevel<double>(1, "> 0", "> 0", string.Empty, Color.FromArgb(255, 64, 0), Math.Pow(10, endMagnitude)));
                return levels;
            }

            // First level is intentionally transparent - required for coloring area columns of undetected proteins,
            // and that works well in this context, too.
            levels.Add(new DataDistributionLevel<double>(1, "> 0", "> 0", string.Empty, Color.FromArgb(0, Color.AliceBlue), 1));

            // Add all other steps
            stepList.Add(Math.Pow(10, endMagnitude));

            // more intense color scheme
            double rDiff = (0 - 0) / ((double)stepList.Count - 1);
            // The empty case has already returned and the top decade has been appended, so
            // stepList holds at least two entries and these divisions never divide by zero.
            double gDiff = (191 - 0) / ((double)stepList.Count - 1);
            double bDiff = (0 - 0) / ((double)stepList.Count - 1);

            for (int i = 0; i < stepList.Count; i++)
            {
                string startString = "> ";
                // Each level is named by the previous step, so the level at 1e6 reads ">
                // 1.00e+005", and the first coloured level reads "> 0".
                string name = i == 0 ? startString + "0" : startString + stepList[i - 1].ToString("e2");

                // Red is max(255, …), which is always 255, and blue is always 0. Green falls from
                // 255 to 64 across the levels, running from yellow to orange. With seven steps it
                // drops by about 31.8 per level, rounded by Convert.ToByte.
                byte r = Convert.ToByte(Math.Max(255, 0 - i * rDiff));
                byte g = Convert.ToByte(Math.Max(64, 255 - i * gDiff));
                byte b = Convert.ToByte(Math.Max(0, 0 - i * bDiff));

                // Coloured level Ids start at 2, after the transparent level 1.
                levels.Add(new DataDistributionLevel<double>(i + 2, name, name, string.Empty, Color.FromArgb(r, g, b), stepList[i]));
            }

            return levels;
        }

        /// <summary>
        /// Creates a property accessor for a data distribution map
        /// </summary>
        /// <param name="map">given map</param>
        /// <param name="showProperty">defines whether the property is visible by default</param>
        /// <param name="visiblePosition">defines the visible position of the property</param>
        /// <param name="displayName">display name (if desired, otherwise taken from map)</param>
        /// <param name="description">description (if desired, otherwise taken from map)</param>
        /// <param name="formatString">format string for data information</param>
        /// <param name="gridCellControlGuid">grid cell representation (if desired, otherwise a safe default is chosen)</param>
        /// <param name="plotType">plot type</param>
        /// <param name="width">column width on visualization</param>
        /// <param name="textAlign">text align in visualization grid</param>
        internal PropertyAccessor<T> CreatePropertyforMap<T>(DataDistributionMap map, bool showProperty, int visiblePosition, string displayName = null,
                                                                                string description = null, string formatString = null, string gridCellControlGuid = null,
                                                                                PlotType plotType = PlotType.StackedBar, int width = -1, GridCellHAlign textAlign = GridCellHAlign.Left)
            where T : class
        {                                                                        
            // Display name and description fall back to the map's own when null, and the map's
            // SemanticTerms become the data purpose.
            var propertyAccessor = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, DataDistributionValue>(
                new PropertyDescription { DisplayName = displayName ?? map.Name, Description = description ?? map.Description, FormatString = formatString ?? string.Empty, DataPurpose = map.SemanticTerms },
                null);

            // When no grid cell control is given, one is chosen by the map's CustomDataType:
            // multi-state, numeric, or any other type.
            if (gridCellControlGuid == null)
            {
                switch (map.CustomDataType)
                {
                    case CustomDataType.MultiState:
                        gridCellControlGuid = "E1DBCC89-5060-4AD2-A957-411E42F891BB";
                        break;
                    case CustomDataType.Numeric:
                        gridCellControlGuid = "B4FF5180-00AE-42DC-8F5A-046B82CDAA19";
                        break;
                    default:
                        gridCellControlGuid = "304EB6C2-4F7F-41C5-B994-CABBDA1E4013";
                        break;
                }
            }

            propertyAccessor.GridDisplayOptions = new GridDisplayOptions()
            {
                DataVisibility = showProperty ? GridVisibility.Visible : GridVisibility.Hidden,
                GridCellControlGuid = gridCellControlGuid,
                TextHAlign = textAlign,
                VisiblePosition = visiblePosition,
                ColumnWidth = width
            };
            propertyAccessor.PlottingOptions = new PlottingOptions() { PlotType = plotType };
            // These settings tie the property to its map by Id. normalise reads the same link from
            // the source area property.
            propertyAccessor.SpecialValueTypeName = "DataDistribution";
            propertyAccessor.SpecialValueTypeId = map.Id;
            // A positive width is treated as the width of one box and replaced by the full map
            // width. Zero or negative values, such as the default of -1, are kept as given.
            if (width > 0)
            {
                propertyAccessor.GridDisplayOptions.ColumnWidth = GetColumnWidthForDataDistributionMap(map, width);
            }

            return propertyAccessor;
        }

    }
}
