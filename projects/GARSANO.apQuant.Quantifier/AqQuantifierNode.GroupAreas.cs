/*
 * Rolls up per-file quantification results into per-sample areas and identification codes on each
 * parent group entity. Three distribution maps (area, identification, confidence) are read from
 * the child quan results. A sample list is built from grouping-factor options plus virtual
 * samples, or from the study's samples, and only samples whose files appear as area-map boxes are
 * kept. For each group the confident areas are summed or averaged per sample and the highest
 * identification code is kept. Values are staged in property-value collections and written in
 * three updates at the end; for TargetPeptideGroup they are also returned keyed by PeptideGroupID
 * and sample Id.
 */
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;
using GARSANO.apQuant.Core;



namespace GARSANO.apQuant.Quantifier {
  public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker {

    /// <summary>
    /// The two out dictionaries are filled only when TGroup is TargetPeptideGroup and stay empty
    /// otherwise; mySamples returns every non-master sample built here, including those with no
    /// file in the area map.
    /// </summary>
    void QuantifyUpperLevel<TGroup, TTargetMatch, TQuanResult>(
      out Dictionary<Tuple<int, Guid>, double> pepAreaDictionary,
      out Dictionary<Tuple<int, Guid>, int> pepIDictionary,
      out List<Sample> mySamples) where TGroup : class where TTargetMatch : class where TQuanResult : aQQuanResultBase {
      // Runs before the group and quan-result hierarchy is read through ReadAllFlat further down.
      EntityDataService.ConnectAllHierarchicalEntityItems<TGroup, TTargetMatch, TQuanResult>(this.ProcessingNodeNumber);

      // The quan-result columns are found as CalculateQuanResults names them, and each per-file
      // map by the Id its property refers to (as CalculateQuanResultConfidence does).
      var confidenceAccessor = this.EntityDataService.GetProperties<TQuanResult>()
        .FirstOrDefault(p => p.Name.Equals("Confidence"));
      // If no column's display name starts with the prefix, the accessor is null and reading its
      // SpecialValueTypeId for the map lookup below throws.
      var areaAccessor = EntityDataService.GetProperties<TQuanResult>()
        .FirstOrDefault(p => p.Options.PropertyDescription.DisplayName.StartsWith("apQuant Area"));
      var identificationAccessor = EntityDataService.GetProperties<TQuanResult>()
        .FirstOrDefault(p => p.Options.PropertyDescription.DisplayName.StartsWith("apQuant IDs"));
      var confAccessor = EntityDataService.GetProperties<TQuanResult>()
        .FirstOrDefault(p => p.Options.PropertyDescription.DisplayName.StartsWith("apQuant Conf"));

      // The area map's boxes also decide which file names are present.
      var aQQuanResultAreaMap = EntityDataService.ReportFile.DataDistributionMaps.OfType<DataDistributionMap<double>>()
        .FirstOrDefault(m => m.Id == areaAccessor.SpecialValueTypeId);
      // This map holds one int per file; the loop below reads 1 as MBR and 2 as MS/MS.
      var aQQuanResultIdMap = EntityDataService.ReportFile.DataDistributionMaps.OfType<DataDistributionMap<int>>()
        .FirstOrDefault(m => m.Id == identificationAccessor.SpecialValueTypeId);
      var aqQuanResultConfMap = EntityDataService.ReportFile.DataDistributionMaps.OfType<DataDistributionMap<int>>()
        .FirstOrDefault(m => m.Id == confAccessor.SpecialValueTypeId);

      // Both dictionaries are created empty here, so callers get empty dictionaries rather than
      // null when TGroup is not TargetPeptideGroup.
      pepAreaDictionary = new Dictionary<Tuple<int, Guid>, double>();
      pepIDictionary = new Dictionary<Tuple<int, Guid>, int>();
      var studyDefinition = ProcessingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.StudyDefinition;
      //look for a group-factor
      var factor = studyDefinition.Factors.FirstOrDefault(f => f.IsGroupingFactor);
      // When a grouping factor exists, these study samples contribute only their virtual members
      // below.
      var samples = studyDefinition.Samples;
      mySamples = new List<Sample>();

      //create sample hierarchy according to grouping factor
      if (factor != null) {
        // Each factor option becomes a new sample named after its value. For example, options "A"
        // and "B" give samples "A" and "B", each holding the files of the virtual samples tagged
        // with that option.
        foreach (FactorOption option in factor.FactorOptions) {
          var sample = new Sample {
            Name = option.ValueString,
            FactorValues = { new FactorValue(factor, option) }
          };

          // The files of the virtual samples with this option are added to the factor-option
          // sample. The virtual samples themselves are also appended afterwards, so their files
          // are reached twice.
          foreach (Sample vSample in samples.Where(s => s.IsVirtual && s.FactorValues.Any(v => v.Factor == factor && v.OptionValue == option))) {
            foreach (SampleFile vFile in vSample.FileSet.Files) {
              sample.FileSet.AddFile(vFile);
            }
          }

          mySamples.Add(sample);
        }
        // Non-virtual study samples are not added in this branch.
        foreach (Sample vSample in samples.Where(s => s.IsVirtual)) {
          mySamples.Add(vSample);
        }
      } else {
        // Without a grouping factor, every study sample is taken as it is.
        mySamples = samples.ToList();
      }

      // Master samples are dropped in both branches.
      mySamples = mySamples.Where(s => !s.IsMasterSample).ToList();
      var usedSamples = new List<Sample>();
      foreach (Sample sample in mySamples) {
        foreach (SampleFile sampleFile in sample.FileSet.Files) {
          string name;
          // For a .tdf file, the name of its enclosing folder is used, so "run1.d/analysis.tdf"
          // gives "run1"; other files use their own name without extension.
          if (Path.GetExtension(sampleFile.FileName) == ".tdf") {
            name = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(sampleFile.FileName));
          } else {
            name = Path.GetFileNameWithoutExtension(sampleFile.FileName);
          }
          // A sample counts as used if any of its files matches a box label exactly, with
          // case-sensitive comparison; AddIfNotContains keeps it once.
          if (aQQuanResultAreaMap.Boxes.Any(b => name == b.Label)) {
            usedSamples.AddIfNotContains(sample);
          }
        }
      }

      //create data distribution map and matching properties for later reference
      var hciMap = PDUtils.MakeMap<double>("apQuant Areas", usedSamples.Select(s => s.Name).ToList(), "DataDistribution/Area",
        EntityDataService.ReportFile, PDUtils.CreateAreaLevels(10000d, 1e10));

      // The new maps get one entry per used sample, in usedSamples order, and entries are
      // addressed by sample name.
      var idMap = PDUtils.MakeEnumMap<PDUtils.Id>("apQuant IDs",
        usedSamples.Select(s => s.Name).ToList(), typeof(TQuanResult).Name + " apQuant IDs", EntityDataService.ReportFile);

      //collect all defined properties
      var pepGroupProperties = EntityDataService.GetProperties<TGroup>();
      // Existing columns are found by the same fixed unique ids passed when they are created, so a
      // repeated run reuses them instead of adding new ones.
      var pepGroupAreaProperty = pepGroupProperties.FirstOrDefault(p => string.Equals(p.PropertyDescription.UniqueId, "1ECB0B61-AD26-4694-ABF3-8D4550248D51", StringComparison.OrdinalIgnoreCase));
      var pepGroupIDProperty = pepGroupProperties.FirstOrDefault(p => string.Equals(p.PropertyDescription.UniqueId, "E4650F34-905E-44B7-9786-8E589DF26B6A", StringComparison.OrdinalIgnoreCase));
      var pepGroupConfProperty = pepGroupProperties.FirstOrDefault(p => p.Name.Equals("apQuantConfidence"));

      //create properties to associate dataDistributionMaps with their corresponding gui columns
      if (pepGroupAreaProperty == null) {
        // Each column is created only when the lookup above found none.
        pepGroupAreaProperty = PDUtils.CreatePropertyForMap<TGroup>(EntityDataService, ProcessingNodeID, hciMap, true,
          new Guid("1ECB0B61-AD26-4694-ABF3-8D4550248D51"), "apQuant Areas", "Areas as calculated by apQuant", "0.00e0",
          null, PlotType.Box, 80, GridCellHAlign.Default, visiblePosition: 30000);
      }
      if (pepGroupIDProperty == null) {
        pepGroupIDProperty = PDUtils.CreatePropertyForMap<TGroup>(EntityDataService, ProcessingNodeID, idMap, true,
          new Guid("E4650F34-905E-44B7-9786-8E589DF26B6A"), "Identified by", "Identified by MSMS or MBR", null,
          null, PlotType.DonutChart, -1, GridCellHAlign.Center, visiblePosition: 30100);
      }
      if (pepGroupConfProperty == null) {
        pepGroupConfProperty = PDUtils.CreateChildProperty<TGroup, MatchConfidence>(EntityDataService, ProcessingNodeID, "apQuant Confidence", false, "ResultItemDataPurpose/Annotation", "0.00E+00");
      }

      // Each collection stages the values of one property; nothing reaches the report until
      // UpdateItems at the end.
      var pepAreaPropertyValues = new EntityPropertyValues<TGroup>(EntityDataService, new[] { pepGroupAreaProperty });
      var pepIdPropertyValues = new EntityPropertyValues<TGroup>(EntityDataService, new[] { pepGroupIDProperty });
      var pepConfPropertyValues = new EntityPropertyValues<TGroup>(EntityDataService, new[] { pepGroupConfProperty });

      //calculate areas for each group and store them in the associated column
      foreach (var tupel in EntityDataService.CreateEntityItemReader().ReadAllFlat<TGroup, TQuanResult>()) {
        // Each tuple pairs one group with its quan results.
        var (group, aqqQuanResults) = tupel;
        var areaDict = new Dictionary<string, double>();
        var idDict = new Dictionary<string, int>();
        var confidences = new List<MatchConfidence>();

        // A fresh map value is created per group, so no sample values carry over from the previous
        // group.
        var pepGroupIdInfo = idMap.CreateValue();
        var pepGroupAreaInfo = hciMap.CreateValue();

        foreach (var sample in usedSamples) {
          // Accumulators are reset per sample. A sample with no matching file ends with area 0 and
          // code 0 (or NaN area when averaging, see below).
          var totalArea = 0d;
          int boxNumber = 0;
          int samplesCount = 0;

          foreach (var file in sample.FileSet.Files) {
            string fileName;
            if (Path.GetExtension(file.FileName) == ".tdf") {
              fileName = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(file.FileName));
            } else {
              fileName = Path.GetFileNameWithoutExtension(file.FileName);
            }

            // A result of -1 means the file has no box in the area map; such a file adds nothing
            // and is not counted.
            var fileId = PDUtils.FindBoxPosition(aQQuanResultAreaMap.Boxes, fileName);
            if (fileId != -1) {
              samplesCount++;
              // Each result's identification (1 = MBR, 2 = MS/MS), confidence and area in this file.
              int? IdInRun(TQuanResult r) => PDUtils.GetValue(aQQuanResultIdMap, identificationAccessor, fileName, r);
              double? AreaInRun(TQuanResult r) => PDUtils.GetValue(aQQuanResultAreaMap, areaAccessor, fileName, r);
              // Decides per file from that file's confidence value and identification code; it is
              // applied before areas are summed in both branches.
              bool FilterAcQuantResults(TQuanResult r) => IsSufficientConfident((MatchConfidence?)PDUtils.GetValue(aqQuanResultConfMap, confAccessor, fileName, r), IdInRun(r));
              IList<TQuanResult> resultingAreas;
              resultingAreas = aqqQuanResults.ToList();
              // One confidence is added per matched file, before any skip below. It is the lowest
              // non-null Confidence among the group's results, or the default when none is set or
              // no such column exists.
              if (confidenceAccessor == null) {
                confidences.Add(default(MatchConfidence));
              } else {
                var confidences1 = aqqQuanResults.Where(p => confidenceAccessor.GetValue(p) != null).Select(p => (MatchConfidence)confidenceAccessor.GetValue(p));
                confidences.Add(confidences1.Any() ? confidences1.Min() : default(MatchConfidence));
              }
              // In this branch resultingAreas keeps all results, so the identification code below
              // looks at every result of the group.
              if (InferenceMethod.Value.Equals("NiBAQ")) {
                // Quan results come from target features only.
                var onlyTargets = aqqQuanResults.AsEnumerable();
                // Per run, only results with an identification code in this file are kept.
                if (ConfidenceCheck.Value == "per run") {
                  onlyTargets = aqqQuanResults.Where(p => IdInRun(p).HasValue);
                }
                // Skipping here leaves the area and code untouched for this file, but samplesCount
                // has already counted it.
                if (!onlyTargets.Any()) {
                  continue;
                }
                onlyTargets = onlyTargets.Where(r => FilterAcQuantResults(r)).ToList();
                // Distinct stops a repeated result from adding its area twice, and results with no
                // area in this file are ignored.
                totalArea += onlyTargets.Distinct().Select(r => AreaInRun(r)).Where(a => a.HasValue).Sum(a => a.Value);
              } else {
                // Per run, results are narrowed to those identified in this file and then to
                // confident ones at the next filter.
                if (ConfidenceCheck.Value == "per run") {
                  var peptideAreasInRun = aqqQuanResults.Where(p => IdInRun(p).HasValue);
                  resultingAreas = peptideAreasInRun.ToList();
                } else {
                  resultingAreas = resultingAreas.Where(p => FilterAcQuantResults(p)).ToList();
                }
                // A run without (confident) results adds nothing to the area or the
                // identification code for that file.
                if (!resultingAreas.Any()) {
                  continue;
                }
                resultingAreas = resultingAreas.Where(r => FilterAcQuantResults(r)).ToList();
                totalArea += resultingAreas.Distinct().Select(r => AreaInRun(r)).Where(a => a.HasValue).Select(a => a.Value).Sum();
              }

              // MS/MS (code 2) outranks MBR (code 1), and MBR outranks the 0 fallback. Math.Max keeps
              // the highest code seen across a sample's files.
              if (resultingAreas.Distinct().Any(r => IdInRun(r) == 2)) {
                // Example: codes 1 in one file and 2 in another give 2 for the sample.
                boxNumber = Math.Max(2, boxNumber);
              } else if (resultingAreas.Distinct().Any(r => IdInRun(r) == 1)) {
                boxNumber = Math.Max(1, boxNumber);
              } else {
                boxNumber = Math.Max(0, boxNumber);
              }
            }
          }
          //Normalize area if user wants average instead of total
          if (CombiningMethod.Value == "average") {
            // The divisor counts matched files, including skipped ones. Areas 100 and nothing over
            // two files give 50. With no matched file, 0d/0 gives NaN.
            totalArea /= samplesCount;
          }
          // Add throws if two used samples share a name.
          areaDict.Add(sample.Name, totalArea);
          if (typeof(TGroup) == typeof(TargetPeptideGroup)) {
            // PeptideGroupID is read by reflection, and the key pairs it with the sample's Id.
            pepAreaDictionary.Add(new Tuple<int, Guid>((int)group.GetType().GetProperty("PeptideGroupID").GetValue(group), sample.Id), totalArea);
            pepIDictionary.Add(new Tuple<int, Guid>((int)group.GetType().GetProperty("PeptideGroupID").GetValue(group), sample.Id), boxNumber);
          }
          idDict.Add(sample.Name, boxNumber);
        }
        //store numbers in corresponding GUI column
        pepConfPropertyValues.Add(group, confidences.Min());

        // The confidence stored just above is the lowest collected value. If no used sample had a
        // matched file, the list is empty and Min throws InvalidOperationException.
        foreach (var area in areaDict) {
          // Each value is placed in the map entry named after its sample.
          PDUtils.SetValue(hciMap, pepGroupAreaInfo, area.Key, area.Value);
        }
        pepAreaPropertyValues.Add(group, pepGroupAreaInfo);

        foreach (var id in idDict) {
          PDUtils.SetValue(idMap, pepGroupIdInfo, id.Key, id.Value);
        }
        pepIdPropertyValues.Add(group, pepGroupIdInfo);
      }


      // All three columns are written only after every group has been processed.
      SendAndLogMessage("Write data to " + typeof(TGroup).Name + " table", true);
      EntityDataService.UpdateItems(pepAreaPropertyValues);
      EntityDataService.UpdateItems(pepIdPropertyValues);
      EntityDataService.UpdateItems(pepConfPropertyValues);
    }
  }


}
