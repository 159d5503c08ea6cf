/*
 * Computes per-input-file summary statistics (peak width, fit quality and area) from
 * quantification features that carry a fitted peak, and stores them as extra numeric columns on
 * the workflow input files. Each column pairs a property, found or created by its unique ID
 * through GetOrCreateProperty, with an aggregation over one file's features. AddSummary reads all
 * features, groups them by spectrum file, applies every aggregation per file and writes all
 * results in one batch update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Core.Interfaces;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;
using MathNet.Numerics.Statistics;

namespace GARSANO.apQuant.Quantifier {
	public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker {

		/// <summary>
		/// Column order matters: each file's value array is built in the same order as the property
		/// array handed to the value table.
		/// </summary>
		private void AddSummary<T>() where T:aQFeatureBase {
			double minValue = 0.000000001;
			var minConfidence = (MatchConfidence)SummaryConf.Value;

			// DefaultIfEmpty turns an empty selection into a single 0, so Average and Median
			// return 0 instead of throwing; for FWHM values 2, 4 and 9 the mean is 5 and the
			// median is 4. The nullable Average yields null when every value is null, which ??
			// maps to 0.
			var columns = new[] {
					(GetOrCreateProperty("2739D252-DCC0-47C3-B3F7-0E9509635521", "FWHM (mean)"), (Func<IEnumerable<T>,double>)(values=>values.Where(v=>v.FWHM.HasValue).Select(v=>v.FWHM.Value).DefaultIfEmpty().Average())),
					(GetOrCreateProperty("B9CD7088-C708-49D6-B49E-6C1E4B4948DC", "FWHM (median)"), (Func<IEnumerable<T>,double>)(values=>values.Where(v=>v.FWHM.HasValue).Select(v=>v.FWHM.Value).DefaultIfEmpty().Median())),
					(GetOrCreateProperty("553F08B8-3D5A-4FD8-BAF2-31FEECA1CD87", "CustomPeakWidth (mean)"), (Func<IEnumerable<T>,double>)(values=>values.Where(v=>v.CustomPeakWidth.HasValue).Select(v=>v.CustomPeakWidth.Value).DefaultIfEmpty().Average())),
					(GetOrCreateProperty("962E77A7-1C3C-4689-84AB-77D27F25A295", "CustomPeakWidth (median)"), (Func<IEnumerable<T>,double>)(values=>values.Where(v=>v.CustomPeakWidth.HasValue).Select(v=>v.CustomPeakWidth.Value).DefaultIfEmpty().Median())),
					(GetOrCreateProperty("B0A469BC-E393-4E9D-A173-5FB0EF9AFDDA", "RMSD"), (Func<IEnumerable<T>,double>)(values=>values.Average(v=>v.RMSD) ?? 0)),
					(GetOrCreateProperty("8006C054-D447-4385-A12E-EEA8C3BC8903", "Skewness"), (Func<IEnumerable<T>,double>)(values=>values.Average(v=>v.Skewness) ?? 0)),
					(GetOrCreateProperty("9D7CF936-9999-45F9-A27A-C9C8A6E8E2D4", "Kurtosis"), (Func<IEnumerable<T>,double>)(values=>values.Average(v=>v.Kurtosis) ?? 0)),
					(GetOrCreateProperty("1AD58197-09D2-43DA-9666-94C01D27F4B3", "Area (mean)", "0.0e0"), (Func<IEnumerable<T>,double>)(values=>values.Where(v=>v.RMSD.HasValue).Select(v=>v.Area).DefaultIfEmpty().Average())),
					(GetOrCreateProperty("4A58D8A7-0B36-4D1F-A00E-BBC7E12779B7", "Area (median)", "0.0e0"), (Func<IEnumerable<T>,double>)(values=>values.Where(v=>v.RMSD.HasValue).Select(v=>v.Area).DefaultIfEmpty().Median())),
					(GetOrCreateProperty("4EF203C1-29E5-451A-A4A9-DC66CA934493", "Area (sum)", "0.0e0"), (Func<IEnumerable<T>,double>)(values=>values.Where(v=>v.RMSD.HasValue).Select(v=>v.Area).DefaultIfEmpty().Sum()))
			};

			//group fit features by fileID
			var n = EntityDataService.CreateEntityItemReader();
			// Only features with a fitted peak (an RMSD) take part. The lookup yields an empty sequence for
			// a file ID that has no such features, so the indexing below needs no key check.
			var fittingFeatures = n.ReadAll<T>().Where(v=>v.RMSD!=null).ToLookup(v=>v.SpectrumFileID);

			// Collects one row of values per input file against the summary properties, in the
			// order of columns.
			var pvt = new EntityPropertyValues<WorkflowInputFile>(EntityDataService, columns.Select(v=>v.Item1).ToArray());


			foreach (var f in n.ReadAll<WorkflowInputFile>()) {
				var fittingFeats=fittingFeatures[f.FileID];
				// Files without fitted features get no row, so their summary properties are not
				// written.
				if (fittingFeats.Any()) {
					var colValues = columns.Select(v => v.Item2(fittingFeats)).Cast<object>().ToArray();

					pvt.Add(f, colValues);
				}
			}

			// Writes every collected row in one call after all files are processed.
			EntityDataService.UpdateItems(pvt);
		}


		/// <summary>
		/// Reuses a property whose UniqueId matches guid, so repeated runs fill the same column;
		/// otherwise it creates a nullable double property with the given display name and format
		/// (two decimals unless stated) and registers it under this node.
		/// </summary>
		PropertyAccessor<WorkflowInputFile> GetOrCreateProperty(string guid, string displayName, string numberFormat = "F2") {
			var existing = EntityDataService.GetProperties<WorkflowInputFile>().FirstOrDefault(p=>p.PropertyDescription.UniqueId==guid);
			if (existing==null) {
				existing=PropertyAccessorFactory.CreateDynamicPropertyAccessor<WorkflowInputFile,double?>(new PropertyDescription {UniqueId = guid, DisplayName = displayName, FormatString = numberFormat}, null);
				EntityDataService.RegisterProperty(ProcessingNodeID, existing);
			}
			return existing;
		}
	}
}
