/*
 * Builds per-peptide quantification results from stored feature entities, and flags features whose
 * m/z and peak windows overlap. CheckForOverlaps reads features with positive area and compares
 * each one with the other features of the same spectrum file. It writes HasOverlaps and
 * OverlappingFeatures back to the features, then sets HasOverlaps on each quan result that has any
 * flagged connected feature. CalculateQuanResults groups features by SearchName and rebuilds one
 * result per group, filling per-file area, identification-type and confidence maps and connecting
 * each feature to its result. Two helpers store key-value entries: a storage version marker and
 * the input file names.
 */
using GARSANO.apQuant.Core;
using GARSANO.Tools;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Thermo.Magellan;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.StudyManagement;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.Magellan.Utilities;

namespace GARSANO.apQuant.Quantifier
{
    public partial class AqQuantifierNode
    {
        /// <summary>
        /// Each feature is checked against every feature of its own spectrum file, so the work
        /// grows with the square of the feature count per file. The flags on quan results depend on
        /// feature connections made by CalculateQuanResults.
        /// </summary>
        private void CheckForOverlaps()
        {
            this.EntityDataService.CreateIndex<aQFeature>();
            SendAndLogMessage("Calculating overlaps", true);
            // Only these columns are loaded, so the feature objects read below carry just what the
            // overlap checks and the grouping by file need.
            ReaderSettings readerSettings = ReaderSettings.Create(null, null, new List<string>() { "Id", "MinMz", "MaxMz", "PeakStart", "PeakEnd", "SpectrumFileID", "SearchName", "Area", "CompVoltage" }, null);
            var overlappingFeaturesProperty = this.EntityDataService.GetProperties<aQFeature>().First(q => q.Name.Equals("OverlappingFeatures"));
            var hasOverlapProperty = this.EntityDataService.GetProperties<aQFeature>().First(q => q.Name.Equals("HasOverlaps"));
            var overlapValues = new EntityPropertyValues<aQFeature>(EntityDataService, new[] { overlappingFeaturesProperty });
            var hasOverlapValues = new EntityPropertyValues<aQFeature>(EntityDataService, new[] { hasOverlapProperty });

            // Features with zero or negative area are left out, both as subjects and as
            // candidates, so no overlap values are written for them here.
            var allFeatureslist = EntityDataService.CreateEntityItemReader().ReadAll<aQFeature>(null, null, readerSettings).Where(q => q.Area > 0).ToList();
            // Grouping by SpectrumFileID limits each comparison to features from the same file.
            var allFeaturesDict = allFeatureslist.GroupBy(q => q.SpectrumFileID).ToDictionary(q => q.Key, q => q.ToList());
            for (int i = 0; i < allFeatureslist.Count(); i++)
            {
                if (i % 1000 == 0)
                    SendAndLogTemporaryMessage($"Element {i}/{allFeatureslist.Count()}", true);
                aQFeature feature = allFeatureslist[i];
                bool overlapCurrentFeature = false;
                // A ConcurrentBag is used because Parallel.ForEach adds from several threads, so
                // the order of names in the joined string is not fixed. The overlap flag is only
                // ever set to true inside the loop.
                var overlappingIds = new System.Collections.Concurrent.ConcurrentBag<String>();
                Parallel.ForEach(allFeaturesDict[feature.SpectrumFileID], otherFeature =>
                {
                    // The feature itself is skipped by reference, and candidates whose peak span
                    // does not intersect are skipped. Example: a feature spanning 10 to 12 is
                    // compared with one spanning 11 to 13, because 13 >= 10 and 11 <= 12. It is
                    // not compared with one spanning 12.5 to 14, because 12.5 <= 12 fails.
                    if (!ReferenceEquals(feature, otherFeature))
                    {
                        // if otherFeature.PeakEnd < feature.PeakStart or feature.PeakEnd < otherFeature.PeakStart continue
                        if (!(otherFeature.PeakEnd >= feature.PeakStart && otherFeature.PeakStart <= feature.PeakEnd))
                            return; // skip this iteration
                    }
                    else return;


                    if (feature.CheckOverlap(otherFeature))
                    {
                        overlappingIds.Add(otherFeature.SearchName);
                        overlapCurrentFeature = true;
                    }
                    // The C13 check runs only when the parameter is enabled. A candidate passing
                    // both checks adds its SearchName twice, and features that share a SearchName
                    // repeat it, so the list can hold repeated names.
                    if (CheckForOverlapsC13Parameter.Value && feature.CheckOverlapC13(otherFeature))
                    {
                        overlappingIds.Add(otherFeature.SearchName);
                        overlapCurrentFeature = true;
                    }
                });
                // Values are only buffered here; they reach the store through UpdateItems after
                // the loop.
                hasOverlapValues.Add(feature, overlapCurrentFeature);
                overlapValues.Add(feature, string.Join(";", overlappingIds));
            }
            EntityDataService.UpdateItems(hasOverlapValues);
            EntityDataService.UpdateItems(overlapValues);

            SendAndLogMessage("Add overlaps to QuanResults", true);
            var hasOverlapsPropertyQuanResult = this.EntityDataService.GetProperties<aQQuanResult>().First(q => q.Name.Equals("HasOverlaps"));
            var hasOverlapValuesQuan = new EntityPropertyValues<aQQuanResult>(EntityDataService, new[] { hasOverlapsPropertyQuanResult });
            // ReadAllFlat pairs each quan result with its connected features; the result is
            // flagged when any of them has HasOverlaps set.
            foreach (var tuple in EntityDataService.CreateEntityItemReader().ReadAllFlat<aQQuanResult, aQFeature>())
            {
                hasOverlapValuesQuan.Add(tuple.Item1, tuple.Item2.Any(q => q.HasOverlaps));
            }
            EntityDataService.UpdateItems(hasOverlapValuesQuan);
            SendAndLogMessage("Finished calculating overlaps", true);

        }

        /// <summary>
        /// Any existing results of TQuanResult are removed first, so each run rebuilds them from
        /// the current features. Each distinct SearchName among the features becomes one new
        /// result.
        /// </summary>
        private void CalculateQuanResults<TFeature, TQuanResult>()
            where TFeature : aQFeatureBase
            where TQuanResult : aQQuanResultBase, new()
        {
            // Only the items are removed; the entity stays registered, which is why the property
            // lookup below can take the existing-entity branch.
            if (EntityDataService.ContainsEntity<TQuanResult>())
            {
                var currentEntries = EntityDataService.CreateEntityItemReader().ReadAll<TQuanResult>();
                EntityDataService.RemoveItems(currentEntries);
            }

            IEnumerable<TFeature> quanFeatures = EntityDataService.CreateEntityItemReader().ReadAll<TFeature>();
            var qfDict = new Dictionary<string, List<TFeature>>();
            foreach (var f in quanFeatures)
            {
                if (!qfDict.ContainsKey(f.SearchName))
                {
                    qfDict.Add(f.SearchName, new List<TFeature> { f });
                }
                else
                {
                    qfDict[f.SearchName].Add(f);
                }
            }
            // For .tdf inputs the name of the containing folder is used, otherwise the file name
            // without extension. Example: a path ending in run1.d\analysis.tdf gives "run1". These
            // names become the per-file entries of the maps created below.
            List<string> files = ProcessingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.InputSampleFiles.SelectMany(file =>
                                    file.Files.Select(f => Path.GetExtension(f.FileName) == ".tdf" ? Path.GetFileNameWithoutExtension(Path.GetDirectoryName(f.FileName)) : Path.GetFileNameWithoutExtension(f.FileName))
                                 ).ToList();
            SaveApQuantAreaBoxNames(files);
            // Area levels span 1e4 to 1e10 and are used as binning intervals for the area map.
            var binningIntervals = PDUtils.CreateAreaLevels(10000, 1e10);
            // An area map with the same semantic term is reused if one already exists; otherwise a
            // new one is made over the file names.
            var areaDataMap = EntityDataService.ReportFile.DataDistributionMaps.FirstOrDefault(m => m.SemanticTerms.Equals("DataDistribution/Area")) == null
                     ? PDUtils.MakeMap<double>("apQuant Areas", files, "DataDistribution/Area", EntityDataService.ReportFile, binningIntervals)
                     : (DataDistributionMap<double>)EntityDataService.ReportFile.DataDistributionMaps.FirstOrDefault(m => m.SemanticTerms.Equals("DataDistribution/Area"));

            var idDataMap = EntityDataService.ReportFile.DataDistributionMaps.FirstOrDefault(m => m.SemanticTerms.Equals(typeof(TQuanResult).Name + " apQuant IDs")) == null
                     ? PDUtils.MakeEnumMap<PDUtils.Id>("apQuant IDs", files, typeof(TQuanResult).Name + " apQuant IDs", EntityDataService.ReportFile)
                     : (DataDistributionMap<int>)EntityDataService.ReportFile.DataDistributionMaps.FirstOrDefault(m => m.SemanticTerms.Equals(typeof(TQuanResult).Name + " apQuant IDs"));

            // Unlike the area and ID maps, the confidence map is created on every call instead of
            // being looked up first.
            var confDataMap = PDUtils.MakeEnumMap<MatchConfidence>("apQuant Conf", files, typeof(TQuanResult).Name + " apQuant Confs", EntityDataService.ReportFile);

            EntityPropertyValues<TQuanResult> areaValues;
            EntityPropertyValues<TQuanResult> idValues;
            EntityPropertyValues<TQuanResult> confValues;
            // On the first run the entity, its index and its three map properties are created; on
            // later runs the same properties are looked up by name.
            if (!EntityDataService.ContainsEntity<TQuanResult>())
            {
                EntityDataService.RegisterEntity<TQuanResult>(ProcessingNodeNumber);
                EntityDataService.CreateIndex<TQuanResult>();

                var areaProperty = PDUtils.CreatePropertyForMap<TQuanResult>(EntityDataService, ProcessingNodeID, areaDataMap, true, default(Guid), null, null, "0.00E+00", null, Thermo.Magellan.EntityDataFramework.PlotType.DoublePointPlot, -1, GridCellHAlign.Left, 30000);
                var idProperty = PDUtils.CreatePropertyForMap<TQuanResult>(EntityDataService, ProcessingNodeID, idDataMap, true, default(Guid), null, null, null, null, Thermo.Magellan.EntityDataFramework.PlotType.EnumPlot, -1, GridCellHAlign.Left, 30100);
                var confProperty = PDUtils.CreatePropertyForMap<TQuanResult>(EntityDataService, ProcessingNodeID, confDataMap, true, default(Guid), null, null, null, null, Thermo.Magellan.EntityDataFramework.PlotType.EnumPlot, -1, GridCellHAlign.Left, 30200);

                areaValues = new EntityPropertyValues<TQuanResult>(EntityDataService, new[] { areaProperty });
                idValues = new EntityPropertyValues<TQuanResult>(EntityDataService, new[] { idProperty });
                confValues = new EntityPropertyValues<TQuanResult>(EntityDataService, new[] { confProperty });
            }
            else
            {
                var props = EntityDataService.GetProperties<TQuanResult>();
                var areaProperty = props.FirstOrDefault(prop => prop.Name.Equals("apQuantAreas"));
                var idProperty = props.FirstOrDefault(prop => prop.Name.Equals("apQuantIDs"));
                var confProperty = props.FirstOrDefault(prop => prop.Name.Equals("apQuantConf"));
                areaValues = new EntityPropertyValues<TQuanResult>(EntityDataService, new[] { areaProperty });
                idValues = new EntityPropertyValues<TQuanResult>(EntityDataService, new[] { idProperty });
                confValues = new EntityPropertyValues<TQuanResult>(EntityDataService, new[] { confProperty });
            }
            var newItems = new List<TQuanResult>();
            EntityDataService.RegisterEntityConnection<TFeature, TQuanResult>(base.ProcessingNodeNumber);
            List<EntityConnectionItemList<TFeature, TQuanResult>> connectionItems = new List<EntityConnectionItemList<TFeature, TQuanResult>>();
            foreach (var item in qfDict)
            {
                int nextId = EntityDataService.NextId<TQuanResult>();

                /// peptideIds
                HashSet<int> peptideIds = new HashSet<int>();
                // PeptideIds holds semicolon-separated integers; the HashSet unions them across
                // the group. Example: "12;15" and "15;20" give "12;15;20". Int32.Parse throws on
                // an empty or non-numeric entry.
                foreach (var f in item.Value.Select(value => value.PeptideIds))
                {
                    foreach (var peptide in f.Split(';'))
                    {
                        peptideIds.Add(Int32.Parse(peptide));
                    }
                }
                // Scalar fields come from the first feature of the group. mz is the midpoint of
                // its MinMz and MaxMz, e.g. 500.00 and 500.02 give 500.01, and PeptideId is the
                // first ID in its list.
                var curquant = new TQuanResult
                {
                    WorkflowID = item.Value.First().WorkflowID,
                    charge = item.Value.First().charge,
                    Id = nextId,
                    mz = (item.Value.First().MinMz + item.Value.First().MaxMz) / 2,
                    Sequence = item.Value.First().Sequence,
                    PeptideId = Int32.Parse(item.Value.First().PeptideIds.Split(';').First()),
                    PeptideIds = String.Join(";", peptideIds),
                    SearchName = item.Value.First().SearchName,
                    Modification = item.Value.First().Modification,
                    CompVoltage = item.Value.First().CompVoltage,
                };

                // When either map is null, the result is still inserted, but it gets no map values
                // and no feature connections.
                if (areaDataMap != null && idDataMap != null)
                {
                    var rowArea = areaDataMap.CreateValue();
                    var rowAreaId = idDataMap.CreateValue();
                    var rowConf = confDataMap.CreateValue();
                    foreach (var value in item.Value)
                    {
                        EntityConnectionItemList<TFeature, TQuanResult> connectionItemList = new EntityConnectionItemList<TFeature, TQuanResult>(value, 1);
                        connectionItemList.AddConnection(curquant);
                        connectionItems.Add(connectionItemList);

                        // The map cell is picked by the raw file name without extension, which has
                        // to match one of the file names the map was created with.
                        PDUtils.SetValue(areaDataMap, rowArea, Path.GetFileNameWithoutExtension(value.RawFile), value.Area);

                        // MBR maps to 1, MS/MS to 2, and any other IdentifiedBy value to 0. The
                        // number is stored as an int in the map built from PDUtils.Id.
                        int identificationType = 0;
                        switch (value.IdentifiedBy)
                        {
                            case "MBR":
                                identificationType = 1;
                                break;
                            case "MS/MS":
                                identificationType = 2;
                                break;
                        }

                        PDUtils.SetValue(idDataMap, rowAreaId, Path.GetFileNameWithoutExtension(value.RawFile), identificationType);

                        MatchConfidence confidenceInMap = value.Confidence;
                        PDUtils.SetValue(confDataMap, rowConf, Path.GetFileNameWithoutExtension(value.RawFile), (int)confidenceInMap);
                    }
                    areaValues.Add(curquant, rowArea);
                    idValues.Add(curquant, rowAreaId);
                    confValues.Add(curquant, rowConf);
                }
                newItems.Add(curquant);
            }
            // The new results are inserted first, and only then are their map values and feature
            // connections written.
            EntityDataService.InsertItems(newItems);
            EntityDataService.UpdateItems(areaValues);
            EntityDataService.UpdateItems(idValues);
            EntityDataService.UpdateItems(confValues);
            EntityDataService.ConnectItems(connectionItems);
        }

        /// <summary>
        /// Writes the XIC storage version marker, registering the key-value entity on first use. An
        /// existing entry with the key is updated in place; otherwise a new one is inserted.
        /// SingleOrDefault throws if more than one stored entry has this key.
        /// </summary>
        private void SaveApQuantXicPersistenceVersionInfo()
        {
            if (!EntityDataService.ContainsEntity<KeyValueEntity>())
            {
                EntityDataService.RegisterEntity<KeyValueEntity>(ProcessingNodeNumber);
            }

            var peristenceVersionStorageKey = GlobalConfig.apQuantXicStorageVersionKey;
            var newValueKV = new[] {
                        new KeyValueEntity
                        {
                            WorkflowID = WorkflowID,
                            ID = EntityDataService.NextId<KeyValueEntity>(),
                            Key = peristenceVersionStorageKey,
                            StringValue = GlobalConfig.apQuantXicStorageVersion_2024_09
                        }
                    };

            // currently persisted value
            var currentValue = EntityDataService.CreateEntityItemReader().ReadAll<KeyValueEntity>()
                                    .SingleOrDefault(x => x.Key == peristenceVersionStorageKey);

            // update or create new
            if (currentValue != null)
            {
                // Only the StringValue of the prepared entity is used here; its ID from NextId is
                // not stored.
                currentValue.StringValue = newValueKV.Single().StringValue;
                EntityDataService.UpdateItems(new[] { currentValue });
            }
            else
            {
                EntityDataService.InsertItems(newValueKV);
            }
        }

        /// <summary>
        /// Stores the input file names as one semicolon-joined string. Once an entry exists, later
        /// calls return early, so the first saved list is kept even when the files change.
        /// </summary>
        private void SaveApQuantAreaBoxNames(List<string> files)
        {
            if (!EntityDataService.ContainsEntity<KeyValueEntity>())
            {
                EntityDataService.RegisterEntity<KeyValueEntity>(ProcessingNodeNumber);
            }

            // names are stored only once
            if (EntityDataService.CreateEntityItemReader().ReadAll<KeyValueEntity>()
                    .Where(x => x.Key == "ApQuantAreaBoxNames").Any())
            {
                return;
            }

            var boxNamesKV = new[] {
                        new KeyValueEntity
                        {
                            WorkflowID = WorkflowID,
                            ID = EntityDataService.NextId<KeyValueEntity>(),
                            Key = "ApQuantAreaBoxNames",
                            StringValue = string.Join(";", files)
                        }
                    };
            EntityDataService.InsertItems(boxNamesKV);
        }
    }
}
